/* A stand-in for Windows, for running Rewindow here (Linux, Mono). It supplies the user32, kernel32,
 * dwmapi, advapi32, ntdll, shell32 and gdi32 entry points the program imports (built into
 * stubs/lib/lib<dll>.so). The monitors and windows live in one text file, $REWINDOW_DESKTOP (format
 * in stubs/README.md), read on every call and written back by the calls that move windows;
 * processes are the real ones, seen through /proc. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/file.h>
#include <unistd.h>

typedef intptr_t H;
typedef uint16_t W;                        /* WCHAR is UTF-16, not Linux's 32-bit wchar_t */
typedef struct { int32_t l, t, r, b; } RC;
typedef struct { char gdi[64], path[256], name[128]; RC bounds, work; int primary; } Mon;
enum { HIDDEN, TOOL, APPWIN, NOACT, HUNG, RMAX, NFLAGS };
static const char *flagnames[NFLAGS] = { "hidden", "tool", "appwindow", "noactivate", "hung", "restoremax" };
typedef struct { H h, owner, parent; int pid, state, cloaked, f[NFLAGS]; RC rc; char cls[128], title[512]; } Win;
typedef struct { unsigned mods, vk; int pid, id; } Hot;
#define MAXW 256
typedef struct { int fd, nm, nw, nk, no; Mon m[16]; Win w[MAXW]; Hot k[64]; char other[32][256]; } Desk;
enum { NORMAL, MIN, MAX };
static const char *states[] = { "normal", "min", "max" };
#define COPY(dst, src) snprintf(dst, sizeof dst, "%s", src)

/* ---- the state file ---- */

static void rect(const char *s, RC *r) { sscanf(s, "%d,%d,%d,%d", &r->l, &r->t, &r->r, &r->b); }

static void parse(Desk *d, char *s)
{
    char *f[8], *save;
    int n = 0;
    if (!*s) return;
    if (strncmp(s, "monitor\t", 8) && strncmp(s, "window\t", 7) && strncmp(s, "hotkey\t", 7)) {
        if (d->no < 32) COPY(d->other[d->no++], s);     /* comments are kept as they are */
        return;
    }
    for (f[n++] = s; n < 8 && (s = strchr(s, '\t')); f[n++] = s) *s++ = 0;   /* the last field keeps its tabs */
    if (!strcmp(f[0], "monitor") && n >= 6 && d->nm < 16) {
        Mon *m = &d->m[d->nm++];
        COPY(m->gdi, f[1]); COPY(m->path, f[2]); COPY(m->name, f[3]);
        rect(f[4], &m->bounds); rect(f[5], &m->work);
        m->primary = n > 6 && !strncmp(f[6], "primary", 7);
    } else if (!strcmp(f[0], "window") && n >= 7 && d->nw < MAXW) {
        Win *w = &d->w[d->nw++];
        w->h = strtoll(f[1], 0, 0); w->pid = atoi(f[2]); COPY(w->cls, f[3]);
        w->state = !strcmp(f[4], "min") ? MIN : !strcmp(f[4], "max") ? MAX : NORMAL;
        rect(f[5], &w->rc);
        for (char *t = strtok_r(f[6], ",", &save); t; t = strtok_r(0, ",", &save)) {
            for (int i = 0; i < NFLAGS; i++) if (!strcmp(t, flagnames[i])) w->f[i] = 1;
            if (!strncmp(t, "owner=", 6)) w->owner = strtoll(t + 6, 0, 0);
            if (!strncmp(t, "parent=", 7)) w->parent = strtoll(t + 7, 0, 0);
            if (!strncmp(t, "cloaked=", 8)) w->cloaked = atoi(t + 8);
        }
        COPY(w->title, n > 7 ? f[7] : "");
    } else if (!strcmp(f[0], "hotkey") && n >= 5 && d->nk < 64) {
        d->k[d->nk++] = (Hot){ strtoul(f[1], 0, 0), strtoul(f[2], 0, 0), atoi(f[3]), atoi(f[4]) };
    }
}

