namespace GarleNo.Launcher.Core.Hashing;

public static class HashExtensions
{
    /// <summary>
    /// Hex hashes compared without regard to case: <see cref="Convert.ToHexString(byte[])"/> is upper
    /// case, manifests may be lower.
    /// </summary>
    public static bool SameHash(this string? actual, string? expected) =>
        actual is not null && expected is not null && string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
}
