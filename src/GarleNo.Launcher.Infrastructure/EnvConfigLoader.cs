/*
 * Builds the launcher's settings from environment variables, using built-in defaults where a
 * variable is unset, and then checks them before handing them back. Load fills a LauncherConfig
 * and passes it to Validate. Validate checks the port range and sends each endpoint URL through
 * EnsurePublicEndpoint. Every failed check throws InvalidDataException, so Load either returns a
 * config that passed all checks or throws.
 */
using System.IO;
using System.Linq;
using System.Net;
using GarleNo.Launcher.Core;

namespace GarleNo.Launcher.Infrastructure;

public static class EnvConfigLoader
{
    /// <summary>
    /// Each entry starts with a dot, so only whole trailing labels match: "api.corp.internal" is
    /// rejected. A bare "internal" is already rejected by the dot test.
    /// </summary>
    static readonly string[] NonPublicDnsSuffixes =
    [
        ".localhost", ".local", ".internal", ".lan", ".test", ".invalid", ".example",
        ".onion", ".home.arpa",
    ];

    /// <summary>
    /// Returns null when the variable is unset, which is what lets the ?? fallbacks in Load apply.
    /// A variable set to an empty string is not null and is kept as is.
    /// </summary>
    internal static string? Env(string key) => Environment.GetEnvironmentVariable(key);

    public static LauncherConfig Load(string baseDirectory, string launcherVersion)
    {
        // If the port variable is unset or not numeric, TryParse fails and 17171 is used. A value
        // such as "80" parses and is then rejected by Validate. An empty NEWS_URL stays empty and
        // skips its check, while other empty URLs fail validation.
        var config = new LauncherConfig
        {
            WsPort                = int.TryParse(Env("LAUNCHER_WS_PORT"), out var port) ? port : 17171,
            ApiUrl                = Env("LAUNCHER_API_URL")              ?? LauncherDefaults.ApiUrl,
            CdnUrl                = Env("LAUNCHER_CDN_URL")              ?? LauncherDefaults.CdnUrl,
            GameClientDir         = Env("GAME_CLIENT_DIR")               ?? LauncherDefaults.GameClientDir,
            GameClientExe         = Env("GAME_CLIENT_EXE")               ?? "GarleNoClientX.exe",
            NewsUrl               = Env("NEWS_URL")                      ?? "https://garleno.com/api/v1/public/blog",
            UpdateManifestUrl     = Env("LAUNCHER_UPDATE_MANIFEST_URL")  ?? LauncherDefaults.UpdateManifestUrl,
            FrontendUrl           = Env("LAUNCHER_FRONTEND_URL")         ?? "https://launcher.garleno.com",
            OfficialManifestUrl   = Env("OFFICIAL_MANIFEST_URL")         ?? "https://spark.gameforge.com/api/v1/patching/download/latest/nostale/default?locale=en&architecture=x64&branchToken",
            OfficialPatchBaseUrl  = Env("OFFICIAL_PATCH_BASE_URL")       ?? "http://patches.gameforge.com/",
            LauncherVersion       = launcherVersion,
        };

        // The first failing check throws, so later fields are not examined.
        Validate(config);
        return config;
    }

    static void Validate(LauncherConfig config)
    {
        // Ports below 1024 are rejected along with those above the TCP maximum. The default is
        // 17171.
        if (config.WsPort is < 1_024 or > 65_535)
            throw new InvalidDataException("LAUNCHER_WS_PORT is outside the allowed range.");

        EnsurePublicEndpoint(config.ApiUrl, nameof(LauncherConfig.ApiUrl));
        EnsurePublicEndpoint(config.CdnUrl, nameof(LauncherConfig.CdnUrl));
        EnsurePublicEndpoint(config.UpdateManifestUrl, nameof(LauncherConfig.UpdateManifestUrl));
        EnsurePublicEndpoint(config.FrontendUrl, nameof(LauncherConfig.FrontendUrl));
        EnsurePublicEndpoint(config.SiteUrl, nameof(LauncherConfig.SiteUrl));

        // A blank news URL is allowed and skips the check.
        if (!string.IsNullOrWhiteSpace(config.NewsUrl))
            EnsurePublicEndpoint(config.NewsUrl, nameof(LauncherConfig.NewsUrl));
    }

    static void EnsurePublicEndpoint(string value, string name)
    {
        // Relative or malformed strings such as "api/v1" fail here, before any host checks run.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
            throw new InvalidDataException($"{name} is not a valid absolute URL.");

        // IdnHost gives the ASCII form of an international name, and the trailing dot is trimmed
        // so that "api.lan." is still caught by the ".lan" suffix.
        var hostName = uri.IdnHost.TrimEnd('.');
        // Brackets are stripped so IPv6 literals such as "[::1]" count as addresses. The dot test
        // rejects single-label hosts such as "intranet".
        if (uri.Scheme != Uri.UriSchemeHttps
            || uri.IsLoopback
            || IPAddress.TryParse(hostName.Trim('[', ']'), out _)
            || Uri.CheckHostName(hostName) != UriHostNameType.Dns
            || !hostName.Contains('.')
            || NonPublicDnsSuffixes.Any(suffix => hostName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new InvalidDataException($"{name} must use HTTPS with a public fully qualified DNS hostname and no credentials, query or fragment.");
        }
    }
}
