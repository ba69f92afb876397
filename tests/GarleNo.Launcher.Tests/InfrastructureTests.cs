/*
 * Tests the infrastructure adapters against real files, the stub platform server and local
 * processes. It covers environment configuration, the DPAPI session vault, the web API client,
 * official patching, the manifest comparer and game client launch. Each is driven through its
 * public calls, with a temp folder or the per-user paths as storage. Classes in the SharedState
 * collection run one at a time because they change process environment variables or the per-user
 * vault file. PatchingTests gets a fresh platform server and temp folder for every test through
 * IAsyncLifetime.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using GarleNo.Launcher.Core;
using GarleNo.Launcher.Core.Abstractions;
using GarleNo.Launcher.Core.Patching;
using GarleNo.Launcher.Infrastructure;
using GarleNo.Launcher.Protocol;
using GarleNo.Stubs;

namespace GarleNo.Launcher.Tests;

[Collection(SharedState.Name)]
public class EnvConfigLoaderTests
{
    [Fact]
    public void An_override_is_taken_and_a_non_public_endpoint_is_refused()
    {
        try
        {
            // The path segment and trailing slash must come back unchanged.
            Environment.SetEnvironmentVariable("LAUNCHER_API_URL", "https://api.garleno.net/v2/");
            Environment.SetEnvironmentVariable("GAME_CLIENT_DIR", "/games/garleno");
            // The version argument flows straight into LauncherVersion.
            var config = EnvConfigLoader.Load(AppContext.BaseDirectory, "2.4.1");
            Assert.Equal(("https://api.garleno.net/v2/", "/games/garleno", "2.4.1"), (config.ApiUrl, config.GameClientDir, config.LauncherVersion));

            // Each candidate either lacks https, names the local machine or a literal IP, has a
            // single-label or trailing-dot host, or carries credentials. All are rejected with
            // InvalidDataException rather than used.
            foreach (var refused in new[] { "http://api.garleno.net/", "https://localhost/", "https://127.0.0.1/", "https://[::1]/", "https://203.0.113.7/", "https://intranet/", "https://api.garleno.lan./", "https://user:pw@garleno.net/" })
            {
                Environment.SetEnvironmentVariable("LAUNCHER_API_URL", refused);
                Assert.Throws<InvalidDataException>(() => EnvConfigLoader.Load(AppContext.BaseDirectory, "2.4.1"));
            }
        }
        finally
        {
            // Setting the variables to null removes them, so later tests in the collection load
            // the defaults.
            Environment.SetEnvironmentVariable("LAUNCHER_API_URL", null);
            Environment.SetEnvironmentVariable("GAME_CLIENT_DIR", null);
        }
    }
}

[Collection(SharedState.Name)]
public class DpapiTokenStoreTests
{
    [Fact]
    public void Saving_keeps_one_account_and_a_vault_of_several_is_emptied()
    {
        // Every store instance reads and writes the same per-user file at LauncherPaths.Sessions.
        var store = new DpapiTokenStore();
        store.Save(new StoredSession(1, "aria", "aria@garleno.test", "access-1", "refresh-1"));
        // Saving a second account replaces the first: the vault keeps one account, so Load(1)
        // becomes null and 2 is linked.
        store.Save(new StoredSession(2, "brom", "brom@garleno.test", "access-2", "refresh-2"));
        Assert.Null(store.Load(1));
        // The access token never reaches the disk.
        Assert.Equal(new StoredSession(2, "brom", "brom@garleno.test", "", "refresh-2"), store.Load(2));
        Assert.Equal(2, store.LinkedAccountId());

        // An older vault that holds two accounts.
        var several = new Dictionary<long, StoredSession>
        {
            [1] = new(1, "aria", "a", "", "r1"),
            [2] = new(2, "brom", "b", "", "r2"),
        };
        // Writes the older format directly, encrypted in the same current-user DPAPI scope so that
        // it decrypts. A dictionary holding more than one account yields no link and no session.
        File.WriteAllBytes(LauncherPaths.Sessions, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(several), null, DataProtectionScope.CurrentUser));
        Assert.Null(store.LinkedAccountId());
        Assert.Null(store.Load(2));

        // A vault that does not decrypt reads as empty.
        File.WriteAllBytes(LauncherPaths.Sessions, [1, 2, 3]);
        // Bytes that fail DPAPI decryption read as an empty vault, and Remove on such a vault must
        // not throw.
        Assert.Null(store.LinkedAccountId());
        store.Remove(2);
    }
}

public class WebApiClientTests
{
    /// <summary>
    /// Answers every request with the same status and JSON body, so failure handling is tested
    /// without a server.
    /// </summary>
    sealed class Answering(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") });
    }

    [Fact]
    public async Task A_4xx_refusal_is_conclusive_and_a_5xx_429_or_unreachable_server_is_not()
    {
        await using var platform = await PlatformServer.StartAsync();
        var config = new LauncherConfig { ApiUrl = new Uri(platform.BaseUrl, "api/").ToString() };
        var client = new WebApiClient(Support.Trusting(platform), config);

        // A 4xx refusal is conclusive: the result is not ok, is rejected and carries the server's
        // code.
        var wrong = await client.LoginAsync("aria", "wrong", default);
        Assert.Equal((false, true, "invalid_credentials"), (wrong.Ok, wrong.Rejected, wrong.Code));
        var right = await client.LoginAsync("aria", "sunrise-42", default);
        Assert.True(right.Ok);
        // The login result includes the account's characters, and the stub account has two.
        Assert.Equal(2, right.Account!.Characters!.Count);

        // A device on the platform's ban list gets no play token.
        var banned = new HardwareFingerprint("00000000-dead-beef-0000-000000000000", "00155D000001");
        var clean = new HardwareFingerprint("11111111-2222-3333-4444-555555555555", "00155D000002");
        // Both checks use the same access token. Only the listed fingerprint is banned, and
        // GetPlayTokenAsync returns null for that one.
        Assert.True(await client.IsHardwareBannedAsync(right.AccessToken!, banned, default));
        Assert.False(await client.IsHardwareBannedAsync(right.AccessToken!, clean, default));
        Assert.Null(await client.GetPlayTokenAsync(right.AccessToken!, "en", banned, default));
        Assert.NotNull(await client.GetPlayTokenAsync(right.AccessToken!, "en", clean, default));

        var refusal = "{\"success\":false,\"message\":\"busy\"}";
        foreach (var status in new[] { HttpStatusCode.ServiceUnavailable, HttpStatusCode.TooManyRequests })
        {
            // Even with a refusal body, 503 and 429 yield a result that is neither ok nor
            // rejected, because a busy server's answer is not conclusive.
            var busy = await new WebApiClient(new HttpClient(new Answering(status, refusal)), config).RefreshAsync(1, "r", default);
            Assert.False(busy.Ok || busy.Rejected);
        }
        // Ports.Find supplies a port with nothing listening on it, so the connection fails.
        var closed = new LauncherConfig { ApiUrl = $"https://127.0.0.1:{Ports.Find()}/api/" };
        var unreachable = await new WebApiClient(new HttpClient(), closed).LoginAsync("aria", "sunrise-42", default);
        // An unreachable server is not a rejection and carries a fixed error message.
        Assert.Equal((false, false, "Authentication server unreachable"), (unreachable.Ok, unreachable.Rejected, unreachable.Error));
    }
}

public class PatchingTests : IAsyncLifetime
{
    PlatformServer _platform = null!;
    /// <summary>
    /// xUnit builds a new instance per test, so each test has its own folder.
    /// </summary>
    readonly TempFolder _folder = new();

    /// <summary>
    /// Started before each test and disposed after it, together with the folder.
    /// </summary>
    public async Task InitializeAsync() => _platform = await PlatformServer.StartAsync();

    public async Task DisposeAsync()
    {
        await _platform.DisposeAsync();
        _folder.Dispose();
    }

    /// <summary>
    /// A new downloader on each use, built over the stub server's client.
    /// </summary>
    HttpFileDownloader Downloader => new(Support.Trusting(_platform), null);

    (string Published, string Game) Official()
    {
        // Publishes four files and prepares a game folder in which base.NOS already matches,
        // Config.dat and overlay.NOS differ, and client.bin is missing.
        var published = _folder.Path("published");
        _folder.Write("published/client.bin", RandomNumberGenerator.GetBytes(3000));
        _folder.Write("published/data/base.NOS", RandomNumberGenerator.GetBytes(5000));
        _folder.Write("published/Config.dat", "fullscreen=1"u8.ToArray());
        _folder.Write("published/overlay.NOS", "official copy"u8.ToArray());
        _platform.PublishOfficial(published, new Dictionary<string, int> { ["Config.dat"] = 4 });
        var game = _folder.Path("game");
        _folder.Write("game/Config.dat", "fullscreen=0"u8.ToArray());
        _folder.Write("game/overlay.NOS", "the overlay's copy"u8.ToArray());
        _folder.Write("game/data/base.NOS", File.ReadAllBytes(Path.Combine(published, "data", "base.NOS")));
        return (published, game);
    }

    /// <summary>
    /// Fetches and parses the published manifest through the same kind of downloader the session
    /// uses.
    /// </summary>
    async Task<OfficialManifest> Manifest() =>
        OfficialManifestSerializer.Parse(await Downloader.DownloadStringAsync(new Uri(_platform.BaseUrl, "official/manifest.json").ToString(), default));

    [Fact]
    public async Task Outdated_official_files_are_fetched_and_verified_and_overlay_and_player_files_are_left_alone()
    {
        var (published, game) = Official();
        // The key is built from a differently cased name yet still covers overlay.NOS, so key
        // matching ignores case.
        var overlay = new HashSet<string> { PatchPath.Key(game, "OVERLAY.nos") };
        var progress = new List<PatchProgressPayload>();
        var session = new OfficialPatchSession(game, new Uri(_platform.BaseUrl, "official/").ToString(), Downloader);

        // fullVerify is false.
        Assert.True(await session.RunAsync(await Manifest(), overlay, fullVerify: false, progress.Add, default));

        Assert.Equal(File.ReadAllBytes(Path.Combine(published, "client.bin")), File.ReadAllBytes(Path.Combine(game, "client.bin")));
        // Config.dat keeps the player's content even though it differs from the published copy.
        Assert.Equal("fullscreen=0", File.ReadAllText(Path.Combine(game, "Config.dat")));
        Assert.Equal("the overlay's copy", File.ReadAllText(Path.Combine(game, "overlay.NOS")));
        // FilesDone is 1 because only client.bin was fetched: base.NOS matched and the other two
        // were skipped.
        Assert.Equal(1, progress.Last().FilesDone);
        // No partial download files may remain.
        Assert.Empty(Directory.GetFiles(game, "*.part", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task A_file_that_keeps_failing_its_hash_is_retried_then_reported()
    {
        var (_, game) = Official();
        // The server's copy no longer matches the manifest.
        File.WriteAllText(Path.Combine(_platform.OfficialDirectory, "files", "client.bin"), "tampered");
        var attempts = 0;
        var progress = new List<PatchProgressPayload>();
        // retryDelay is called once between attempts, so over MaxAttempts attempts it runs
        // MaxAttempts - 1 times. A zero delay keeps the test fast.
        var session = new OfficialPatchSession(game, new Uri(_platform.BaseUrl, "official/").ToString(), Downloader,
            retryDelay: _ => { attempts++; return TimeSpan.Zero; });

        Assert.False(await session.RunAsync(await Manifest(), new HashSet<string>(), false, progress.Add, default));
        Assert.Equal(OfficialPatchSession.MaxAttempts - 1, attempts);
        Assert.Equal(("error", "client.bin"), (progress.Last().Phase, progress.Last().CurrentFile));
        // A file that never verifies is not left in the game folder.
        Assert.False(File.Exists(Path.Combine(game, "client.bin")));
    }

    [Fact]
    public async Task Pause_holds_the_downloads_and_resume_finishes_them()
    {
        var (_, game) = Official();
        var gate = new PauseGate();
        // Pausing before RunAsync means no download starts until Resume.
        gate.Pause();
        var session = new OfficialPatchSession(game, new Uri(_platform.BaseUrl, "official/").ToString(), Downloader, gate);
        var run = session.RunAsync(await Manifest(), new HashSet<string>(), false, _ => { }, default);

        // Half a second shows the run is held rather than just slow.
        await Task.Delay(500);
        Assert.False(run.IsCompleted);
        Assert.False(File.Exists(Path.Combine(game, "client.bin")));
        gate.Resume();
        Assert.True(await run.WaitAsync(TimeSpan.FromSeconds(20)));
        Assert.True(File.Exists(Path.Combine(game, "client.bin")));
    }

    [Fact]
    public async Task The_comparer_trusts_untouched_files_by_time_and_hashes_the_rest()
    {
        var game = _folder.Path("overlay-game");
        // a.NOS matches its manifest hash. b.NOS holds lowercase text while the manifest hashes
        // the uppercase form, so it is outdated. c.NOS is missing.
        var same = _folder.Write("overlay-game/a.NOS", "alpha"u8.ToArray());
        _folder.Write("overlay-game/sub/b.NOS", "bravo"u8.ToArray());
        string Sha(string text) => Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
        // Backslash-separated manifest paths resolve into subfolders.
        var manifest = new PatchManifest("1", "1", DateTimeOffset.UtcNow, "https://cdn.garleno.com/", [
            new("a.NOS", Sha("alpha"), 5), new(@"sub\b.NOS", Sha("BRAVO"), 5), new("c.NOS", Sha("charlie"), 7)]);
        var hasher = new Sha256FileHasher();

        var outdated = await ManifestComparer.GetOutdatedAsync(manifest, game, hasher);
        Assert.Equal([@"sub\b.NOS", "c.NOS"], outdated.Select(e => e.Path));
        // Verified after its last write: taken as it is, without hashing.
        var trusted = await ManifestComparer.GetOutdatedAsync(manifest, game, hasher, trustedBefore: DateTimeOffset.UtcNow.AddMinutes(1));
        Assert.Equal(["c.NOS"], trusted.Select(e => e.Path));
        // A path that climbs out of the game folder with .. is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => ManifestComparer.GetOutdatedAsync(
            manifest with { Entries = [new(@"..\escape.NOS", Sha("x"), 1)] }, game, hasher));
    }
}

public class GameClientTests
{
    [Fact]
    public async Task The_started_client_receives_the_account_name_and_the_play_token()
    {
        using var folder = new TempFolder();
        var game = folder.Path("game");
        // Installs the test client executable into the game folder.
        Support.InstallClient(game);
        var settings = new LocalSettingsStore(folder.Path("settings.json"));
        settings.SetGameClientPath(game);
        var config = new LauncherConfig { GameClientExe = Support.ClientExe };

        // Launches the client with a play token and an account name. The client writes what it
        // received to a JSON file next to itself.
        using var process = await new GameforgePipeServer(config, settings).LaunchAsync("play-token-123", "aria", default);
        try
        {
            var received = Path.Combine(game, "GarleNoClientX.received.json");
            // Polls until that file appears, with a limit of 20.
            await Support.Eventually(() => File.Exists(received), 20, "the client's answers");
            using var answers = JsonDocument.Parse(File.ReadAllText(received));
            Assert.Equal("aria", answers.RootElement.GetProperty("accountName").GetString());
            Assert.Equal("play-token-123", answers.RootElement.GetProperty("code").GetString());
            Assert.True(GameProcesses.IsRunning(game, config.GameClientExe));
            Assert.False(process.HasExited);
        }
        finally
        {
            // Runs even when an assertion fails, so the client never outlives the test.
            GameProcesses.Kill(game, config.GameClientExe);
        }
        // The kill must end the process within ten seconds.
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(GameProcesses.IsRunning(game, config.GameClientExe));
    }

    [Fact]
    public void A_question_from_another_session_is_refused()
    {
        // A JSON-RPC 2.0 request for the authorization code that names a session id.
        var ask = "{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"ClientLibrary.queryAuthorizationCode\",\"params\":{\"sessionId\":\"other\"}}";
        // Answer compares the request's sessionId with its own. A mismatch gets an error and a
        // match gets the token as result. Text that does not parse gets JSON-RPC's -32700 parse
        // error.
        Assert.Contains("\"error\"", GameforgePipeServer.Answer(ask, "mine", "aria", "token"));
        Assert.Contains("\"result\":\"token\"", GameforgePipeServer.Answer(ask.Replace("other", "mine"), "mine", "aria", "token"));
        Assert.Contains("-32700", GameforgePipeServer.Answer("not json", "mine", "aria", "token"));
    }
}
