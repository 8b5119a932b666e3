using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Rewindow;

/// Puts the saved windows back: starts the still-missing ones, then positions every window
/// that responded, on its own virtual desktop, on its own (possibly changed) monitor.
internal sealed class Restorer
{
	private const int PollMs = 700;
	/// <summary>
	/// GraceMs is both the wait before a new window may be matched and the cap on the re-apply
	/// pause.
	/// </summary>
	private const int GraceMs = 5000;
	/// <summary>
	/// A window is watched for re-moves this long after its last apply. The main loop also keeps
	/// running while any window was applied within this time.
	/// </summary>
	private const int WatchAfterApplyMs = 20000;
	/// A window is put back at most this many times.
	private const int MaxReapply = 10;

	private readonly Snapshot _snap;
	private readonly Settings _settings;
	private readonly IRestoreObserver? _observer;
	private List<MonitorInfo> _monitors = [];
	private Dictionary<int, Guid> _desktopMap = [];

	public Restorer(Snapshot snapshot, Settings settings, IRestoreObserver? observer = null)
	{
		_snap = snapshot;
		_settings = settings;
		_observer = observer;
	}

	public bool DryRun { get; init; }
	/// Saved windows already paired with a live handle; they are placed without matching.
	public Dictionary<WindowInfo, nint>? Preassigned { get; init; }
	/// Matches a non-elevated live window only when its title is unchanged.
	public bool OnlyElevatedLive { get; init; }
	/// No launching at all: find the snapshot windows that are already open and put them back.
	/// Backs the monitor watcher, which must undo a monitor change without changing anything else.
	public bool PlaceOnly { get; init; }
	/// In place-only mode, also undo moves the user made deliberately (the tray menu).
	public bool PlaceAll { get; init; }

