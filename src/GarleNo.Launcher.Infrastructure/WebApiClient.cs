/*
 * Sends the launcher's requests to the configured API and site over one shared HttpClient, and
 * turns HTTP, cancellation and JSON failures into neutral results such as null, false, empty lists
 * or a failed login instead of throwing. Login, verification, code resend and refresh all go
 * through one POST helper that maps the reply to ApiLoginResult. That helper saves any device
 * token returned, and later login and verification calls read it back. Play-token and hardware
 * checks are GET requests carrying the access token as a Bearer header. News, site settings and
 * account images come from configured URLs, with images returned as size-limited data URIs and
 * article bodies cut down to a plain-text teaser.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using GarleNo.Launcher.Core;
using GarleNo.Launcher.Core.Abstractions;
using GarleNo.Launcher.Protocol;

namespace GarleNo.Launcher.Infrastructure;

/// <summary>
/// Talks to the GarleNo website over HTTPS: login through the site API, play-token exchange, and the news feed.
/// </summary>
public sealed class WebApiClient : ILauncherApi
{
    /// <summary>
    /// Images over 2 MiB (2,097,152 bytes) are rejected, both by the declared Content-Length and
    /// again while streaming.
    /// </summary>
    private const long MaxAvatarBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Web defaults match property names case-insensitively and write camelCase, so the request
    /// bodies and DTO records line up with fields such as tokenAccess.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly LauncherConfig _config;
    /// <summary>
    /// When no store is given, login and verification send a null device token and any token the
    /// server returns is dropped.
    /// </summary>
    private readonly IDeviceTokenStore? _devices;

    public WebApiClient(HttpClient http, LauncherConfig config, IDeviceTokenStore? devices = null)
    {
        _http = http;
        _config = config;
        _devices = devices;
    }

    /// <summary>
    /// Sent as deviceName with login and verification, e.g. version 1.4.0 gives "GarleNo
    /// Launcher/1.4.0 (Windows)".
    /// </summary>
    private string DeviceName => $"GarleNo Launcher/{_config.LauncherVersion} (Windows)";

    public Task<ApiLoginResult> LoginAsync(string identifier, string password, CancellationToken ct) =>
        PostForLoginAsync("launcher/login", new { name = identifier, password, deviceToken = _devices?.Load(), deviceName = DeviceName }, ct);

    public Task<ApiLoginResult> VerifyLoginAsync(string ticket, string code, CancellationToken ct) =>
        PostForLoginAsync("launcher/login/verification", new { ticket, code, deviceToken = _devices?.Load(), deviceName = DeviceName }, ct);

    /// <summary>
    /// Resend and refresh send neither the device token nor the device name.
    /// </summary>
    public Task<ApiLoginResult> ResendLoginCodeAsync(string ticket, CancellationToken ct) =>
        PostForLoginAsync("launcher/login/verification/code", new { ticket }, ct);

    public Task<ApiLoginResult> RefreshAsync(long accountId, string refreshToken, CancellationToken ct) =>
        PostForLoginAsync("launcher/refresh", new { accountId, refreshToken }, ct);

    /// <summary>
    /// The body is read as LoginResponseDto whatever the status code; a body that is not valid JSON
    /// ends in the catch as an unreachable server.
    /// </summary>
    private async Task<ApiLoginResult> PostForLoginAsync<T>(string path, T body, CancellationToken ct)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(Endpoint(path), body, JsonOptions, ct);
            var dto = await response.Content.ReadFromJsonAsync<LoginResponseDto>(JsonOptions, ct);
            // A reply with Success true but no Account is still reported as a failure, an accepted one.
            if (dto is null || !dto.Success || dto.Account is null)
            {
                // A failure counts as conclusive only for a status below 500 other than 429, with
                // a body that says Success false. E.g. 401 with success false is conclusive, while
                // 503 with the same body is not. A 200 with success true but no account is not
                // conclusive, and the last argument marks it as accepted.
                var conclusive = (int)response.StatusCode < 500
                    && response.StatusCode != HttpStatusCode.TooManyRequests;
                return new ApiLoginResult(
                    false,
                    dto?.Message ?? "Login failed",
                    null,
                    null,
                    null,
                    conclusive && dto is not null && !dto.Success,
                    dto?.Code,
                    dto?.Verification is { Ticket.Length: > 0 } v && v.Method is { Length: > 0 } m
                        ? new ApiLoginVerification(v.Ticket!, m, v.EmailHint)
                        : null,
                    dto?.Success == true);
            }
            // Saved only on full success, so later LoginAsync and VerifyLoginAsync calls send it
            // back.
            if (dto.DeviceToken is { Length: > 0 } deviceToken)
            {
                _devices?.Save(deviceToken);
            }
            return new ApiLoginResult(true, null, dto.Account, dto.TokenAccess, dto.RefreshToken, false, null, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Transport errors, timeouts or cancellation, and bad JSON all give a non-conclusive
            // failure with this fixed message.
            return new ApiLoginResult(false, "Authentication server unreachable", null, null, null, false, null, null);
        }
    }

    public async Task<string?> GetPlayTokenAsync(
        string accessToken,
        string language,
        HardwareFingerprint? hardware,
        CancellationToken ct)
    {
        // E.g. language "pt-BR" and no hardware gives "language=pt-BR"; a hardware query string is
        // appended as given after "&".
        var query = $"language={Uri.EscapeDataString(language)}"
            + (hardware is null ? string.Empty : $"&{hardware.Query}");
        try
        {
            using var response = await SendAuthorizedAsync($"launcher/playtoken?{query}", accessToken, ct);
            var dto = await response.Content.ReadFromJsonAsync<PlayTokenResponseDto>(JsonOptions, ct);
            // The status code is not checked; a token is returned only when the body says Success
            // true.
            return dto is { Success: true } ? dto.PlayToken : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Any handled failure reports the hardware as not banned.
    /// </summary>
    public async Task<bool> IsHardwareBannedAsync(string accessToken, HardwareFingerprint hardware, CancellationToken ct)
    {
        try
        {
            using var response = await SendAuthorizedAsync($"launcher/hardware?{hardware.Query}", accessToken, ct);
            var dto = await response.Content.ReadFromJsonAsync<HardwareStatusDto>(JsonOptions, ct);
            return dto?.Banned ?? false;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// The request is disposed when this returns but the response is not, so callers wrap it in
    /// using.
    /// </summary>
    private async Task<HttpResponseMessage> SendAuthorizedAsync(string path, string accessToken, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Endpoint(path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return await _http.SendAsync(request, ct);
    }

    public async Task<IReadOnlyList<NewsItemDto>> GetNewsAsync(string language, CancellationToken ct)
    {
        // With no news URL configured, nothing is requested and the list is empty.
        if (string.IsNullOrEmpty(_config.NewsUrl))
        {
            return Array.Empty<NewsItemDto>();
        }

        try
        {
            // E.g. "de" gives "?limit=6&lang=de"; an empty language adds no lang parameter.
            var languageQuery = language is { Length: > 0 } ? $"&lang={Uri.EscapeDataString(language)}" : string.Empty;
            var list = await _http.GetFromJsonAsync<BlogListDto>(
                $"{_config.NewsUrl}?limit=6{languageQuery}", JsonOptions, ct);
            // The news URL is the base for resolving each article's header image and blog link.
            var origin = new Uri(_config.NewsUrl);

            return list?.Articles is null
                ? Array.Empty<NewsItemDto>()
                : list.Articles.Select(article => ToNewsItem(article, origin)).ToArray();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return Array.Empty<NewsItemDto>();
        }
    }

    /// <summary>Page-owned copy the site publishes so it changes with an update, not a launcher build.</summary>
    public async Task<SiteSettings?> GetSiteSettingsAsync(CancellationToken ct)
    {
        try
        {
            // Returns null on handled failures, so callers must cope with missing settings.
            return await _http.GetFromJsonAsync<SiteSettings>(
                UrlHelper.Join(_config.SiteUrl, "api/v1/public/settings"), JsonOptions, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    public async Task<AccountLook> GetLookAsync(long accountId, CancellationToken ct)
    {
        try
        {
            // An invalid SiteUrl throws UriFormatException here, which the filter below catches,
            // giving an empty look.
            var site = new Uri(_config.SiteUrl);
            var lookup = await _http.GetFromJsonAsync<AvatarDto>(
                UrlHelper.Join(_config.SiteUrl, $"api/v1/public/avatar/{accountId}"), JsonOptions, ct);

            // Fetched one after the other; ImageAsync handles its own failures, so a bad avatar
            // still leaves the nameplate.
            var avatar = await ImageAsync(site, lookup?.AvatarUrl, ct);
            var nameplate = await ImageAsync(site, lookup?.NameplateUrl, ct);

            return new AccountLook(avatar, nameplate);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or UriFormatException)
        {
            return new AccountLook(null, null);
        }
    }

    private async Task<string?> ImageAsync(Uri site, string? raw, CancellationToken ct)
    {
        try
        {
            if (raw is not { Length: > 0 } || !Uri.TryCreate(site, raw, out var absolute) || absolute.Scheme != Uri.UriSchemeHttps)
            {
                return null;
            }

            // Reading headers first lets the type and length checks reject a reply before its body
            // is downloaded.
            using var response = await _http.GetAsync(absolute, HttpCompletionOption.ResponseHeadersRead, ct);
            var type = response.Content.Headers.ContentType?.MediaType;

            // SVG is refused even though image/svg+xml passes the "image/" prefix test.
            if (!response.IsSuccessStatusCode
                || type is null
                || !type.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                || type.Contains("svg", StringComparison.OrdinalIgnoreCase)
                || response.Content.Headers.ContentLength is > MaxAvatarBytes)
            {
                return null;
            }

            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            using var buffer = new MemoryStream();
            var chunk = new byte[StreamDefaults.BufferSize];

            while (true)
            {
                var read = await stream.ReadAsync(chunk, ct);
                if (read <= 0)
                {
                    break;
                }
                // Guards against a missing or understated Content-Length: exactly 2,097,152 bytes
                // is accepted, and one byte more rejects the image.
                if (buffer.Length + read > MaxAvatarBytes)
                {
                    return null;
                }
                buffer.Write(chunk, 0, read);
            }

            // GetBuffer can be longer than the data written, so only buffer.Length bytes are
            // encoded, e.g. "data:image/png;base64,iVBOR...".
            return $"data:{type};base64,{Convert.ToBase64String(buffer.GetBuffer(), 0, (int)buffer.Length)}";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or UriFormatException)
        {
            return null;
        }
    }

    private static NewsItemDto ToNewsItem(BlogArticleDto article, Uri origin)
    {
        // The header image is resolved against the news URL and kept only if the result is https.
        // A blank header is no image; resolved, it would be the news URL itself.
        var image = !string.IsNullOrWhiteSpace(article.Header)
            && Uri.TryCreate(origin, article.Header, out var absolute)
            && absolute.Scheme == Uri.UriSchemeHttps
                ? absolute.ToString()
                : null;

        return new NewsItemDto(
            article.Id.ToString(),
            string.Equals(article.Type, "Events", StringComparison.OrdinalIgnoreCase) ? "event" : "news",
            article.Title ?? string.Empty,
            ExtractPlainText(article.Body),
            article.CreatedAt ?? string.Empty,
            image,
            new Uri(origin, $"/blog/{article.Id}").ToString());
    }

    /// <summary>The site stores Lexical JSON; the launcher wants a short plain-text teaser.</summary>
    private static string ExtractPlainText(string? lexicalBody)
    {
        // A null or empty body gives an empty teaser.
        if (string.IsNullOrEmpty(lexicalBody))
        {
            return string.Empty;
        }

        try
        {
            using var document = JsonDocument.Parse(lexicalBody);
            var text = new System.Text.StringBuilder();
            AppendTextNodes(document.RootElement, text);
            return text.ToString();
        }
        catch (JsonException)
        {
            // A body that is not JSON is returned as it is, untrimmed and without the
            // 300-character limit.
            return lexicalBody;
        }
    }

    private static void AppendTextNodes(JsonElement element, System.Text.StringBuilder text)
    {
        // The 300-character stop is checked only on entry, so the last text appended can overrun
        // it: 290 characters followed by a 50-character node gives 341, and nothing trims it.
        if (text.Length >= 300)
        {
            return;
        }

        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                // Text values are joined with single spaces in document order; only the text, root
                // and children properties are walked, and all others are ignored.
                if (element.TryGetProperty("text", out var value) && value.ValueKind == JsonValueKind.String)
                {
                    if (text.Length > 0)
                    {
                        text.Append(' ');
                    }

                    text.Append(value.GetString());
                }

                if (element.TryGetProperty("root", out var root))
                {
                    AppendTextNodes(root, text);
                }

                if (element.TryGetProperty("children", out var children))
                {
                    AppendTextNodes(children, text);
                }
                break;

            case JsonValueKind.Array:
                foreach (var child in element.EnumerateArray())
                {
                    AppendTextNodes(child, text);
                }
                break;
        }
    }

    /// <summary>
    /// Every API path is joined onto ApiUrl, so a malformed ApiUrl throws here before any request
    /// is sent.
    /// </summary>
    private Uri Endpoint(string path) => new(UrlHelper.Join(_config.ApiUrl, path));

    /// <summary>
    /// The defaulted parameters let replies leave out code, deviceToken and verification.
    /// </summary>
    private sealed record LoginResponseDto(
        bool Success,
        string? Message,
        string? TokenAccess,
        string? RefreshToken,
        ApiAccount? Account,
        string? Code = null,
        string? DeviceToken = null,
        LoginVerificationDto? Verification = null);

    private sealed record LoginVerificationDto(string? Ticket, string? Method, string? EmailHint);

    private sealed record PlayTokenResponseDto(bool Success, string? PlayToken);

    private sealed record HardwareStatusDto(bool Banned);

    private sealed record BlogListDto(BlogArticleDto[]? Articles);

    private sealed record AvatarDto(string? AvatarUrl, string? NameplateUrl);

    private sealed record BlogArticleDto(
        long Id,
        string? Header,
        string? Title,
        string? Body,
        string? Type,
        string? CreatedAt);
}
