using System.Text;
using System.Text.Json;

namespace Rewindow;

/// <summary>
/// Gets administrator rights for the move phase only, and only when some windows need them. One call covers any number of elevated windows, which appear once the prompt is answered.
/// </summary>
internal sealed class AdminSession
{
	public IReadOnlyList<WindowInfo> Windows => _windows;
	private readonly List<WindowInfo> _windows;
	private readonly string _progressPath;
	private long _readPos;
	private System.Diagnostics.Process? _process;
	private volatile bool _started;

	/// <summary>
	/// Permission was refused, or the elevated process could not be started.
	/// </summary>
	public volatile bool Declined;

	public bool Finished { get; private set; }

	public int Launched { get; private set; }

	public readonly Dictionary<WindowInfo, WindowRestoreState> States = new(ReferenceEqualityComparer.Instance);

	private AdminSession(List<WindowInfo> windows, string progressPath)
	{
		_windows = windows;
		_progressPath = progressPath;
	}

	private static readonly JsonSerializerOptions CompactJson = new(Store.Json) { WriteIndented = false };

	public static AdminSession Start(Snapshot snap, List<(WindowInfo Window, nint Hwnd)> items, nint ownerWindow)
	{
		string id = Guid.NewGuid().ToString("N");
		string payloadPath = Path.Combine(Store.DataDir, $"admin-{id}.json");
		string progressPath = Path.Combine(Store.DataDir, $"admin-{id}.progress");

		var payload = new Payload
		{
			SavedAt = snap.SavedAt,
			Monitors = snap.Monitors,
			Desktops = snap.Desktops,
			ProgressPath = progressPath,
			Items = [.. items.Select(i => new Item { Window = i.Window, Hwnd = i.Hwnd.ToInt64() })],
		};
		byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(payload, CompactJson);
		File.WriteAllBytes(payloadPath, bytes);
		File.WriteAllText(progressPath, ""); // Created first, so the UI can watch for it without racing the elevated process.

		// The elevated process reads this file and the elevation boundary stops nothing; the hash is what makes it refuse a work list that was not made here.
		string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
		var session = new AdminSession(items.Select(i => i.Window).ToList(), progressPath);

		var t = new Thread(() =>
		{
			try
			{
				Log.Write($"Admin session: requesting elevation for {items.Count} window(s)");
				session._process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
				{
					FileName = AppPackage.LaunchPath,
					Arguments = $"--admin-session \"{payloadPath}\" {hash}",
					UseShellExecute = true,
					Verb = "runas",
					ErrorDialogParentHandle = ownerWindow,
				});
				session._started = true;
			}
			catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
			{
				Log.Write("Admin session: UAC prompt declined");
				session.Declined = true;
			}
			catch (Exception e)
			{
				Log.Write($"Admin session failed to start: {e.Message}");
				session.Declined = true;
			}
			finally
			{
				if (!session._started) { try { File.Delete(payloadPath); } catch { } }
			}
		})
		{ IsBackground = true, Name = "UAC" };
		t.Start();
		return session;
	}

	/// <summary>
	/// Still waiting on the prompt.
	/// </summary>
	public bool WaitingForApproval => !_started && !Declined;

	/// <summary>
	/// Reads whatever the elevated process has written since last time.
	/// </summary>
	public void Pump(Action<WindowInfo, WindowRestoreState> onState, Action<string> onStatus)
	{
		if (Finished) { return; }
		if (Declined) { Finish(); return; }
		if (!_started) { return; }

		bool exited = false;
		try
		{ exited = _process is not null && _process.HasExited; }
		catch { }

		try
		{
			using var fs = new FileStream(_progressPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
			fs.Seek(_readPos, SeekOrigin.Begin);
			using var sr = new StreamReader(fs, Encoding.UTF8);
			string all = sr.ReadToEnd();
			int lastLf = all.LastIndexOf('\n');
			if (lastLf >= 0)
			{
				// Everything up to the last complete line; anything after it is held back until the line is finished, rather than dropped.
				_readPos += Encoding.UTF8.GetByteCount(all[..(lastLf + 1)]);
				foreach (string line in all[..lastLf].Split('\n'))
				{
					string[] parts = line.TrimEnd('\r').Split('\t');
					if (parts[0] == "done")
					{
						if (parts.Length > 1 && int.TryParse(parts[1], out int n)) { Launched = n; }
						Finish();
					}
					else if (parts[0] == "status" && parts.Length > 1)
					{
						onStatus(parts[1]);
					}
					else if (int.TryParse(parts[0], out int index) && index >= 0 && index < _windows.Count
						&& parts.Length > 1 && Enum.TryParse(parts[1], out WindowRestoreState state))
					{
						States[_windows[index]] = state;
						onState(_windows[index], state);
					}
				}
			}
		}
		catch (IOException) { } // Still being written.

		if (exited) { Finish(); }
	}

	private void Finish()
	{
		if (Finished) { return; }
		Finished = true;
		_process?.Dispose();
		try { File.Delete(_progressPath); } catch { }
	}

	public static int Run(string payloadPath, string expectedHash)
	{
		if (!ProcessInfo.CurrentProcessElevated)
		{
			Log.Write("Admin session: not elevated");
			return 1;
		}

		byte[] bytes;
		try
		{ bytes = File.ReadAllBytes(payloadPath); }
		finally { try { File.Delete(payloadPath); } catch { } }

		if (!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
		{
			Log.Write("Admin session: work list was modified; refusing to run");
			return 1;
		}

		var payload = JsonSerializer.Deserialize<Payload>(bytes, CompactJson)!;
		var snap = new Snapshot
		{
			SavedAt = payload.SavedAt,
			Monitors = payload.Monitors,
			Desktops = payload.Desktops,
			Windows = payload.Items.Select(i => i.Window).ToList(),
		};

		// Windows that exist already are handed over by handle; the rest are launched.
		var preassigned = new Dictionary<WindowInfo, nint>(ReferenceEqualityComparer.Instance);
		foreach (Item item in payload.Items.Where(i => i.Hwnd != 0))
		{
			preassigned[item.Window] = (nint)item.Hwnd;
		}

		Log.Write($"Admin session started: {snap.Windows.Count - preassigned.Count} to launch, {preassigned.Count} to position");

		var settings = Store.LoadSettings();
		settings.CreateMissingDesktops = false; // Creating one switches the user's desktop, which is not this process's to do.

		var observer = new FileProgressObserver(payload.ProgressPath, snap.Windows);
		var restorer = new Restorer(snap, settings, observer)
		{
			Preassigned = preassigned,
			OnlyElevatedLive = true,
		};
		restorer.Run();

		Log.Write("Admin session finished");
		return 0;
	}

	private sealed class Payload
	{
		public DateTime SavedAt { get; set; }
		public List<MonitorInfo> Monitors { get; set; } = [];
		public List<DesktopInfo> Desktops { get; set; } = [];
		public List<Item> Items { get; set; } = [];
		public string ProgressPath { get; set; } = "";
	}

	private sealed class Item
	{
		public WindowInfo Window { get; set; } = new();
		public long Hwnd { get; set; }
	}

	/// <summary>
	/// One line per event, appended to the progress file.
	/// </summary>
	private sealed class FileProgressObserver : IRestoreObserver
	{
		private readonly string _path;
		private readonly List<WindowInfo> _windows;

		public FileProgressObserver(string path, List<WindowInfo> windows)
		{
			_path = path;
			_windows = windows;
		}

		private void Append(string line)
		{
			try
			{
				using var fs = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
				byte[] bytes = Encoding.UTF8.GetBytes(line.Replace('\n', ' ') + "\n");
				fs.Write(bytes);
			}
			catch { }
		}

		public void OnStart(Snapshot snapshot, IReadOnlyList<MonitorInfo> currentMonitors) { }

		public void OnStatus(string text) => Append("status\t" + text);

		public void OnState(WindowInfo window, WindowRestoreState state)
		{
			int index = _windows.FindIndex(w => ReferenceEquals(w, window));
			if (index >= 0) { Append($"{index}\t{state}"); }
		}

		public void OnFinished(RestoreResult result) => Append($"done\t{result.Launched}");

		public void RequestAdminApproval(IReadOnlyList<WindowInfo> windows, bool launchNeeded, Action<bool> decide)
			=> decide(true);

		public nint OwnerWindow => IntPtr.Zero;
	}
}