	public RestoreResult Run(CancellationToken ct = default)
	{
		if (!DryRun && !License.Current.CanRestore)
		{
			Log.Write("Restore not started: the trial has ended and there is no license");
			var denied = new RestoreResult { Total = _snap.Windows.Count, Skipped = _snap.Windows.Count };
			_observer?.OnFinished(denied);
			return denied;
		}

		var result = new RestoreResult { Total = _snap.Windows.Count };
		Log.Write($"=== Restore of snapshot {_snap.SavedAt:yyyy-MM-dd HH:mm:ss} ({_snap.Windows.Count} windows)");

		if (!VirtualDesktops.Init())
			Log.Write("Virtual desktop API unavailable: " + VirtualDesktops.LastError);
		else
			Log.Write("Virtual desktop API: " + VirtualDesktops.LayoutName);
		_monitors = Monitors.GetAll();
		foreach (var m in _snap.Monitors)
			Log.Write($"Monitor {m} -> {Monitors.Match(m, _monitors)}");

		_observer?.OnStart(_snap, _monitors);
		_observer?.OnStatus("Preparing virtual desktops…");
		PrepareDesktops();

		// ZOrder order breaks ties between equal match scores and sets the order in which launch
		// groups are started.
		var pending = _snap.Windows.OrderBy(w => w.ZOrder).ToList();
		// Saved windows matched to live ones.
		var assignments = new List<Assignment>();
		// When each unmatched window first appeared, to tell a slow start from a stale one.
		var firstSeen = new Dictionary<nint, DateTime>();
		// This is the start time of the restore. The timeout and the 20-minute cap both count from
		// here.
		var deadline = DateTime.Now;

		// Windows handed over with their handles: place them directly.
		if (Preassigned != null)
		{
			// A handle counts only if it is still a window and its saved entry is still pending.
			// Elevated = true means it can be placed only when this process is elevated.
			foreach (var (saved, hwnd) in Preassigned)
				if (Native.IsWindow(hwnd) && pending.Remove(saved))
				{
					var a = new Assignment { Saved = saved, Hwnd = hwnd, Elevated = true };
					assignments.Add(a);
					Log.Write($"  position {saved}");
					Apply(a, moveDesktop: true);
					_observer?.OnState(saved, WindowRestoreState.Placed);
				}
		}

		// 1. What is already open at restore time (windows the user opened by hand).
		_observer?.OnStatus("Looking for windows that are already open…");
		var preexisting = Capture();
		foreach (var w in preexisting)
			firstSeen[w.Hwnd] = DateTime.MinValue;   // existed from the start, no grace

		// Try to line them up on every pass: an app may spawn a window only a second or two
		// after it started, and a window that first appears next to its old spot would
		// otherwise be left where it landed.
		AssignAndApply(pending, preexisting, assignments, firstSeen, force: false);
		Log.Write($"Matched {assignments.Count} already-open windows");

		// 2. Nothing left to launch: just undo whatever moved back.
		if (PlaceOnly)
		{
			var watchUntil = DateTime.Now.AddSeconds(30);
			while (DateTime.Now < watchUntil && !ct.IsCancellationRequested)
			{
				Thread.Sleep(PollMs);
				Reapply(assignments);
			}

			// Administrator windows this process cannot place go to the elevated helper
			// (see ElevatedHelper).
			var handBack = assignments.Where(a => !CanPlace(a) && a.Applies > 0
			                                      && a.Applies < MaxReapply && Native.IsWindow(a.Hwnd)).ToList();
			// A window is handed back only if it was actually applied (Applies above 0) and was
			// not marked as undisturbed.
			if (handBack.Count > 0 && !ProcessInfo.CurrentProcessElevated && ElevatedHelper.IsTaskInstalled())
				ElevatedHelper.Dispatch(_snap, handBack.Select(a => (a.Saved, a.Hwnd)).ToList());

			result.Placed = _moved;
			Log.Write($"=== Put back {_moved} window(s) moved by the monitor change ({assignments.Count} matched)");
			_observer?.OnFinished(result);
			return result;
		}

		// Executable names are compared ignoring case.
		var doNotLaunch = new HashSet<string>(_settings.DoNotLaunch, StringComparer.OrdinalIgnoreCase);

		var adminToLaunch = new List<WindowInfo>();
		if (!ProcessInfo.CurrentProcessElevated && !DryRun && _settings.ElevatedApps == ElevatedAppsMode.Prompt)
		{
			foreach (var group in pending.Where(w => w.Elevated && !doNotLaunch.Contains(w.ExeName))
			                              .GroupBy(Launcher.LaunchKey))
			{
				var any = group.First();
				// Folders and documents are always reopened; other apps only when no unmatched
				// window of theirs is open.
				if (any.Kind == LaunchKind.ExplorerFolder || DocumentOf(any) != null
				    || !preexisting.Any(l => l.IdentityKey == any.IdentityKey
					                     && assignments.All(a => a.Hwnd != l.Hwnd)))
					adminToLaunch.AddRange(group);
			}
			foreach (var w in adminToLaunch)
			{
				pending.Remove(w);
				_observer?.OnState(w, WindowRestoreState.NeedsApproval);
			}
		}

		var launchedKeys = new HashSet<string>();
		var latest = preexisting;
		var handedOff = new HashSet<Assignment>();
		// The answer arrives through a callback, possibly on another thread. The loop only polls
		// IsCompleted, and TrySetResult ignores a second answer instead of throwing.
		var approval = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
		var askedForApproval = false;
		var approvalHandled = false;
		var declined = false;
		AdminSession? adminSession = null;

		// 3. Start what is missing. Apps that are already running without a window get a
		//    grace period first.
		var runningAtStart = _settings.WaitForRunningAppSeconds > 0
			? RunningIdentities() : new HashSet<string>();
		// When the wait is 0, the set stays empty and every group is launched right away.
		var existingGroups = new List<IGrouping<string, WindowInfo>>();
		foreach (var group in pending.ToList().GroupBy(Launcher.LaunchKey))
		{
			if (ct.IsCancellationRequested)
				break;
			var any = group.First();
			// Running but without a window yet: wait for it before starting another instance.
			if (any.Kind != LaunchKind.ExplorerFolder && runningAtStart.Contains(any.IdentityKey)
			    && !latest.Any(l => l.IdentityKey == any.IdentityKey))
			    existingGroups.Add(group);
			else
				Launch(group);
		}

		// Give apps that are already starting a moment to show their windows.
		if (existingGroups.Count > 0 && !ct.IsCancellationRequested)
		{
			Log.Write($"Waiting up to {_settings.WaitForRunningAppSeconds}s for {existingGroups.Count} app(s) that are already starting: "
			          + string.Join(", ", existingGroups.Select(g => g.First().ExeName)));
			_observer?.OnStatus($"Waiting for {existingGroups.Count} app{(existingGroups.Count == 1 ? "" : "s")} that {(existingGroups.Count == 1 ? "is" : "are")} already starting…");
			var graceUntil = DateTime.Now.AddSeconds(_settings.WaitForRunningAppSeconds);
			// Stops early once every waiting group has at least one matched window.
			while (!DryRun && DateTime.Now < graceUntil && !ct.IsCancellationRequested
			       && existingGroups.Any(g => !assignments.Any(a => Launcher.LaunchKey(a.Saved) == g.Key)))
			{
				Thread.Sleep(PollMs);
				// Keeping latest current lets Launch see windows that appeared during the wait.
				latest = CaptureNew(firstSeen);
				AssignAndApply(pending, latest, assignments, firstSeen, force: false);
			}
			// Whatever still has no window is launched the same way as the other missing apps.
			foreach (var group in existingGroups)
			{
				if (ct.IsCancellationRequested)
					break;
				Launch(group);
			}
		}

		// From here on administrator windows go to the helper worker when it is installed
		// (see ElevatedHelper).
		var mayElevate = !ProcessInfo.CurrentProcessElevated && !DryRun;
		var workerReady = mayElevate && ElevatedHelper.IsTaskInstalled();

		if (mayElevate)
		{
			// Windows dispatched here are marked handed off, so Elevated() no longer returns them
			// for the question below.
			if (workerReady)
				Dispatch(Elevated());

			// When this process can elevate itself, the open administrator windows go into the
			// same question and are later handled by the AdminSession. Otherwise only the apps
			// still to launch are asked about.
			var handBack = AppPackage.CanElevateSelf
				? adminToLaunch.Concat(Elevated().Select(a => a.Saved)).ToList()
				: adminToLaunch.ToList();
			if (handBack.Count > 0)
			{
				askedForApproval = true;
				Log.Write($"Asking the user about {handBack.Count} administrator window(s)");
				if (_observer != null)
					_observer.RequestAdminApproval(handBack,
						adminToLaunch.Count > 0, ok => approval.TrySetResult(ok));
				else
					approval.TrySetResult(true);
			}
		}

		var until = deadline.AddSeconds(_settings.RestoreTimeoutSeconds);

		// 4. Loop until everything is placed or the time is up.
		while (!ct.IsCancellationRequested && !DryRun)
		{
			Thread.Sleep(PollMs);
			// After 60% of the timeout, new windows no longer wait out the 5 s grace. With a 60 s
			// timeout this starts at 36 s.
			var slowApps = DateTime.Now > deadline.AddSeconds(_settings.RestoreTimeoutSeconds * 0.6);

			if (pending.Count > 0)
				AssignAndApply(pending, CaptureNew(firstSeen), assignments, firstSeen, slowApps);
			Reapply(assignments);

			if (askedForApproval && !approvalHandled && approval.Task.IsCompleted)
			{
				approvalHandled = true;
				if (approval.Task.Result && !AppPackage.CanElevateSelf)
				{
					// Let Windows itself raise the prompt for each administrator app.
					foreach (var group in adminToLaunch.ToList().GroupBy(Launcher.LaunchKey))
					{
						var any = group.First();
						_observer?.OnStatus("Starting " + DisplayName(any) + " as administrator…");
						foreach (var w in group)
							_observer?.OnState(w, WindowRestoreState.Launching);
						if (Launcher.Launch(any, runAsAdmin: true, owner: _observer?.OwnerWindow ?? IntPtr.Zero))
						{
							result.Launched++;
							// These windows were taken out of pending while awaiting approval.
							// Adding them back lets the loop match their new windows.
							pending.AddRange(group);
							launchedKeys.Add(group.Key);
						}
						else
						{
							foreach (var w in group)
								_observer?.OnState(w, WindowRestoreState.Skipped);
							result.Skipped += group.Count();
						}
					}
					// Once launched, these windows are tracked through pending, not this list.
					adminToLaunch.Clear();
				}
				else if (approval.Task.Result)
				{
					// The open administrator windows are collected only now: the list may have
					// changed while the question was open.
					var open = Elevated();
					foreach (var a in open)
						handedOff.Add(a);
					var items = adminToLaunch.Select(w => (w, nint.Zero))
						.Concat(open.Select(a => (a.Saved, a.Hwnd))).ToList();
					adminSession = AdminSession.Start(_snap, items,
						_observer?.OwnerWindow ?? IntPtr.Zero);
				}
				else
				{
					Log.Write("Administrator apps skipped by the user");
					Decline();
				}
			}
			adminSession?.Pump((w, s) => _observer?.OnState(w, s),
			                   text => _observer?.OnStatus(text));
			if (adminSession != null && adminSession.Declined && !declined)
			{
				declined = true;
				Decline();
			}
			var waitingForAnswer = askedForApproval && !approval.Task.IsCompleted;
			if (waitingForAnswer || (adminSession != null && !adminSession.Finished))
			{
				// This is measured from the start of the restore, not from when the question was
				// asked.
				if (DateTime.Now > deadline.AddMinutes(20))
					break;          // somebody dismissed the prompt; do not wait forever
			}
			else
			{
				var moved = assignments.Any(a => (DateTime.Now - a.AppliedAt).TotalMilliseconds < WatchAfterApplyMs);
				// Only windows of apps that were actually started keep the loop waiting. Skipped
				// apps do not.
				var waitingForApps = pending.Any(p => launchedKeys.Contains(Launcher.LaunchKey(p)));
				// Stop when nothing launched is still awaited and nothing was placed in the last
				// 20 s. Also stop once the timeout has passed and nothing is moving, and stop
				// regardless 30 s after the timeout.
				if ((!waitingForApps && !moved) || (DateTime.Now > until && !moved) || DateTime.Now > until.AddSeconds(30))
					break;
			}
			if (waitingForAnswer)
				_observer?.OnStatus($"Waiting for you: {adminToLaunch.Count + Elevated().Count} window(s) need administrator permission");
			else if (adminSession != null && adminSession.WaitingForApproval)
				_observer?.OnStatus("Waiting for your answer to the Windows prompt…");
			else if (adminSession == null || adminSession.Finished)
				_observer?.OnStatus(pending.Count > 0
				                    && pending.Any(p => launchedKeys.Contains(Launcher.LaunchKey(p)))
					                    ? $"Waiting for {pending.Count} window{(pending.Count == 1 ? "" : "s")} to appear…"
					                    : "Making sure apps stay where they belong…");
		}

		if (!DryRun)
			RestoreZOrder(assignments);

		// 5. Hand the remaining administrator windows to the helper; whatever is left is reported.
		var remaining = Elevated();
		if (remaining.Count > 0 && workerReady)
			Dispatch(remaining);
		// Dispatch marks what it handed over, so this second call returns only the windows still
		// left.
		remaining = Elevated();
		foreach (var a in remaining)
			Log.Write($"  not positioned (administrator window, no permission): {a.Saved}");

		result.Placed = assignments.Count(a => CanPlace(a) || handedOff.Contains(a));
		result.Skipped += remaining.Count;
		if (adminSession != null)
		{
			result.Launched += adminSession.Launched;
			// Windows the session placed count as placed; the others are missing once it has finished.
			foreach (var w in adminToLaunch)
				if (adminSession.States.GetValueOrDefault(w, WindowRestoreState.Missing) == WindowRestoreState.Placed)
					result.Placed++;
				else if (adminSession.Finished)
					pending.Add(w);
		}
		result.Missing = pending.Count;
		result.MissingWindows = pending.Select(p => p.ToString()).ToList();
		foreach (var p in pending)
		{
			Log.Write($"  not restored: {p}");
			_observer?.OnState(p, WindowRestoreState.Missing);
		}
		Log.Write("=== Restore finished: " + result);
		_observer?.OnFinished(result);
		return result;

		/// Starts the apps of one launch group that still have saved windows without a match.
		void Launch(IGrouping<string, WindowInfo> group)
		{
			var any = group.First();
			// A group whose windows were all matched by an earlier launch's capture is not started
			// again.
			if (!group.Any(pending.Contains))
				return;
			if (doNotLaunch.Contains(any.ExeName))
			{
				Log.Write($"  skip launch (DoNotLaunch): {any}");
				return;
			}
			if (any.Elevated && _settings.ElevatedApps == ElevatedAppsMode.Skip)
			{
				Log.Write($"  skip launch (elevated): {any}");
				return;
			}
			// An unmatched window of the same app is open: it shows something else than saved.
			if (any.Kind != LaunchKind.ExplorerFolder && DocumentOf(any) == null
			    && latest.Any(l => l.IdentityKey == any.IdentityKey && assignments.All(a => a.Hwnd != l.Hwnd)))
			{
				Log.Write($"  skip launch (already running, windows differ): {any}");
				return;
			}
			// One start per saved process without a matched window; other apps start once,
			// folders once per missing window.
			var matchedPids = assignments.Where(a => Launcher.LaunchKey(a.Saved) == group.Key)
				.Select(a => a.Saved.ProcessId).ToHashSet();
			// For executables, one start per saved process that has no matched window. Saved
			// windows from pids 10, 10 and 12 with pid 10 already matched give 1 start. Other
			// kinds start once only if nothing of theirs is matched.
			var count = any.Kind == LaunchKind.Exe
				? group.Select(w => w.ProcessId).Distinct().Count(pid => !matchedPids.Contains(pid))
				: matchedPids.Count == 0 ? 1 : 0;
			if (any.Kind == LaunchKind.ExplorerFolder)
				count = group.Count(pending.Contains);
			if (count > 0)
				foreach (var w in group.Where(pending.Contains))
					_observer?.OnState(w, WindowRestoreState.Launching);
			if (DryRun)
			{
				if (count > 0)
					Log.Write($"  would launch {count}x: {Launcher.LaunchKey(any)}");
				result.Launched += count;
				return;
			}
			for (var i = 0; i < count; i++)
			{
				_observer?.OnStatus("Starting " + DisplayName(any) + "…");
				var asAdmin = any.Elevated && _settings.ElevatedApps == ElevatedAppsMode.Prompt;
				if (Launcher.Launch(any, runAsAdmin: asAdmin, owner: 0))
				{
					result.Launched++;
					launchedKeys.Add(group.Key);
				}
				Thread.Sleep(_settings.LaunchDelayMs);
				latest = CaptureNew(firstSeen);
				AssignAndApply(pending, latest, assignments, firstSeen, force: false);
			}
		}

		/// Administrator windows this process cannot place and has not handed off yet.
		List<Assignment> Elevated()
			=> assignments.Where(a => !CanPlace(a) && !handedOff.Contains(a)
			                          && Native.IsWindow(a.Hwnd)).ToList();

		/// Hands administrator windows to the installed helper worker (see ElevatedHelper).
		void Dispatch(List<Assignment> open)
		{
			if (open.Count == 0)
				return;
			ElevatedHelper.Dispatch(_snap, open.Select(a => (a.Saved, a.Hwnd)).ToList());
			foreach (var a in open)
				handedOff.Add(a);
		}
		/// The administrator prompt was dismissed: those windows stay as they are.
		void Decline()
		{
			foreach (var w in adminToLaunch)
				_observer?.OnState(w, WindowRestoreState.Skipped);
			result.Skipped += adminToLaunch.Count;
			// Clearing the list keeps the result loop from counting these windows again.
			adminToLaunch.Clear();
		}
	}

