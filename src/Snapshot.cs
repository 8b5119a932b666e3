using System.Text.Json.Serialization;

namespace Rewindow;

/// One saved layout: the monitors, the virtual desktops and every app window, as Store keeps it.
internal sealed class Snapshot
{
    public DateTime SavedAt { get; set; }
    public List<MonitorInfo> Monitors { get; set; } = [];
    public List<DesktopInfo> Desktops { get; set; } = [];
    public List<WindowInfo> Windows { get; set; } = [];
}

internal sealed class DesktopInfo
{
    public Guid Id { get; set; }
    public int Index { get; set; }
    public string Name { get; set; } = "";
}

internal sealed class MonitorInfo
{
    /// Stable across reboots and port changes, unlike the GDI name.
    public string DevicePath { get; set; } = "";
    public string GdiName { get; set; } = "";
    public string FriendlyName { get; set; } = "";
    public bool Primary { get; set; }
    public RECT Bounds { get; set; }
    public RECT WorkArea { get; set; }

    public override string ToString() =>
        $"{FriendlyName} ({GdiName}) {Bounds.Width}x{Bounds.Height} at {Bounds.Left},{Bounds.Top}{(Primary ? " primary" : "")}";
}

/// The Win32 RECT, laid out as user32 expects it.
internal record struct RECT(int Left, int Top, int Right, int Bottom)
{
    [JsonIgnore] public readonly int Width => Right - Left;
    [JsonIgnore] public readonly int Height => Bottom - Top;
    public override readonly string ToString() => $"({Left},{Top} {Width}x{Height})";
}

internal sealed class WindowInfo
{
    /// Only valid while the window lives, so never saved.
    [JsonIgnore] public nint Hwnd { get; set; }
    public string Title { get; set; } = "";
    public string ClassName { get; set; } = "";
    public string ExePath { get; set; } = "";
    public string? CommandLine { get; set; }
    public string? Arguments { get; set; }
    public bool Elevated { get; set; }
    public int ProcessId { get; set; }
    /// 0 is the topmost window.
    public int ZOrder { get; set; }
    public LaunchKind Kind { get; set; }
    public string? FolderPath { get; set; }
    public string? Aumid { get; set; }
    public int ShowCmd { get; set; }
    /// The restored position, in workspace coordinates.
    public RECT NormalRect { get; set; }
    public int PlacementFlags { get; set; }
    public RECT FrameRect { get; set; }
    public RECT WindowRect { get; set; }
    /// Snapped or otherwise arranged: what is on screen is not its normal position.
    public bool Arranged { get; set; }
    public string MonitorDevicePath { get; set; } = "";
    public string MonitorGdiName { get; set; } = "";
    public Guid? DesktopId { get; set; }
    public int DesktopIndex { get; set; } = -1;
    public bool Pinned { get; set; }
    public bool AppPinned { get; set; }

    /// The same app, however it was started; matches the keys Restorer.RunningIdentities builds.
    [JsonIgnore] public string IdentityKey => (Aumid != null ? "aumid:" + Aumid : "exe:" + ExePath).ToLowerInvariant();
    [JsonIgnore] public string ExeName => Path.GetFileName(ExePath);
    /// What the shell pins an app by: its AUMID, else its exe.
    [JsonIgnore] public string AppId => Aumid ?? ExePath;
    [JsonIgnore] public bool OnAllDesktops => Pinned || AppPinned;

    public override string ToString() => $"\"{Title}\" ({ExeName})";
}
