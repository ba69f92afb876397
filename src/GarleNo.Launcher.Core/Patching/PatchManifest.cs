/*
 * Models this launcher's patch list, where each entry carries a SHA-256 hash and size and may
 * offer a delta, and builds download URLs for entries under the base URL.
 */
using System.Text.Json.Serialization;

namespace GarleNo.Launcher.Core.Patching;

public sealed record PatchManifest(
    string Version,
    string LauncherVersion,
    DateTimeOffset GeneratedAt,
    string BaseUrl,
    IReadOnlyList<PatchManifestEntry> Entries,
    IReadOnlyList<string>? Removed = null)
{
    public const string DefaultFileName = "patchlist.json";
    /// <summary>
    /// Downloads land at the target path plus this suffix until their hash has verified.
    /// </summary>
    public const string PartialSuffix = ".part";

    public string UrlFor(PatchManifestEntry entry)
    {
        // Entry paths use backslashes; URLs need forward slashes.
        return UrlHelper.Join(BaseUrl, entry.Path.Replace('\\', '/'));
    }

    public string DeltaUrlFor(PatchManifestEntry entry) => UrlFor(entry) + BinaryDelta.Suffix;
}

/// <summary>
/// A null Delta is left out of written JSON.
/// </summary>
public sealed record PatchManifestEntry(
    string Path,
    string Sha256,
    long Size,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    PatchDelta? Delta = null);

public sealed record PatchDelta(string From, long Size);