/* Reads the desktop under a shared lock, or an exclusive one when it will be written back. */
static Desk *load(int write)
{
    Desk *d = calloc(1, sizeof *d);
    const char *path = getenv("REWINDOW_DESKTOP");
    d->fd = path && *path ? open(path, write ? O_RDWR : O_RDONLY) : -1;
    if (d->fd < 0) return d;                               /* no file: a desktop with nothing on it */
    flock(d->fd, write ? LOCK_EX : LOCK_SH);
    FILE *f = fdopen(dup(d->fd), "r");
    char *line = 0;
    size_t cap = 0;
    while (f && getline(&line, &cap, f) > 0) {
        line[strcspn(line, "\r\n")] = 0;
        parse(d, line);
    }
    free(line);
    if (f) fclose(f);
    return d;
}

static void save(Desk *d)
{
    char *buf;
    size_t len;
    FILE *o = open_memstream(&buf, &len);
    for (int i = 0; i < d->no; i++) fprintf(o, "%s\n", d->other[i]);
    for (int i = 0; i < d->nm; i++) {
        Mon *m = &d->m[i];
        fprintf(o, "monitor\t%s\t%s\t%s\t%d,%d,%d,%d\t%d,%d,%d,%d\t%s\n", m->gdi, m->path, m->name, m->bounds.l, m->bounds.t,
                m->bounds.r, m->bounds.b, m->work.l, m->work.t, m->work.r, m->work.b, m->primary ? "primary" : "-");
    }
    for (int i = 0; i < d->nw; i++) {
        Win *w = &d->w[i];
        char fl[256] = "";
        for (int k = 0; k < NFLAGS; k++) if (w->f[k]) sprintf(fl + strlen(fl), ",%s", flagnames[k]);
        if (w->owner) sprintf(fl + strlen(fl), ",owner=0x%lx", (long)w->owner);
        if (w->parent) sprintf(fl + strlen(fl), ",parent=0x%lx", (long)w->parent);
        if (w->cloaked) sprintf(fl + strlen(fl), ",cloaked=%d", w->cloaked);
        fprintf(o, "window\t0x%lx\t%d\t%s\t%s\t%d,%d,%d,%d\t%s\t%s\n", (long)w->h, w->pid, w->cls, states[w->state],
                w->rc.l, w->rc.t, w->rc.r, w->rc.b, *fl ? fl + 1 : "-", w->title);
    }
    for (int i = 0; i < d->nk; i++) fprintf(o, "hotkey\t0x%x\t0x%x\t%d\t%d\n", d->k[i].mods, d->k[i].vk, d->k[i].pid, d->k[i].id);
    fclose(o);
    if (d->fd >= 0 && ftruncate(d->fd, 0) == 0 && pwrite(d->fd, buf, len, 0) < 0) perror("stand-in desktop");
    free(buf);
}

static void done(Desk *d)
{
    if (d->fd >= 0) close(d->fd);
    free(d);
}

static Win *win(Desk *d, H h)
{
    for (int i = 0; h && i < d->nw; i++) if (d->w[i].h == h) return &d->w[i];
    return 0;
}

/* ---- strings: UTF-8 in the file, UTF-16 at the boundary ---- */

static int to16(const char *s, W *o)       /* o needs strlen(s) + 1 units */
{
    const unsigned char *p = (const unsigned char *)s;
    int n = 0;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) { o[n++] = 0xD800 | (c - 0x10000) >> 10; o[n++] = 0xDC00 | (c & 0x3FF); }
        else o[n++] = c;
    }
    o[n] = 0;
    return n;
}

static int len16(const char *s) { W t[strlen(s) + 1]; return to16(s, t); }

/* Copies as much as fits in max units (with the NUL), as GetWindowTextW does; returns the units copied. */
static int put16(const char *s, W *buf, int max)
{
    W t[strlen(s) + 1];
    int n = to16(s, t);
    if (max <= 0) return 0;
    if (n > max - 1) n = max - 1;
    memcpy(buf, t, n * sizeof(W));
    buf[n] = 0;
    return n;
}

