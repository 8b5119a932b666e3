/*
 * Declares the Win32 entry points the program uses, plus a few wrappers that turn their buffers
 * and return codes into plain values. GetText and GetClass size a StringBuilder and read into it.
 * GetWindowLongPtr picks the export that exists for the process's bitness. GetFrameBounds and
 * GetCloaked read DWM attributes and fall back when the call fails. The constants are Win32 values
 * passed to these calls.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Rewindow;

/// The user32, dwmapi and kernel32 calls the program makes.
internal static class Native
{
    /// <summary>
    /// Indexes for GetWindowLongPtr: the style and the extended style.
    /// </summary>
    public const int GWL_STYLE = -16;
    public const int GWL_EXSTYLE = -20;
    public const long WS_CHILD = 0x40000000;
    public const long WS_EX_TOOLWINDOW = 0x80;
    public const long WS_EX_APPWINDOW = 0x40000;
    public const long WS_EX_NOACTIVATE = 0x08000000;
    public const uint GW_OWNER = 4;
    /// <summary>
    /// A DWMWA_CLOAKED result value meaning the shell cloaked the window.
    /// </summary>
    public const int DWM_CLOAKED_SHELL = 2;
    public const int SW_HIDE = 0;
    public const int SW_SHOW = 5;
    public const int SW_SHOWMINIMIZED = 2;
    public const int SW_SHOWMAXIMIZED = 3;
    public const int SW_SHOWNOACTIVATE = 4;
    public const int SW_SHOWMINNOACTIVE = 7;
    /// <summary>
    /// A flag in WINDOWPLACEMENT.flags: a minimized window restores to maximized.
    /// </summary>
    public const int WPF_RESTORETOMAXIMIZED = 2;
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    private const int DWMWA_CLOAKED = 14;

    /// <summary>
    /// Callback for EnumWindows and EnumChildWindows; returning false stops the enumeration.
    /// </summary>
    public delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    public static extern bool EnumChildWindows(nint parent, EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

    [DllImport("user32.dll")]
    public static extern bool IsWindow(nint hwnd);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll")]
    public static extern bool IsZoomed(nint hwnd);

    [DllImport("user32.dll")]
    public static extern bool IsHungAppWindow(nint hwnd);

    [DllImport("user32.dll")]
    public static extern nint GetWindow(nint hwnd, uint cmd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "FindWindowW")]
    public static extern nint FindWindow(string? className, string? title);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "FindWindowExW")]
    public static extern nint FindWindowEx(nint parent, nint after, string? className, string? title);

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(nint hwnd, int cmd);

    [DllImport("user32.dll")]
    public static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    public static extern bool UnregisterHotKey(nint hwnd, int id);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetWindowTextLengthW")]
    public static extern int GetWindowTextLength(nint hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetWindowTextW")]
    private static extern int GetWindowText(nint hwnd, StringBuilder text, int max);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetClassNameW")]
    private static extern int GetClassName(nint hwnd, StringBuilder text, int max);

    /// <summary>
    /// The 64-bit export returns a pointer-sized value; the 32-bit one returns an int, which the
    /// wrapper widens.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr64(nint hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong32(nint hwnd, int index);

    [DllImport("user32.dll")]
    public static extern bool GetWindowPlacement(nint hwnd, ref WINDOWPLACEMENT placement);

    [DllImport("user32.dll")]
    public static extern bool SetWindowPlacement(nint hwnd, ref WINDOWPLACEMENT placement);

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(nint hwnd, out RECT rect);

    /// <summary>
    /// Two overloads of one export: the type of the out parameter decides whether a RECT or an int
    /// is read, and size must match that type.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out RECT value, int size);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);

    /// <summary>
    /// Passing -1 attaches to the parent process's console.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern bool AttachConsole(int pid);

    /// 32-bit Windows has no GetWindowLongPtr export.
    public static nint GetWindowLongPtr(nint hwnd, int index) =>
        IntPtr.Size == 8 ? GetWindowLongPtr64(hwnd, index) : GetWindowLong32(hwnd, index);

    public static string GetText(nint hwnd)
    {
        // One extra character leaves room for the terminating null, so a title of length n comes
        // back whole.
        var sb = new StringBuilder(GetWindowTextLength(hwnd) + 1);
        GetWindowText(hwnd, sb, sb.Capacity);
        return sb.ToString();
    }

    public static string GetClass(nint hwnd)
    {
        // A fixed 256-character buffer; a longer class name would be cut off.
        var sb = new StringBuilder(256);
        GetClassName(hwnd, sb, sb.Capacity);
        return sb.ToString();
    }

    /// The visible frame without the invisible resize borders; the window rectangle where DWM has none.
    public static RECT GetFrameBounds(nint hwnd)
    {
        // DwmGetWindowAttribute returns an HRESULT, which is 0 on success. On any failure, the
        // rectangle from GetWindowRect, resize borders included, is used instead.
        if (DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT r, Marshal.SizeOf<RECT>()) == 0)
            return r;
        GetWindowRect(hwnd, out r);
        return r;
    }

    /// Why the window is hidden by DWM (another virtual desktop, the shell, the app), 0 when shown.
    public static int GetCloaked(nint hwnd) =>
        DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 ? cloaked : 0;
}
