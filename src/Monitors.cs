namespace Rewindow;

// Placeholder until issue 3.
internal static class Monitors
{
    public static List<MonitorInfo> GetAll() => [];
    public static MonitorInfo? Match(MonitorInfo saved, List<MonitorInfo> now) => null;
    public static string Fingerprint(List<MonitorInfo> monitors) => "none";
    public static MonitorInfo? FromRect(List<MonitorInfo> monitors, RECT r) => null;
    public static string Describe(List<MonitorInfo> monitors) => "";
}