static void to8(const W *s, char *o, size_t max)
{
    size_t n = 0;
    for (; *s && n + 5 < max; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        int more = c < 0x80 ? 0 : c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
        o[n++] = more ? (0xFF00 >> (more + 1) & 0xFF) | c >> 6 * more : c;
        while (more--) o[n++] = 0x80 | (c >> 6 * more & 0x3F);
    }
    o[n] = 0;
}

/* ---- geometry ---- */

static Mon *primary(Desk *d)
{
    for (int i = 0; i < d->nm; i++) if (d->m[i].primary) return &d->m[i];
    return d->nm ? &d->m[0] : 0;
}

/* Workspace coordinates start at the primary monitor's work area. */
static void offset(Desk *d, int *dx, int *dy)
{
    Mon *p = primary(d);
    *dx = p ? p->work.l - p->bounds.l : 0;
    *dy = p ? p->work.t - p->bounds.t : 0;
}

static long overlap(RC a, RC b)
{
    long w = (a.r < b.r ? a.r : b.r) - (a.l > b.l ? a.l : b.l), h = (a.b < b.b ? a.b : b.b) - (a.t > b.t ? a.t : b.t);
    return w > 0 && h > 0 ? w * h : 0;
}

/* On screen: its normal place, its monitor's work area when maximized, far off when minimized. */
static RC screen(Desk *d, Win *w)
{
    int dx, dy;
    if (w->state == MIN) return (RC){ -32000, -32000, -31840, -31972 };
    offset(d, &dx, &dy);
    RC r = { w->rc.l + dx, w->rc.t + dy, w->rc.r + dx, w->rc.b + dy };
    if (w->state != MAX || !d->nm) return r;
    Mon *best = primary(d);
    long most = 0;
    for (int i = 0; i < d->nm; i++)
        if (overlap(d->m[i].bounds, r) > most) most = overlap((best = &d->m[i])->bounds, r);
    return best->work;
}

static int visible(Desk *d, Win *w)
{
    for (int depth = 0; w && depth < 16; depth++, w = win(d, w->parent)) {
        if (w->f[HIDDEN]) return 0;
        if (!w->parent) return 1;
    }
    return 0;
}

/* Moves the window in the z-order: after 0 (HWND_TOP), -1, -2 to the top, 1 (HWND_BOTTOM) to the end. */
static void zorder(Desk *d, Win *w, H after)
{
    Win t = *w, *a;
    int i = w - d->w, j;
    memmove(w, w + 1, (d->nw - i - 1) * sizeof t);
    d->nw--;
    j = after == 1 ? d->nw : 0;
    if (after > 1 && (a = win(d, after))) j = a - d->w + 1;
    memmove(d->w + j + 1, d->w + j, (d->nw - j) * sizeof t);
    d->w[j] = t;
    d->nw++;
}

/* ShowWindow's commands. rmax: WINDOWPLACEMENT's WPF_RESTORETOMAXIMIZED, or -1 to keep what the window knows. */
static int show(Desk *d, Win *w, int cmd, int rmax)
{
    int was = !w->f[HIDDEN];
    if (rmax >= 0 && w->state == MIN) w->f[RMAX] = rmax;
    w->f[HIDDEN] = cmd == 0;
    if (cmd == 1 || cmd == 4 || cmd == 9) w->state = w->state == MIN && w->f[RMAX] ? MAX : NORMAL;
    if (cmd == 2 || cmd == 6 || cmd == 7 || cmd == 11) {
        w->f[RMAX] = rmax >= 0 ? rmax : w->state == MAX || (w->state == MIN && w->f[RMAX]);
        w->state = MIN;
    }
    if (cmd == 3) w->state = MAX;
    if (w->state != MIN) w->f[RMAX] = 0;
    if (!w->parent && (cmd == 1 || cmd == 3 || cmd == 5 || cmd == 9)) zorder(d, w, 0);   /* activating raises it */
    return was;
}

