using System.Collections.Generic;

namespace Rewindow;

// Single source of truth for all tunable behaviour (settings.json, defaults below).
internal sealed class Settings
{
    /// <summary>
    /// No initializer, so unless settings.json sets it this is the enum's zero member rather than a
    /// chosen default.
    /// </summary>
    public ElevatedAppsMode ElevatedApps { get; set; }

    public int AutosaveIntervalSeconds { get; set; } = 30;
    public bool RestoreAtLogon { get; set; } = true;

    // Boot / display timing
    public int StartupDelaySeconds { get; set; } = 15;   // settle time after logon before acting
    public int WaitForMonitorsSeconds { get; set; } = 60; // max wait for expected monitors at startup
    public int SettleQuietSeconds { get; set; } = 10;    // live path: wait for display changes to quiet
    public int SettleMaxSeconds { get; set; } = 90;      // live path: give up waiting for quiet after this
    public int WaitForRunningAppSeconds { get; set; } = 15; // max wait for an expected app to start before launching another.
    /// <summary>
    /// Seconds. The default of 120 is above both WaitForMonitorsSeconds (60) and SettleMaxSeconds
    /// (90).
    /// </summary>
    public int RestoreTimeoutSeconds { get; set; } = 120; // hard ceiling for any single restore
    /// <summary>
    /// Milliseconds, unlike the timings above, which are in seconds; 400 means 0.4 s.
    /// </summary>
    public int LaunchDelayMs { get; set; } = 400;
    public bool CreateMissingDesktops { get; set; } = true;

    /// <summary>
    /// A count of entries, not a time span.
    /// </summary>
    public int HistoryCount { get; set; } = 30;

    // Processes (exe names) never captured or restored — the gather-apps-onscreen setup windows and
    // other throwaway UI that would otherwise flood a restore. Match any window owned by a listed
    // process, regardless of title (so "NVIDIA Share" windows like Error Report are all skipped).
    // Case-insensitive; overwrite settings.json with your own exe names to change the list. No wildcards.
    public List<string> ExcludedProcesses { get; set; } = new()
    {
        "ShellExperienceHost.exe", "StartMenuExperienceHost.exe",
        "SearchApp.exe", "SearchHost.exe", "SearchUI.exe", "TextInputHost.exe", "LockApp.exe", "SystemSettingsBroker.exe",
        "Widgets.exe", "ScreenClippingHost.exe", "rundll32.exe", "dllhost.exe", "consent.exe", "LogonUI.exe", "CredentialUIBroker.exe",
        "PickerHost.exe", "GameBar.exe", "XboxGameBarWidgets.exe", "NVIDIA Share.exe", "Taskmgr.exe", "msiexec.exe", "setup.exe",
    };

    // When the system warns that windows were "rearranged based on monitor changes", one-shot restore
    // their snapshot. Windows emits that event on EVERY display change (toggling one off and back on
    // yields two), but it is the only place a pure disable-then-enable window layout mutation is
    // observable, so the re-enable is deferred ~5s and only acted on when no second OS change followed.
    public bool RearrangeOnDisplayChange { get; set; } = true;

    // Global hotkey to toggle the Windows desktop-icon layer (used for desktops that auto_capture
    // hides — the "Desktop icons off" — and to bring them back). Format: [Ctrl+][Alt+][Shift+]X.
    public string DesktopIconsHotkey { get; set; } = "Ctrl+Alt+D";

    // Progress window shown during a live-path restore; closes after AutoCloseProgressSeconds.
    public bool ShowProgressWindow { get; set; } = true;
    /// <summary>
    /// Seconds. It only matters when ShowProgressWindow is true.
    /// </summary>
    public int AutoCloseProgressSeconds { get; set; } = 8;

    // Never (re)spawn these exes on the restore path — console/throwaway apps that keep re-appearing
    // as blank CMD/WSL windows even though we do not capture them. Adopting an ALREADY-RUNNING one
    // (by its window title) is still allowed; only the mismatched launch-fallback is skipped. Case-
    // insensitive; overwrite settings.json to change. No wildcards.
    public List<string> DoNotLaunch { get; set; } = new()
{
    "cmd.exe", "powershell.exe", "pwsh.exe",
    "wscript.exe", "cscript.exe", "mshta.exe",
    "wsl.exe", "bash.exe",
    "python.exe", "pythonw.exe", "node.exe",
    "conhost.exe", "OpenConsole.exe"
};
}