	/// Places windows that are already open at restore time (elevated helper).
	public void RunPlacementOnly(List<(WindowInfo Saved, nint Hwnd)> items)
	{
		_monitors = Monitors.GetAll();
		PrepareDesktops();
		var assignments = items.Where(i => Native.IsWindow(i.Hwnd))
			.Select(i => new Assignment { Saved = i.Saved, Hwnd = i.Hwnd }).ToList();
		foreach (var a in assignments)
		{
			Log.Write($"  [elevated] place {a.Saved}");
			Apply(a, moveDesktop: true);
		}
		// The assignments stay under watch for 35 s so that late moves are undone.
		var until = DateTime.Now.AddSeconds(35);
		while (DateTime.Now < until)
		{
			Thread.Sleep(PollMs);
			Reapply(assignments);
		}
	}

	/// Identity keys of the apps that are running RIGHT NOW (executables and package apps).
	private static HashSet<string> RunningIdentities()
	{
		// The keys are lowercased below, so an ordinal comparison is enough.
		var keys = new HashSet<string>(StringComparer.Ordinal);
		foreach (var p in Process.GetProcesses())
		{
			using (p)
			{
				var details = ProcessInfo.Get((uint)p.Id);
				if (details == null || Launcher.IsBackgroundProcess(details.CommandLine))
					continue;
				keys.Add("exe:" + details.ExePath.ToLowerInvariant());
				if (details.Aumid != null)
					keys.Add("aumid:" + details.Aumid.ToLowerInvariant());
			}
		}
		return keys;
	}

