using System.Runtime.InteropServices;

namespace Rewindow;

/// <summary>
/// Enumerates top-level app windows (Alt-Tab rules), skips shell surface, and records
/// each one's state, exe path + command line, and — when the owning process is UWP/MSIX or an
/// Explorer folder window — enough to relaunch it the modern way.
/// </summary>
internal static class WindowCapture
{
	private static readonly HashSet<string> IgnoredClasses = new(StringComparer.OrdinalIgnoreCase)
	{
		"Progman", "WorkerW",
		"Shell_TrayWnd", "Shell_SecondaryTrayWnd", "NotifyIconOverflowWindow",
		"Windows.UI.Core.CoreWindow",

		// Shell chrome: the immersive shell, Task View, taskbar thumbnails, overflow
		// and popup islands, and the input switcher.
		"ApplicationManager_ImmersiveShellWindow", "MultitaskingViewFrame", "TaskListThumbnailWnd",
		"ForegroundStaging", "Shell_InputSwitchTopLevelWindow", "Internet Explorer_Hidden",
		"EdgeUiInputTopWndClass", "TopLevelWindowForOverflowXamlIsland", "Xaml_WindowedPopupClass"
	};

	public static Snapshot TakeSnapshot(Settings settings)
	{
		var monitors = Monitors.GetAll();
		var ids = VirtualDesktops.GetDesktopIds();
		return new Snapshot
		{
			SavedAt = DateTime.Now,
			Monitors = monitors,
			Desktops = [.. ids.Select((id, i) => new DesktopInfo { Id = id, Index = i, Name = VirtualDesktops.GetDesktopName(id) })],
			Windows = CaptureWindows(settings, monitors, ids)
		};
	}

