using System.Runtime.CompilerServices;

// Mono loads assemblies unreliably from two threads at once ("Method has zero rva"), and its Windows
// Forms keeps one window thread well: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rewindow.Tests;

/// Every test run gets its own data folder, away from the real one (test.runsettings moves the Mono registry).
internal static class TestEnvironment
{
    /// <summary>
    /// "N" gives 32 hex digits without dashes: a fresh folder on every run.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "rewindow-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// A module initializer runs before other code in this assembly, so Desktop.StatePath already
    /// sees these variables.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        // HOME and the XDG folders point into Root, so app data lands there; StoreTests checks
        // this.
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("REWINDOW_DESKTOP", Path.Combine(Root, "desktop.txt"));   // the stand-in's (stubs/)
    }
}