	private static string DisplayName(WindowInfo w) => w.Kind switch
	{
		LaunchKind.Packaged => w.Aumid?.Split('!').Last() is { } a && a != "App" ? a : Path.GetFileNameWithoutExtension(w.ExePath),
		LaunchKind.ExplorerFolder => "File Explorer",
		_ => Path.GetFileNameWithoutExtension(w.ExePath),
	};

	// ---- desktops ---------------------------------------------------------------

	private void PrepareDesktops()
	{
		var current = VirtualDesktops.GetDesktopIds();
		var needed = _snap.Desktops.Count;
		// Only the real restore creates desktops: the monitor watcher's first check moments
		// after boot runs this too, and must never add a desktop of its own.
		if (_settings.CreateMissingDesktops && current.Count > 0 && !DryRun && !PlaceOnly)
		{
			while (current.Count < needed)
			{
				if (VirtualDesktops.CreateDesktop() == null)
				{
					Log.Write("Could not create desktop: " + VirtualDesktops.LastError);
					break;
				}
				Log.Write($"Created virtual desktop {current.Count + 1}");
				// The list is re-read after every creation, so the loop ends once enough desktops
				// exist.
				current = VirtualDesktops.GetDesktopIds();
			}
		}
		foreach (var d in _snap.Desktops)
		{
			// The saved desktop id is kept if it still exists, then the same index is used.
			// Otherwise the last desktop is used. Example: with 4 saved desktops and 2 present,
			// indexes 2 and 3 both map to the last one.
			if (current.Contains(d.Id))
				_desktopMap[d.Index] = d.Id;
			else if (d.Index < current.Count)
				_desktopMap[d.Index] = current[d.Index];
			else if (current.Count > 0)
				_desktopMap[d.Index] = current[^1];
		}
	}

