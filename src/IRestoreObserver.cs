/*
 * Holds a restore's counters, with a one-line text summary, and declares the callbacks an observer
 * gets for start, per-window state, status text, completion and admin approval.
 */
namespace Rewindow;

sealed class RestoreResult
{
    public int Total, Placed, Launched, Missing, Skipped;
    public List<string> MissingWindows = [];
    /// <summary>
    /// For Placed 3, Total 5, Launched 1, Missing 2 and Skipped 0 this gives "3/5 windows placed, 1
    /// apps launched, 2 not found", because the skipped part is added only when Skipped is above
    /// zero.
    /// </summary>
    public override string ToString() =>
        $"{Placed}/{Total} windows placed, {Launched} apps launched, {Missing} not found" +
        (Skipped > 0 ? $", {Skipped} skipped" : "");
}

/// <summary>
/// Receives a stable view of restoration state to render.
/// </summary>
interface IRestoreObserver
{
    void OnStart(Snapshot snapshot, IReadOnlyList<MonitorInfo> currentMonitors);
    void OnState(WindowInfo window, WindowRestoreState state);
    void OnStatus(string text);
    void OnFinished(RestoreResult result);
    void RequestAdminApproval(IReadOnlyList<WindowInfo> windows, bool launchNeeded, Action<bool> decide);
    nint OwnerWindow { get; }
}
