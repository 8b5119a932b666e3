namespace Rewindow;

// Placeholder until issue 4.
internal static class License
{
    public sealed class Status
    {
        public LicenseState State;
        public int TrialDaysLeft;
        public string Summary = "";
        public bool CanRestore;
    }

    public sealed class Key
    {
        public string Email = "";
        public DateTime Issued;
        public string Reference = "";
    }

    public static Status Current => new() { State = LicenseState.Expired, Summary = "Trial ended" };
    public static Key? Verify(string key) => null;
    public static string? Activate(string key) => "Not a valid key.";
}