	/// <summary>Windows in z-order (first = topmost), with coordinates in workspace space.</summary>
	public static List<WindowInfo> CaptureWindows(Settings settings, List<MonitorInfo> monitors,
		List<Guid> desktopIds)
	{
		var excluded = new HashSet<string>(settings.ExcludedProcesses, StringComparer.OrdinalIgnoreCase);
		var self = (uint)Environment.ProcessId;
		var handles = new List<nint>();
		// EnumWindows reports top-level windows topmost first, so a window's position in this list
		// is its z-order.
		Native.EnumWindows((h, _) => { handles.Add(h); return true; }, 0);

		Dictionary<long, string>? folders = null;       // explorer hwnd → folder, fetched at most once
		// Caches per process, including null results, so a process that can't be read is queried
		// only once however many windows it owns.
		var details = new Dictionary<uint, ProcessInfo.Details?>();
		var list = new List<WindowInfo>();
		var z = 0;

		foreach (var hwnd in handles)
		{
			if (!IsAppWindow(hwnd, out var cls))
				continue;

			Native.GetWindowThreadProcessId(hwnd, out var pid);
			if (pid == self)
				continue;
			if (!details.TryGetValue(pid, out var pi))
				details[pid] = pi = ProcessInfo.Get(pid);
			if (pi == null)
				continue;
			var exeName = Path.GetFileName(pi.ExePath);
			var w = new WindowInfo
			{
				Hwnd = hwnd, Title = Native.GetText(hwnd), ClassName = cls,
				ExePath = pi.ExePath, CommandLine = pi.CommandLine,
				Arguments = ProcessInfo.ArgumentsOf(pi.CommandLine),
				Elevated = pi.Elevated, ProcessId = (int)pid, ZOrder = z++, Kind = LaunchKind.Exe
			};

			if (exeName.Equals("explorer.exe", StringComparison.OrdinalIgnoreCase))
			{
				if (cls != "CabinetWClass")
					continue;                                       // desktop / taskbar, not a folder window
				// Queried lazily, and only once per capture, the first time an Explorer folder
				// window appears.
				folders ??= GetExplorerFolders();
				if (!folders.TryGetValue(hwnd.ToInt64(), out var folder))
					continue;                                       // not listed by the shell
				w.Kind = LaunchKind.ExplorerFolder;
				w.FolderPath = folder;
				w.Arguments = null;
			}
			else if (exeName.Equals("ApplicationFrameHost.exe", StringComparison.OrdinalIgnoreCase))
			{
				// A store/UWP app. Its AUMID comes from the per-window property first and only then
				// from the hosted process; the child CoreWindow it hosts gives the real exe for display.
				var (innerExe, childAumid) = GetHostedApp(hwnd, pid);
				var aumid = ProcessInfo.GetWindowAumid(hwnd) ?? childAumid;
				if (aumid == null)
					continue;                                       // can't identify the app — not restorable
				w.Kind = LaunchKind.Packaged;
				w.Aumid = aumid;
				if (innerExe != null)
					w.ExePath = innerExe;
				w.Arguments = w.CommandLine = null;
			}
			else if (pi.Aumid != null)
			{
				w.Kind = LaunchKind.Packaged;
				w.Aumid = pi.Aumid;
			}

			// Checked after ExePath may have been replaced by the hosted app's exe, so exclusions
			// match the real app rather than ApplicationFrameHost.exe.
			if (excluded.Contains(Path.GetFileName(w.ExePath)))
				continue;

			var wp = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
			if (!Native.GetWindowPlacement(hwnd, ref wp))
				continue;

			w.ShowCmd = wp.showCmd;
			w.NormalRect = wp.rcNormalPosition;
			w.PlacementFlags = wp.flags;
			w.FrameRect = Native.GetFrameBounds(hwnd);
			Native.GetWindowRect(hwnd, out var visible);
			w.WindowRect = visible;
			if (!Native.IsIconic(hwnd) && !Native.IsZoomed(hwnd))
			{
				// rcNormalPosition is in workspace coordinates, while GetWindowRect is in screen
				// coordinates, so convert before comparing.
				var normal = WorkspaceToScreen(wp.rcNormalPosition, monitors);
				// Arranged means a restored window sits away from its normal rect, as snapping
				// does. Total drift over 8 px counts: offsets 3+2+2+1 = 8 do not count, 3+3+2+1 =
				// 9 do.
				w.Arranged = Math.Abs(normal.Left - visible.Left) + Math.Abs(normal.Top - visible.Top)
							 + Math.Abs(normal.Width - visible.Width) + Math.Abs(normal.Height - visible.Height) > 8;
			}

			// Display: where the window lives right now, not where its workspace position lands.
			var onScreen = Native.IsIconic(hwnd) ? WorkspaceToScreen(wp.rcNormalPosition, monitors) : w.FrameRect;
			// A minimized window's frame does not show where it will appear, so its normal
			// position picks the monitor.
			var host = Monitors.FromRect(monitors, onScreen);
			w.MonitorDevicePath = host?.DevicePath ?? "";
			w.MonitorGdiName = host?.GdiName ?? "";

			// Desktop + pin: where the OS says the window lives.
			w.DesktopId = VirtualDesktops.GetWindowDesktopId(hwnd);
			// -1 when the OS gives no desktop or the id isn't among the current desktops.
			w.DesktopIndex = w.DesktopId is { } id ? desktopIds.IndexOf(id) : -1;
			w.Pinned = VirtualDesktops.IsWindowPinned(hwnd);
			// App-level pinning is only checked when the window itself is neither pinned nor on a
			// desktop.
			w.AppPinned = !w.Pinned && w.DesktopId == null && VirtualDesktops.IsAppPinned(w.AppId);

			list.Add(w);
		}

		return list;
	}

	public static bool IsAppWindow(nint hwnd, out string cls)
	{
		cls = "";
		if (!Native.IsWindowVisible(hwnd))
			return false;

		var style = Native.GetWindowLongPtr(hwnd, Native.GWL_STYLE).ToInt64();
		var exStyle = Native.GetWindowLongPtr(hwnd, Native.GWL_EXSTYLE).ToInt64();
		if ((style & Native.WS_CHILD) != 0)
			return false;

		// WS_EX_APPWINDOW forces a window onto the taskbar, so it overrides the tool-window, owned
		// and no-activate rejections below.
		var isAppWindow = (exStyle & Native.WS_EX_APPWINDOW) != 0;
		if (!isAppWindow && (exStyle & Native.WS_EX_TOOLWINDOW) != 0)
			return false;
		if (!isAppWindow && Native.GetWindow(hwnd, Native.GW_OWNER) != 0)
			return false;
		if (!isAppWindow && (exStyle & Native.WS_EX_NOACTIVATE) != 0)
			return false;
		// Windows cloaked only by the shell are kept (e.g. windows on another virtual desktop);
		// any other cloak reason means the window isn't really shown.
		if ((Native.GetCloaked(hwnd) & ~Native.DWM_CLOAKED_SHELL) != 0)
			return false;

		cls = Native.GetClass(hwnd);
		if (IgnoredClasses.Contains(cls))
			return false;
		if (Native.GetWindowTextLength(hwnd) == 0)
			return false;
		return true;
	}

