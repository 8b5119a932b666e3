namespace Rewindow;

// Placeholder until issue 8.
internal sealed class GlobalHotkey(Action pressed) : IDisposable
{
    public bool Set(string hotkey) => false;
    public void Dispose() { }
}

// Placeholder until issue 8.
internal static class DesktopIcons
{
    public static bool Toggle() => false;
    public static bool AreVisible() => true;
}

// Placeholder until issue 8.
internal static class TrayMenuRenderer
{
    public static void Apply(ContextMenuStrip menu) { }
}
