using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Rewindow;

// Native Shell APIs for packaged apps: resolve an AppsFolder\<AUMID> shell
// item to the app's *display name* and its *real icon* (the .lnk extraction path returns the OS shortcut
// icon, which for Calculator/Photos/Terminal/etc is not the app's own logo).
internal static class ShellItems
{
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(System.IntPtr pbc, in System.Guid bhid, in System.Guid riid, out System.IntPtr ppv);
        void GetParent(out IShellItem ppsi);
        void GetDisplayName(uint sigdn, out System.IntPtr name);
        void GetAttributes(uint mask, out uint attribs);
        void Compare(IShellItem psi, uint hint, out int order);
    }

    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("BCC18B79-BA16-442F-80C4-8A59C30C463B")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [System.Runtime.InteropServices.PreserveSig]
        int GetImage(SIZE size, int flags, out System.IntPtr phbm);
    }

    private struct SIZE
    {
        public int cx;
        public int cy;
    }

    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(
        string path, System.IntPtr pbc, in System.Guid riid,
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] out object item);

    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern bool DeleteObject(System.IntPtr h);

    private static object? Item(string aumid)
    {
        try
        {
            object item;
            var guid = typeof(IShellItem).GUID;
            SHCreateItemFromParsingName("shell:AppsFolder\\" + aumid, System.IntPtr.Zero, in guid, out item);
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
            si.GetDisplayName(0u, out var pName);
            var name = Marshal.PtrToStringUni(pName);
            Marshal.FreeCoTaskMem(pName);
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }
        catch { return null; }
        finally { Marshal.ReleaseComObject(si); }
    }

    public static System.Drawing.Image? Icon(string aumid, int size)
    {
        var f = Item(aumid) as IShellItemImageFactory;
        if (f == null) return null;
        try
        {
            if (f.GetImage(new SIZE { cx = size, cy = size }, 0x5, out var hbm) != 0) return null;
            try { return FromHBitmapWithAlpha(hbm); }
            finally { DeleteObject(hbm); }
        }
        catch { return null; }
        finally { Marshal.ReleaseComObject(f); }
    }

    // Image.FromHbitmap loads the 32-bit bitmap from IShellItemImageFactory without its alpha channel.
    // Reread those pixels as ARGB so the icon keeps its transparency.
    private static System.Drawing.Bitmap FromHBitmapWithAlpha(System.IntPtr hbm)
    {
        using var raw = System.Drawing.Image.FromHbitmap(hbm);
        var rect = new System.Drawing.Rectangle(0, 0, raw.Width, raw.Height);
        if (raw.PixelFormat != System.Drawing.Imaging.PixelFormat.Format32bppRgb)
            return new System.Drawing.Bitmap(raw);
        var data = raw.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, raw.PixelFormat);
        try
        {
            using var view = new System.Drawing.Bitmap(data.Width, data.Height, data.Stride,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb, data.Scan0);
            var copy = new System.Drawing.Bitmap(view);
            return copy;
        }
        finally { raw.UnlockBits(data); }
    }
}
