/*
 * Checks WindowCapture and its helpers against the test desktop. A two-monitor layout is captured,
 * holding app windows plus several windows that must be left out, and the saved fields are
 * compared. Command-line splitting, monitor matching, picking a monitor for a rectangle and the
 * layout fingerprint are then tested on their own. The capture test writes the shared state file,
 * so it runs in Desktop.Collection.
 */
namespace Rewindow.Tests;

[Collection(Desktop.Collection)]
public class CaptureTests
{
    const string LeftPath = @"\\?\DISPLAY#AAA0001#1&1&0&UID1#{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}";
    const string RightPath = @"\\?\DISPLAY#BBB0002#1&1&0&UID2#{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}";

    [Fact]
    public void CaptureKeepsOnlyAppWindowsWithTheirPlaceAndProcess()
    {
        // Each monitor line holds GDI name, device path, friendly name, then bounds and work area
        // as left,top,right,bottom, then primary or "-". The right monitor is 2560x1440, starting
        // at x 1920.
        using var desktop = new Desktop($@"\\.\DISPLAY1	{LeftPath}	Left	0,0,1920,1080	0,0,1920,1040	primary",
                                        $@"\\.\DISPLAY2	{RightPath}	Right	1920,0,4480,1440	1920,0,4480,1400	-");
        var notepad = desktop.Start("notepad");
        var editor = desktop.Start("editor", "\"my notes.txt\" -x");
        var viewer = desktop.Start("viewer");
        var gone = desktop.Start("viewer", "gone");
        gone.Kill();                                              // its window stays behind, its process is gone
        gone.WaitForExit();
        Desktop.Place(Desktop.Hwnd(notepad), 1, new RECT(2000, 100, 2600, 500));
        Desktop.Place(Desktop.Hwnd(editor), 3, new RECT(100, 100, 900, 700));
        Desktop.Place(Desktop.Hwnd(viewer), 2, new RECT(2100, 200, 2900, 800));
        var id = notepad.Id;
        // Windows 0x9001 to 0x9004 belong to notepad's live process but carry the hidden, tool,
        // owned and cloaked flags, and 0x9005 belongs to the test process itself. The assertions
        // below need each of them, and the killed process's window, left out.
        Desktop.Add("window", "0x9001", id, "x", "normal", "0,0,300,300", "hidden", "Hidden");
        Desktop.Add("window", "0x9002", id, "x", "normal", "0,0,300,300", "tool", "Tool");
        Desktop.Add("window", "0x9003", id, "x", "normal", "0,0,300,300", $"owner=0x{Desktop.Hwnd(notepad):x}", "Dialog");
        Desktop.Add("window", "0x9004", id, "x", "normal", "0,0,300,300", "cloaked=1", "Cloaked");
        Desktop.Add("window", "0x9005", Environment.ProcessId, "x", "normal", "0,0,300,300", "-", "Our own");

        var snap = WindowCapture.TakeSnapshot(new Settings());

        Assert.Equal([LeftPath, RightPath], snap.Monitors.Select(m => m.DevicePath));
        Assert.Equal(["Left", "Right"], snap.Monitors.Select(m => m.FriendlyName));
        Assert.True(snap.Monitors[0].Primary);
        Assert.Empty(snap.Desktops);                              // no virtual-desktop API here, and no failure
        Assert.Null(VirtualDesktops.LayoutName);
        Assert.NotNull(VirtualDesktops.LastError);
        // ToDictionary throws on a repeated exe name, so it also proves that the second viewer
        // window, whose process was killed, was not captured.
        var w = snap.Windows.ToDictionary(x => x.ExeName);
        Assert.Equal(["editor.exe", "notepad.exe", "viewer.exe"], w.Keys.OrderBy(k => k));
        Assert.Equal("my notes.txt -x", w["editor.exe"].Title);
        Assert.Equal("\"my notes.txt\" -x", w["editor.exe"].Arguments);
        Assert.EndsWith("/stubs/lib/apps/editor.exe", w["editor.exe"].ExePath);
        // ShowCmd uses the Win32 values: 1 normal, 2 minimized, 3 maximized. The maximized
        // editor's frame fills the left monitor's work area, not its normal rectangle.
        Assert.Equal((3, new RECT(0, 0, 1920, 1040), LeftPath), (w["editor.exe"].ShowCmd, w["editor.exe"].FrameRect, w["editor.exe"].MonitorDevicePath));
        Assert.Equal((1, new RECT(2000, 100, 2600, 500), RightPath), (w["notepad.exe"].ShowCmd, w["notepad.exe"].NormalRect, w["notepad.exe"].MonitorDevicePath));
        Assert.Null(w["notepad.exe"].Arguments);
        Assert.Equal((2, RightPath), (w["viewer.exe"].ShowCmd, w["viewer.exe"].MonitorDevicePath));   // minimized: where it comes back
        // With no virtual-desktop data, every window keeps the default index of -1.
        Assert.All(snap.Windows, x => Assert.Equal(-1, x.DesktopIndex));

        var settings = new Settings();
        settings.ExcludedProcesses.Add("viewer.exe");
        // Exclusion by exe name happens inside CaptureWindows, which here is given the monitors
        // and an empty desktop list directly.
        Assert.DoesNotContain(WindowCapture.CaptureWindows(settings, snap.Monitors, []), x => x.ExeName == "viewer.exe");
    }

