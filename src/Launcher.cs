namespace Rewindow;

// Placeholder until issues 3 and 5.
internal static class Launcher
{
    public static string LaunchKey(WindowInfo w) => w.IdentityKey;
    public static string? CleanArguments(WindowInfo w) => w.Arguments;
    public static bool Launch(WindowInfo w, bool runAsAdmin, nint owner) => false;
    public static bool IsBackgroundProcess(string? commandLine) => false;
}