	private Guid? TargetDesktop(WindowInfo saved)
	{
		// A saved id is used only when the mapping kept it.
		if (saved.DesktopId is { } id && _desktopMap.ContainsValue(id))
			return id;
		return saved.DesktopIndex >= 0 && _desktopMap.TryGetValue(saved.DesktopIndex, out var id2) ? id2 : null;
	}

	// ---- matching ---------------------------------------------------------------

	private List<WindowInfo> Capture()
		=> WindowCapture.CaptureWindows(_settings, _monitors, VirtualDesktops.GetDesktopIds());

	private List<WindowInfo> CaptureNew(Dictionary<nint, DateTime> firstSeen)
	{
		var live = Capture();
		foreach (var w in live)
			firstSeen.TryAdd(w.Hwnd, DateTime.Now);
		return live;
	}

	private void AssignAndApply(List<WindowInfo> pending, List<WindowInfo> live,
		List<Assignment> assignments, Dictionary<nint, DateTime> firstSeen, bool force)
	{
		var used = new HashSet<nint>(assignments.Select(a => a.Hwnd));

		// Score every candidate.
		var candidates = new List<(int Score, WindowInfo Saved, WindowInfo Live)>();
		foreach (var s in pending)
		{
			foreach (var l in live)
			{
				if (used.Contains(l.Hwnd) || s.IdentityKey != l.IdentityKey)
					continue;
				if (OnlyElevatedLive && !l.Elevated && s.Title != l.Title)
					continue;
				var score = Score(s, l);
				if (score <= 0)
					continue;
				// A handle missing from firstSeen reads as DateTime.MinValue. It is therefore
				// treated like a window that was open from the start and passes the grace test at
				// once.
				firstSeen.TryGetValue(l.Hwnd, out var seen);
				// For pre-existing windows (MinValue) this is always true. The check below decides
				// whether they may be taken at all.
				var seenEnough = (DateTime.Now - seen).TotalMilliseconds >= GraceMs;
				// A window that was already open before the restore is only taken when it clearly
				// resembles the saved one or is the only candidate of its app; a newly appeared
				// window gets a moment first, so a generic one never grabs an app's main window.
				if (seen == DateTime.MinValue && score < 100 && TitleSimilarity(s.Title, l.Title) < 0.5
				    && !(pending.Count(p => p.IdentityKey == s.IdentityKey) == 1
				         && live.Count(x => x.IdentityKey == s.IdentityKey && !used.Contains(x.Hwnd)) == 1))
					continue;
				// A score reaches 100 only with an identical title (at least 110) or a folder
				// match (150). A differing title tops out at 10 + 60 + 30 = 100.
				if (score >= 100 || seenEnough || force)
					candidates.Add((score, s, l));
			}
		}

		// Highest score first; the original stacking decides between equal candidates.
		foreach (var (score, s, l) in candidates.OrderByDescending(c => c.Score).ThenBy(c => c.Saved.ZOrder))
		{
			// The same saved or live window can appear in several candidates. Only the first,
			// highest-scoring pairing is kept.
			if (!pending.Contains(s) || used.Contains(l.Hwnd))
				continue;
			pending.Remove(s);
			used.Add(l.Hwnd);
			var a = new Assignment { Saved = s, Hwnd = l.Hwnd, Elevated = l.Elevated };
			assignments.Add(a);
			if (PlaceOnly && !PlaceAll && !Displaced(s, l))
			{
				// Applies at MaxReapply makes Reapply skip this window, and also keeps it out of
				// the place-only hand-off to the elevated helper, which needs Applies below
				// MaxReapply. AppliedAt stays at its default, so the 20 s watch window never
				// includes it either.
				a.Applies = MaxReapply;   // not disturbed: left where it is, never re-applied
				continue;
			}
			Log.Write($"  match {s}  <=  \"{l.Title}\" (score {score})" + (CanPlace(a) ? "" : " [admin window: placed by elevated helper]"));
			Apply(a, moveDesktop: true);
			if (PlaceOnly)
				_moved++;
			_observer?.OnState(s, WindowRestoreState.Placed);
		}
	}
	/// <summary>
	/// This counter is only incremented in place-only mode.
	/// </summary>
	private int _moved;

