/*
 * Declares plain data types: point and window-placement structs of int fields, plus enums for
 * license states, elevated-app modes, launch kinds and window restore stages.
 */
namespace Rewindow;

internal struct POINT {
    public int X;
    public int Y;
}

internal struct WINDOWPLACEMENT {
    public int length;
    public int flags;
    public int showCmd;
    public POINT ptMinPosition;
    public POINT ptMaxPosition;
    public RECT rcNormalPosition;
}

internal enum LicenseState {
    Licensed,
    Trial,
    Expired
}

internal enum ElevatedAppsMode {
    Prompt,
    Normal,
    Skip
}

internal enum LaunchKind {
    Exe,
    Packaged,
    ExplorerFolder
}

/// <summary>
/// Members take values from zero upward, so an unset field of this type reads as Pending.
/// </summary>
internal enum WindowRestoreState {
    Pending,
    NeedsApproval,
    Launching,
    Placed,
    Missing,
    Skipped
}
