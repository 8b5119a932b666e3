namespace Rewindow;

/// A plain text log in the data folder, for what happens while nobody is watching.
internal static class Log
{
    private static readonly object Lock = new();

    public static string FilePath => Path.Combine(Store.DataDir, "rewindow.log");

    /// The command line also prints what it logs.
    public static bool EchoToConsole { get; set; }

    public static void Write(string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}";
        lock (Lock)
        {
            if (EchoToConsole) Console.WriteLine(message);
            try { File.AppendAllText(FilePath, line + Environment.NewLine); } catch { }
        }
    }
}
