/*
 * Supplies, for .NET Framework 4.8 and Mono, the .NET 5+ members the rest of the program calls, as
 * extension members on the same types, so call sites read the same on every runtime. Where a
 * runtime's type already has the member, lookup picks that member over these.
 * ReferenceEqualityComparer gives dictionaries and sets keys that match by identity alone.
 */
using System.Security.Cryptography;

namespace Rewindow;

/// The .NET 5+ members the program calls, for .NET Framework 4.8 (and Mono).
internal static class Compat
{
    extension(Environment)
    {
        public static int ProcessId => System.Diagnostics.Process.GetCurrentProcess().Id;
        // Timestamp divided by Frequency gives seconds, and times 1000 gives milliseconds:
        // 25,000,000 ticks at 10,000,000 per second is 2500.
        public static long TickCount64 => (long)(System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency * 1000);
        /// The exe itself: under Mono the process's main module is mono, not this program.
        public static string? ProcessPath => System.Reflection.Assembly.GetEntryAssembly()?.Location;
    }

    extension(Convert)
    {
        // BitConverter writes "0A-FF"; removing the dashes gives "0AFF", in upper case.
        public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
    }

    extension(SHA256)
    {
        public static byte[] HashData(byte[] bytes)
        {
            using var sha = SHA256.Create();
            return sha.ComputeHash(bytes);
        }
    }

    extension(Math)
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }

    extension(File)
    {
        public static void Move(string from, string to, bool overwrite)
        {
            // Overwrite is a delete followed by a plain move, as the two-argument File.Move throws
            // when the target exists.
            if (overwrite && File.Exists(to)) File.Delete(to);
            File.Move(from, to);
        }
    }

    extension(nint)
    {
        public static nint Zero => 0;
    }

    extension(nint value)
    {
        public long ToInt64() => (long)value;
    }

    extension<TKey, TValue>(Dictionary<TKey, TValue> dictionary) where TKey : notnull
    {
        public bool TryAdd(TKey key, TValue value)
        {
            if (dictionary.ContainsKey(key)) return false;
            dictionary.Add(key, value);
            return true;
        }

        public TValue GetValueOrDefault(TKey key, TValue fallback) => dictionary.TryGetValue(key, out var v) ? v : fallback;
    }

    /// <summary>
    /// Lets foreach (var (k, v) in dictionary) unpack each pair.
    /// </summary>
    public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
        => (key, value) = (pair.Key, pair.Value);

    extension(Stream stream)
    {
        public void Write(byte[] bytes) => stream.Write(bytes, 0, bytes.Length);
    }

    extension(string text)
    {
        public bool Contains(string value, StringComparison comparison) => text.IndexOf(value, comparison) >= 0;
    }
}

/// Compares by reference, for keys whose Equals would match look-alike windows.
internal sealed class ReferenceEqualityComparer : IEqualityComparer<object>
{
    public static ReferenceEqualityComparer Instance { get; } = new();
    /// <summary>
    /// Declared new because it has the signature of the static object.Equals.
    /// RuntimeHelpers.GetHashCode below also ignores overrides, so hashing and equality both follow
    /// identity.
    /// </summary>
    public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);
    public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
}