/* ---- user32: windows ---- */

typedef int (*EnumProc)(H, intptr_t);

static int enumerate(H parent, EnumProc cb, intptr_t lp)
{
    Desk *d = load(0);
    H hs[MAXW];
    int n = 0;
    for (int i = 0; i < d->nw; i++) {
        Win *w = &d->w[i];
        int depth = 0;
        if (parent) while (w && w->parent && w->parent != parent && depth++ < 16) w = win(d, w->parent);
        if (parent ? w && w->parent == parent : !d->w[i].parent) hs[n++] = d->w[i].h;
    }
    done(d);
    for (int i = 0; i < n; i++) if (!cb(hs[i], lp)) break;
    return 1;
}

int EnumWindows(EnumProc cb, intptr_t lp) { return enumerate(0, cb, lp); }
int EnumChildWindows(H parent, EnumProc cb, intptr_t lp) { return parent ? enumerate(parent, cb, lp) : EnumWindows(cb, lp); }

/* One window's answer, from a fresh read; 0 for a handle that is not a window. */
#define READ(expr) Desk *d = load(0); Win *w = win(d, h); long long v_ = w ? (long long)(expr) : 0; done(d); return v_;

int IsWindow(H h) { READ(1) }
int IsWindowVisible(H h) { READ(visible(d, w)) }
int IsIconic(H h) { READ(w->state == MIN) }
int IsZoomed(H h) { READ(w->state == MAX) }
int IsHungAppWindow(H h) { READ(w->f[HUNG]) }
int GetWindowTextLengthW(H h) { READ(len16(w->title)) }
int GetWindowTextW(H h, W *buf, int max) { if (max > 0) *buf = 0; READ(put16(w->title, buf, max)) }
int GetClassNameW(H h, W *buf, int max) { if (max > 0) *buf = 0; READ(put16(w->cls, buf, max)) }
uint32_t GetWindowThreadProcessId(H h, uint32_t *pid) { if (pid) *pid = 0; READ(pid ? (*pid = w->pid) : w->pid) }

static intptr_t longval(Desk *d, Win *w, int i)
{
    if (i == -16)                                                   /* GWL_STYLE */
        return (w->parent ? 0x40000000 : w->f[TOOL] ? 0 : 0x00CF0000) | (w->f[HIDDEN] ? 0 : 0x10000000)
               | (w->state == MIN ? 0x20000000 : 0) | (w->state == MAX ? 0x01000000 : 0);
    if (i == -20)                                                   /* GWL_EXSTYLE */
        return (w->f[TOOL] ? 0x80 : 0) | (w->f[APPWIN] ? 0x40000 : 0) | (w->f[NOACT] ? 0x08000000 : 0);
    return i == -8 ? (w->parent ? w->parent : w->owner) : 0;        /* GWLP_HWNDPARENT */
}

intptr_t GetWindowLongPtrW(H h, int i) { READ(longval(d, w, i)) }
int32_t GetWindowLongW(H h, int i) { READ(longval(d, w, i)) }

H GetWindow(H h, uint32_t cmd) { READ(cmd == 4 ? w->owner : 0) }                  /* GW_OWNER only */

H FindWindowExW(H parent, H after, const W *cls, const W *title)
{
    char c[256] = "", t[1024] = "";
    if (cls) to8(cls, c, sizeof c);
    if (title) to8(title, t, sizeof t);
    Desk *d = load(0);
    H r = 0;
    for (int i = 0, go = !after; i < d->nw && !r; i++) {
        Win *w = &d->w[i];
        if (w->parent != parent) continue;
        if (go && (!cls || !strcasecmp(w->cls, c)) && (!title || !strcmp(w->title, t))) r = w->h;
        go |= w->h == after;
    }
    done(d);
    return r;
}

H FindWindowW(const W *cls, const W *title) { return FindWindowExW(0, 0, cls, title); }

typedef struct { uint32_t length, flags, showCmd; int32_t minx, miny, maxx, maxy; RC rc; } WP;

