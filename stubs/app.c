/* A stand-in for a Windows app, for running Rewindow here. Started as an app would be
 * (stubs/lib/apps/notepad.exe some args), it puts one window for its own pid on top of the stand-in
 * desktop ($REWINDOW_DESKTOP): class from its name, title from its arguments (or its name), at a
 * cascading place on the primary monitor. The window goes when the app ends (SIGTERM, SIGINT, SIGHUP);
 * a killed app leaves it behind, like a window whose process has ended. Copies under other names
 * are other apps. */
#include "windows.c"

static volatile sig_atomic_t stop;
static void quit(int sig) { stop = 1; }

int main(int argc, char **argv)
{
    char name[128], title[512] = "";
    const char *base = strrchr(argv[0], '/');
    COPY(name, base ? base + 1 : argv[0]);
    char *dot = strrchr(name, '.');
    if (dot && !strcasecmp(dot, ".exe")) *dot = 0;
    for (int i = 1; i < argc; i++)
        snprintf(title + strlen(title), sizeof title - strlen(title), "%s%s", i > 1 ? " " : "", argv[i]);
    for (char *c = title; *c; c++) if (*c == '\t' || *c == '\n') *c = ' ';
    if (!*title) COPY(title, name);

    sigset_t block, old;
    sigemptyset(&block);
    sigaddset(&block, SIGTERM); sigaddset(&block, SIGINT); sigaddset(&block, SIGHUP);
    sigprocmask(SIG_BLOCK, &block, &old);
    struct sigaction sa = { .sa_handler = quit };
    sigaction(SIGTERM, &sa, 0); sigaction(SIGINT, &sa, 0); sigaction(SIGHUP, &sa, 0);

    int pid = getpid();
    Desk *d = load(1);
    if (d->fd < 0) {
        fprintf(stderr, "%s: no stand-in desktop: REWINDOW_DESKTOP must name an existing file\n", name);
        return 1;
    }
    if (d->nw < MAXW) {
        int k = d->nw % 8;
        memmove(d->w + 1, d->w, d->nw++ * sizeof *d->w);
        Win *w = &d->w[0];
        memset(w, 0, sizeof *w);
        w->h = (H)pid << 4;
        w->pid = pid;
        COPY(w->cls, name);
        COPY(w->title, title);
        w->rc = (RC){ 80 + 40 * k, 60 + 40 * k, 880 + 40 * k, 660 + 40 * k };
    }
    save(d);
    done(d);

    while (!stop) sigsuspend(&old);

    d = load(1);
    for (int i = 0; i < d->nw; i++)
        if (d->w[i].pid == pid) { memmove(d->w + i, d->w + i + 1, (d->nw - i - 1) * sizeof *d->w); d->nw--; i--; }
    save(d);
    done(d);
    return 0;
}
