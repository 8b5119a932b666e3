/*
 * Main reads the first argument, lowercased, as a command and dispatches on it. Windowed commands
 * return before any console work: the tray, the settings form, the demo, the helper-task actions
 * and the off-screen renders used to check layouts. Console commands first attach to the parent
 * console, then run inside one try that logs any exception and returns 1. Exit codes are 0 for
 * success, 1 for failure or a missing snapshot, 2 for an unknown command and 3 when the license
 * refuses a restore. Restores are kept from overlapping by a named local mutex, and
 * WaitForSystemReady offers a blocking wait for a just-booted desktop.
 */
using System.Diagnostics;

namespace Rewindow;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // With no arguments the command is the empty string, which starts the tray.
        var cmd = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        // The optional file is the first later argument not starting with "--". For example,
        // "--restore --quiet a.json" gives "a.json", and "--restore --quiet" gives null.
        string? file = args.Skip(1).FirstOrDefault(a => !a.StartsWith("--"));

        // Only "--startup" sets the startup flag here, and RunTray may still set it on its own.
        if (cmd is "" or "--startup")
            return RunTray(cmd == "--startup");

        if (cmd == "--toggle-desktop-icons")
            return DesktopIcons.Toggle() ? 0 : 1;

        if (cmd == "--place-job")
            return ElevatedHelper.RunJob();

        if (cmd == "--settings")
        {
            // The callback given to the form ignores the settings it is handed.
            var form = new SettingsForm(Store.LoadSettings(), s => { });
            // A second argument that is not an integer is ignored, and the form opens on its
            // default page.
            if (args.Length > 1 && int.TryParse(args[1], out int page))
                form.ShowPage(page);
            Application.Run(form);
            return 0;
        }

        if (cmd == "--render-settings" && args.Length >= 3)          // <page> <png> — render a page off-screen for layout checks
        {
            using var f = new SettingsForm(Store.LoadSettings(), s => { });
            f.StartPosition = FormStartPosition.Manual;
            // The form is shown far off-screen so its handles are created and laid out without the
            // user seeing it.
            f.Location = new Point(-32000, -32000);
            f.ShowInTaskbar = false;
            f.Show();
            f.ShowPage(int.Parse(args[1]));
            // Pending messages are pumped both before and after the forced layout so that the
            // chosen page has settled before it is drawn.
            Application.DoEvents();
            f.PerformLayout();
            Application.DoEvents();
            using var full = new Bitmap(f.Width, f.Height);
            f.DrawToBitmap(full, new Rectangle(Point.Empty, f.Size));
            var o = f.PointToScreen(Point.Empty);
            // This converts the client origin from screen coordinates to an offset inside the
            // window bitmap, which crops off the title bar and borders. For example, with the
            // window at Left -32000 and the client origin at screen X -31992, the crop starts at X
            // 8.
            var cr = new Rectangle(o.X - f.Left, o.Y - f.Top, f.ClientSize.Width, f.ClientSize.Height);
            using var client = full.Clone(cr, full.PixelFormat);
            client.Save(args[2]);
            return 0;
        }

        if (cmd == "--render-menu" && args.Length >= 2)              // <png> — the tray menu, for layout checks
        {
            var preview = TrayApp.CreatePreviewMenu();
            preview.CreateControl();                                  // native window → proper theme/metrics
            preview.PerformLayout();
            // Passing Size.Empty asks for the menu's unconstrained preferred size.
            var mpref = preview.GetPreferredSize(Size.Empty);
            preview.Size = mpref;
            mpref = preview.Size;                                     // Mono widens it for the shortcut column, as when open
            using var mfull = new Bitmap(mpref.Width, mpref.Height);
            preview.DrawToBitmap(mfull, new Rectangle(Point.Empty, mpref));
            mfull.Save(args[1]);
            return 0;
        }

        if (cmd == "--render-overlay" && args.Length >= 4)           // <snapshot> <scene> <png>, for layout checks
            return RenderOverlay(args[1], args[2], args[3]);

        // Both arguments are passed to AdminSession.Run unchanged, and its result becomes the exit
        // code.
        if (cmd == "--admin-session" && args.Length >= 3)
            return AdminSession.Run(args[1], args[2]);

        if (cmd == "--install-helper")
            return ElevatedHelper.InstallTask();
        if (cmd == "--uninstall-helper")
            return ElevatedHelper.UninstallTask();

        if (cmd == "--demo")
        {
            var demoSnap = Store.Load(file);
            // A null from Store.Load means there is no snapshot to show, so the demo exits with 1.
            if (demoSnap == null) return 1;
            Application.Run(RestoreRunner.Demo(demoSnap, Store.LoadSettings()));
            return 0;
        }

        // everything below writes to the console, so attach to the parent's
        Native.AttachConsole(-1);   // ATTACH_PARENT_PROCESS
        // UTF-8 output lets characters such as "↳" and "…" in the listings print correctly.
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        Console.WriteLine();
        Log.EchoToConsole = true;

        var settings = Store.LoadSettings();

        // Every console command runs inside this try, so an exception is logged rather than
        // escaping Main.
        try
        {
            switch (cmd)
            {
                case "--save":
                {
                    var snap = WindowCapture.TakeSnapshot(settings);
                    // The save is given settings.HistoryCount, and the message falls back to
                    // Store.LatestPath when no file was named.
                    Store.Save(snap, settings.HistoryCount, file);
                    Console.WriteLine($"Saved {snap.Windows.Count} windows to {file ?? Store.LatestPath}");
                    return 0;
                }

                case "--license":
                {
                    // The key is chosen by the same rule as the file argument, so "--license
                    // --check KEY" still finds KEY.
                    var key = args.Skip(1).FirstOrDefault(a => !a.StartsWith("--"));
                    // "--check" counts wherever it appears in the arguments.
                    if (key != null && args.Contains("--check"))         // verify only — no state is written
                    {
                        var verified = License.Verify(key);
                        Console.WriteLine(verified == null ? "Not a valid key." : $"Valid key for {verified.Email}, issued {verified.Issued:yyyy-MM-dd} ({verified.Reference}).");
                        return verified == null ? 1 : 0;
                    }
                    if (key != null)
                    {
                        // Activate returns a problem message, or null on success. Success, like
                        // giving no key at all, falls through to print the current summary.
                        var problem = License.Activate(key);
                        if (problem != null)
                        {
                            Console.WriteLine(problem);
                            return 1;
                        }
                    }
                    Console.WriteLine(License.Current.Summary);
                    return 0;
                }

                case "--restore":
                {
                    var snap = Store.Load(file);
                    if (snap == null) { Console.WriteLine("No snapshot found."); return 1; }
                    // The snapshot is checked before the license, so a missing snapshot exits with
                    // 1 even when the trial has ended.
                    if (!License.Current.CanRestore)
                    {
                        Console.WriteLine("The ReWindow trial has ended. Buy a license (€12.99) at https://buy.example/rewindow, then: Rewindow.exe --license <key>");
                        return 3;
                    }
                    // "--quiet" is matched case-insensitively anywhere in the arguments. This
                    // path, or a disabled progress window, restores synchronously on this thread
                    // and holds the guard until the result has been printed.
                    if (args.Any(a => a.Equals("--quiet", StringComparison.OrdinalIgnoreCase)) || !settings.ShowProgressWindow)
                    {
                        using var lockGuard = AcquireRestoreGuard();
                        Console.WriteLine(new Restorer(snap, settings).Run());
                        return 0;
                    }

                    // restore with the progress window; the message loop ends once the restore is done and the window is gone
                    var ctx = new ApplicationContext();
                    // These locals are captured by the completion callback and by the form's event
                    // handlers. Together they end the message loop only after both the restore has
                    // finished and the window is closed or hidden, whichever happens last.
                    bool restoreDone = false;
                    RestoreOverlay? ui = null;
                    // If there is no window, or it is already gone when the restore completes, the
                    // loop is ended right here. Otherwise the form's handlers end it later.
                    void OnRestoreCompleted(RestoreResult result)
                    {
                        restoreDone = true;
                        if (result != null) Console.WriteLine(result);
                        if (ui == null || ui.IsDisposed || !ui.Visible) ctx.ExitThread();
                    }
                    ui = RestoreRunner.Start(snap, settings, waitForSystem: false, done: OnRestoreCompleted);
                    if (ui != null)
                    {
                        // Closing or hiding the window before the restore is done does nothing.
                        // The completion callback then sees the window gone and ends the loop
                        // itself.
                        ui.FormClosed += (_, _) => { if (restoreDone) ctx.ExitThread(); };
                        ui.VisibleChanged += (_, _) => { if (restoreDone && !ui.Visible) ctx.ExitThread(); };
                    }
                    // The context has no main form, so only an ExitThread call ends this loop.
                    Application.Run(ctx);
                    return 0;
                }

                case "--dry-run":
                {
                    var snap = Store.Load(file);
                    if (snap == null) { Console.WriteLine("No snapshot found."); return 1; }
                    // With DryRun set, the Restorer result still carries its counts, which the
                    // summary line then reports.
                    var r = new Restorer(snap, settings) { DryRun = true }.Run();
                    Console.WriteLine($"Dry run: {r.Placed} of {r.Total} saved windows matched to open windows, {r.Launched} launch(es) planned, {r.Missing} left.");
                    return 0;
                }

                case "--list":
                    // This lists a fresh capture of the open windows and writes nothing to disk.
                    Print(WindowCapture.TakeSnapshot(settings));
                    return 0;

                case "--show":
                {
                    var snap = Store.Load(file);
                    if (snap == null) { Console.WriteLine("No snapshot found."); return 1; }
                    Print(snap);
                    return 0;
                }

                case "--install":
                    TrayApp.SetAutostart(true);
                    Console.WriteLine("ReWindow will start with Windows.");
                    // The tray is started through Explorer, as RunTray does, so it doesn't inherit
                    // this process's elevation.
                    System.Diagnostics.Process.Start("explorer.exe", "\"" + AppPackage.LaunchPath + "\"")?.Dispose();
                    return 0;

                case "--uninstall":
                    TrayApp.SetAutostart(false);
                    Console.WriteLine("ReWindow will no longer start with Windows.");
                    return 0;

                default:
                    Console.WriteLine(Usage);
                    // The help flags print the usage and return 0, while any other unknown command
                    // returns 2.
                    return cmd is "-h" or "--help" or "/?" ? 0 : 2;
            }
        }
        catch (Exception ex)
        {
            Log.Write("Error: " + ex);
            return 1;
        }
    }

    // ---------------- tray app ----------------

    static int RunTray(bool startup)
    {
        // A launch that AppPackage reports as happening at startup counts the same as an explicit
        // "--startup".
        startup |= AppPackage.LaunchedAtStartup();
        // The tray doesn't run elevated, so the apps it launches don't inherit elevation:
        // relaunch non-elevated through Explorer. A startup launch is exempt.
        if (ProcessInfo.CurrentProcessElevated && !startup)
        {
            Log.Write("Started elevated: relaunching non-elevated via Explorer");
            Process.Start("explorer.exe", "\"" + AppPackage.LaunchPath + "\"")?.Dispose();
            return 0;
        }

        // The Local mutex allows one tray per session. It is held by the using declaration until
        // Application.Run returns, and a second instance sees created == false and exits quietly.
        using var single = new Mutex(true, @"Local\Rewindow.Tray", out bool created);
        if (!created) return 0;   // already running
        Log.Write($"Tray started{(startup ? " at logon" : "")} (elevated={ProcessInfo.CurrentProcessElevated})");

        Application.Run(new TrayApp(startup: startup));
        return 0;
    }

    /// <summary>
    /// Drives the restore overlay through a scripted fake restore and screenshots
    /// one scene, so the progress window can be checked without moving windows.
    /// </summary>
    static int RenderOverlay(string snapshotPath, string scene, string pngPath)
    {
        var snap = Store.Load(snapshotPath);
        if (snap == null) return 1;

        // Pump runs the message loop for about ms milliseconds, in steps of roughly 10 ms, so the
        // overlay's timers and animations move on between scene steps.
        void Pump(int ms) { var sw = Stopwatch.StartNew(); while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); } }
        var cts = new CancellationTokenSource();
        using var form = new RestoreOverlay(snap, cts, 0);
        form.StartPosition = FormStartPosition.Manual;
        // The overlay is shown off-screen for the same reason as the settings render.
        form.Location = new Point(-32000, -32000);
        form.Show();
        IRestoreObserver ui = form;

        // The sort key is 1 for desktop index 0 and 0 for everything else, so windows from every
        // other desktop come first, and each group is ordered by ZOrder.
        var ordered = snap.Windows.OrderBy(w => w.DesktopIndex == 0 ? 1 : 0).ThenBy(w => w.ZOrder).ToList();
        var elevated = ordered.Where(w => w.Elevated).ToList();
        var normal = ordered.Except(elevated).ToList();

        ui.OnStart(snap, snap.Monitors);
        foreach (var w in elevated) ui.OnState(w, WindowRestoreState.NeedsApproval);     // the admin windows wait for approval

        switch (scene)
        {
            case "restoring":                                                            // mid-flight: some placed, some reopening
                // The first normal.Count - 4 windows are placed now. With 10 normal windows, 6 are
                // placed here, 2 more after the pause below, and the last 2 are shown reopening.
                int partial = normal.Count - 2;
                foreach (var w in normal.Take(partial - 2)) ui.OnState(w, WindowRestoreState.Placed);
                break;

            case "approval":                                                             // just asking for the admin windows
                foreach (var w in normal) ui.OnState(w, WindowRestoreState.Placed);
                Pump(1200);
                ui.OnStatus($"Waiting for you: {elevated.Count} window(s) need administrator permission");
                ui.RequestAdminApproval(elevated, launchNeeded: true, res => { });
                Pump(900);
                return Capture();

            case "rewind":                                                               // finished, then rewinding
                foreach (var w in ordered) ui.OnState(w, WindowRestoreState.Placed);
                ui.OnFinished(new RestoreResult { Total = ordered.Count, Placed = ordered.Count });
                Pump(1500);
                form.StartRewind();
                Pump(1000);
                return Capture();

            default:                                                                     // finished
                foreach (var w in ordered) ui.OnState(w, WindowRestoreState.Placed);
                ui.OnFinished(new RestoreResult { Total = ordered.Count, Placed = ordered.Count, Launched = ordered.Count - 4 });
                Pump(1500);
                return Capture();
        }

        // rest of the "restoring" scene: two more placed, the remaining ones reopening
        Pump(1200);
        int partial2 = normal.Count - 2;
        foreach (var w in normal.Skip(partial2 - 2).Take(2)) ui.OnState(w, WindowRestoreState.Placed);
        var rest = normal.Skip(partial2).ToList();
        foreach (var w in rest) ui.OnState(w, WindowRestoreState.Launching);
        var name = Path.GetFileNameWithoutExtension(rest.Last().ExePath);
        // The status line prefers the executable's file description and keeps the bare file name
        // when the version info lookup throws or returns null.
        try { name = System.Diagnostics.FileVersionInfo.GetVersionInfo(rest.Last().ExePath).FileDescription ?? name; } catch { }
        ui.OnStatus($"Starting {name}…");
        Pump(260);                                                                       // scene lands ~1.4 s in
        return Capture();

        // Unlike the settings render, the capture keeps the whole window, including its frame.
        int Capture()
        {
            using var bmp = new Bitmap(form.Width, form.Height);
            form.DrawToBitmap(bmp, new Rectangle(Point.Empty, form.Size));
            bmp.Save(pngPath);
            return 0;
        }
    }

    // ---------------- helpers ----------------

    static void Print(Snapshot s)
    {
        Console.WriteLine($"Snapshot {s.SavedAt:yyyy-MM-dd HH:mm:ss}  (virtual desktop API: {VirtualDesktops.LayoutName ?? "n/a"})");
        foreach (var m in s.Monitors) Console.WriteLine("  monitor  " + m);
        foreach (var d in s.Desktops) Console.WriteLine($"  desktop  {d.Index + 1} {d.Name}");
        Console.WriteLine();
        // Windows are grouped by desktop index, then by the GDI name of their monitor.
        foreach (var w in s.Windows.OrderBy(w => w.DesktopIndex).ThenBy(w => w.MonitorGdiName))
        {
            // Any show command other than minimized or maximized is printed as "normal".
            var state = w.ShowCmd switch { Native.SW_SHOWMINIMIZED => "min", Native.SW_SHOWMAXIMIZED => "max", _ => "normal" };
            var desk = w.OnAllDesktops ? "all desktops" : $"desktop {w.DesktopIndex + 1}";
            // The monitor's friendly name is looked up by device path, with the saved GDI name
            // used when the snapshot has no match.
            var monName = s.Monitors.FirstOrDefault(m => m.DevicePath == w.MonitorDevicePath)?.FriendlyName ?? w.MonitorGdiName;
            Console.WriteLine($"  {desk,-12} {monName,-16} {state,-6} {w.NormalRect,-22} {(w.Elevated ? "[admin] " : "")}{w}");
            // For plain executables, Trim removes the trailing space left when there are no
            // cleaned arguments.
            var detail = w.Kind switch { LaunchKind.Packaged => "app " + w.Aumid, LaunchKind.ExplorerFolder => "explorer " + w.FolderPath, _ => (w.ExePath + " " + Launcher.CleanArguments(w)).Trim() };
            Console.WriteLine($"  {"",-12} ↳ {detail}");
        }
    }

    /// <summary>
    /// In this raw string literal, the indentation of the closing quotes is stripped from every
    /// line.
    /// </summary>
    const string Usage = """
        ReWindow — saves and restores open windows (apps, monitors, positions, virtual desktops)

          Rewindow.exe                 run in the tray (autosave)
          Rewindow.exe --startup       tray + restore the last layout if it predates this boot (used at logon)
          Rewindow.exe --save [file]   save the current layout
          Rewindow.exe --restore [file]  restore a layout (default: last saved)
          Rewindow.exe --dry-run [file]  show how a restore would match windows and what it would launch (changes nothing)
          Rewindow.exe --list          show the windows that would be saved
          Rewindow.exe --show [file]   show the contents of a saved layout
          Rewindow.exe --restore [file] --quiet   restore without the progress window
          Rewindow.exe --demo [file]   preview the progress window (doesn't touch any window)
          Rewindow.exe --install-helper  (admin) let Rewindow position admin windows without a UAC prompt
          Rewindow.exe --install       start with Windows (HKCU Run) and start the tray app
          Rewindow.exe --uninstall     stop starting with Windows
          Rewindow.exe --license [key]   show the license status, or enter a license key
          Rewindow.exe --license <key> --check   only check whether a key is valid
        """;

    // --- restore lock ------------------------------------------------------
    // Restores hold this mutex so that two of them can't run on top of each other.

    const string RestoreMutexName = @"Local\Rewindow.RestoreInProgress";

    /// <summary>Blocks, with time limits, until the machine is ready to restore into:
    /// shell up, virtual-desktop API warmed, monitors back, windows settled.</summary>
    public static void WaitForSystemReady(Snapshot snap, Settings settings, Action<string>? status = null)
    {
        static void Say(Action<string>? a, string s) => a?.Invoke(s);
        Say(status, "Waiting for Windows to finish starting…");
        // A negative startup delay is treated as zero.
        Thread.Sleep(Math.Max(0, settings.StartupDelaySeconds) * 1000);

        // Each wait below has its own cap and falls through when that cap runs out. The worst case
        // is therefore the delay, plus 60 s for the taskbar, 60 s for the desktop API, the monitor
        // wait and the settle cap.
        var deadline = DateTime.Now.AddSeconds(60);                   // wait for the taskbar
        while (DateTime.Now < deadline && Native.FindWindow("Shell_TrayWnd", null) == IntPtr.Zero)
            Thread.Sleep(1000);

        deadline = DateTime.Now.AddSeconds(60);                       // wait for the virtual-desktop API
        // A failed Init is followed by a Reset before the next attempt, two seconds later.
        while (DateTime.Now < deadline && !VirtualDesktops.Init()) { VirtualDesktops.Reset(); Thread.Sleep(2000); }

        Say(status, "Waiting for your monitors…");
        // The monitor wait polls every 2 s until as many monitors are attached as the snapshot
        // recorded, or until the configured number of seconds has passed.
        deadline = DateTime.Now.AddSeconds(settings.WaitForMonitorsSeconds);
        while (DateTime.Now < deadline && Monitors.GetAll().Count < snap.Monitors.Count) Thread.Sleep(2000);
        // Init is called again here only to report whether the desktop API is ready.
        Log.Write($"System ready: {Monitors.GetAll().Count}/{snap.Monitors.Count} monitors, desktops API {(VirtualDesktops.Init() ? "ok" : "unavailable")}");

        Say(status, "Waiting for Windows to finish reopening apps…");
        WaitForWindowsToSettle(settings);
    }

    /// <summary>
    /// Apps that start at logon reopen their own windows over a while, so waits for a quiet spell
    /// with no new app window (or the overall cap) before restoring.
    /// </summary>
    static void WaitForWindowsToSettle(Settings settings)
    {
        // A quiet period of zero or less turns the settle wait off entirely.
        if (settings.SettleQuietSeconds <= 0) return;
        var start = DateTime.Now;
        // The overall cap is never shorter than the quiet period itself.
        var deadline = start.AddSeconds(Math.Max(settings.SettleQuietSeconds, settings.SettleMaxSeconds));
        var seen = new HashSet<nint>();
        var lastAdded = start;
        while (DateTime.Now < deadline)
        {
            int added = 0;
            // Each window handle counts as new only the first time it is added to the set.
            Native.EnumWindows((h, _) => { if (WindowCapture.IsAppWindow(h, out var _) && seen.Add(h)) added++; return true; }, 0);
            // Windows found within the first second were already open, so they don't reset the
            // quiet clock. With SettleQuietSeconds 5 and no new windows, the loop ends about 5 s
            // in, while a window appearing at 8 s pushes the end to about 13 s.
            if (added > 0 && DateTime.Now > start.AddSeconds(1)) lastAdded = DateTime.Now;   // startup windows already existed at `start`
            if ((DateTime.Now - lastAdded).TotalSeconds >= settings.SettleQuietSeconds) break;
            Thread.Sleep(1000);
        }
        Log.Write($"Windows settled after {(DateTime.Now - start).TotalSeconds:0}s ({seen.Count} app windows open)");
    }

    public static IDisposable AcquireRestoreGuard()
    {
        // Waiting with no timeout blocks until any other restore releases the mutex.
        var m = new Mutex(false, RestoreMutexName);
        try { m.WaitOne(); }
        catch (AbandonedMutexException) { /* previous holder died; we now own it */ }
        // The returned guard releases and disposes the mutex, so callers should keep it in a using
        // block for the length of the restore.
        return new MutexGuard(m);
    }

    public static bool IsRestoreRunningElsewhere()
    {
        // If no process has created the mutex, no restore can be holding it.
        if (!Mutex.TryOpenExisting(RestoreMutexName, out var m)) return false;
        try
        {
            // A zero-timeout wait that fails means another holder owns the mutex. A successful
            // wait is released at once, so the probe leaves nothing held. Because a mutex is
            // reentrant, a thread that already holds the guard also succeeds here and gets false.
            if (!m.WaitOne(0)) return true;
            m.ReleaseMutex();
            return false;
        }
        catch (AbandonedMutexException) { m.ReleaseMutex(); return false; }   // previous holder died
        finally { m.Dispose(); }
    }

    private sealed class MutexGuard(Mutex m) : IDisposable
    {
        /// <summary>
        /// ReleaseMutex throws when the calling thread doesn't own the mutex. That error is
        /// swallowed so the handle is still disposed.
        /// </summary>
        public void Dispose() { try { m.ReleaseMutex(); } catch { } m.Dispose(); }
    }
}
