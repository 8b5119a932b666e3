using System.Diagnostics;
using System.Windows.Forms;

namespace Rewindow.Tests;

[Collection(Desktop.Collection)]
public class OverlayTests
{
    [Fact]
    public void ProgressWindowFollowsARealRestoreToItsSummaryAndClosesItself()
    {
        using var desktop = new Desktop(RestoreTests.Left);
        var notepad = desktop.Start("notepad");
        desktop.Start("editor");
        // The snapshot holds both windows. Stopping notepad afterwards leaves one app for the
        // restore to launch.
        var snap = WindowCapture.TakeSnapshot(RestoreTests.Fast());
        Desktop.Stop(notepad);
        var settings = RestoreTests.Fast();
        // A 1 s auto-close lets the overlay dispose well within the 90 s wait.
        settings.AutoCloseProgressSeconds = 1;

        // Mono's WinForms context posts to the first thread that made a window, maybe another test's: done may come on any thread.
        SynchronizationContext.SetSynchronizationContext(new AnyThread());
        RestoreResult? result = null;
        var done = false;   // set from another thread
        var ui = RestoreRunner.Start(snap, settings, waitForSystem: false, r => { result = r; done = true; })!;
        // Waits for both the callback and the overlay's own close, since they may finish in either
        // order.
        Desktop.WaitFor(() => done && ui.IsDisposed, 90);

        Assert.NotEqual(0, ui.OwnerWindow);                                     // the restore asked its window
        Assert.Equal("2/2 windows placed, 1 apps launched, 0 not found", result?.ToString());
        Assert.True(ui.IsDisposed);                                             // summary shown, then closed by itself
    }

    [Fact]
    public void CancellingStopsTheRestore()
    {
        using var desktop = new Desktop(RestoreTests.Left);
        var editor = desktop.Start("editor");
        var snap = WindowCapture.TakeSnapshot(RestoreTests.Fast());
        // Maximizing the editor gives the restore a change to undo before it is cancelled.
        Desktop.Place(Desktop.Hwnd(editor), 3, new RECT(0, 0, 10, 10));
        var cts = new CancellationTokenSource();
        using var ui = new RestoreOverlay(snap, cts, 0);
        ui.Show();

        var clock = Stopwatch.StartNew();
        var restore = Task.Run(() => new Restorer(snap, RestoreTests.Fast(), ui).Run(cts.Token));
        // The cancel falls inside the restore's watch period, after the editor has been placed.
        cts.CancelAfter(1500);                                                  // what the window's Cancel does
        Desktop.WaitFor(() => restore.IsCompleted, 60);

        Assert.True(clock.Elapsed.TotalSeconds < 10, "a restore watches its windows for 20 s unless cancelled");
        // Cancelling does not undo work already done, so the one placement still counts.
        Assert.Equal(1, restore.Result.Placed);
    }

    /// Not replaced by WinForms' own context, as a plain SynchronizationContext would be.
    private sealed class AnyThread : SynchronizationContext;
}
