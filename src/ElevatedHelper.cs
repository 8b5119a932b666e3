namespace Rewindow;

// Placeholder until issue 5.
internal static class ElevatedHelper
{
    public static int InstallTask() => 1;
    public static int UninstallTask() => 1;
    public static bool IsTaskInstalled() => false;
    public static void Dispatch(Snapshot snap, List<(WindowInfo Saved, nint Hwnd)> items) { }
    public static int RunJob() => 1;
}