    /// <summary>
    /// ArgumentsOf drops the exe, quoted or not, and trims the spaces around what follows. It gives
    /// null when nothing follows.
    /// </summary>
    [Theory]
    [InlineData(@"""C:\Program Files\App\app.exe"" --open ""a b.txt"" ", @"--open ""a b.txt""")]
    [InlineData(@"C:\Apps\app.exe  file.txt", "file.txt")]
    [InlineData(@"""C:\Program Files\App\app.exe""", null)]
    public void ArgumentsFollowTheExeQuotedOrNot(string commandLine, string? arguments) =>
        Assert.Equal(arguments, ProcessInfo.ArgumentsOf(commandLine));

    [Fact]
    public void MonitorsAreFoundAgainAndHoldRectangles()
    {
        static MonitorInfo M(string gdi, string path, int left, bool primary = false) =>
            new() { GdiName = gdi, DevicePath = path, Primary = primary, Bounds = new RECT(left, 0, left + 1920, 1080) };
        var now = new List<MonitorInfo> { M(@"\\.\DISPLAY2", "A", 0, true), M(@"\\.\DISPLAY3", "C", 1920) };

        // Device paths compare without regard to case, so "a" finds "A".
        Assert.Same(now[0], Monitors.Match(M(@"\\.\DISPLAY1", "a", 0), now));       // by device path, though its GDI name changed
        Assert.Same(now[1], Monitors.Match(M(@"\\.\DISPLAY3", "", 0), now));        // no path saved: by GDI name
        Assert.Null(Monitors.Match(M(@"\\.\DISPLAY9", "B", 0), now));

        // The rectangle spans x 1800 to 2400: 120 pixels overlap the first monitor and 480 the
        // second, so the second wins.
        Assert.Same(now[1], Monitors.FromRect(now, new RECT(1800, 0, 2400, 500)));  // most of it
        Assert.Same(now[1], Monitors.FromRect(now, new RECT(5000, 0, 5400, 500)));  // on none: the nearest
        Assert.Same(now[0], Monitors.FromRect(now, new RECT(-900, 0, -500, 500)));

        // The fingerprint is twelve lowercase hex characters and does not depend on list order. It
        // changes when a monitor's bounds move, here from x 1920 to 2000.
        var id = Monitors.Fingerprint(now);
        Assert.Matches("^[0-9a-f]{12}$", id);
        Assert.Equal(id, Monitors.Fingerprint([now[1], now[0]]));
        Assert.NotEqual(id, Monitors.Fingerprint([now[0], M(@"\\.\DISPLAY3", "C", 2000)]));
    }
}
