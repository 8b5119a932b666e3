namespace Rewindow;

// Placeholder until issue 5.
internal static class AppPackage
{
    public enum StartupState { Disabled, Enabled }
    public static bool IsPackaged => false;
    public static string LaunchPath => Environment.ProcessPath ?? "";
    public static bool CanElevateSelf => false;
    public static bool LaunchedAtStartup() => false;
    public static StartupState GetStartupState() => StartupState.Disabled;
    public static StartupState SetStartup(bool enable) => StartupState.Disabled;
}
