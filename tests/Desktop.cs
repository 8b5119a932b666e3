using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Rewindow.Tests;

/// The stand-in Windows desktop (stubs/) for tests: writes its state file, starts and stops stand-in
/// apps and reads the state back. There is one state file per test run, so tests using it share the
/// collection Desktop.Collection. Run the tests through stubs/env (README).
internal sealed class Desktop : IDisposable
{
    public const string Collection = "stand-in desktop";
    /// <summary>
    /// Set by TestEnvironment.Init, which runs as the module initializer, so the variable exists
    /// before this field is first read.
    /// </summary>
    public static readonly string StatePath = Environment.GetEnvironmentVariable("REWINDOW_DESKTOP")!;
    /// stubs/env puts stubs/lib first on LD_LIBRARY_PATH.
    private static readonly string Apps = Path.Combine((Environment.GetEnvironmentVariable("LD_LIBRARY_PATH") ?? "").Split(':')[0], "apps");
    private readonly List<Process> _started = [];

    /// A desktop with these monitors (the fields after "monitor") and no windows.
    public Desktop(params string[] monitors) => File.WriteAllLines(StatePath, monitors.Select(m => "monitor\t" + m));

    /// Starts a stand-in app (notepad, editor, viewer) as Launcher would, and waits for its window.
    public Process Start(string app, string arguments = "", bool elevated = false)
    {
        // UseShellExecute must be false for EnvironmentVariables to take effect on the started
        // process.
        var info = new ProcessStartInfo(Path.Combine(Apps, app + ".exe"), arguments) { UseShellExecute = false };
        if (elevated) info.EnvironmentVariables["REWINDOW_ELEVATED"] = "1";   // the stand-in's administrator process
        var p = Process.Start(info)!;
        _started.Add(p);
        // WaitFor's result is not used here; the assertion below is what fails the test when no
        // window appears within 5 s.
        WaitFor(() => Hwnd(p) != 0, 5);
        Assert.NotEqual(0, Hwnd(p));
        return p;
    }

    /// Ends an app the way a user closes it: its window goes with it.
    public static void Stop(Process p)
    {
        kill(p.Id, 15);
        p.WaitForExit(5000);
    }

    /// Adds a line (its tab-separated fields) at the bottom: "window", handle, pid, class, state, normal rect, flags, title.
    public static void Add(params object[] fields) => File.AppendAllLines(StatePath, [string.Join("\t", fields)]);

    /// The fields of every window line, topmost first.
    public static List<string[]> Windows() =>
        File.ReadAllLines(StatePath).Select(l => l.Split('\t')).Where(f => f[0] == "window").ToList();

    /// <summary>
    /// Gives 0 when the process has no window line, otherwise its topmost window. Handles are hex
    /// text, e.g. "0x110" becomes 272.
    /// </summary>
    public static nint Hwnd(Process p) =>
        Windows().Where(f => f[2] == p.Id.ToString()).Select(f => (nint)Convert.ToInt64(f[1], 16)).FirstOrDefault();

    /// Keeps the test thread's windows answering until the condition holds or the time is up.
    public static bool WaitFor(Func<bool> condition, int seconds)
    {
        var clock = Stopwatch.StartNew();
        // The condition is tested once more after the loop, so one that turns true right at the
        // deadline still counts.
        while (!condition() && clock.Elapsed.TotalSeconds < seconds)
        {
            System.Windows.Forms.Application.DoEvents();
            Thread.Sleep(20);
        }
        return condition();
    }

    public static void Place(nint hwnd, int showCmd, RECT normal)
    {
        // length must hold the struct size, or SetWindowPlacement refuses the call.
        var wp = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>(), showCmd = showCmd, rcNormalPosition = normal };
        Assert.True(Native.SetWindowPlacement(hwnd, ref wp));
    }

    /// Where a window is now: its show state and normal position, as the state file has them.
    public static (string State, string Rect) Where(Process p) =>
        Windows().Where(f => f[2] == p.Id.ToString()).Select(f => (f[4], f[5])).Single();

    /// Ends the apps of every window left, those a restore started too.
    public void Dispose()
    {
        // Skips pid 0 lines written by Add and the test process itself, and signals each app once
        // however many windows it has.
        foreach (var pid in Windows().Select(f => int.Parse(f[2])).Where(pid => pid > 0 && pid != Environment.ProcessId).Distinct())
            kill(pid, 15);
        // Only apps started here are waited for; apps launched by a restore are signalled but not
        // awaited.
        foreach (var p in _started)
            p.WaitForExit(5000);
    }

    [DllImport("libc")]
    private static extern int kill(int pid, int signal);
}