	/// <summary>The exe and AUMID of the app hosted inside an ApplicationFrameHost frame, if any.</summary>
	private static (string? exe, string? aumid) GetHostedApp(nint frame, uint framePid)
	{
		string? exe = null, aumid = null;
		Native.EnumChildWindows(frame, (child, _) =>
		{
			Native.GetWindowThreadProcessId(child, out var childPid);
			// Children owned by the frame host itself are skipped; the first CoreWindow from
			// another process ends the enumeration.
			if (childPid == framePid || Native.GetClass(child) != "Windows.UI.Core.CoreWindow")
				return true;
			var pi = ProcessInfo.Get(childPid);
			if (pi != null)
				(exe, aumid) = (pi.ExePath, pi.Aumid);
			return false;
		}, 0);
		return (exe, aumid);
	}

	/// <summary>
	/// Folder paths of all open File Explorer windows, keyed by window handle, via Shell.Application.
	/// May return an empty map if the Shell automation object is unavailable.
	/// </summary>
	public static Dictionary<long, string> GetExplorerFolders()
	{
		var map = new Dictionary<long, string>();
		try
		{
			var shellType = Type.GetTypeFromProgID("Shell.Application");
			if (shellType == null)
				return map;
			dynamic? shell = Activator.CreateInstance(shellType);
			dynamic? windows = shell.Windows();

			int count = windows.Count;
			for (var i = 0; i < count; i++)
			{
				try
				{
					dynamic item = windows.Item(i);
					if (item == null)
						continue;

					var hwnd = (long)item.HWND;
					string? path = null;
					try
					{
						path = (string)item.Document.Folder.Self.Path;
					}
					catch
					{
						// Resolving the path can fail if the Explorer window is vanishing.
					}

					if (string.IsNullOrEmpty(path))
					{
						// Falls back to the location URL, but only file: URLs become paths; other
						// locations are left out of the map.
						var url = (string)item.LocationURL;
						if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
							path = new Uri(url).LocalPath;
					}

					if (!string.IsNullOrEmpty(path))
						map.TryAdd(hwnd, path);
				}
				catch
				{
					// One broken Explorer window must not abort capture.
				}
			}

			Marshal.FinalReleaseComObject(windows);
			Marshal.FinalReleaseComObject(shell);
		}
		catch (Exception ex)
		{
			Log.Write("Explorer folder query failed: " + ex.Message);
		}

		return map;
	}

	public static RECT WorkspaceToScreen(RECT r, List<MonitorInfo> monitors)
	{
		var primary = monitors.FirstOrDefault(m => m.Primary);
		if (primary == null)
			return r;
		// The offset is how far the primary work area starts from the primary monitor's corner.
		// With a 48 px taskbar on the left, dx = 48, so workspace (0,0) becomes screen (48,0).
		// With no primary monitor, r is returned unchanged.
		var dx = primary.WorkArea.Left - primary.Bounds.Left;
		var dy = primary.WorkArea.Top - primary.Bounds.Top;
		return new RECT(r.Left + dx, r.Top + dy, r.Right + dx, r.Bottom + dy);
	}

	/// <summary>
	/// Inverse of WorkspaceToScreen, using the same primary-monitor offset.
	/// </summary>
	public static RECT ScreenToWorkspace(RECT r, List<MonitorInfo> monitors)
	{
		var primary = monitors.FirstOrDefault(m => m.Primary);
		if (primary == null)
			return r;
		var dx = primary.WorkArea.Left - primary.Bounds.Left;
		var dy = primary.WorkArea.Top - primary.Bounds.Top;
		return new RECT(r.Left - dx, r.Top - dy, r.Right - dx, r.Bottom - dy);
	}
}
