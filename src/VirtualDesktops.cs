/*
 * Finds the shell's virtual-desktop services once and exposes them as plain calls. Init creates
 * the immersive shell object and first asks it for the Windows 11 manager layout, then falls back
 * to the Windows 10 layout. It binds the few manager methods it needs to delegates, notes which
 * desktop interface id goes with them, and then fetches the views service, the pinned-apps service
 * and the public manager. Every query goes through Try, which runs Init first and turns any
 * exception into the caller's "no" value plus LastError. Raw desktop pointers are released after
 * each use.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Rewindow;

/// Windows' virtual desktops, through the shell's undocumented COM interfaces. Their ids change
/// between Windows builds, so each known layout is tried in turn. Where none fits, or there is no
/// shell, Init is false, LastError says why, and every call answers "no" without throwing.
internal static class VirtualDesktops
{
    /// <summary>
    /// CLSID of the shell object created in Init; the service ids below are passed to its
    /// QueryService.
    /// </summary>
    private static readonly Guid ImmersiveShell = new("C2F03A33-21F5-47FA-B4BB-156362A2F239");
    private static readonly Guid ManagerService = new("C5E0CDCA-7B6E-41B2-9FC4-D93975CC467B");
    private static readonly Guid PinnedAppsService = new("B5A399E7-1C87-46B8-88E9-FC5747B171BD");
    private static readonly Guid PublicManager = new("AA509086-5CA9-4C25-8F95-589D3C07B48A");
    /// What GetWindowDesktopId answers for windows shown on every desktop.
    private static readonly Guid AppOnAll = new("BB64D5B7-4DE3-4AB2-A87C-DB7601AEA7DC");
    /// <summary>
    /// GetWindowDesktopId also maps this id to null.
    /// </summary>
    private static readonly Guid WindowOnAll = new("C2DDEA68-66F2-4CF9-8264-1BFD00FBBBAC");
    /// <summary>
    /// A desktop's id in brace form is appended to this to name its subkey.
    /// </summary>
    private const string NamesKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\VirtualDesktops\Desktops\";

    /// <summary>
    /// Set before the attempt, so a failing Init does not retry on every call; only Reset clears
    /// it.
    /// </summary>
    private static bool _tried;
    /// <summary>
    /// These delegates are bound to whichever manager layout fitted, so the methods below never
    /// branch on the Windows version.
    /// </summary>
    private static Func<IObjectArray>? _desktops;
    private static Func<nint>? _create;
    private static Func<Guid, nint>? _find;
    private static Action<IApplicationView, nint>? _move;
    /// <summary>
    /// Used for both GetAt and IdOf, so both read desktops through the same layout.
    /// </summary>
    private static Guid _desktopIid;
    private static IViews? _views;
    private static IPinnedApps? _pinned;
    private static IPublicManager? _public;

    public static string? LastError { get; private set; }
    /// The interface layout in use, null while there is none.
    public static string? LayoutName { get; private set; }

    public static bool Init()
    {
        // After the first attempt the answer is whether a layout was found; after a failure
        // LastError keeps the first message.
        if (_tried)
            return LayoutName != null;
        _tried = true;
        try
        {
            var shell = (IShellServices)Activator.CreateInstance(Type.GetTypeFromCLSID(ImmersiveShell, true)!)!;
            // Asks the shell for a service, using the interface's own id from its ComImport
            // attribute.
            object Service(Guid service, Type type)
            {
                var iid = type.GUID;
                return shell.QueryService(ref service, ref iid);
            }

            string layout;
            try
            {
                // On a shell without this interface id the query fails with a COMException, which
                // falls through to the Windows 10 layout. Any other exception, or a failure there
                // too, goes to the outer catch.
                var m = (IManager11)Service(ManagerService, typeof(IManager11));
                _desktops = m.GetDesktops; _create = m.CreateDesktop; _find = id => m.FindDesktop(ref id); _move = m.MoveViewToDesktop;
                _desktopIid = typeof(IDesktop11).GUID;
                layout = "Windows 11";
            }
            catch (COMException)
            {
                var m = (IManager10)Service(ManagerService, typeof(IManager10));
                _desktops = m.GetDesktops; _create = m.CreateDesktop; _find = id => m.FindDesktop(ref id); _move = m.MoveViewToDesktop;
                _desktopIid = typeof(IDesktop10).GUID;
                layout = "Windows 10";
            }
            _views = (IViews)Service(typeof(IViews).GUID, typeof(IViews));
            _pinned = (IPinnedApps)Service(PinnedAppsService, typeof(IPinnedApps));
            // Created straight from its CLSID rather than through the shell's QueryService.
            _public = (IPublicManager)Activator.CreateInstance(Type.GetTypeFromCLSID(PublicManager, true)!)!;
            // Set only once every service is in hand, so a failure partway leaves it null and Init
            // returning false.
            LayoutName = layout;
            LastError = null;
            return true;
        }
        catch (Exception ex)
        {
            // Prefers the inner exception's message where there is one.
            LastError = (ex.InnerException ?? ex).Message;
            return false;
        }
    }

    /// Forgets the interfaces (Explorer restarted, or not up yet), so the next call asks again.
    public static void Reset()
    {
        _tried = false;
        LayoutName = null;
    }

    public static List<Guid> GetDesktopIds() => Try(() =>
    {
        // Try has already run Init successfully, so the delegates and the iid are set.
        var array = _desktops!();
        array.GetCount(out var count);
        var ids = new List<Guid>();
        for (var i = 0; i < count; i++)
        {
            // A fresh copy for each item, because GetAt takes the iid by ref.
            var iid = _desktopIid;
            array.GetAt(i, ref iid, out var desktop);
            ids.Add(IdOf(desktop));
        }
        return ids;
    }, []);

    /// The name the user gave the desktop, "" when none; Explorer keeps it in the registry on 10 and 11.
    public static string GetDesktopName(Guid id)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(NamesKey + id.ToString("B"));
            // A missing key or value, or a non-string value, gives "".
            return key?.GetValue("Name") as string ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// Null for a window on every desktop, or one the shell does not place.
    public static Guid? GetWindowDesktopId(nint hwnd) => Try<Guid?>(() =>
    {
        var id = _public!.GetWindowDesktopId(hwnd);
        // Empty and both all-desktop ids collapse to null, so the result cannot tell "on every
        // desktop" from "not placed"; IsWindowPinned and IsAppPinned tell those apart.
        return id == Guid.Empty || id == AppOnAll || id == WindowOnAll ? null : id;
    }, null);

    public static bool IsWindowPinned(nint hwnd) => Try(() => _pinned!.IsViewPinned(_views!.GetViewForHwnd(hwnd)), false);
    public static bool IsAppPinned(string appId) => Try(() => _pinned!.IsAppIdPinned(appId), false);
    /// <summary>
    /// True only when PinView returns without throwing; any failure becomes false through Try.
    /// </summary>
    public static bool PinWindow(nint hwnd) => Try(() => { _pinned!.PinView(_views!.GetViewForHwnd(hwnd)); return true; }, false);
    public static bool PinApp(string appId) => Try(() => { _pinned!.PinAppID(appId); return true; }, false);

    public static bool MoveWindowToDesktop(nint hwnd, Guid desktop) => Try(() =>
    {
        var view = _views!.GetViewForHwnd(hwnd);
        // FindDesktop hands back a raw pointer with a reference, released in the finally even when
        // the move throws; that exception still reaches Try and becomes false.
        var d = _find!(desktop);
        try { _move!(view, d); }
        finally { Marshal.Release(d); }
        return true;
    }, false);

    /// The new desktop's id, or null.
    public static Guid? CreateDesktop() => Try<Guid?>(() =>
    {
        var d = _create!();
        // Wraps the raw pointer only long enough to read its id, then releases it.
        try { return IdOf(Marshal.GetObjectForIUnknown(d)); }
        finally { Marshal.Release(d); }
    }, null);

    /// <summary>
    /// Casts according to the iid chosen in Init.
    /// </summary>
    private static Guid IdOf(object desktop) =>
        _desktopIid == typeof(IDesktop11).GUID ? ((IDesktop11)desktop).GetId() : ((IDesktop10)desktop).GetId();

    private static T Try<T>(Func<T> call, T no)
    {
        // When Init fails, LastError already holds its message and is left as it is.
        if (!Init())
            return no;
        try
        {
            return call();
        }
        catch (Exception ex)
        {
            // Each failed call overwrites LastError, so it describes only the most recent failure.
            LastError = ex.Message;
            return no;
        }
    }

    // The interfaces, declared up to the last method used; "Skip" methods only hold vtable slots.
    // Desktops are passed as raw IVirtualDesktop pointers, whose interface id depends on the layout.

    [ComImport, Guid("6D5140C1-7436-11CE-8034-00AA006009FA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellServices
    {
        [return: MarshalAs(UnmanagedType.IUnknown)] object QueryService(ref Guid service, ref Guid iid);
    }

    [ComImport, Guid("372E1D3B-38D3-42E4-A15B-8AB2B178F513"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IApplicationView { }

    [ComImport, Guid("1841C6D7-4F9D-42C0-AF41-8747538F10E5"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IViews
    {
        /// <summary>
        /// Methods count after IUnknown's three slots, so a Skip's number is its vtable slot, and
        /// GetViewForHwnd is slot 6.
        /// </summary>
        void Skip3(); void Skip4(); void Skip5();
        IApplicationView GetViewForHwnd(nint hwnd);
    }

    [ComImport, Guid("92CA9DCD-5622-4BBA-A805-5E9F541BD8C9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IObjectArray
    {
        void GetCount(out int count);
        void GetAt(int index, ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object item);
    }

    /// Windows 11 24H2 and later.
    [ComImport, Guid("3F07F4BE-B107-441A-AF0F-39D82529072C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDesktop11 { void Skip3(); Guid GetId(); }

    [ComImport, Guid("53F5CA0B-158F-4124-900C-057158060B27"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IManager11
    {
        void Skip3();
        void MoveViewToDesktop(IApplicationView view, nint desktop);
        void Skip5(); void Skip6();
        IObjectArray GetDesktops();
        void Skip8(); void Skip9(); void Skip10();
        /// <summary>
        /// In slot 11 here but slot 10 in the Windows 10 layout; FindDesktop sits in slot 14 here
        /// and slot 12 there.
        /// </summary>
        nint CreateDesktop();
        void Skip12(); void Skip13();
        nint FindDesktop(ref Guid id);
    }

    /// Windows 10 (1809 to 22H2).
    [ComImport, Guid("FF72FFDD-BE7E-43FC-9C03-AD81681E88E4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDesktop10 { void Skip3(); Guid GetId(); }

    [ComImport, Guid("F31574D6-B682-4CDC-BD56-1827860ABEC6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IManager10
    {
        void Skip3();
        void MoveViewToDesktop(IApplicationView view, nint desktop);
        void Skip5(); void Skip6();
        IObjectArray GetDesktops();
        void Skip8(); void Skip9();
        nint CreateDesktop();
        void Skip11();
        nint FindDesktop(ref Guid id);
    }

    [ComImport, Guid("4CE81583-1E4C-4632-A621-07A53543148F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPinnedApps
    {
        /// <summary>
        /// Marshalled as a 4-byte Win32 BOOL.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Bool)] bool IsAppIdPinned([MarshalAs(UnmanagedType.LPWStr)] string appId);
        void PinAppID([MarshalAs(UnmanagedType.LPWStr)] string appId);
        void Skip5();
        [return: MarshalAs(UnmanagedType.Bool)] bool IsViewPinned(IApplicationView view);
        void PinView(IApplicationView view);
    }

    /// The documented IVirtualDesktopManager: where a window is, for any window.
    [ComImport, Guid("A5CD92FF-29BE-454C-8D04-D82879FB3F1B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPublicManager
    {
        void Skip3();
        /// <summary>
        /// Read as the return value of the HRESULT call; a failing HRESULT is thrown, and Try
        /// catches it.
        /// </summary>
        Guid GetWindowDesktopId(nint hwnd);
    }
}
