/*
 * Lists the monitors attached now by collecting every monitor handle from Windows. For each one it
 * then reads the bounds, work area, primary flag and GDI name, plus the device interface path and
 * name of its active display device. Match finds a saved MonitorInfo again, and Fingerprint gives
 * a whole setup a stable short id. FromRect picks the monitor a saved rectangle belongs to, ranked
 * by Overlap, then Distance, then the primary flag.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Rewindow;

/// The monitors attached now, and how a saved monitor is found again after a reboot or a dock change.
internal static class Monitors
{
    private const uint EDD_GET_DEVICE_INTERFACE_NAME = 1;
    private const int DISPLAY_DEVICE_ACTIVE = 1;
    private const int MONITORINFOF_PRIMARY = 1;

    public static List<MonitorInfo> GetAll()
    {
        var handles = new List<nint>();
        // Handles are only collected inside the callback; they are queried afterwards, outside the
        // enumeration.
        EnumDisplayMonitors(0, 0, (h, _, _, _) => { handles.Add(h); return true; }, 0);
        var list = new List<MonitorInfo>();
        foreach (var h in handles)
        {
            // cbSize must hold the struct's size so that GetMonitorInfo fills the extended form,
            // which includes the device name. A monitor for which the call fails is left out of
            // the list.
            var mi = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
            if (!GetMonitorInfo(h, ref mi))
                continue;
            var m = new MonitorInfo
            {
                GdiName = mi.szDevice, FriendlyName = mi.szDevice, Primary = (mi.dwFlags & MONITORINFOF_PRIMARY) != 0,
                Bounds = mi.rcMonitor, WorkArea = mi.rcWork
            };
            // The GDI name can move to another monitor after a reboot; the device interface path stays.
            var dd = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
            // With the GDI name as the device, each index walks the monitors on that display
            // output. The first active one supplies the path and name; without one, FriendlyName
            // stays the GDI name.
            for (uint i = 0; EnumDisplayDevices(mi.szDevice, i, ref dd, EDD_GET_DEVICE_INTERFACE_NAME); i++)
            {
                if ((dd.StateFlags & DISPLAY_DEVICE_ACTIVE) == 0)
                    continue;
                m.DevicePath = dd.DeviceID;
                m.FriendlyName = dd.DeviceString;
                break;
            }
            list.Add(m);
        }
        return list;
    }

    /// The same monitor now: by device path, else by GDI name, else none.
    public static MonitorInfo? Match(MonitorInfo saved, List<MonitorInfo> now) =>
        now.FirstOrDefault(m => saved.DevicePath != "" && string.Equals(m.DevicePath, saved.DevicePath, StringComparison.OrdinalIgnoreCase))
        ?? now.FirstOrDefault(m => string.Equals(m.GdiName, saved.GdiName, StringComparison.OrdinalIgnoreCase));

    /// A short, file-name-safe id of a monitor setup: the same monitors in the same places give the same id,
    /// in whatever order Windows lists them.
    public static string Fingerprint(List<MonitorInfo> monitors)
    {
        // Entries are sorted by ordinal text before joining, so the order in which Windows lists
        // the monitors does not change the id. A monitor with no device path falls back to its GDI
        // name.
        var key = string.Join("|", monitors
            .Select(m => $"{(m.DevicePath != "" ? m.DevicePath : m.GdiName).ToLowerInvariant()}@{m.Bounds.Left},{m.Bounds.Top},{m.Bounds.Right},{m.Bounds.Bottom}")
            .OrderBy(s => s, StringComparer.Ordinal));
        // Keeps the first 12 hex digits of the SHA-256 hash, lower-cased: 6 bytes of it.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 12).ToLowerInvariant();
    }

    /// The monitor showing most of the rectangle; the nearest (then the primary) when none shows any of it.
    public static MonitorInfo? FromRect(List<MonitorInfo> monitors, RECT r) =>
        monitors.OrderByDescending(m => Overlap(m.Bounds, r)).ThenBy(m => Distance(m.Bounds, r)).ThenByDescending(m => m.Primary).FirstOrDefault();

    /// <summary>
    /// A monitor without an active device entry is listed under its GDI name, because GetAll leaves
    /// FriendlyName at szDevice.
    /// </summary>
    public static string Describe(List<MonitorInfo> monitors) =>
        monitors.Count == 0 ? "no monitors"
            : string.Join(", ", monitors.Select(m => $"{m.FriendlyName} {m.Bounds.Width}x{m.Bounds.Height}{(m.Primary ? " (primary)" : "")}"));

    /// <summary>
    /// Multiplies the width and height of the intersection, each clamped at 0, as a long. For
    /// example, (0,0,1920,1080) and (1800,100,2100,400) share 120 by 300, which gives 36000.
    /// </summary>
    private static long Overlap(RECT a, RECT b) =>
        (long)Math.Max(0, Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left)) * Math.Max(0, Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top));

    private static long Distance(RECT m, RECT r)
    {
        // Computes the squared distance from the rectangle's centre to the monitor, which is 0
        // when the centre lies inside. Squaring keeps the order without a square root: a centre at
        // (2500,500) against a right edge of 1920 gives 580² = 336400.
        long x = (r.Left + r.Right) / 2, y = (r.Top + r.Bottom) / 2;
        var dx = x < m.Left ? m.Left - x : x > m.Right ? x - m.Right : 0;
        var dy = y < m.Top ? m.Top - y : y > m.Bottom ? y - m.Bottom : 0;
        return dx * dx + dy * dy;
    }

    private delegate bool MonitorEnumProc(nint monitor, nint hdc, nint rect, nint data);

    /// <summary>
    /// The field order and the 32-character name buffer follow the Win32 MONITORINFOEX layout, so
    /// marshalling fills the struct in place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEX
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public int dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice;
    }

    /// <summary>
    /// Setting cb to the marshalled size tells EnumDisplayDevices which layout to fill; each string
    /// is a fixed buffer inside the struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc callback, nint data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetMonitorInfoW")]
    private static extern bool GetMonitorInfo(nint monitor, ref MONITORINFOEX info);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "EnumDisplayDevicesW")]
    private static extern bool EnumDisplayDevices(string device, uint index, ref DISPLAY_DEVICE info, uint flags);
}
