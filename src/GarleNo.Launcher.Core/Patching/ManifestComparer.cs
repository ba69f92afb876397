using GarleNo.Launcher.Core.Abstractions;
using GarleNo.Launcher.Core.Hashing;

namespace GarleNo.Launcher.Core.Patching;

public static class ManifestComparer
{
    public static async Task<IReadOnlyList<PatchManifestEntry>> GetOutdatedAsync(
        PatchManifest manifest,
        string gameDirectory,
        IFileHasher hasher,
        Action<int, int, string>? onProgress = null,
        DateTimeOffset? trustedBefore = null,
        CancellationToken ct = default)
    {
        var outdated = new List<PatchManifestEntry>();
        var checkedCount = 0;

        foreach (var entry in manifest.Entries)
        {
            ct.ThrowIfCancellationRequested();

            // Entries are checked one at a time, in manifest order.
            if (!await MatchesLocalAsync(entry, gameDirectory, hasher, trustedBefore, ct))
                outdated.Add(entry);

            checkedCount++;
            // The count is 1-based and is reported after each entry, including outdated ones.
            onProgress?.Invoke(checkedCount, manifest.Entries.Count, entry.Path);
        }

        return outdated;
    }

    // Hashing every shipped file on every launch is expensive. A file of the expected size whose
    // timestamps are not newer than the moment its hash was last trusted is accepted without
    // re-hashing; every other file of the expected size is hashed and compared.
    private static async Task<bool> MatchesLocalAsync(
        PatchManifestEntry entry, string gameDirectory, IFileHasher hasher, DateTimeOffset? trustedBefore, CancellationToken ct)
    {
        var path = PatchPath.ResolveUnderGameDirectory(gameDirectory, entry.Path);
        var info = new FileInfo(path);
        // A missing file, or one of a different size, is outdated without being hashed.
        if (!info.Exists || info.Length != entry.Size) return false;
        if (IsUntouchedSince(info, trustedBefore)) return true;
        return (await hasher.ComputeSha256Async(path, ct)).SameHash(entry.Sha256);
    }

    // A file counts as untouched only if neither its write time nor its creation time is newer
    // than the moment the known-good hashes were captured.
    public static bool IsUntouchedSince(FileInfo file, DateTimeOffset? verifiedAt) =>
        verifiedAt is { } at && file.LastWriteTimeUtc <= at.UtcDateTime && file.CreationTimeUtc <= at.UtcDateTime;
}