int GetWindowPlacement(H h, WP *p)
{
    READ((*p = (WP){ p->length, w->state == MIN && w->f[RMAX] ? 2 : 0, w->state == MIN ? 2 : w->state == MAX ? 3 : 1,
                     -1, -1, -1, -1, w->rc }, 1))
}

/* Changes one window and writes the desktop back; 0 for a handle that is not a window. */
#define WRITE(...) Desk *d = load(1); Win *w = win(d, h); int ok = w != 0; if (ok) { __VA_ARGS__; save(d); } done(d); return ok;

int SetWindowPlacement(H h, const WP *p)
{
    if (p->length != sizeof *p) { errno = 87; return 0; }
    WRITE(w->rc = p->rc; show(d, w, p->showCmd, (p->flags & 2) != 0))
}

/* x, y are screen coordinates; a minimized or maximized window keeps its normal place. */
int SetWindowPos(H h, H after, int x, int y, int cx, int cy, uint32_t fl)
{
    WRITE(int dx; int dy; offset(d, &dx, &dy);
          if (w->state == NORMAL && !(fl & 2)) w->rc = (RC){ x - dx, y - dy, x - dx + w->rc.r - w->rc.l, y - dy + w->rc.b - w->rc.t };
          if (w->state == NORMAL && !(fl & 1)) w->rc.r = w->rc.l + cx, w->rc.b = w->rc.t + cy;
          if (fl & 0x40) w->f[HIDDEN] = 0;                              /* SWP_SHOWWINDOW */
          if (fl & 0x80) w->f[HIDDEN] = 1;                              /* SWP_HIDEWINDOW */
          if (!(fl & 4)) zorder(d, w, after))                           /* unless SWP_NOZORDER */
}

/* Returns whether it was visible before. */
int ShowWindow(H h, int cmd)
{
    Desk *d = load(1);
    Win *w = win(d, h);
    int was = w && show(d, w, cmd, -1);
    if (w) save(d);
    done(d);
    return was;
}

int GetWindowRect(H h, RC *r) { READ((*r = screen(d, w), 1)) }

/* ---- user32: hotkeys, one per key combination across all processes ---- */

static int alive(int pid) { return pid > 0 && (kill(pid, 0) == 0 || errno == EPERM); }

int RegisterHotKey(H hwnd, int id, unsigned mods, unsigned vk)
{
    Desk *d = load(1);
    int me = getpid(), ok = 1;
    mods &= ~0x4000u;                                                              /* MOD_NOREPEAT */
    for (int i = 0; i < d->nk; i++) {
        Hot *k = &d->k[i];
        if ((k->pid == me && k->id == id) || !alive(k->pid)) d->k[i--] = d->k[--d->nk];   /* replaced, or its process ended */
        else if (k->mods == mods && k->vk == vk) ok = 0;
    }
    if (ok && d->nk < 64) d->k[d->nk++] = (Hot){ mods, vk, me, id };
    save(d);
    done(d);
    if (!ok) errno = 1409;                                                         /* ERROR_HOTKEY_ALREADY_REGISTERED */
    return ok;
}

int UnregisterHotKey(H hwnd, int id)
{
    Desk *d = load(1);
    int me = getpid(), found = 0;
    for (int i = 0; i < d->nk; i++)
        if (d->k[i].pid == me && d->k[i].id == id) { d->k[i--] = d->k[--d->nk]; found = 1; }
    save(d);
    done(d);
    return found;
}

/* ---- user32: monitors ---- */

typedef int (*MonitorProc)(H, H, RC *, intptr_t);

int EnumDisplayMonitors(H dc, const RC *clip, MonitorProc cb, intptr_t lp)
{
    Desk *d = load(0);
    RC b[16];
    int n = d->nm;
    for (int i = 0; i < n; i++) b[i] = d->m[i].bounds;
    done(d);
    for (int i = 0; i < n; i++) if (!cb(0x10001 + i, dc, &b[i], lp)) break;
    return 1;
}