	/// Only windows the monitor change actually disturbed: on another screen than saved, or
	/// maximized where it was not (or the other way round).
	private static bool Displaced(WindowInfo saved, WindowInfo live)
		=> live.MonitorDevicePath != saved.MonitorDevicePath
			|| saved.ShowCmd == Native.SW_SHOWMAXIMIZED != (live.ShowCmd == Native.SW_SHOWMAXIMIZED);

	private bool CanPlace(Assignment a) => !a.Elevated || ProcessInfo.CurrentProcessElevated;

	private int Score(WindowInfo s, WindowInfo l)
	{
		if (s.Kind == LaunchKind.ExplorerFolder)
		{
			// Folder windows match only on the same folder.
			if (!string.Equals(s.FolderPath?.TrimEnd('\\'), l.FolderPath?.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
				return 0;
			return 150;
		}

		// Other windows need the same title or the same document.
		if (s.Title != l.Title && !string.Equals(DocumentOf(s), DocumentOf(l), StringComparison.OrdinalIgnoreCase))
			return 0;

		var score = 10;
		if (s.Title == l.Title) score += 100;
		else score += (int)(60 * TitleSimilarity(s.Title, l.Title));
		if (s.ClassName == l.ClassName) score += 5;
		if (Launcher.CleanArguments(s) == Launcher.CleanArguments(l)) score += 5;
		// An empty device path earns no bonus, so two unknown monitors do not count as the same
		// one.
		if (l.MonitorDevicePath == s.MonitorDevicePath && s.MonitorDevicePath != "")
			score += 8;
		// Left and top together must differ by under 40 pixels.
		if (Math.Abs(l.FrameRect.Left - s.FrameRect.Left) + Math.Abs(l.FrameRect.Top - s.FrameRect.Top) < 40)
			score += 8;
		if (l.DesktopId != null && l.DesktopId == TargetDesktop(s))
			score += 4;
		return score;
	}

	/// The document a saved window has open, for apps that keep one document per window.
	private static string? DocumentOf(WindowInfo w)
	{
		if (w.Kind != LaunchKind.Exe)
			return null;
		var args = Launcher.CleanArguments(w);
		if (args == null)
			return null;
		return args.Contains(":\\") || args.Contains("\\\\") || args.Contains("/v:", StringComparison.OrdinalIgnoreCase)
			? args.Trim('"', ' ') : null;
	}

	private static double TitleSimilarity(string a, string b)
	{
		HashSet<string> T(string s) => s.ToLowerInvariant()
			.Split([' ', '-', '|', '—', '–', '*', '(', ')', '[', ']', '"', ':'], StringSplitOptions.RemoveEmptyEntries).ToHashSet();
		var ta = T(a); var tb = T(b);
		// A title with no words is never similar to anything.
		if (ta.Count == 0 || tb.Count == 0) return 0;
		return (double)ta.Intersect(tb).Count() / ta.Union(tb).Count();
	}

	// ---- applying ---------------------------------------------------------------

	private void Apply(Assignment a, bool moveDesktop)
	{
		var s = a.Saved;
		var hwnd = a.Hwnd;
		if (!Native.IsWindow(hwnd) || DryRun)
			return;
		a.AppliedAt = DateTime.Now;
		a.Applies++;

		if (moveDesktop)
			MoveToDesktop(s, hwnd);

		// Windows of a higher integrity level cannot be moved from here; the elevated
		// worker puts them back (ElevatedHelper).
		if (!CanPlace(a))
			return;
		// Never send a command to a window that does not answer: the call would block.
		if (Native.IsHungAppWindow(hwnd))
		{
			Log.Write($"  window not responding, will retry: {s}");
			return;
		}

		var target = TargetPlacement(s);
		// A saved position that is off every monitor: keep the window's current one.
		if (!HasPosition(s))
		{
			// length must be set, or GetWindowPlacement fails.
			var cur = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
			if (Native.GetWindowPlacement(hwnd, ref cur))
				target = cur.rcNormalPosition;
		}

		// The placement is posted rather than waited on when the window belongs to another
		// thread's input queue.
		int flags = 0x0004 /*WPF_ASYNCWINDOWPLACEMENT*/;
		if (s.ShowCmd == Native.SW_SHOWMINIMIZED)
			flags |= s.PlacementFlags & Native.WPF_RESTORETOMAXIMIZED;

		var wp = new WINDOWPLACEMENT
		{
			length = Marshal.SizeOf<WINDOWPLACEMENT>(),
			flags = flags,
			rcNormalPosition = target,
		};

		if (s.ShowCmd != Native.SW_SHOWMINIMIZED)
		{
			// Bring a maximized or minimized window back to its normal state first, so the
			// new normal position takes effect.
			if (Native.IsZoomed(hwnd) || Native.IsIconic(hwnd))
			{
				wp.showCmd = Native.SW_SHOWNOACTIVATE;
				Native.SetWindowPlacement(hwnd, ref wp);
				Thread.Sleep(120);
			}
		}

		wp.showCmd = s.ShowCmd switch
		{
			Native.SW_SHOWMINIMIZED => Native.SW_SHOWMINNOACTIVE,
			Native.SW_SHOWMAXIMIZED => Native.SW_SHOWMAXIMIZED,
			_ => Native.SW_SHOWNOACTIVATE,
		};
		Native.SetWindowPlacement(hwnd, ref wp);
		// A window caught mid-way through showing may ignore the first placement call.
		Thread.Sleep(200);
		Native.SetWindowPlacement(hwnd, ref wp);
	}

	private void MoveToDesktop(WindowInfo s, nint hwnd)
	{
		// App-pinned and window-pinned windows are only pinned, never moved to a single desktop.
		if (s.AppPinned)
		{
			if (!VirtualDesktops.IsAppPinned(s.AppId) && !VirtualDesktops.PinApp(s.AppId))
				Log.Write($"  ! could not show {s} on all desktops: {VirtualDesktops.LastError}");
			return;
		}
		if (s.Pinned)
		{
			if (!VirtualDesktops.IsWindowPinned(hwnd) && !VirtualDesktops.PinWindow(hwnd))
				Log.Write($"  ! could not pin {s} to all desktops");
			return;
		}
		if (TargetDesktop(s) is not { } target)
			return;
		// Up to 10 attempts 300 ms apart, about 3 s in all. A window already on the target desktop
		// is not moved.
		for (var attempt = 0; attempt < MaxReapply; attempt++)
		{
			if (VirtualDesktops.GetWindowDesktopId(hwnd) == target)
				return;
			if (VirtualDesktops.MoveWindowToDesktop(hwnd, target))
				return;
			Thread.Sleep(300);
		}
		Log.Write($"  ! could not move {s} to desktop {s.DesktopIndex + 1}: {VirtualDesktops.LastError}");
	}

	/// Where to put the window on its (possibly new) monitor, in workspace coordinates.
	private RECT TargetPlacement(WindowInfo s)
	{
		// The device path is preferred when it is known. The GDI name is the fallback.
		var saved = _snap.Monitors.FirstOrDefault(m => m.DevicePath != "" && m.DevicePath == s.MonitorDevicePath)
					?? _snap.Monitors.FirstOrDefault(m => m.GdiName == s.MonitorGdiName);

		// Arranged windows keep their saved screen rectangle; the others convert their
		// workspace position.
		var screen = s.Arranged ? s.WindowRect : WindowCapture.WorkspaceToScreen(s.NormalRect, _snap.Monitors);

		if (saved == null)
			return WindowCapture.ScreenToWorkspace(screen, _monitors);

		var now = Monitors.Match(saved, _monitors);
		if (now == null)
			return WindowCapture.ScreenToWorkspace(screen, _monitors);

		if (!(now.Bounds.Equals(saved.Bounds) && now.WorkArea.Equals(saved.WorkArea)))
		{
			// Same monitor, new size: keep the offset in the work area and clamp the size.
			var w = Math.Min(screen.Width, now.WorkArea.Width);
			var h = Math.Min(screen.Height, now.WorkArea.Height);
			var left = now.WorkArea.Left + (screen.Left - saved.WorkArea.Left);
			var top = now.WorkArea.Top + (screen.Top - saved.WorkArea.Top);
			left = Math.Clamp(left, now.WorkArea.Left, now.WorkArea.Right - w);
			top = Math.Clamp(top, now.WorkArea.Top, now.WorkArea.Bottom - h);
			screen = new RECT(left, top, left + w, top + h);
		}

		return WindowCapture.ScreenToWorkspace(screen, _monitors);
	}

	/// A window whose last position is off every monitor was disconnected with its monitor.
	private bool HasPosition(WindowInfo s)
	{
		var screen = s.Arranged ? s.WindowRect : WindowCapture.WorkspaceToScreen(s.NormalRect, _snap.Monitors);
		// With no saved monitors, every position counts as valid.
		return _snap.Monitors.Count == 0 || _snap.Monitors.Any(m =>
			screen.Left < m.Bounds.Right && screen.Right > m.Bounds.Left
			&& screen.Top < m.Bounds.Bottom && screen.Bottom > m.Bounds.Top);
	}

	/// Puts back windows that moved again shortly after they were placed.
	private void Reapply(List<Assignment> assignments)
	{
		foreach (var a in assignments)
		{
			if ((DateTime.Now - a.AppliedAt).TotalMilliseconds > WatchAfterApplyMs)
				continue;
			if (a.Applies >= MaxReapply)
				continue;
			// The first moves may still be the restore itself settling in.
			if ((DateTime.Now - a.AppliedAt).TotalMilliseconds < ReapplyPauseMs(a.Applies))
				continue;
			if (!CanPlace(a) || !Native.IsWindow(a.Hwnd))
				continue;
			if (IsInPlace(a))
				continue;
			Log.Write($"  re-apply {a.Saved} (moved by app)");
			Apply(a, moveDesktop: true);
		}
	}

	/// Pause before the next re-apply of one window, in ms: doubles with every apply, up to GraceMs.
	private static int ReapplyPauseMs(int applies) => Math.Min(GraceMs, PollMs << Math.Max(0, applies - 1));

	private bool IsInPlace(Assignment a)
	{
		var s = a.Saved;
		var wp = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
		// When the placement cannot be read, the window is treated as in place, so it is not
		// re-applied.
		if (!Native.GetWindowPlacement(a.Hwnd, ref wp))
			return true;
		var shown = s.ShowCmd switch
		{
			Native.SW_SHOWMINIMIZED => Native.IsIconic(a.Hwnd),
			Native.SW_SHOWMAXIMIZED => Native.IsZoomed(a.Hwnd),
			_ => !Native.IsIconic(a.Hwnd) && !Native.IsZoomed(a.Hwnd),
		};
		var target = TargetPlacement(s);
		var cur = wp.rcNormalPosition;
		// The four differences are summed, and together they must stay under 24 pixels.
		var posOk = !HasPosition(s) || Math.Abs(cur.Left - target.Left) + Math.Abs(cur.Top - target.Top)
			+ Math.Abs(cur.Width - target.Width) + Math.Abs(cur.Height - target.Height) < 24;
		// With no target desktop or an unreadable current desktop, the desktop check passes.
		var deskOk = s.Pinned || s.AppPinned || TargetDesktop(s) is not { } td
			|| VirtualDesktops.GetWindowDesktopId(a.Hwnd) is not { } cd || cd == td;
		return shown && posOk && deskOk;
	}

	/// Puts the windows back lowest first: each SetWindowPos(HWND_TOP) raises its window to
	/// the top of the Z-order, so the window that belongs on top must be the one raised last.
	private static void RestoreZOrder(List<Assignment> assignments)
	{
		// The highest ZOrder is raised first, so the window with the lowest ZOrder ends on top.
		foreach (var a in assignments.OrderByDescending(x => x.Saved.ZOrder))
		{
			if (!Native.IsWindow(a.Hwnd) || Native.IsIconic(a.Hwnd))
				continue;
			SetWindowPos(a.Hwnd, nint.Zero, 0, 0, 0, 0,
				0x0002 /*NOMOVE*/ | 0x0001 /*NOSIZE*/ | 0x0010 /*NOACTIVATE*/ | 0x4000 /*ASYNCWINDOWPOS*/);
		}
	}

	[DllImport("user32.dll")]
	private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);

	private sealed class Assignment
	{
		public required WindowInfo Saved;
		public required nint Hwnd;
		public bool Elevated;
		public DateTime AppliedAt;
		public int Applies;
	}
}
