/*
 * Exercises License against its record in the data directory: the 14-day trial that starts on
 * first use, the refusal of malformed or unsigned keys, and Restorer placing nothing once the
 * trial is over. Each test deletes the record when done, so the next read starts a fresh trial.
 */
using System.Text;

namespace Rewindow.Tests;

/// Runs alone: other tests' restores need the trial that these tests end.
[CollectionDefinition(nameof(LicenseTests), DisableParallelization = true)]
[Collection(nameof(LicenseTests))]
public class LicenseTests
{
    private static readonly string LicenseFile = Path.Combine(Store.DataDir, "license.json");

    private static void Record(string json) => File.WriteAllText(LicenseFile, json);

    /// <summary>
    /// Writes the trial start as a yyyy-MM-dd date. With days 13 it is 13 days before today; a
    /// negative count gives a day still to come.
    /// </summary>
    private static void TrialStartedDaysAgo(int days) =>
        Record($"{{\"TrialStart\": \"{DateTime.Today.AddDays(-days):yyyy-MM-dd}\"}}");

    [Fact]
    public void TrialStartsOnFirstUseAndEndsAfter14Days()
    {
        try
        {
            File.Delete(LicenseFile);
            var fresh = License.Current;
            Assert.Equal((LicenseState.Trial, 14, "Trial: 14 days left", true), (fresh.State, fresh.TrialDaysLeft, fresh.Summary, fresh.CanRestore));
            Assert.Contains($"\"{DateTime.Today:yyyy-MM-dd}\"", File.ReadAllText(LicenseFile));

            // Days left are 14 minus the days since the start: 13 gives 1, and 14 gives none,
            // which is Expired.
            TrialStartedDaysAgo(13);
            Assert.Equal((1, "Trial: 1 day left"), (License.Current.TrialDaysLeft, License.Current.Summary));

            TrialStartedDaysAgo(14);
            var ended = License.Current;
            Assert.Equal((LicenseState.Expired, "Trial ended", false), (ended.State, ended.Summary, ended.CanRestore));

            // An edited record that cannot be read, or a start that lies ahead, gives no trial.
            foreach (var bad in new[] { "{ not json", "{\"TrialStart\": \"soon\"}" })
            {
                Record(bad);
                Assert.False(License.Current.CanRestore);
            }
            TrialStartedDaysAgo(-1);
            Assert.False(License.Current.CanRestore);
        }
        finally { File.Delete(LicenseFile); }
    }

    [Fact]
    public void MalformedAndForgedKeysAreRefused()
    {
        // Base64url without padding, the alphabet the key parts are written in.
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var signature = new byte[256];
        new Random().NextBytes(signature);                    // random bytes: nothing is ever signed
        var payload = B64(Encoding.UTF8.GetBytes("someone@example.com|2026-01-01|R-1"));
        var forged = payload + "." + B64(signature);
        try
        {
            File.Delete(LicenseFile);
            // Covers keys with the wrong number of dot-separated parts, characters outside
            // base64url, a too-short signature, and a well-formed key whose signature is random.
            // Verify gives null and Activate gives a reason for each.
            foreach (var key in new[] { "garbage", "a.b.c", "!!.??", payload + ".AAAA", forged })
            {
                Assert.Null(License.Verify(key));
                Assert.NotNull(License.Activate(key));
            }
            Assert.False(File.Exists(LicenseFile));                  // nothing was stored

            Record($"{{\"Key\": \"{forged}\"}}");              // a key written into the file by hand
            Assert.NotEqual(LicenseState.Licensed, License.Current.State);
        }
        finally { File.Delete(LicenseFile); }
    }

    [Fact]
    public void RestoreIsRefusedOnceTheTrialHasEnded()
    {
        var snap = new Snapshot { Windows = [new WindowInfo { Title = "a" }, new WindowInfo { Title = "b" }] };
        try
        {
            // Thirty days after the start the trial is over, so Run counts both windows as skipped
            // and places neither.
            TrialStartedDaysAgo(30);
            var r = new Restorer(snap, new Settings()).Run();
            Assert.Equal((2, 2, 0), (r.Total, r.Skipped, r.Placed));
        }
        finally { File.Delete(LicenseFile); }
    }
}
