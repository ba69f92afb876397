namespace GarleNo.Launcher.Core;

/// <summary>The public endpoints and pins the launcher uses when nothing overrides them.</summary>
public static class LauncherDefaults
{
    public const string SiteUrl = "https://garleno.com";
    public const string ApiUrl = "https://garleno.com/api/";
    public const string CdnUrl = "https://cdn.garleno.com/";
    public const string UpdateManifestUrl = "https://cdn.garleno.com/launcher/latest.json";
    public const string GameClientDir = @"C:\GarleNo";

    /// <summary>The base64 P-256 key the patch manifest is signed with; null while none is pinned.</summary>
    public static readonly string? ManifestPublicKey = null;

    /// <summary>The launcher publisher's certificate thumbprint; null while none is pinned.</summary>
    public static readonly string? PublisherCertificateThumbprint = null;
}
