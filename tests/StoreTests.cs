/*
 * Saves a snapshot holding a monitor, a named desktop and three windows of different launch kinds.
 * It then checks the history limit, and that Load brings each field back, with derived values such
 * as IdentityKey computed from the loaded data. Store.DataDir must lie under the test root, so the
 * test writes only there.
 */
namespace Rewindow.Tests;

public class StoreTests
{
    [Fact]
    public void SnapshotRoundTripsThroughLatestAndHistory()
    {
        Assert.StartsWith(TestEnvironment.Root, Store.DataDir);
        var desk = Guid.NewGuid();
        var snap = new Snapshot
        {
            SavedAt = new DateTime(2026, 1, 2, 3, 4, 5),
            Monitors = [new MonitorInfo { DevicePath = @"\\?\DISPLAY#A", GdiName = @"\\.\DISPLAY1", FriendlyName = "Left", Primary = true,
                Bounds = new RECT(0, 0, 1920, 1080), WorkArea = new RECT(0, 0, 1920, 1040) }],
            Desktops = [new DesktopInfo { Id = desk, Index = 0, Name = "Work" }],
            Windows =
            [
                new WindowInfo { Hwnd = 42, Title = "notes.txt - Editor", ExePath = "/apps/editor.exe", Arguments = "notes.txt", Kind = LaunchKind.Exe,
                    ShowCmd = 3, NormalRect = new RECT(10, 20, 810, 620), DesktopId = desk, DesktopIndex = 0, Elevated = true, ZOrder = 0 },
                new WindowInfo { Title = "Calculator", ExePath = "/apps/calc.exe", Aumid = "Microsoft.Calc!App", Kind = LaunchKind.Packaged, AppPinned = true, ZOrder = 1 },
                new WindowInfo { Title = "Docs", ExePath = "/apps/explorer.exe", FolderPath = @"C:\Docs", Kind = LaunchKind.ExplorerFolder, ShowCmd = 2, ZOrder = 2 },
            ],
        };

        if (Directory.Exists(Store.HistoryDir)) Directory.Delete(Store.HistoryDir, true);   // other tests save too
        // Three older snapshots, one to three days before snap, then snap itself. With a history
        // of two, only snap and the one a day older stay.
        for (var i = 0; i < 3; i++)
            Store.Save(new Snapshot { SavedAt = snap.SavedAt.AddDays(-1 - i) }, historyCount: 2);
        Store.Save(snap, historyCount: 2);

        var history = Store.History().ToList();
        Assert.Equal(2, history.Count);                               // the oldest fell off
        // History lists newest first, and each file name carries SavedAt to the second.
        Assert.EndsWith("snapshot-20260102-030405.json", history[0]);

        var back = Store.Load()!;
        Assert.Equal(snap.SavedAt, back.SavedAt);
        Assert.Equal(snap.Monitors[0].WorkArea, back.Monitors[0].WorkArea);
        Assert.Equal("Work", back.Desktops.Single().Name);
        Assert.Equal(0, back.Windows[0].Hwnd);                         // handles are not saved
        Assert.Equal(new RECT(10, 20, 810, 620), back.Windows[0].NormalRect);
        Assert.Equal(desk, back.Windows[0].DesktopId);
        Assert.Equal("exe:/apps/editor.exe", back.Windows[0].IdentityKey);
        // IdentityKey prefers the AUMID and lowercases the whole key.
        Assert.Equal("aumid:microsoft.calc!app", back.Windows[1].IdentityKey);
        Assert.True(back.Windows[1].OnAllDesktops);
        Assert.Equal(@"C:\Docs", back.Windows[2].FolderPath);
        Assert.Equal(LaunchKind.ExplorerFolder, back.Windows[2].Kind);
        // Loading the newest history file by its path gives back the full snapshot, all three
        // windows.
        Assert.Equal(3, Store.Load(history[0])!.Windows.Count);
    }
}
