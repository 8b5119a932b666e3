using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Rewindow;

/// <summary>
/// System tray icon. Saves the layout of all windows every N seconds, offers a manual restore and
/// the most recent restore points.
/// </summary>
internal sealed class TrayApp : ApplicationContext
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "Rewindow";

    private readonly NotifyIcon _icon;
    private readonly System.Threading.Timer _timer;
    private readonly SynchronizationContext _ui;
    private Settings _settings;
    private bool _paused;
    private volatile bool _restoring;
    private DateTime _frozenUntil = DateTime.MinValue;
    private string? _lastSignature;
    private int _lastCount;
    private int _shrinkStreak;
    private readonly object _saveLock = new();
    private readonly ToolStripMenuItem _status = new("ReWindow") { Enabled = false };
    private readonly ToolStripMenuItem _desktopIcons = new("Hide desktop icons");
    private GlobalHotkey? _hotkey;
    private readonly ToolStripMenuItem _license = new("Buy ReWindow…");
    private volatile bool _balloonOpensLicense;
    private DateTime _lastLicenseReminder = DateTime.MinValue;
    private SettingsForm? _settingsForm;

    /// <summary>Shown when the startup entry has been switched off in Windows and the app therefore could not be launched by Windows.</summary>
    public const string StartupBlockedMessage =
        "Windows is keeping ReWindow from starting with Windows, because it was turned off in Windows. Turn it back on in Settings > Apps > Startup (or Task Manager > Startup apps).";
    private string _setup = "";
    private DateTime _displayFreezeUntil = DateTime.MinValue;
    private System.Threading.Timer? _setupCheck;
    private RestoreOverlay? _overlay;

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool SetProcessShutdownParameters(uint level, uint flags);

    public TrayApp(bool startup) : this(startup, preview: false) { }

    /// <summary>
    /// Builds the full menu without showing the icon, starting autosave or hooking system events.
    /// </summary>
    internal static ContextMenuStrip CreatePreviewMenu() => new TrayApp(false, preview: true)._icon.ContextMenuStrip!;

    private TrayApp(bool startup, bool preview)
    {
        // Falls back to a new WinForms context when the thread has none installed yet, so Post
        // always has a target.
        _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        _settings = Store.LoadSettings();
        var existing = SafeLoad();

        _icon = new NotifyIcon
        {
            Icon = CreateIcon(),
            Visible = !preview,
            Text = "ReWindow",
        };
        _icon.ContextMenuStrip = BuildMenu();
        if (preview)
        {
            // Only satisfies the readonly field. It never fires, and the return also skips every
            // system event hook and any restore.
            _timer = new System.Threading.Timer(_ => { }, null, Timeout.Infinite, Timeout.Infinite);
            return;
        }

        // Set aside the previous layout before this boot's own snapshots overwrite it.
        if (startup && existing != null && existing.SavedAt < BootTime())
        {
            try
            {
                File.Copy(Store.LatestPath, Store.PreviousSessionPath, true);
            }
            catch (Exception ex)
            {
                Log.Write("Keep previous session: " + ex.Message);
            }
        }

        SetProcessShutdownParameters(0x3FF, 0); // stop first when signing off
        // Seeded from the snapshot on disk so that the shrink guard works from the very first
        // autosave.
        _lastCount = existing?.Windows.Count ?? 0;
        _icon.DoubleClick += (_, _) => SaveNow(manual: true);
        _icon.BalloonTipClicked += (_, _) => { if (_balloonOpensLicense) OpenSettings(page: 4); };
        UpdateTooltip(existing);

        // Keyboard shortcut to show or hide the desktop icons.
        _hotkey = new GlobalHotkey(() => DesktopIcons.Toggle());
        ApplyHotkey(_settings);

        // A monitor setup change can announce several resizes in a row, so saving is held off for
        // a while and the setup is checked once it has settled.
        _setup = Monitors.Fingerprint(Monitors.GetAll());
        SystemEvents.DisplaySettingsChanging += (_, _) => _displayFreezeUntil = DateTime.Now.AddSeconds(30);
        SystemEvents.DisplaySettingsChanged += (_, _) => ScheduleSetupCheck(4000);
        SystemEvents.PowerModeChanged += (_, e) =>
        {
            if (e.Mode == PowerModes.Resume) ScheduleSetupCheck(8000);
        };
        SystemEvents.SessionEnding += (_, _) =>
        {
            // Sign-out or shutdown: whatever is on the screen now is being torn down.
            _frozenUntil = DateTime.Now.AddMinutes(5);
            Log.Write("Session ending: autosave frozen");
        };

        // The interval is at least 10 seconds, so a setting of 5 gives 10,000 ms.
        var intervalMs = Math.Max(10, _settings.AutosaveIntervalSeconds) * 1000;
        _timer = new System.Threading.Timer(_ => AutoSave(), null, intervalMs, intervalMs);

        // Remind the user before the trial runs out.
        if (startup)
        {
            var lic = License.Current;
            if (lic != null && lic.State == LicenseState.Trial && lic.TrialDaysLeft <= 3)
            {
                Balloon("ReWindow trial",
                        lic.Summary + ". Click here to buy a license (€12.99, once).",
                        opensLicense: true);
            }
        }

        // A snapshot from this boot cannot be a complete layout, since the other apps come back later.
        if (startup && _settings.RestoreAtLogon && existing != null && existing.SavedAt < BootTime())
        {
            Log.Write($"Logon restore: snapshot from {existing.SavedAt}, boot at {BootTime()}");
            StartRestore(existing, waitForSystem: true);
        }
    }

    /// <summary>
    /// Boot time is now minus the milliseconds since boot, so an uptime of 3,600,000 ms puts the
    /// boot one hour back. It is worked out again on each call, so two calls can differ by a few
    /// milliseconds.
    /// </summary>
    private static DateTime BootTime() =>
        DateTime.Now - TimeSpan.FromMilliseconds(Environment.TickCount64);

    /// <summary>A damaged file must not stop the app.</summary>
    private static Snapshot? SafeLoad(string? path = null)
    {
        try
        {
            return Store.Load(path);
        }
        catch (Exception ex)
        {
            Log.Write("Cannot read snapshot " + (path ?? Store.LatestPath) + ": " + ex.Message);
            return null;
        }
    }

    private void ApplyHotkey(Settings s)
    {
        // This returns when there is no hotkey or Set succeeded. Only an explicit false from Set
        // leads to the notice.
        if (_hotkey?.Set(s.DesktopIconsHotkey) != false) return;
        Log.Write("Shortcut " + s.DesktopIconsHotkey + " could not be registered");
        Balloon("Shortcut not available",
                s.DesktopIconsHotkey + " is already used by another app. Choose another one in Settings.");
    }

    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();
        _status.Text = StatusText(SafeLoad());
        menu.Items.Add(_status);
        _license.Click += (_, _) => OpenSettings(page: 4); // the licence page
        menu.Items.Add(_license);
        UpdateLicenseItem();
        menu.Items.Add(new ToolStripSeparator());

        menu.Items.Add("Save layout now", null, (_, _) => SaveNow(manual: true));
        menu.Items.Add("Restore last saved layout", null, (_, _) =>
        {
            var s = SafeLoad();
            if (s == null) { Balloon("Nothing to restore", "No snapshot saved yet."); return; }
            StartRestore(s, waitForSystem: false);
        });
        menu.Items.Add("Put windows back for this monitor setup", null, (_, _) =>
        {
            // The work must not block the menu.
            System.Threading.Tasks.Task.Run(() =>
            {
                // Uses the layout saved for these monitors, or else the latest snapshot of any
                // setup.
                var snap = Store.LoadForSetup(Monitors.Fingerprint(Monitors.GetAll())) ?? SafeLoad();
                if (snap == null)
                {
                    Balloon("Nothing to put back", "No layout saved for these monitors yet.");
                    return;
                }
                if (!CheckLicense(snap.Windows.Count, true))
                    return;
                var moved = PutBack(snap, all: true);
                Balloon("Windows put back", moved > 0
                    ? $"{moved} window{(moved == 1 ? "" : "s")} moved back."
                    : "Everything was already in place.");
            });
        });
        menu.Items.Add("Restore session from before last reboot", null, (_, _) =>
        {
            var s = SafeLoad(Store.PreviousSessionPath);
            if (s == null) { Balloon("Nothing to restore", "No previous session saved yet."); return; }
            StartRestore(s, waitForSystem: false);
        });

        // History, collapsed into a submenu or the menu becomes long and hard to leave.
        var history = new ToolStripMenuItem("Restore from history");
        history.DropDownItems.Add("(empty)");
        history.DropDownOpening += (_, _) =>
        {
            // Rebuilt on every opening, so new history appears without restarting. Unreadable
            // files are left out, and at most 20 entries are listed.
            history.DropDownItems.Clear();
            foreach (var path in Store.History().Take(20))
            {
                var snap = SafeLoad(path);
                if (snap == null) continue;
                var label = $"{snap.SavedAt:ddd dd MMM HH:mm:ss}  —  {snap.Windows.Count} windows";
                // Each item captures its own snapshot, since the foreach variable is new on each
                // pass.
                history.DropDownItems.Add(label, null, (_, _) => StartRestore(snap, waitForSystem: false));
            }
            if (history.DropDownItems.Count == 0)
                history.DropDownItems.Add("(empty)").Enabled = false;
        };
        menu.Items.Add(history);

        menu.Items.Add(new ToolStripSeparator());
        var pause = new ToolStripMenuItem("Pause autosave") { CheckOnClick = true };
        pause.CheckedChanged += (_, _) => _paused = pause.Checked;
        menu.Items.Add(pause);

        _desktopIcons.Click += (_, _) => DesktopIcons.Toggle();
        menu.Items.Add(_desktopIcons);
        menu.Opening += (_, _) =>
        {
            UpdateLicenseItem(); // straight after a purchase, without a restart
            _desktopIcons.Text = DesktopIcons.AreVisible() ? "Hide desktop icons" : "Show desktop icons";
            _desktopIcons.ShortcutKeyDisplayString = _settings.DesktopIconsHotkey;
        };
        _desktopIcons.ShortcutKeyDisplayString = _settings.DesktopIconsHotkey;

        // A demo of the restore animation, without changing anything.
        menu.Items.Add("Preview restore animation", null, (_, _) =>
        {
            var s = SafeLoad();
            if (s != null) RestoreRunner.Demo(s, _settings);
        });

        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Settings…", null, (_, _) => OpenSettings());
        menu.Items.Add("Open data folder", null, (_, _) => Open(Store.DataDir));
        menu.Items.Add("Open log", null, (_, _) => Open(Log.FilePath));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => ExitThread());

        TrayMenuRenderer.Apply(menu);
        return menu;
    }

    /// <summary>Hidden once a full licence is active. During the trial, and when it ended, it opens the licence page.</summary>
    private void UpdateLicenseItem()
    {
        var lic = License.Current;
        // Shown during the trial and after it ends, hidden only once licensed.
        _license.Visible = lic.State != LicenseState.Licensed;
        _license.Text = lic.State == LicenseState.Expired
            ? "Trial ended – buy ReWindow…"
            : "Buy ReWindow… (" + lic.Summary.ToLowerInvariant() + ")";
    }

    /// <summary>True while a restore may run. Otherwise shows a notice that opens the licence page: whatever was saved is kept, only the restore is locked.</summary>
    private bool CheckLicense(int windows, bool userAsked)
    {
        if (License.Current.CanRestore) return true;
        Log.Write($"Restore not started ({windows} windows): the trial has ended and there is no license");
        // It runs in the background, so it must not pop up a notice every time.
        if (!userAsked && DateTime.Now - _lastLicenseReminder < TimeSpan.FromHours(6))
            return false;
        _lastLicenseReminder = DateTime.Now;
        Balloon("Your ReWindow trial has ended",
                $"Your layout is still saved. Buy a license to bring back your {windows} window{(windows == 1 ? "" : "s")} – click here.",
                opensLicense: true);
        return false;
    }

    private static string StatusText(Snapshot? s) =>
        s == null ? "Nothing saved yet" : $"{s.Windows.Count} windows saved at {s.SavedAt:HH:mm}";

    private void OpenSettings(int page = 0)
    {
        if (_settingsForm != null && !_settingsForm.IsDisposed)
        {
            _settingsForm.ShowPage(page);
            _settingsForm.Activate();
            return;
        }
        _settingsForm = new SettingsForm(Store.LoadSettings(), saved =>
        {
            _settings = saved;
            // Same 10 second floor as at startup. Change restarts the countdown from now.
            var restartMs = Math.Max(10, saved.AutosaveIntervalSeconds) * 1000;
            _timer.Change(restartMs, restartMs);
            ApplyHotkey(saved);
        });
        _settingsForm.ShowPage(page);
        _settingsForm.Show();
        _settingsForm.Activate();
    }

    /// <summary>Opens a file or folder in its default app. Never surfaces a shell error to the user.</summary>
    private static void Open(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Write("Open " + path + ": " + ex.Message);
        }
    }

    // Unpackaged builds start with Windows through the Run registry entry; the packaged build uses
    // its startup task instead. --startup tells the app that it was launched at sign-in.
    public static bool IsAutostartEnabled()
    {
        if (AppPackage.IsPackaged)
            return AppPackage.GetStartupState() == AppPackage.StartupState.Enabled;
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        // Only a string value counts as enabled.
        return key?.GetValue(RunValue) is string;
    }

    public static bool SetAutostart(bool enable)
    {
        if (AppPackage.IsPackaged)
        {
            var state = AppPackage.SetStartup(enable);
            Log.Write($"Start with Windows: {enable} (startup task: {state})");
            // Turning startup off always counts as success. Turning it on counts only if the
            // startup task ends up Enabled.
            return !enable || state == AppPackage.StartupState.Enabled;
        }
        using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
        // Removes a Run value named RestoreApps if there is one. With false, a missing value
        // throws nothing.
        key.DeleteValue("RestoreApps", false);
        if (enable)
        {
            var path = Environment.ProcessPath;
            key.SetValue(RunValue, $"\"{path}\" --startup");
        }
        else key.DeleteValue(RunValue, false);
        Log.Write("Start with Windows: " + enable);
        return true;
    }

    /// <summary>Timer save: quiet, never shows a notice.</summary>
    private void AutoSave()
    {
        // While a layout is being restored (or shortly after) the windows are in flux, so saving now
        // would record a half-built layout as the snapshot to come back to.
        if (_paused || _restoring || DateTime.Now < _frozenUntil || DateTime.Now < _displayFreezeUntil)
            return;
        // Another copy is restoring the layout, so whatever is on screen at the moment is
        // mid-restore and must not become the new snapshot.
        if (Program.IsRestoreRunningElsewhere()) return;
        try { Save(manual: false); }
        catch (Exception ex) { Log.Write("Autosave failed: " + ex); }
    }

    /// <summary>Saves without blocking the menu.</summary>
    private void SaveNow(bool manual)
    {
        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                var s = Save(manual);
                if (s != null)
                    Balloon("Layout saved", $"{s.Windows.Count} windows on {s.Monitors.Count} monitors, {s.Desktops.Count} desktops.");
            }
            catch (Exception ex)
            {
                Log.Write("Save failed: " + ex);
                Balloon("Save failed", ex.Message);
            }
        });
    }

    private Snapshot? Save(bool manual)
    {
        lock (_saveLock)
        {
            var snap = WindowCapture.TakeSnapshot(_settings);
            // An empty capture writes nothing and leaves the counters alone.
            if (snap.Windows.Count == 0) return null;

            // A fast switch between apps can momentarily leave half the windows un-enumerable.
            // Do not let that overwrite a fuller layout.
            if (!manual && _lastCount >= 4 && snap.Windows.Count < _lastCount / 2)
            {
                _shrinkStreak++;
                if (_shrinkStreak < 3)
                {
                    Log.Write($"Window count dropped {_lastCount} → {snap.Windows.Count}; waiting to confirm");
                    return null;
                }
            }
            // Any capture that is not a drop, or a drop confirmed three times, clears the streak.
            _shrinkStreak = 0;

            var signature = Signature(snap);
            // Timer saves skip writing when nothing in the signature changed. Manual saves always
            // write.
            if (!manual && signature == _lastSignature)
                return snap; // nothing changed

            Store.Save(snap, _settings.HistoryCount);
            try
            {
                Store.SaveForSetup(snap);
            }
            catch (Exception ex)
            {
                Log.Write("Setup layout not saved: " + ex.Message);
            }
            _lastSignature = signature;
            _lastCount = snap.Windows.Count;
            UpdateTooltip(snap);
            return snap;
        }
    }

    /// <summary>A display change can come through as several messages, so the check waits until they have settled.</summary>
    private void ScheduleSetupCheck(int delayMs)
    {
        _displayFreezeUntil = DateTime.Now.AddSeconds(30);
        // Shares the save lock so that replacing the timer cannot race another call. Disposing the
        // pending timer means a burst of display messages ends in a single check, delayMs after
        // the last one.
        lock (_saveLock)
        {
            _setupCheck?.Dispose();
            _setupCheck = new System.Threading.Timer(_ => CheckSetup(), null, delayMs, Timeout.Infinite);
        }
    }

    private void CheckSetup()
    {
        try
        {
            var monitors = Monitors.GetAll();
            var now = Monitors.Fingerprint(monitors);
            Log.Write(now == _setup
                ? "Display change, same monitor setup: " + Monitors.Describe(monitors)
                : $"Monitor setup changed to {Monitors.Describe(monitors)} [{now}]");
            _setup = now;
            // Skipped during a restore, since the windows are already being moved.
            if (_settings.RearrangeOnDisplayChange && !_restoring)
            {
                var snap = Store.LoadForSetup(now);
                if (snap != null && CheckLicense(snap.Windows.Count, false))
                    PutBack(snap, all: false);
            }
        }
        catch (Exception ex)
        {
            Log.Write("Monitor change handling failed: " + ex.Message);
        }
        finally
        {
            // Keep autosave off a few more seconds while the windows settle.
            _displayFreezeUntil = DateTime.Now.AddSeconds(5);
        }
    }

    /// <summary>Moves windows back to their saved places. Quiet, no animation.</summary>
    private int PutBack(Snapshot snap, bool all)
    {
        var moved = 0;
        // The restorer runs on its own STA thread. Join blocks the caller, so this is called from
        // background threads, never from the menu's UI thread. moved is only read after Join, once
        // the thread has finished.
        var thread = new Thread(() =>
        {
            try
            {
                // The guard is held for the whole put-back so that other copies of the app see a
                // restore running.
                using var _ = Program.AcquireRestoreGuard();
                var r = new Restorer(snap, _settings) { PlaceOnly = true, PlaceAll = all };
                moved = r.Run().Placed;
            }
            catch (Exception ex) { Log.Write("Put back failed: " + ex); }
        }) { IsBackground = true, Name = "PutBack" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        return moved;
    }

    private static string Signature(Snapshot s) =>
        Monitors.Fingerprint(s.Monitors) + "\n" +
        string.Join("\n", s.Windows.Select(w => $"{w.IdentityKey}|{w.Title}|{w.ShowCmd}|{w.NormalRect}|{w.WindowRect}|{w.MonitorDevicePath}|{w.DesktopIndex}|{w.Pinned}|{w.AppPinned}"));

    private void UpdateTooltip(Snapshot? s)
    {
        var text = s == null ? "ReWindow – nothing saved yet" : $"ReWindow – {s.Windows.Count} windows, saved {s.SavedAt:HH:mm:ss}";
        // Callers include timer and pool threads, so the icon and menu are only touched through
        // the UI context.
        _ui.Post(_ =>
        {
            // The text is capped at 63 characters so the tooltip stays within the NotifyIcon text
            // limit.
            _icon.Text = text.Length > 63 ? text[..63] : text;
            _status.Text = StatusText(s);
        }, null);
    }

    private void Balloon(string title, string text, bool opensLicense = false) =>
        _ui.Post(_ =>
        {
            // Set when the balloon is shown, so a click always follows the most recent balloon,
            // even if an earlier one asked for the licence page.
            _balloonOpensLicense = opensLicense;
            // ShowBalloonTip rejects empty text, so a single space stands in for it.
            _icon.ShowBalloonTip(4000, title, string.IsNullOrEmpty(text) ? " " : text, ToolTipIcon.Info);
        }, null);

    private void StartRestore(Snapshot snap, bool waitForSystem)
    {
        // A second request while a restore is running only brings the overlay back. It never
        // starts another restore.
        if (_restoring) { _overlay?.Show(); return; }
        // A logon restore counts as background, so it falls under the 6 hour limit on notices.
        if (!CheckLicense(snap.Windows.Count, userAsked: !waitForSystem)) return;
        _restoring = true;
        _overlay = RestoreRunner.Start(snap, _settings, waitForSystem, result =>
        {
            _restoring = false;
            // Cleared so that the next autosave writes the restored layout even if it matches the
            // last signature.
            _lastSignature = null;
            UpdateTooltip(SafeLoad());
            // The balloon is skipped while the overlay is still showing the result.
            if (result != null && (_overlay == null || !_overlay.Visible))
                Balloon("Layout restored", result.ToString());
        });
    }

    protected override void ExitThreadCore()
    {
        _timer.Dispose();
        _hotkey?.Dispose();
        _icon.Visible = false;
        _icon.Dispose();
        base.ExitThreadCore();
    }

    internal static Icon CreateIcon(Size? size = null)
    {
        using var stream = typeof(TrayApp).Assembly.GetManifestResourceStream("Rewindow.ico")!;
        return new Icon(stream, size ?? SystemInformation.SmallIconSize);
    }
}
