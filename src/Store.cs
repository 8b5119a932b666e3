/*
 * Keeps the app's JSON files in a per-user LocalApplicationData folder: settings, the latest
 * snapshot, a capped timestamped history of it, and one snapshot per monitor-setup fingerprint.
 * Each write goes to a .tmp file first and is then moved over the target, so an interrupted write
 * leaves the previous file whole. DataDir is resolved once, when the class is first used, and
 * every path property builds on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Rewindow;

internal static class Store
{
    // One-time migration: the app was renamed RestoreApps -> Rewindow, moving the data folder.
    // Move the old data across so History, setup layouts and settings survive the rename.
    public static string DataDir { get; } = CreateDataDir();

    private static string CreateDataDir()
    {
        var baseDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        var neo = System.IO.Path.Combine(baseDir, "Rewindow");
        var old = System.IO.Path.Combine(baseDir, "RestoreApps");

        // The move runs only when the new folder is absent, so existing data is never merged or
        // overwritten. If the move fails, the old folder stays where it is and an empty new one is
        // created.
        if (!System.IO.Directory.Exists(neo) && System.IO.Directory.Exists(old))
        {
            try { System.IO.Directory.Move(old, neo); } catch { }
        }

        System.IO.Directory.CreateDirectory(neo);
        return neo;
    }

    public static string LatestPath => System.IO.Path.Combine(DataDir, "latest.json");
    public static string PreviousSessionPath => System.IO.Path.Combine(DataDir, "previous-session.json");
    public static string HistoryDir => System.IO.Path.Combine(DataDir, "history");
    public static string SettingsPath => System.IO.Path.Combine(DataDir, "settings.json");

    /// <summary>
    /// Enums are written as names, and public fields are serialized along with properties. Settings
    /// and snapshots both use these options.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        IncludeFields = true,
    };

    public static Settings LoadSettings()
    {
        try
        {
            // A file holding JSON null deserializes to null, which falls back to defaults.
            if (System.IO.File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<Settings>(System.IO.File.ReadAllText(SettingsPath), Json) ?? new Settings();
        }
        catch (System.Exception ex)
        {
            // An unreadable file is left on disk untouched rather than replaced with defaults.
            Log.Write("settings.json invalid, using defaults: " + ex.Message);
            return new Settings();
        }
        // Only a missing file reaches this point. The defaults are written out so there is a file
        // to edit, and a failed write is ignored.
        var s = new Settings();
        try { SaveSettings(s); } catch { }
        return s;
    }

    public static void SaveSettings(Settings settings)
    {
        var tmp = SettingsPath + ".tmp";
        System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Json));
        System.IO.File.Move(tmp, SettingsPath, overwrite: true);
    }

    public static Snapshot? Load(string? path = null)
    {
        path ??= LatestPath;
        if (!System.IO.File.Exists(path)) return null;
        // A missing file gives null, but bad JSON or IO errors propagate to the caller.
        return JsonSerializer.Deserialize<Snapshot>(System.IO.File.ReadAllText(path), Json);
    }

    public static void Save(Snapshot snapshot, int historyCount, string? path = null)
    {
        path ??= LatestPath;
        var text = JsonSerializer.Serialize(snapshot, Json);
        var tmp = path + ".tmp";
        System.IO.File.WriteAllText(tmp, text);
        System.IO.File.Move(tmp, path, overwrite: true);

        // History is kept only for the default path, decided by an exact string comparison.
        if (path == LatestPath)
        {
            System.IO.Directory.CreateDirectory(HistoryDir);
            System.IO.File.WriteAllText(
                System.IO.Path.Combine(HistoryDir, $"snapshot-{snapshot.SavedAt:yyyyMMdd-HHmmss}.json"), text);

            // The fixed-width timestamp makes name order chronological. Sorting descending puts
            // the newest first, and Skip keeps the newest historyCount files. With 32 files and a
            // count of 30, the two oldest are deleted. A count of zero or less deletes every
            // history file, including the one just written.
            foreach (var old in System.IO.Directory
                         .GetFiles(HistoryDir, "snapshot-*.json")
                         .OrderByDescending(f => f)
                         .Skip(historyCount))
            {
                try { System.IO.File.Delete(old); } catch { }
            }
        }
    }

    public static string SetupsDir => System.IO.Path.Combine(DataDir, "setups");

    // A snapshot saved under the current monitor-setup fingerprint, keyed so a docking setup can
    // auto-apply its own layout instead of always the last one used.
    public static void SaveForSetup(Snapshot snapshot)
    {
        System.IO.Directory.CreateDirectory(SetupsDir);
        // The file name comes from the snapshot's own monitors, so LoadForSetup finds it with the
        // fingerprint of that same setup.
        var path = System.IO.Path.Combine(SetupsDir, Monitors.Fingerprint(snapshot.Monitors) + ".json");
        var tmp = path + ".tmp";
        System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(snapshot, Json));
        System.IO.File.Move(tmp, path, overwrite: true);
    }

    public static Snapshot? LoadForSetup(string fingerprint)
    {
        var path = System.IO.Path.Combine(SetupsDir, fingerprint + ".json");
        try { return System.IO.File.Exists(path) ? Load(path) : null; }
        catch (System.Exception ex) { Log.Write("Setup layout " + fingerprint + " unreadable: " + ex.Message); return null; }
    }

    public static IEnumerable<string> History()
    {
        if (!System.IO.Directory.Exists(HistoryDir)) return Array.Empty<string>();
        // Returns history files newest first, using the same name ordering as the pruning in Save.
        return System.IO.Directory.GetFiles(HistoryDir, "snapshot-*.json").OrderByDescending(f => f);
    }
}