typedef struct { uint32_t size; RC mon, work; uint32_t flags; W device[32]; } MI;    /* MONITORINFOEXW */

int GetMonitorInfoW(H monitor, MI *mi)
{
    Desk *d = load(0);
    int i = monitor - 0x10001, ok = i >= 0 && i < d->nm && mi->size >= 40;
    if (ok) {
        mi->mon = d->m[i].bounds;
        mi->work = d->m[i].work;
        mi->flags = d->m[i].primary;
        if (mi->size >= sizeof *mi) put16(d->m[i].gdi, mi->device, 32);
    }
    done(d);
    return ok;
}

typedef struct { uint32_t cb; W name[32], string[128]; uint32_t state; W id[128], key[128]; } DD;   /* DISPLAY_DEVICEW */

/* Without a device: the adapters (one per monitor). With one: its monitor, whose id is the device path
 * when asked for the interface name (EDD_GET_DEVICE_INTERFACE_NAME). */
int EnumDisplayDevicesW(const W *device, uint32_t i, DD *dd, uint32_t fl)
{
    char name[64] = "", buf[320];
    Desk *d = load(0);
    Mon *m = 0;
    if (device) to8(device, name, sizeof name);
    for (int k = 0; k < d->nm; k++) if (device ? i == 0 && !strcasecmp(d->m[k].gdi, name) : (uint32_t)k == i) m = &d->m[k];
    if (m) {
        memset((char *)dd + 4, 0, sizeof *dd - 4);
        snprintf(buf, sizeof buf, device ? "%s\\Monitor0" : "%s", m->gdi);
        put16(buf, dd->name, 32);
        put16(device ? m->name : "Stand-in Display Adapter", dd->string, 128);
        dd->state = device ? 3 : 1 | (m->primary ? 4 : 0);   /* ACTIVE|ATTACHED; ATTACHED_TO_DESKTOP|PRIMARY */
        put16(device && (fl & 1) ? m->path : "MONITOR\\Default_Monitor", dd->id, 128);
    }
    int ok = m != 0;
    done(d);
    return ok;
}

/* ---- dwmapi ---- */

static int cloaked(H h) { READ(w->cloaked) }

int32_t DwmGetWindowAttribute(H h, uint32_t attr, void *v, uint32_t size)
{
    if (!IsWindow(h)) return (int32_t)0x80070006;                                   /* E_HANDLE */
    if (attr == 9 && size >= sizeof(RC)) return GetWindowRect(h, v) - 1;           /* DWMWA_EXTENDED_FRAME_BOUNDS */
    if (attr == 14 && size >= 4) return *(int32_t *)v = cloaked(h), 0;             /* DWMWA_CLOAKED */
    return (int32_t)0x80070057;                                                     /* E_INVALIDARG */
}

/* ---- kernel32, advapi32, ntdll: real processes through /proc ---- */

/* Process handles carry the pid; -1 is GetCurrentProcess's pseudo handle. */
static int pidof_(H h) { return h == -1 ? getpid() : (int)(h & 0xFFFFFFF); }

static int exists(int pid)
{
    char p[32];
    snprintf(p, sizeof p, "/proc/%d", pid);
    return pid > 0 && access(p, F_OK) == 0;
}

H OpenProcess(uint32_t rights, int inherit, uint32_t pid) { return exists(pid) ? 0x40000000 | pid : (errno = 87, 0); }

int CloseHandle(H h) { return 1; }
H GetCurrentProcess(void) { return -1; }
int SetProcessShutdownParameters(uint32_t level, uint32_t flags) { return 1; }
int AttachConsole(int pid) { return 0; }
int GetApplicationUserModelId(H h, uint32_t *len, W *buf) { return 15703; }      /* APPMODEL_ERROR_NO_APPLICATION */

