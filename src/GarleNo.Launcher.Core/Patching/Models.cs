/*
 * Records that System.Text.Json binds to the official game manifest, with JsonPropertyName fixing
 * each lowercase JSON key.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarleNo.Launcher.Core.Patching;

// Entry of the official game file manifest.
public sealed record OfficialEntry(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("sha1")] string Sha1,
    [property: JsonPropertyName("file")] string File,
    [property: JsonPropertyName("flags")] int Flags,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("folder")] bool Folder);

/// <summary>
/// Root object: the entries array appears under the "entries" key.
/// </summary>
public sealed record OfficialManifest(
    [property: JsonPropertyName("entries")] IReadOnlyList<OfficialEntry> Entries);
