using System.Text.Json;

namespace GarleNo.Launcher.Core.Patching;

/// <summary>
/// What the last patch pass recorded in the game folder: the client version, the hashes of the two
/// manifests it applied (<see cref="Hashing.Sha256Hex.Of"/>), and when the files were verified.
/// </summary>
public sealed record PatchVersionFile(
    string? ClientVersion = null,
    string? OverlayManifestSha256 = null,
    string? OfficialManifestSha256 = null,
    DateTimeOffset? VerifiedAt = null)
{
    public const string FileName = "GarleNo.version.json";

    /// <summary>The installed client version, null when no pass has recorded one.</summary>
    public static string? Read(string gameDirectory) => Load(gameDirectory).ClientVersion;

    /// <summary>The record, empty when there is none or it cannot be read.</summary>
    public static PatchVersionFile Load(string gameDirectory)
    {
        try
        {
            return JsonSerializer.Deserialize<PatchVersionFile>(File.ReadAllText(Path.Combine(gameDirectory, FileName))) ?? new();
        }
        catch (Exception ex) when (ex is JsonException || ex.IsFileAccessError())
        {
            return new();
        }
    }

    public void Save(string gameDirectory) =>
        AtomicFile.Write(Path.Combine(gameDirectory, FileName), JsonSerializer.SerializeToUtf8Bytes(this));
}
