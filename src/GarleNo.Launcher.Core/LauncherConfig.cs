/*
 * Holds the launcher's settings as an immutable record; each property starts at a fixed value or
 * one from LauncherDefaults, so setting only some properties at construction or deserialization
 * leaves the rest at these defaults. The overlay manifest address is not stored but derived from
 * the CDN address each time it is read.
 */
using GarleNo.Launcher.Core.Patching;

namespace GarleNo.Launcher.Core;

public sealed record LauncherConfig
{
    public int WsPort { get; init; } = 17171;
    public string ApiUrl { get; init; } = LauncherDefaults.ApiUrl;
    public string CdnUrl { get; init; } = LauncherDefaults.CdnUrl;
    public string SiteUrl { get; init; } = LauncherDefaults.SiteUrl;
    public string GameClientDir { get; init; } = LauncherDefaults.GameClientDir;
    public string GameClientExe { get; init; } = "GarleNoClientX.exe";
    public string NewsUrl { get; init; } = string.Empty;
    public string UpdateManifestUrl { get; init; } = LauncherDefaults.UpdateManifestUrl;
    public string FrontendUrl { get; init; } = string.Empty;
    /// <summary>Empty turns the official client's patching off.</summary>
    public string OfficialManifestUrl { get; init; } = string.Empty;
    public string OfficialPatchBaseUrl { get; init; } = string.Empty;
    public string LauncherVersion { get; init; } = "0.0.0";
    public string? ManifestPublicKey { get; init; } = LauncherDefaults.ManifestPublicKey;
    public TimeSpan PatchCheckInterval { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>The overlay manifest on the CDN; its signature sits beside it.</summary>
    public string PatchlistUrl => UrlHelper.Join(CdnUrl, PatchManifest.DefaultFileName);
}
