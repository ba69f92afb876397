using System.Text.Json;

namespace GarleNo.Launcher.Core.Patching;

/// <summary>
/// Parses the official NosTale launcher's file manifest. Its integrity fields are a SHA-1 hash and a size
/// (unlike this launcher's own <see cref="PatchManifestJsonContext"/>).
/// </summary>
public static class OfficialManifestSerializer
{
    /// <summary>
    /// Uses the source-generated context, so no reflection-based metadata is needed to read the
    /// manifest.
    /// </summary>
    public static OfficialManifest Parse(string json) =>
        JsonSerializer.Deserialize<OfficialManifest>(json, OfficialManifestJsonContext.Default.OfficialManifest)!;
}
