namespace Rewindow;

/// <summary>
/// Background orchestration shared by the Restore dialog (and the in-app
/// "Try it now"): the optional system wait, the guard window, the
/// confirmation prompt and the restore itself — just without the file picker and
/// the final summary box.
/// </summary>
internal static class RestoreRunner
{
    public static RestoreOverlay? Start(Snapshot snap, Settings settings,
        bool waitForSystem, Action<RestoreResult?> done)
    {
        var cts = new CancellationTokenSource();
        // This is null when the progress window is off, so every overlay call below uses ?.
        RestoreOverlay? ui = settings.ShowProgressWindow
            ? new RestoreOverlay(snap, cts, settings.AutoCloseProgressSeconds)
            : null;
        ui?.Show();

        // Captured here on the calling thread so that done runs back on it. Without a current
        // context, a new WinForms one is used.
        var sync = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        // The restore (including its "Waiting for Windows to be ready…" notice)
        // runs off-thread; the guard window only ever goes up once Windows is
        // responsive, so the user is never told to wait while the machine lags
        // because of an overlay.
        var thread = new Thread(() =>
        {
            RestoreResult? result = null;
            try
            {
                if (waitForSystem) Program.WaitForSystemReady(snap, settings, t => ui?.OnStatus(t));
                // Taken only after the optional wait, and released when Run returns or throws.
                using var guard = Program.AcquireRestoreGuard();
                result = new Restorer(snap, settings, ui).Run(cts.Token);
            }
            catch (Exception ex)
            {
                Log.Write("Restore failed: " + ex);
                ui?.OnError(ex.Message);
            }
            finally
            {
                // done is always posted, even after a failure, and then receives null.
                sync.Post(_ => done(result), null);
            }
        }) { IsBackground = true, Name = "Restore" };
        // This must be set before Start, or it throws.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ui;
    }

    /// <summary>Dry run used by the settings "Try it now" — the real restore
    /// engine, watched by the real overlay, but nothing is launched.</summary>
    public static RestoreOverlay Demo(Snapshot snap, Settings settings)
    {
        var cts = new CancellationTokenSource();
        var ui = new RestoreOverlay(snap, cts, settings.AutoCloseProgressSeconds);
        ui.Show();
        new Thread(() =>
        {
            // The fixed seed makes every demo of the same snapshot show the same order, timings
            // and misses.
            var rnd = new Random(7);
            ui.OnStart(snap, snap.Monitors);
            ui.OnStatus("Looking for windows that are already open…");
            Thread.Sleep(1200);
            // Same flow as the real restore: the windows that would need
            // administrator permission ask first, up front — with a fake
            // helper that "approves" once you've looked at the list.
            var needsAdmin = snap.Windows.Where(w => w.Elevated).ToList();
            foreach (var w in needsAdmin) ui.OnState(w, WindowRestoreState.NeedsApproval);
            // Except also drops duplicate entries from the remaining list.
            var rest = snap.Windows.Except(needsAdmin).OrderBy(_ => rnd.Next()).ToList();
            int placed = 0, missing = 0, skipped = 0;
            void Replay(IEnumerable<WindowInfo> windows)
            {
                foreach (var w in windows)
                {
                    if (cts.IsCancellationRequested) return;
                    ui.OnState(w, WindowRestoreState.Launching);
                    ui.OnStatus("Starting " + Path.GetFileNameWithoutExtension(w.ExePath) + "…");
                    Thread.Sleep(rnd.Next(150, 450));
                    // About one window in twelve is shown as missing.
                    bool found = rnd.Next(12) != 0;
                    ui.OnState(w, found ? WindowRestoreState.Placed : WindowRestoreState.Missing);
                    if (found) placed++; else missing++;
                }
            }
            Replay(rest);
            if (needsAdmin.Count > 0 && !cts.IsCancellationRequested)
            {
                bool? approved = null;
                var answered = new ManualResetEventSlim();
                ui.OnStatus($"Waiting for you: {needsAdmin.Count} window(s) need administrator permission");
                ui.RequestAdminApproval(needsAdmin, launchNeeded: true, ok => { approved = ok; answered.Set(); });
                // Polling every 200 ms lets a cancel end the wait even if the approval callback
                // never fires.
                while (!answered.Wait(200) && !cts.IsCancellationRequested) { }
                if (approved == true) Replay(needsAdmin);
                else foreach (var w in needsAdmin) { ui.OnState(w, WindowRestoreState.Skipped); skipped++; }
            }
            // Windows skipped by a cancel land in no count, so Placed + Missing + Skipped can be
            // less than Total.
            ui.OnFinished(new RestoreResult { Total = snap.Windows.Count, Placed = placed, Missing = missing, Skipped = skipped });
        }) { IsBackground = true }.Start();
        return ui;
    }
}
