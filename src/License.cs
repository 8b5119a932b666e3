using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Rewindow;

/// The 14-day trial and the licence key. Both are kept in license.json in the data folder
/// (next to settings.json, where "Open data folder" leads): "TrialStart" (yyyy-MM-dd, the day
/// of first use) and "Key" (the activated key).
internal static class License
{
    public sealed record Status(LicenseState State, int TrialDaysLeft, string Summary)
    {
        /// Saving goes on after the trial; only restores need the licence.
        public bool CanRestore => State != LicenseState.Expired;
    }

    public sealed record Key(string Email, DateTime Issued, string Reference);

    internal sealed class Record
    {
        public string? TrialStart;
        public string? Key;
    }

    private const int TrialDays = 14;
    private const string DateFormat = "yyyy-MM-dd";

    /// Only the public half: the program can check a key's signature, never make one.
    private const string PublicKey = "<RSAKeyValue><Modulus>9R5X8JZ3nYtFjf5B2Lhsz62QAFQYkzn3Vs0tFngVngSgbtt6c4zvI1uiREh8B8qIhMzkaaIi9AMEaR6zGr11/THrY4+qb3i5LTJbkgVrXxoqNLlcwcxHI2s5KZd8EL1q6VezFIfe98VaMv6p3nCs+gRV0N9rRaNTLpMvP2xODBLED9336UMDLx+eVU+FC54uJZKTzt4FNmha49d3Hj1iYYtSaJUpUGyYf46Xn3gxMOwxhZkZAcS9JqtGgKigFOp6ZxuHht88nY8dAJ0Vq7hYCurhUh813r+rStFJ8RZIq16xCwVTqN7ejHceGzGe3cMhFeqMqgwM7hT7wc6tmab0BQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    private static string FilePath => Path.Combine(Store.DataDir, "license.json");

    /// Read from the file on every call, so an activation counts at once.
    /// The first call starts the trial.
    public static Status Current
    {
        get
        {
            var r = Load();
            if (r?.Key != null && Verify(r.Key) is { } key)
                return new(LicenseState.Licensed, 0, "Licensed to " + key.Email);

            if (r is { TrialStart: null })
            {
                r.TrialStart = DateTime.Today.ToString(DateFormat, CultureInfo.InvariantCulture);
                Save(r);
            }
            // An unreadable file or start, or a start in the future, is no trial: the check fails closed.
            var left = DateTime.TryParseExact(r?.TrialStart?.Trim(), DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var start)
                && start <= DateTime.Today ? TrialDays - (DateTime.Today - start).Days : 0;
            return left > 0
                ? new(LicenseState.Trial, left, $"Trial: {left} day{(left == 1 ? "" : "s")} left")
                : new(LicenseState.Expired, 0, "Trial ended");
        }
    }

    /// The key's owner, or null when it is not a key signed for ReWindow.
    public static Key? Verify(string key) => Check(key, out _);

    /// Null once the key is stored, otherwise why it was refused.
    public static string? Activate(string key)
    {
        if (Check(key, out var problem) == null) return problem;
        var r = Load() ?? new Record();
        r.Key = key.Trim();
        Save(r);
        return null;
    }

    /// A fresh record when there is no file yet; null when the file cannot be read, so it is not overwritten.
    private static Record? Load()
    {
        if (!File.Exists(FilePath)) return new Record();
        try { return JsonSerializer.Deserialize<Record>(File.ReadAllText(FilePath), Store.Json); }
        catch (Exception) { return null; }
    }

    private static void Save(Record r) => File.WriteAllText(FilePath, JsonSerializer.Serialize(r, Store.Json));

    /// A key is base64url("email|yyyy-MM-dd|reference") + "." + base64url(RSA-SHA256 signature of that payload).
    private static Key? Check(string key, out string problem)
    {
        problem = "That is not a ReWindow license key. Copy the whole key from your purchase email.";
        var parts = (key ?? "").Trim().Split('.');
        if (parts.Length != 2) return null;
        byte[] payload, signature;
        try
        {
            payload = FromBase64Url(parts[0]);
            signature = FromBase64Url(parts[1]);
        }
        catch (FormatException) { return null; }

        var fields = Encoding.UTF8.GetString(payload).Split('|');
        if (fields.Length != 3 || fields[0].Trim().Length == 0
            || !DateTime.TryParseExact(fields[1], DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var issued))
            return null;

        problem = "This key was not issued for ReWindow: its signature does not match.";
        try
        {
            using var rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(PublicKey);
            if (!rsa.VerifyData(payload, "SHA256", signature)) return null;
        }
        catch (CryptographicException) { return null; }
        problem = "";
        return new Key(fields[0].Trim(), issued, fields[2].Trim());
    }

    private static byte[] FromBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
