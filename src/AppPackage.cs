using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Rewindow;

/// The packaged (MSIX) build differs from the plain exe: it is started through its execution alias,
/// starts with Windows through its startup task, and cannot start itself elevated.
internal static class AppPackage
{
    /// The values of Windows.ApplicationModel.StartupTaskState.
    public enum StartupState { Disabled, DisabledByUser, Enabled, DisabledByPolicy, EnabledByPolicy }

    private const string StartupTaskId = "RewindowStartup";

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFamilyName(ref int length, StringBuilder? name);

    private static readonly string? FamilyName = GetFamilyName();

    private static string? GetFamilyName()
    {
        try
        {
            var length = 0;
            if (GetCurrentPackageFamilyName(ref length, null) != 122 /*ERROR_INSUFFICIENT_BUFFER*/) return null;
            var sb = new StringBuilder(length);
            return GetCurrentPackageFamilyName(ref length, sb) == 0 ? sb.ToString() : null;
        }
        catch (EntryPointNotFoundException) { return null; }   // Windows 7
    }

    public static bool IsPackaged => FamilyName != null;

    /// A packaged exe cannot be started by its path, only through its execution alias.
    public static string LaunchPath => IsPackaged
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\WindowsApps\Rewindow.exe")
        : Environment.ProcessPath ?? "Rewindow.exe";

    public static bool CanElevateSelf => !IsPackaged;

    /// The startup task starts the packaged app without arguments, shortly after sign-in.
    public static bool LaunchedAtStartup() =>
        IsPackaged && GetStartupState() is StartupState.Enabled or StartupState.EnabledByPolicy
                   && Environment.TickCount64 < 3 * 60 * 1000;

    /// Where Windows keeps the state of the package's startup task.
    private static string TaskKey =>
        $@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\SystemAppData\{FamilyName}\{StartupTaskId}";

    public static StartupState GetStartupState()
    {
        using var key = Registry.CurrentUser.OpenSubKey(TaskKey);
        return key?.GetValue("State") is int state ? (StartupState)state : StartupState.Disabled;
    }

    /// Turned off by the user in Windows, the task stays off: only Windows' own settings may turn it on again.
    public static StartupState SetStartup(bool enable)
    {
        var state = GetStartupState();
        if (state is StartupState.DisabledByUser or StartupState.DisabledByPolicy or StartupState.EnabledByPolicy)
            return state;
        using var key = Registry.CurrentUser.CreateSubKey(TaskKey)!;
        key.SetValue("State", (int)(enable ? StartupState.Enabled : StartupState.Disabled), RegistryValueKind.DWord);
        return GetStartupState();
    }
}