int QueryFullProcessImageNameW(H h, uint32_t fl, W *buf, uint32_t *size)
{
    char p[32], exe[4096];
    snprintf(p, sizeof p, "/proc/%d/exe", pidof_(h));
    ssize_t n = readlink(p, exe, sizeof exe - 1);
    if (n <= 0) { errno = 31; return 0; }                                          /* it has ended */
    exe[n] = 0;
    if ((uint32_t)len16(exe) >= *size) { errno = 122; return 0; }
    *size = put16(exe, buf, *size);
    return 1;
}

/* Each NUL-terminated entry of /proc/<pid>/<what> in turn, until fn returns nonzero. */
static int each(int pid, const char *what, int (*fn)(const char *, void *), void *arg)
{
    char p[64], *s = 0;
    size_t cap = 0;
    int r = -1;
    snprintf(p, sizeof p, "/proc/%d/%s", pid, what);
    FILE *f = fopen(p, "r");
    if (!f) return -1;
    for (r = 0; !r && getdelim(&s, &cap, 0, f) > 0;) r = fn(s, arg);
    free(s);
    fclose(f);
    return r;
}

typedef struct { char *out; size_t len, max; } Buf;

static int append_arg(const char *a, void *arg)
{
    Buf *b = arg;
    /* Backslashes too: Mono's Process.Start reads them as escapes outside quotes, Windows never does. */
    int quote = !*a || strpbrk(a, " \t\\");
    int n = snprintf(b->out + b->len, b->max - b->len, "%s%s%s%s", b->len ? " " : "", quote ? "\"" : "", a, quote ? "\"" : "");
    if (n > 0) b->len += n;
    if (b->len >= b->max) b->len = b->max - 1;
    return 0;
}

int32_t NtQueryInformationProcess(H h, int cls, void *info, uint32_t len, uint32_t *ret)
{
    typedef struct { uint16_t length, max; W *buffer; } US;                       /* UNICODE_STRING */
    char cmd[16384] = "";
    Buf b = { cmd, 0, sizeof cmd };
    if (cls != 60) return (int32_t)0xC0000003;                                    /* only ProcessCommandLineInformation */
    if (each(pidof_(h), "cmdline", append_arg, &b) < 0) return (int32_t)0xC000010A;   /* the process has ended */
    uint32_t need = sizeof(US) + (len16(cmd) + 1) * sizeof(W);
    if (ret) *ret = need;
    if (len < need) return (int32_t)0xC0000004;                                   /* STATUS_INFO_LENGTH_MISMATCH */
    US *u = info;
    u->buffer = (W *)(u + 1);
    u->length = put16(cmd, u->buffer, len16(cmd) + 1) * sizeof(W);
    u->max = u->length + sizeof(W);
    return 0;
}

static int is_elevated_var(const char *s, void *arg) { return !strcmp(s, "REWINDOW_ELEVATED=1"); }

/* Elevated: started with REWINDOW_ELEVATED=1 in its environment. */
static int elevated(int pid)
{
    const char *e = getenv("REWINDOW_ELEVATED");
    return pid == getpid() ? e && !strcmp(e, "1") : each(pid, "environ", is_elevated_var, 0) == 1;
}

int OpenProcessToken(H process, uint32_t rights, H *token)
{
    *token = 0x20000000 | pidof_(process);
    return exists(pidof_(process)) || (errno = 5, 0);
}

int GetTokenInformation(H token, int cls, void *info, uint32_t len, uint32_t *ret)
{
    if (cls != 20) { errno = 87; return 0; }                                      /* only TokenElevation */
    if (ret) *ret = 4;
    if (len < 4) { errno = 122; return 0; }
    *(uint32_t *)info = elevated(pidof_(token));
    return 1;
}

/* ---- shell32, gdi32: there is no shell here ---- */

int32_t SHGetPropertyStoreForWindow(H h, const void *iid, void **out) { if (out) *out = 0; return (int32_t)0x80004005; }
int32_t SHCreateItemFromParsingName(const W *path, void *bc, const void *iid, void **out) { if (out) *out = 0; return (int32_t)0x80004005; }
int DeleteObject(H h) { return 1; }
