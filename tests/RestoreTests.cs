/*
 * Runs Restorer end to end on the test desktop. Windows are captured, then closed or moved, and
 * the state file is checked after a restore, a dry run, a place-only run and a run that hands an
 * administrator window to the helper task. Fast settings cut the launch delay and the wait for
 * running apps. All these tests share Desktop.Collection because they write the one state file.
 */
using System.Diagnostics;

namespace Rewindow.Tests;

[Collection(Desktop.Collection)]
public class RestoreTests
{
    /// <summary>
    /// Monitor lines in the format Desktop writes: GDI name, device path, friendly name, bounds,
    /// work area and primary flag. Right sits directly right of Left.
    /// </summary>
    internal const string Left = "\\\\.\\DISPLAY1\tLEFT\tLeft\t0,0,1920,1080\t0,0,1920,1040\tprimary";
    internal const string Right = "\\\\.\\DISPLAY2\tRIGHT\tRight\t1920,0,3840,1080\t1920,0,3840,1040\t-";
    internal static Settings Fast() => new() { LaunchDelayMs = 100, WaitForRunningAppSeconds = 0 };

    [Fact]
    public void RestoreStartsWhatWasClosedAndPutsEveryWindowBackInOrder()
    {
        using var desktop = new Desktop(Left);
        var notepad = desktop.Start("notepad", @"""C:\docs\a.txt""");
        var editor = desktop.Start("editor");
        var viewer = desktop.Start("viewer");
        Desktop.Place(Desktop.Hwnd(editor), 1, new RECT(300, 200, 1100, 800));
        Desktop.Place(Desktop.Hwnd(viewer), 3, new RECT(100, 100, 900, 700));
        var snap = WindowCapture.TakeSnapshot(Fast());
        // Notepad is closed, so the restore must start it again with its argument. Editor and
        // viewer are moved so it has to put them back.
        Desktop.Stop(notepad);
        Desktop.Place(Desktop.Hwnd(editor), 1, new RECT(900, 500, 1700, 1000));
        Desktop.Place(Desktop.Hwnd(viewer), 1, new RECT(100, 100, 900, 700));

        var result = new Restorer(snap, Fast()).Run();

        Assert.Equal("3/3 windows placed, 1 apps launched, 0 not found", result.ToString());
        Assert.Equal(("normal", "300,200,1100,800"), Desktop.Where(editor));
        Assert.Equal("max", Desktop.Where(viewer).State);
        // Windows() lists topmost first, so titles in the snapshot's order show the z-order was
        // rebuilt.
        Assert.Equal(snap.Windows.Select(w => w.Title), Desktop.Windows().Select(f => f[7]));   // relaunched with its document, in the saved z-order
    }

    [Fact]
    public void DryRunMatchesByTitleOrDocumentAndLaunchesOnlyWhatIsMissing()
    {
        using var desktop = new Desktop(Left);
        desktop.Start("notepad", @"""C:\docs\a.txt""");
        desktop.Start("editor", "Draft");
        var notes = desktop.Start("editor", "Notes");
        var snap = WindowCapture.TakeSnapshot(Fast());
        snap.Windows.RemoveAll(w => w.Title == "Notes");
        var notepad = snap.Windows.Single(w => w.ExeName == "notepad.exe");
        notepad.Title = "a.txt - Notepad";                                      // same document: still the same window
        snap.Windows.Single(w => w.ExeName == "editor.exe").Title = "Report";   // other windows of the app are open: none taken, none started
        var viewer = new WindowInfo { Title = "Viewer", ExePath = notepad.ExePath.Replace("notepad", "viewer"), ZOrder = 2 };
        snap.Windows.Add(viewer);                                               // not running: started

        RestoreResult DryRun(Settings s) => new Restorer(snap, s) { DryRun = true }.Run();
        var r = DryRun(Fast());
        // Only notepad is placed; the editor renamed to Report takes no window.
        Assert.Equal((1, 1, 2), (r.Placed, r.Launched, r.Missing));
        Assert.Equal(3, Desktop.Windows().Count);                               // a dry run starts nothing
        Desktop.Stop(notes);
        Assert.Equal(2, DryRun(Fast()).Placed);                                 // the app's only window is taken

        var noViewer = Fast();
        // DoNotLaunch matches the exe name without regard to case.
        noViewer.DoNotLaunch.Add("VIEWER.EXE");
        Assert.Equal(0, DryRun(noViewer).Launched);
        // An elevated app is still launched under the default settings; ElevatedAppsMode.Skip
        // leaves it out.
        viewer.Elevated = true;
        Assert.Equal(1, DryRun(Fast()).Launched);
        Assert.Equal(0, DryRun(new Settings { ElevatedApps = ElevatedAppsMode.Skip }).Launched);
    }

    [Fact]
    public void PutBackMovesOnlyWindowsTheMonitorChangeDisplaced()
    {
        using var desktop = new Desktop(Left, Right);
        var notepad = desktop.Start("notepad");
        var editor = desktop.Start("editor");
        Desktop.Place(Desktop.Hwnd(notepad), 1, new RECT(2000, 100, 2800, 700));
        var snap = WindowCapture.TakeSnapshot(Fast());
        Desktop.Place(Desktop.Hwnd(notepad), 1, new RECT(100, 100, 900, 700));   // pushed to the other monitor
        Desktop.Place(Desktop.Hwnd(editor), 1, new RECT(500, 300, 1300, 900));   // moved by the user, same monitor

        // PlaceOnly moves a window only when the monitor it is on differs from the saved one.
        // Notepad was saved on Right and now lies on Left, while editor stayed on Left.
        var r = new Restorer(snap, Fast()) { PlaceOnly = true }.Run();

        Assert.Equal(1, r.Placed);
        Assert.Equal("2000,100,2800,700", Desktop.Where(notepad).Rect);
        Assert.Equal("500,300,1300,900", Desktop.Where(editor).Rect);
    }

    [Fact]
    public void TheHelperTaskPlacesAnAdministratorWindowThisProcessMayNotMove()
    {
        using var desktop = new Desktop(Left);
        var admin = desktop.Start("notepad", elevated: true);
        // The saved normal rectangle, as the state file shows it, which the helper task must put
        // back.
        var (_, saved) = Desktop.Where(admin);
        var snap = WindowCapture.TakeSnapshot(Fast());
        Desktop.Place(Desktop.Hwnd(admin), 1, new RECT(900, 500, 1700, 1000));
        Assert.Equal(1, RunProgram("--install-helper"));                        // needs an administrator
        Assert.Equal(0, RunProgram("--install-helper", elevated: true));

        Assert.Equal(1, new Restorer(snap, Fast()).Run().Placed);               // handed to the task (--place-job)

        // The task places the window on its own schedule, so the test polls the state file for up
        // to 30 seconds.
        Assert.True(Desktop.WaitFor(() => Desktop.Where(admin).Rect == saved, 30));
        Assert.Equal(0, RunProgram("--uninstall-helper"));
        Assert.False(ElevatedHelper.IsTaskInstalled());
    }

    /// Runs the built program, not the test runner's shadow copy, as a user would from a command prompt
    /// (an administrator one when elevated).
    private static int RunProgram(string arguments, bool elevated = false)
    {
        var info = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Rewindow.exe")}\" {arguments}") { UseShellExecute = false };
        // This variable makes the child count as an administrator process, as Desktop.Start does
        // for apps.
        if (elevated) info.EnvironmentVariables["REWINDOW_ELEVATED"] = "1";
        using var p = Process.Start(info)!;
        // ExitCode can only be read once the process has exited.
        p.WaitForExit();
        return p.ExitCode;
    }
}
