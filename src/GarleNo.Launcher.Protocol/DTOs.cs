/*
 * Immutable records that System.Text.Json maps to and from JSON objects; the property-targeted
 * attribute on each positional parameter fixes the JSON key, so renaming a C# parameter leaves the
 * wire format unchanged.
 */
using System.Text.Json.Serialization;

namespace GarleNo.Launcher.Protocol;

/// <summary>
/// Nests one account object under the "account" key.
/// </summary>
public sealed record SavedAccountPayload([property: JsonPropertyName("account")] SavedAccountDto Account);

public sealed record SiteInfoPayload(
    [property: JsonPropertyName("season")] string Season,
    [property: JsonPropertyName("maintenance")] bool Maintenance,
    [property: JsonPropertyName("launcherVersion")] string LauncherVersion,
    [property: JsonPropertyName("clientVersion")] string ClientVersion,
    [property: JsonPropertyName("websiteUrl")] string WebsiteUrl);

/// <summary>
/// Image and Url default to null, so constructor calls may omit them, while Date stays a plain
/// string that nothing here parses.
/// </summary>
public sealed record NewsItemDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("summary")] string Summary,
    [property: JsonPropertyName("date")] string Date,
    [property: JsonPropertyName("image")] string? Image = null,
    [property: JsonPropertyName("url")] string? Url = null);
