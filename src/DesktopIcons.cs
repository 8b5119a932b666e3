namespace Rewindow;

/// The icon layer of the Windows desktop: the list view inside the shell's SHELLDLL_DefView.
internal static class DesktopIcons
{
    private static nint ListView()
    {
        // The view sits under Progman, or under a WorkerW once the wallpaper has been animated.
        var view = Native.FindWindowEx(Native.FindWindow("Progman", null), 0, "SHELLDLL_DefView", null);
        for (nint worker = 0; view == 0 && (worker = Native.FindWindowEx(0, worker, "WorkerW", null)) != 0;)
            view = Native.FindWindowEx(worker, 0, "SHELLDLL_DefView", null);
        return view == 0 ? 0 : Native.FindWindowEx(view, 0, "SysListView32", null);
    }

    /// True when there is no desktop to hide, as nothing is hidden then.
    public static bool AreVisible()
    {
        var icons = ListView();
        return icons == 0 || Native.IsWindowVisible(icons);
    }

    public static bool Toggle()
    {
        var icons = ListView();
        if (icons == 0)
        {
            Log.Write("Desktop icons not found");
            return false;
        }
        Native.ShowWindow(icons, Native.IsWindowVisible(icons) ? Native.SW_HIDE : Native.SW_SHOW);
        return true;
    }
}
