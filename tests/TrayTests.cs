/*
 * Tests for the tray features. Each test opens a Desktop built from RestoreTests.Left, starts
 * named windows in it, and then drives the preview menu, the autosave timer, the desktop-icon
 * toggle with its hotkey, or the autostart entry. Store's history is read as a baseline before
 * acting, and results are checked against that count.
 */
using System.Windows.Forms;
using Microsoft.Win32;

namespace Rewindow.Tests;

[Collection(Desktop.Collection)]
public class TrayTests
{
    [Fact]
    public void MenuSavesPutsBackAndListsTheHistory()
    {
        using var desktop = new Desktop(RestoreTests.Left);
        var editor = desktop.Start("editor");
        var menu = TrayApp.CreatePreviewMenu();
        // Single throws if no item or more than one item has exactly this label, so a renamed or
        // duplicated menu entry fails the test.
        ToolStripMenuItem Item(string text) => menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);
        // History may already hold entries from earlier saves, so only growth past this count
        // proves the click saved.
        var saved = Store.History().Count();

        Item("Save layout now").PerformClick();
        Assert.True(Desktop.WaitFor(() => Store.History().Count() > saved, 10));
        var place = Desktop.Where(editor);
        Desktop.Place(Desktop.Hwnd(editor), 1, new RECT(600, 400, 1400, 1000));

        Item("Put windows back for this monitor setup").PerformClick();
        Assert.True(Desktop.WaitFor(() => Desktop.Where(editor) == place, 40));

        var history = Item("Restore from history");
        history.ShowDropDown();
        // The newest entry's label ends with its window count, and only the editor was running
        // when it was saved.
        Assert.EndsWith("—  1 windows", history.DropDownItems[0].Text);
        // The drop-down is capped at 20 entries: 25 saves show 20, and 3 saves show 3.
        Assert.Equal(Math.Min(20, Store.History().Count()), history.DropDownItems.Count);
        history.HideDropDown();
    }

    [Fact]
    public void AutosaveSkipsAnUnchangedLayout()
    {
        using var desktop = new Desktop(RestoreTests.Left);
        desktop.Start("viewer");
        Store.SaveSettings(new Settings { AutosaveIntervalSeconds = 10 });
        var tray = new TrayApp(startup: false);
        try
        {
            var before = Store.History().Count();
            // With a 10-second interval, the first tick should add exactly one entry within 15
            // seconds.
            Assert.True(Desktop.WaitFor(() => Store.History().Count() == before + 1, 15));
            Thread.Sleep(10500);                                                 // the next tick finds nothing new
            Assert.Equal(before + 1, Store.History().Count());
        }
        finally { tray.ExitThread(); }
    }

    [Fact]
    public void DesktopIconsToggleTheShellsIconView()
    {
        using var desktop = new Desktop(RestoreTests.Left);
        Assert.False(DesktopIcons.Toggle());                                    // no desktop window: nothing to toggle
        Desktop.Add("window", "0x110", 0, "Progman", "normal", "0,0,1920,1080", "-", "Program Manager");
        Desktop.Add("window", "0x111", 0, "SHELLDLL_DefView", "normal", "0,0,1920,1080", "parent=0x110", "");
        Desktop.Add("window", "0x112", 0, "SysListView32", "normal", "0,0,1920,1080", "parent=0x111", "FolderView");

        Assert.True(DesktopIcons.Toggle());
        Assert.False(DesktopIcons.AreVisible());
        // Field 6 of a window's state line carries its flags.
        Assert.Contains("hidden", Desktop.Windows().Single(f => f[3] == "SysListView32")[6]);
        Assert.True(DesktopIcons.Toggle());
        Assert.True(DesktopIcons.AreVisible());

        using var hotkey = new GlobalHotkey(() => DesktopIcons.Toggle());        // the tray's shortcut
        Assert.True(hotkey.Set("Ctrl+Alt+1"));
        // The state line records Ctrl+Alt as modifier flags 0x3 and the "1" key as 0x31.
        Assert.Contains(File.ReadAllLines(Desktop.StatePath), l => l.StartsWith("hotkey\t0x3\t0x31\t"));
    }

    [Fact]
    public void InstallWritesTheRunEntryAndUninstallRemovesIt()
    {
        TrayApp.SetAutostart(true);
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.EndsWith("\" --startup", (string)run!.GetValue("Rewindow")!);
        Assert.True(TrayApp.IsAutostartEnabled());
        TrayApp.SetAutostart(false);
        Assert.False(TrayApp.IsAutostartEnabled());
    }
}
