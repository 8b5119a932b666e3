using System.ComponentModel;
using System.Diagnostics;

namespace Rewindow;

/// Starts the app behind a saved window the way it was started: an exe with its arguments, a packaged
/// app by its AUMID, a folder in File Explorer.
internal static class Launcher
{
    /// Command lines of helper processes that run without a window of their own.
    private static readonly string[] BackgroundMarkers =
        ["--type=", "-Embedding", "/Embedding", "--background", "/background", "--silent", "/silent", "--headless"];

    /// One launch starts every saved window of its group; the same text Program.Print shows per window.
    public static string LaunchKey(WindowInfo w) => w.Kind switch
    {
        LaunchKind.Packaged => "app " + w.Aumid,
        LaunchKind.ExplorerFolder => "explorer " + w.FolderPath,
        _ => (w.ExePath + " " + CleanArguments(w)).Trim(),
    };

    /// The arguments the window's process was started with, as they would be passed again; packaged apps
    /// and folders are started by their identity and take none.
    public static string? CleanArguments(WindowInfo w) =>
        w.Kind != LaunchKind.Exe || string.IsNullOrWhiteSpace(w.Arguments) ? null : w.Arguments!.Trim();

    public static bool IsBackgroundProcess(string? commandLine) =>
        commandLine != null && BackgroundMarkers.Any(m => commandLine.Contains(m, StringComparison.OrdinalIgnoreCase));

    public static bool Launch(WindowInfo w, bool runAsAdmin, nint owner)
    {
        var (file, args) = w.Kind switch
        {
            LaunchKind.Packaged => ("explorer.exe", @"shell:AppsFolder\" + w.Aumid),
            LaunchKind.ExplorerFolder => ("explorer.exe", "\"" + w.FolderPath + "\""),
            _ => (w.ExePath, CleanArguments(w) ?? ""),
        };
        try
        {
            Log.Write($"  launch {file} {args}{(runAsAdmin ? " (as administrator)" : "")}");
            using var p = Process.Start(new ProcessStartInfo(file, args)
            {
                UseShellExecute = true,
                WorkingDirectory = w.Kind == LaunchKind.Exe ? Path.GetDirectoryName(w.ExePath) : "",
                Verb = runAsAdmin ? "runas" : "",
                ErrorDialogParentHandle = owner,
            });
            return true;
        }
        catch (Win32Exception e) when (e.NativeErrorCode == 1223)
        {
            Log.Write($"  launch declined at the administrator prompt: {w}");
            return false;
        }
        catch (Exception e)
        {
            Log.Write($"  launch failed: {w}: {e.Message}");
            return false;
        }
    }
}
