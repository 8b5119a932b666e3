namespace Rewindow;

// Placeholder until issues 3 and 5.
internal static class Launcher
{
    public static string LaunchKey(WindowInfo w) => w.IdentityKey;
    /// The arguments the window's process was started with, as they would be passed again; packaged apps
    /// and folders are started by their identity and take none.
    public static string? CleanArguments(WindowInfo w) =>
        w.Kind != LaunchKind.Exe || string.IsNullOrWhiteSpace(w.Arguments) ? null : w.Arguments!.Trim();
    public static bool Launch(WindowInfo w, bool runAsAdmin, nint owner) => false;
    public static bool IsBackgroundProcess(string? commandLine) => false;
}
