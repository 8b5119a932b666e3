namespace Rewindow;

// Placeholder until issue 3.
internal static class VirtualDesktops
{
    public static string? LastError { get; private set; } = "not available";
    public static string? LayoutName { get; private set; }
    public static bool Init() => false;
    public static void Reset() { }
    public static List<Guid> GetDesktopIds() => [];
    public static string GetDesktopName(Guid id) => "";
    public static Guid? GetWindowDesktopId(nint hwnd) => null;
    public static bool IsWindowPinned(nint hwnd) => false;
    public static bool IsAppPinned(string appId) => false;
    public static bool PinWindow(nint hwnd) => false;
    public static bool PinApp(string appId) => false;
    public static bool MoveWindowToDesktop(nint hwnd, Guid desktop) => false;
    public static Guid? CreateDesktop() => null;
}
