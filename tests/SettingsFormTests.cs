/*
 * Drives SettingsForm through its controls, found by name. Save writes settings.json and hands the
 * new Settings to the callback, while Cancel does neither. A hand-edited file with a wrong value
 * type loads as defaults and is not overwritten, and the license page shows the reason Activate
 * gives for a refused key.
 */
using System.Windows.Forms;

namespace Rewindow.Tests;

public class SettingsFormTests
{
    /// <summary>
    /// Searches nested controls too; Single fails the test if the name is missing or repeated.
    /// </summary>
    static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

    [Fact]
    public void SavedChangesComeBackFromSettingsJson()
    {
        Settings? handed = null;
        using var form = new SettingsForm(Store.LoadSettings(), s => handed = s);
        form.Show();
        Find<NumericUpDown>(form, "AutosaveIntervalSeconds").Value = 120;
        Find<CheckBox>(form, "RestoreAtLogon").Checked = false;
        Find<ComboBox>(form, "ElevatedApps").SelectedIndex = (int)ElevatedAppsMode.Skip;
        Find<TextBox>(form, "DesktopIconsHotkey").Text = "Ctrl+Alt+H";
        Find<TextBox>(form, "DoNotLaunch").Lines = ["cmd.exe", " ", " git.exe "];   // blank lines and spaces go
        Find<Button>(form, "Save").PerformClick();

        var back = Store.LoadSettings();
        Assert.Equal(120, back.AutosaveIntervalSeconds);
        Assert.False(back.RestoreAtLogon);
        Assert.Equal(ElevatedAppsMode.Skip, back.ElevatedApps);
        Assert.Equal("Ctrl+Alt+H", back.DesktopIconsHotkey);
        Assert.Equal(["cmd.exe", "git.exe"], back.DoNotLaunch);
        Assert.Equal(120, handed!.AutosaveIntervalSeconds);                          // the tray gets them too

        // A callback that throws fails the test if Cancel calls it.
        using var cancelled = new SettingsForm(back, _ => throw new InvalidOperationException());
        cancelled.Show();
        Find<NumericUpDown>(cancelled, "AutosaveIntervalSeconds").Value = 600;
        Find<Button>(cancelled, "Cancel").PerformClick();
        Assert.Equal(120, Store.LoadSettings().AutosaveIntervalSeconds);

        var text = File.ReadAllText(Store.SettingsPath);
        File.WriteAllText(Store.SettingsPath, text.Replace("120", "\"120\""));      // a slip made by hand: defaults for now,
        Assert.Equal(new Settings().AutosaveIntervalSeconds, Store.LoadSettings().AutosaveIntervalSeconds);
        Assert.Contains("\"120\"", File.ReadAllText(Store.SettingsPath));             // and the user's file stays
        // Writes the file back so later loads see the saved values again.
        File.WriteAllText(Store.SettingsPath, text);
    }

    [Fact]
    public void LicensePageShowsWhyAKeyWasRefused()
    {
        using var form = new SettingsForm(new Settings(), _ => { });
        form.Show();
        form.ShowPage(4);
        Find<TextBox>(form, "LicenseKey").Text = " AAAA-BBBB-CCCC ";
        Find<Button>(form, "Activate").PerformClick();

        // The form trims the spaces before activating, so its label matches the reason given for
        // the bare key.
        var reason = License.Activate("AAAA-BBBB-CCCC");
        Assert.NotNull(reason);
        Assert.Equal(reason, Find<Label>(form, "LicenseResult").Text);
    }
}
