/*
 * Looks up packaged apps through the shell by AUMID, turning one AppsFolder item into either a
 * display name or an icon image. Item creates the COM shell item and turns any failure into null.
 * DisplayName and Icon each cast that object to the interface they need, release it in a finally
 * block, and return null rather than throw. Icon also frees the native bitmap once its pixels are
 * copied into a managed Bitmap that keeps per-pixel alpha.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Rewindow;

// Native Shell APIs for packaged apps: resolve an AppsFolder\<AUMID> shell
// item to the app's *display name* and its *real icon* (the .lnk extraction path returns the OS shortcut
// icon, which for Calculator/Photos/Terminal/etc is not the app's own logo).
internal static class ShellItems
{
    [ComImport]
    [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        /// <summary>
        /// These methods must stay in native vtable order, because COM interop calls them by slot.
        /// GetParent through Compare are never called here but still hold their places.
        /// </summary>
        void BindToHandler(IntPtr pbc, in Guid bhid, in Guid riid, out IntPtr ppv);
        void GetParent(out IShellItem ppsi);
        void GetDisplayName(uint sigdn, out IntPtr name);
        void GetAttributes(uint mask, out uint attribs);
        void Compare(IShellItem psi, uint hint, out int order);
    }

    [ComImport]
    [Guid("BCC18B79-BA16-442F-80C4-8A59C30C463B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [PreserveSig]
        int GetImage(SIZE size, int flags, out IntPtr phbm);
    }

    /// <summary>
    /// Field order matches the native SIZE struct: width first, then height.
    /// </summary>
    private struct SIZE
    {
        public int cx;
        public int cy;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(
        string path, IntPtr pbc, in Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out object item);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr h);

    private static object? Item(string aumid)
    {
        try
        {
            object item;
            var guid = typeof(IShellItem).GUID;
            SHCreateItemFromParsingName("shell:AppsFolder\\" + aumid, IntPtr.Zero, in guid, out item);
            return item;
        }
        catch { return null; }
    }

    public static string? DisplayName(string aumid)
    {
        var si = Item(aumid) as IShellItem;
        if (si == null) return null;
        try
        {
            // A sigdn of 0 asks for the normal display name. COM allocates the returned string, so
            // it is freed right after being copied.
            si.GetDisplayName(0u, out var pName);
            var name = Marshal.PtrToStringUni(pName);
            Marshal.FreeCoTaskMem(pName);
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }
        catch { return null; }
        finally { Marshal.ReleaseComObject(si); }
    }

    public static Image? Icon(string aumid, int size)
    {
        // The cast queries the shell item for IShellItemImageFactory; an item that cannot supply
        // images yields null.
        var f = Item(aumid) as IShellItemImageFactory;
        if (f == null) return null;
        try
        {
            // A nonzero HRESULT means no image. On success the HBITMAP belongs to the caller, so
            // it is deleted once FromHBitmapWithAlpha has copied it.
            if (f.GetImage(new SIZE { cx = size, cy = size }, 0x5, out var hbm) != 0) return null;
            try { return FromHBitmapWithAlpha(hbm); }
            finally { DeleteObject(hbm); }
        }
        catch { return null; }
        finally { Marshal.ReleaseComObject(f); }
    }

    // Image.FromHbitmap loads the 32-bit bitmap from IShellItemImageFactory without its alpha channel.
    // Reread those pixels as ARGB so the icon keeps its transparency.
    private static Bitmap FromHBitmapWithAlpha(IntPtr hbm)
    {
        using var raw = Image.FromHbitmap(hbm);
        var rect = new Rectangle(0, 0, raw.Width, raw.Height);
        // Only 32bppRgb loses its alpha bytes this way, so any other format is copied unchanged.
        if (raw.PixelFormat != PixelFormat.Format32bppRgb)
            return new Bitmap(raw);
        var data = raw.LockBits(rect, ImageLockMode.ReadOnly, raw.PixelFormat);
        try
        {
            // view reads the locked buffer in place, treating it as ARGB without copying. It is
            // therefore copied into an independent Bitmap before UnlockBits releases that memory.
            using var view = new Bitmap(data.Width, data.Height, data.Stride,
                PixelFormat.Format32bppArgb, data.Scan0);
            return new Bitmap(view);
        }
        finally { raw.UnlockBits(data); }
    }
}
