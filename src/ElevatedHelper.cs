/*
 * Runs as two processes that share the job file in the data folder. The unelevated restore writes
 * the windows it may not move, with the snapshot's monitors and desktops, then starts the
 * installed task. The task runs elevated with --place-job, reads and deletes the file, and hands
 * the windows to Restorer for placement only. Install and uninstall are command-line actions that
 * report to the calling console and return an exit code, and every task operation goes through
 * schtasks.exe, judged by its exit code.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Rewindow;

/// Places administrator windows without a UAC prompt on every restore: an administrator installs a
/// scheduled task that runs with highest privileges; a restore writes the windows to a job file and
/// runs the task, which places them (--place-job).
internal static class ElevatedHelper
{
    private const string TaskName = @"ReWindow\Place admin windows";

    private static string JobPath => Path.Combine(Store.DataDir, "place-job.json");

    public static int InstallTask()
    {
        // Joins the parent process's console, so the messages below appear in the command prompt
        // that ran the program.
        Native.AttachConsole(-1);
        if (!ProcessInfo.CurrentProcessElevated)
        {
            Console.WriteLine("Installing the helper needs administrator rights: run this from an administrator command prompt.");
            return 1;
        }
        // /F replaces an existing task. The once-at-midnight trigger only satisfies /Create's
        // required schedule, because the task is started by /Run. The escaped quotes keep a launch
        // path that contains spaces as one command.
        var ok = Schtasks($"/Create /F /TN \"{TaskName}\" /SC ONCE /ST 00:00 /RL HIGHEST /TR \"\\\"{AppPackage.LaunchPath}\\\" --place-job\"");
        Console.WriteLine(ok ? "Helper installed: administrator windows are placed without a prompt." : "The helper task could not be installed.");
        return ok ? 0 : 1;
    }

    public static int UninstallTask()
    {
        Native.AttachConsole(-1);
        var ok = Schtasks($"/Delete /F /TN \"{TaskName}\"");
        Console.WriteLine(ok ? "Helper removed." : "The helper task could not be removed.");
        return ok ? 0 : 1;
    }

    public static bool IsTaskInstalled() => Schtasks($"/Query /TN \"{TaskName}\"");

    /// Hands windows that this process may not move to the helper task.
    public static void Dispatch(Snapshot snap, List<(WindowInfo Saved, nint Hwnd)> items)
    {
        // The snapshot copy carries no window list, since the items hold the windows; handles
        // travel as long numbers in the JSON.
        var job = new Job
        {
            Snapshot = new Snapshot { SavedAt = snap.SavedAt, Monitors = snap.Monitors, Desktops = snap.Desktops },
            Items = [.. items.Select(i => new Item { Window = i.Saved, Hwnd = i.Hwnd.ToInt64() })],
        };
        File.WriteAllText(JobPath, JsonSerializer.Serialize(job, Store.Json));
        Log.Write($"Helper: {items.Count} administrator window(s) handed over");
        if (!Schtasks($"/Run /TN \"{TaskName}\""))
            Log.Write("Helper task could not be started");
    }

    /// The task's side: places the windows of the job file, then removes it.
    public static int RunJob()
    {
        if (!File.Exists(JobPath))
            return 1;
        Job? job;
        // The file is deleted whether or not it parses, so a job is read at most once; a parse
        // exception still propagates out of this method.
        try { job = JsonSerializer.Deserialize<Job>(File.ReadAllText(JobPath), Store.Json); }
        finally { try { File.Delete(JobPath); } catch { } }
        if (job == null)
            return 1;
        Log.Write($"Helper: placing {job.Items.Count} administrator window(s)");
        new Restorer(job.Snapshot, Store.LoadSettings())
            .RunPlacementOnly([.. job.Items.Select(i => (i.Window, (nint)i.Hwnd))]);
        return 0;
    }

    private static bool Schtasks(string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("schtasks.exe", args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            })!;
            // Both pipes are drained before WaitForExit, so the child cannot block on a full
            // output buffer.
            p.StandardOutput.ReadToEnd();
            p.StandardError.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode == 0;
        }
        catch (Exception e)
        {
            Log.Write("schtasks: " + e.Message);
            return false;
        }
    }

    private sealed class Job
    {
        public Snapshot Snapshot { get; set; } = new();
        public List<Item> Items { get; set; } = [];
    }

    private sealed class Item
    {
        public WindowInfo Window { get; set; } = new();
        public long Hwnd { get; set; }
    }
}
