// Stand-in for the GarleNo platform (web API, site settings, news, avatars) and its two file servers
// (the overlay CDN and the official patch server): one small HTTPS server on loopback that does the
// work from the data files beside it and from the folders a caller publishes. It is not the real
// platform; it makes its own certificate and its own manifest signing key.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using GarleNo.Launcher.Core.Patching;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace GarleNo.Stubs;

public sealed class PlatformServer : IAsyncDisposable
{
    const int MaxCodeAttempts = 5;

    readonly WebApplication _app;
    readonly string _data;
    readonly ECDsa _signingKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly Lock _gate = new();
    readonly List<Account> _accounts;
    readonly Dictionary<string, long> _accessTokens = new();
    readonly Dictionary<string, long> _refreshTokens = new();
    readonly HashSet<string> _devices = new();
    readonly Dictionary<string, Ticket> _tickets = new();

    PlatformServer(WebApplication app, string data, string state, X509Certificate2 certificate)
    {
        _app = app;
        _data = data;
        StateDirectory = state;
        Certificate = certificate;
        _accounts = JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(Path.Combine(data, "accounts.json")), JsonSerializerOptions.Web)!;
    }

    public X509Certificate2 Certificate { get; }
    public Uri BaseUrl { get; private set; } = null!;
    /// <summary>Where the server keeps what it makes: the codes it mails, the published files.</summary>
    public string StateDirectory { get; }
    public string CdnDirectory => Path.Combine(StateDirectory, "cdn");
    public string OfficialDirectory => Path.Combine(StateDirectory, "official");
    /// <summary>The base64 public key (SubjectPublicKeyInfo) that the overlay manifest is signed with.</summary>
    public string ManifestPublicKey => Convert.ToBase64String(_signingKey.ExportSubjectPublicKeyInfo());
    public TimeSpan TicketLifetime { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>The emailed code of an account's open login, as the "mail" left it on disk.</summary>
    public string CodeFile(string accountName) => Path.Combine(StateDirectory, "mail", accountName + ".txt");

    public static async Task<PlatformServer> StartAsync(string? dataDirectory = null, int port = 0)
    {
        var data = dataDirectory ?? Path.Combine(Path.GetDirectoryName(typeof(PlatformServer).Assembly.Location)!, "data");
        var state = Directory.CreateTempSubdirectory("garleno-platform-").FullName;
        Directory.CreateDirectory(Path.Combine(state, "cdn"));
        Directory.CreateDirectory(Path.Combine(state, "official"));
        var certificate = MakeCertificate();

        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
        var app = builder.Build();
        var server = new PlatformServer(app, data, state, certificate);
        server.Map();
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        server.BaseUrl = new Uri(address.TrimEnd('/') + "/");
        return server;
    }

    static X509Certificate2 MakeCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=GarleNo platform stand-in", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    void Map()
    {
        _app.MapPost("/api/launcher/login", (LoginBody body) => Login(body));
        _app.MapPost("/api/launcher/login/verification", (VerifyBody body) => Verify(body));
        _app.MapPost("/api/launcher/login/verification/code", (VerifyBody body) => Resend(body.Ticket));
        _app.MapPost("/api/launcher/refresh", (RefreshBody body) => Refresh(body));
        _app.MapGet("/api/launcher/playtoken", (HttpRequest request) => PlayToken(request));
        _app.MapGet("/api/launcher/hardware", (HttpRequest request) =>
            Bearer(request) is null ? Refuse(401, "unauthorized", "Sign in first.") : Results.Json(new { banned = Banned(request) }));
        _app.MapGet("/api/v1/public/blog", (int? limit, string? lang) => News(limit ?? 6, lang));
        _app.MapGet("/api/v1/public/settings", () => Results.Text(File.ReadAllText(Path.Combine(_data, "settings.json")), "application/json"));
        _app.MapGet("/api/v1/public/avatar/{id:long}", (long id) =>
            _accounts.FirstOrDefault(a => a.Id == id) is { } account
                ? Results.Json(new { avatarUrl = ImageUrl(account.Avatar), nameplateUrl = ImageUrl(account.Nameplate) })
                : Results.NotFound());
        Serve("/images", Path.Combine(_data, "images"));
        Serve("/cdn", CdnDirectory);
        Serve("/official", OfficialDirectory);
    }

    void Serve(string path, string folder) => _app.UseStaticFiles(new StaticFileOptions
    {
        RequestPath = path,
        FileProvider = new PhysicalFileProvider(folder),
        ServeUnknownFileTypes = true,
        DefaultContentType = "application/octet-stream",
    });

    static string? ImageUrl(string? file) => file is null ? null : "/images/" + file;

    IResult Login(LoginBody body)
    {
        var account = _accounts.FirstOrDefault(a =>
            string.Equals(a.Name, body.Name, StringComparison.OrdinalIgnoreCase) || string.Equals(a.Email, body.Name, StringComparison.OrdinalIgnoreCase));
        if (account is null || account.Password != body.Password)
            return Refuse(401, "invalid_credentials", "Wrong account name or password.");

        using (_gate.EnterScope())
        {
            // A device this platform has not issued a token to proves itself with an emailed code.
            if (account.Verify && (body.DeviceToken is null || !_devices.Contains(body.DeviceToken)))
            {
                var ticket = Token(16);
                _tickets[ticket] = new Ticket(account, DateTimeOffset.UtcNow + TicketLifetime) { Code = Mail(account) };
                return Results.Json(new
                {
                    success = false,
                    message = "Enter the code we emailed you.",
                    verification = new { ticket, method = "email", emailHint = account.Email[0] + "***" + account.Email[account.Email.IndexOf('@')..] },
                }, statusCode: 202);
            }
            return SignIn(account, null);
        }
    }

    IResult Verify(VerifyBody body)
    {
        using (_gate.EnterScope())
        {
            if (OpenTicket(body.Ticket) is not { } ticket)
                return Refuse(410, "verification_expired", "The code has expired. Sign in again.");
            if (body.Code != ticket.Code)
            {
                if (++ticket.Attempts < MaxCodeAttempts)
                    return Refuse(400, "verification_code_invalid", "That code is not right.");
                _tickets.Remove(body.Ticket!);
                return Refuse(403, "verification_locked", "Too many wrong codes. Sign in again.");
            }
            _tickets.Remove(body.Ticket!);
            var device = Token(32);
            _devices.Add(device);
            return SignIn(ticket.Account, device);
        }
    }

    IResult Resend(string? ticketId)
    {
        using (_gate.EnterScope())
        {
            if (OpenTicket(ticketId) is not { } ticket)
                return Refuse(410, "verification_expired", "The code has expired. Sign in again.");
            ticket.Code = Mail(ticket.Account);
            return Results.Json(new { success = true, message = "A new code is on its way." });
        }
    }

    /// <summary>A ticket still open; a lapsed one is dropped.</summary>
    Ticket? OpenTicket(string? id)
    {
        if (id is null || !_tickets.TryGetValue(id, out var ticket)) return null;
        if (ticket.Expires > DateTimeOffset.UtcNow) return ticket;
        _tickets.Remove(id);
        return null;
    }

    IResult Refresh(RefreshBody body)
    {
        using (_gate.EnterScope())
        {
            // A refresh token is spent by its use: the answer carries a new pair.
            if (body.RefreshToken is null || !_refreshTokens.Remove(body.RefreshToken, out var id) || id != body.AccountId)
                return Refuse(401, "session_expired", "Sign in again.");
            return SignIn(_accounts.First(a => a.Id == id), null);
        }
    }

    IResult SignIn(Account account, string? deviceToken)
    {
        var access = Token(32);
        var refresh = Token(32);
        _accessTokens[access] = account.Id;
        _refreshTokens[refresh] = account.Id;
        return Results.Json(new
        {
            success = true,
            tokenAccess = access,
            refreshToken = refresh,
            deviceToken,
            account = new { id = account.Id, name = account.Name, email = account.Email, characters = account.Characters },
        });
    }

    IResult PlayToken(HttpRequest request)
    {
        if (Bearer(request) is null)
            return Refuse(401, "unauthorized", "Sign in first.");
        if (Banned(request))
            return Refuse(403, "hardware_banned", "This computer is banned.");
        return Results.Json(new { success = true, playToken = Token(16) });
    }

    long? Bearer(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        using (_gate.EnterScope())
            return header.StartsWith("Bearer ", StringComparison.Ordinal) && _accessTokens.TryGetValue(header[7..], out var id) ? id : null;
    }

    bool Banned(HttpRequest request)
    {
        var bans = JsonSerializer.Deserialize<string[]>(File.ReadAllText(Path.Combine(_data, "bans.json")))!;
        return bans.Any(ban => ban == request.Query["machineId"].ToString() || ban == request.Query["mac"].ToString());
    }

    IResult News(int limit, string? language)
    {
        var articles = JsonSerializer.Deserialize<List<Article>>(File.ReadAllText(Path.Combine(_data, "news.json")), JsonSerializerOptions.Web)!;
        var chosen = articles.Where(a => string.Equals(a.Lang, language, StringComparison.OrdinalIgnoreCase)).ToList();
        if (chosen.Count == 0)
            chosen = articles.Where(a => a.Lang == "en-GB").ToList();
        return Results.Json(new
        {
            articles = chosen.OrderByDescending(a => a.CreatedAt).Take(Math.Clamp(limit, 1, 50))
                .Select(a => new { a.Id, a.Header, a.Title, body = a.Body.GetRawText(), a.Type, a.CreatedAt }),
        });
    }

    /// <summary>Makes a six-digit code and "mails" it: it lands in the account's file under the state folder.</summary>
    string Mail(Account account)
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        Directory.CreateDirectory(Path.GetDirectoryName(CodeFile(account.Name))!);
        File.WriteAllText(CodeFile(account.Name), code);
        return code;
    }

    static IResult Refuse(int status, string code, string message) =>
        Results.Json(new { success = false, code, message }, statusCode: status);

    static string Token(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));

    /// <summary>
    /// Publishes a folder of game files on the overlay CDN: the files, a delta from the previous
    /// version's copy where one is meaningfully smaller, and <c>patchlist.json</c> with its P-256
    /// signature (<c>.sig</c>, r||s, base64). Files of the previous version that are gone are listed
    /// as removed.
    /// </summary>
    public void PublishOverlay(string filesDirectory, string version, string? previousDirectory = null)
    {
        var target = Path.Combine(CdnDirectory, "files");
        if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
        var entries = new List<PatchManifestEntry>();
        foreach (var (relative, source) in Files(filesDirectory))
        {
            var destination = Path.Combine(target, relative.Replace('\\', '/'));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(source, destination);
            var sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(source)));
            PatchDelta? delta = null;
            var before = previousDirectory is null ? null : Path.Combine(previousDirectory, relative.Replace('\\', '/'));
            if (before is not null && File.Exists(before))
            {
                var beforeSha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(before)));
                if (beforeSha256 != sha256 && BinaryDelta.TryCreate(before, beforeSha256, source, sha256) is { } bytes)
                {
                    File.WriteAllBytes(destination + BinaryDelta.Suffix, bytes);
                    delta = new PatchDelta(beforeSha256, bytes.Length);
                }
            }
            entries.Add(new PatchManifestEntry(relative, sha256, new FileInfo(source).Length, delta));
        }
        var removed = previousDirectory is null ? null
            : Files(previousDirectory).Select(f => f.Relative).Except(entries.Select(e => e.Path)).ToList();
        var manifest = new PatchManifest(version, "1.0.0", DateTimeOffset.UtcNow, new Uri(BaseUrl, "cdn/files/").ToString(), entries, removed);
        var text = JsonSerializer.Serialize(manifest, PatchManifestJsonContext.Default.PatchManifest);
        File.WriteAllText(Path.Combine(CdnDirectory, PatchManifest.DefaultFileName), text);
        File.WriteAllText(Path.Combine(CdnDirectory, PatchManifest.DefaultFileName + ".sig"),
            Convert.ToBase64String(_signingKey.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256)));
    }

    /// <summary>
    /// Publishes a folder as the official client on the patch server: the files and
    /// <c>manifest.json</c> in the official shape (SHA-1, size, flags, folder entries).
    /// </summary>
    public void PublishOfficial(string filesDirectory, IReadOnlyDictionary<string, int>? flags = null)
    {
        var target = Path.Combine(OfficialDirectory, "files");
        if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
        var entries = Directory.EnumerateDirectories(filesDirectory, "*", SearchOption.AllDirectories)
            .Select(folder => new OfficialEntry("", "", Path.GetRelativePath(filesDirectory, folder).Replace('/', '\\'), 0, 0, true))
            .ToList();
        foreach (var (relative, source) in Files(filesDirectory))
        {
            var path = "files/" + relative.Replace('\\', '/');
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(OfficialDirectory, path))!);
            File.Copy(source, Path.Combine(OfficialDirectory, path));
            entries.Add(new OfficialEntry(path, Convert.ToHexStringLower(SHA1.HashData(File.ReadAllBytes(source))), relative,
                flags?.GetValueOrDefault(relative) ?? 0, new FileInfo(source).Length, false));
        }
        File.WriteAllText(Path.Combine(OfficialDirectory, "manifest.json"),
            JsonSerializer.Serialize(new OfficialManifest(entries), OfficialManifestJsonContext.Default.OfficialManifest));
    }

    /// <summary>Each file under the folder with its manifest path (backslashes).</summary>
    static IEnumerable<(string Relative, string Full)> Files(string folder) =>
        Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal)
            .Select(file => (Path.GetRelativePath(folder, file).Replace('/', '\\'), file));

    public async ValueTask DisposeAsync()
    {
        await _app.DisposeAsync();
        _signingKey.Dispose();
        try { Directory.Delete(StateDirectory, recursive: true); } catch (IOException) { }
    }

    sealed record Account(long Id, string Name, string Email, string Password, bool Verify, string? Avatar, string? Nameplate, JsonElement? Characters);
    sealed record Article(long Id, string Lang, string? Header, string Title, JsonElement Body, string Type, string CreatedAt);
    sealed record LoginBody(string? Name, string? Password, string? DeviceToken, string? DeviceName);
    sealed record VerifyBody(string? Ticket, string? Code, string? DeviceToken, string? DeviceName);
    sealed record RefreshBody(long AccountId, string? RefreshToken);

    sealed class Ticket(Account account, DateTimeOffset expires)
    {
        public Account Account { get; } = account;
        public DateTimeOffset Expires { get; } = expires;
        public string Code { get; set; } = "";
        public int Attempts { get; set; }
    }
}
