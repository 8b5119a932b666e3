namespace Rewindow;

// Placeholder until issue 7.
internal sealed class SettingsForm : Form
{
    public SettingsForm(Settings settings, Action<Settings> saved) { }
    public void ShowPage(int page) { }
}
