/*
 * Drives the launcher host over its real loopback WebSocket. HostRunnerTests starts
 * LauncherHostRunner directly, waits for the port it reports and checks how the handshake treats
 * origin and token. HostJobTests use LauncherHarness, which connects as the page, sends named
 * frames with SendAsync and waits for reply frames with Next. Meanwhile the stub platform, the
 * vault and the game folder are inspected directly. Both classes are in the SharedState
 * collection, so xUnit runs them one at a time with the other tests that use the same per-user
 * files.
 */
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using GarleNo.Launcher.Core;
using GarleNo.Launcher.Core.Patching;
using GarleNo.Launcher.Host;
using GarleNo.Launcher.Infrastructure;

namespace GarleNo.Launcher.Tests;

[Collection(SharedState.Name)]
public class HostRunnerTests
{
    [Fact]
    public async Task The_service_binds_the_reported_port_and_admits_only_the_page_with_the_token()
    {
        using var stop = new CancellationTokenSource();
        // RunContinuationsAsynchronously stops the awaiting test from resuming on the host's own
        // thread when the port is reported.
        var started = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        // No arguments and a fixed launch token. RunAsync completes started with the bound port
        // and serves until stop is cancelled.
        var run = Task.Run(() => LauncherHostRunner.RunAsync([], "launch-token", started, null, stop.Token));
        var port = await started.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.True(port > 0);

        using var http = new HttpClient();
        // A plain HTTP request with no WebSocket upgrade is answered 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync($"http://127.0.0.1:{port}/")).StatusCode);

        async Task<HttpStatusCode> Open(string origin, string token)
        {
            using var socket = new ClientWebSocket();
            // Without CollectHttpResponseDetails, the status of a refused handshake could not be
            // read after ConnectAsync throws.
            socket.Options.CollectHttpResponseDetails = true;
            socket.Options.SetRequestHeader("Origin", origin);
            // A refused upgrade throws WebSocketException. It is swallowed so that the status code
            // alone decides the assertion.
            try { await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/?token={token}"), CancellationToken.None); }
            catch (WebSocketException) { }
            return socket.HttpStatusCode;
        }
        // An empty token, a wrong token and a foreign origin all get 403. Only the expected origin
        // with the right token is upgraded (101).
        Assert.Equal(HttpStatusCode.Forbidden, await Open("https://launcher.garleno.com", ""));
        Assert.Equal(HttpStatusCode.Forbidden, await Open("https://launcher.garleno.com", "wrong-token"));
        Assert.Equal(HttpStatusCode.Forbidden, await Open("https://evil.example.com", "launch-token"));
        Assert.Equal(HttpStatusCode.SwitchingProtocols, await Open("https://launcher.garleno.com", "launch-token"));

        stop.Cancel();
        // The host may end by cancellation or a fault. ContinueWith absorbs either, so only a hang
        // past 20 seconds fails the test.
        await run.WaitAsync(TimeSpan.FromSeconds(20)).ContinueWith(_ => { });
    }
}

[Collection(SharedState.Name)]
public class HostJobTests
{
    /// <summary>
    /// Returns a string property, or null when it is missing or not a string, so absent fields
    /// compare as null.
    /// </summary>
    static string? Text(JsonElement payload, string name) =>
        payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    [Fact]
    public async Task Frontend_ready_sends_the_start_frames()
    {
        await using var launcher = await LauncherHarness.StartAsync();
        // The version file is written first so that site:info carries client version 7.1.
        new PatchVersionFile("7.1").Save(launcher.GameDirectory);
        // One frontend:ready produces backend:ready, site:info, account:saved and news:list, which
        // Next reads in turn.
        await launcher.SendAsync("frontend:ready");

        Assert.True((await launcher.Next("backend:ready")).GetProperty("ready").GetBoolean());
        var site = await launcher.Next("site:info");
        Assert.Equal(("christmas", false, "1.4.0", "7.1"), (Text(site, "season"), site.GetProperty("maintenance").GetBoolean(), Text(site, "launcherVersion"), Text(site, "clientVersion")));
        // Nothing is saved yet, so the frame has no account property at all.
        Assert.False((await launcher.Next("account:saved")).TryGetProperty("account", out _));
        var news = await launcher.Next("news:list");
        Assert.Equal(["Winter festival", "Patch 1.2"], news.EnumerateArray().Select(n => Text(n, "title")));
        Assert.Equal(("event", "Snow falls on the harbour. Gifts every day."), (Text(news[0], "category"), Text(news[0], "summary")));
        // News images point at the host's loopback https address.
        Assert.StartsWith("https://127.0.0.1:", Text(news[0], "image"));
        // The harness observes the ready signal itself as well.
        Assert.True(await launcher.FrontendReady.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task Login_refuses_bad_credentials_remembers_and_keeps_a_linked_launcher_to_its_account()
    {
        await using var launcher = await LauncherHarness.StartAsync();
        // An empty password is refused with the message text, and a wrong one with the
        // invalid-credentials code.
        Assert.Equal("Invalid credentials", Text(await launcher.LoginAsync("aria", ""), "error"));
        Assert.Equal("invalid-credentials", Text(await launcher.LoginAsync("aria", "wrong"), "code"));

        // remember: true makes the vault link account 1001 to this launcher.
        var signedIn = await launcher.LoginAsync("aria", "sunrise-42", remember: true);
        Assert.True(signedIn.GetProperty("ok").GetBoolean());
        var account = signedIn.GetProperty("account");
        Assert.Equal(("aria", 93, "archer"), (Text(account, "username"), account.GetProperty("level").GetInt32(), Text(account, "characterClass")));
        Assert.StartsWith("data:image/png;base64,", Text(account, "avatar"));
        Assert.Equal(1001, launcher.Vault.LinkedAccountId());

        // Once a launcher is linked, signing in as another account is refused with linked-account
        // and names the linked user. The link stays on 1001.
        var second = await launcher.LoginAsync("cala", "tide-9");
        Assert.Equal("linked-account", Text(second, "code"));
        Assert.Equal("aria", Text(second.GetProperty("linked"), "username"));
        Assert.Equal(1001, launcher.Vault.LinkedAccountId());
    }

    [Fact]
    public async Task A_new_device_proves_itself_with_the_emailed_code()
    {
        await using var launcher = await LauncherHarness.StartAsync();
        // This account's device is unknown, so the first login returns a challenge with a masked
        // email hint instead of a session.
        var challenge = await launcher.LoginAsync("brom", "anvil-7");
        Assert.Equal(("verification-required", "b***@garleno.test"), (Text(challenge, "code"), Text(challenge.GetProperty("verification"), "emailHint")));

        // A malformed code is refused without dropping the pending ticket.
        await launcher.SendAsync("auth:verify", new { code = "000000x" });
        Assert.Equal("verification-code-invalid", Text(await launcher.Next("auth:result"), "code"));
        await launcher.SendAsync("auth:resend");
        // A new code sent is no error: the frame carries the server's message and no code.
        var sent = await launcher.Next("auth:result");
        Assert.Equal((null, "A new code is on its way."), (Text(sent, "code"), Text(sent, "error")));
        // The ticket was kept through the wrong code: the new one signs in.
        var code = File.ReadAllText(launcher.Platform.CodeFile("brom"));
        await launcher.SendAsync("auth:verify", new { code });
        Assert.True((await launcher.Next("auth:result")).GetProperty("ok").GetBoolean());
        // A successful verification stores a device token of length 64 through DPAPI.
        Assert.Equal(64, new DpapiDeviceTokenStore().Load()?.Length);

        // A known device signs in without a code; a lapsed ticket starts over.
        Assert.True((await launcher.LoginAsync("brom", "anvil-7")).GetProperty("ok").GetBoolean());
        // Deleting the device file forgets the device. A zero ticket lifetime makes the new ticket
        // lapse at once, so both verify and resend report verification-expired.
        File.Delete(LauncherPaths.Device);
        launcher.Platform.TicketLifetime = TimeSpan.Zero;
        Assert.Equal("verification-required", Text(await launcher.LoginAsync("brom", "anvil-7"), "code"));
        await launcher.SendAsync("auth:verify", new { code = File.ReadAllText(launcher.Platform.CodeFile("brom")) });
        Assert.Equal("verification-expired", Text(await launcher.Next("auth:result"), "code"));
        await launcher.SendAsync("auth:resend");
        Assert.Equal("verification-expired", Text(await launcher.Next("auth:result"), "code"));
    }

    [Fact]
    public async Task Quick_login_rotates_the_saved_tokens_and_forgets_a_rejected_account()
    {
        await using var launcher = await LauncherHarness.StartAsync();
        await launcher.LoginAsync("aria", "sunrise-42", remember: true);
        // The refresh token from the remembered login, compared after quick login to show it was
        // replaced.
        var before = launcher.Vault.Load(1001)!.RefreshToken;
        // Logout ends the session but keeps the saved account, which quick login then reuses.
        await launcher.SendAsync("auth:logout");

        await launcher.SendAsync("auth:quick", new { accountId = "1001" });
        Assert.True((await launcher.Next("auth:result")).GetProperty("ok").GetBoolean());
        Assert.NotEqual(before, launcher.Vault.Load(1001)!.RefreshToken);

        // The platform no longer knows the saved token.
        launcher.Vault.Save(launcher.Vault.Load(1001)! with { RefreshToken = "revoked" });
        await launcher.SendAsync("auth:quick", new { accountId = "1001" });
        // The predicate skips account:saved frames that still carry an account and waits for the
        // one that clears it. The rejected quick login then reports session-expired with the
        // former user and unlinks the vault.
        Assert.False((await launcher.Next("account:saved", p => !p.TryGetProperty("account", out _))).TryGetProperty("account", out _));
        var expired = await launcher.Next("auth:result");
        Assert.Equal(("session-expired", "aria"), (Text(expired, "code"), Text(expired.GetProperty("linked"), "username")));
        Assert.Null(launcher.Vault.LinkedAccountId());
    }

    [Fact]
    public async Task Logout_remove_and_refresh_of_the_saved_account()
    {
        await using var launcher = await LauncherHarness.StartAsync();
        // An account saved by an earlier run, whose look this run has not seen yet. (A sign-in
        // fetches the look itself, and a refresh then only sends a look that changed.)
        launcher.Vault.Save(new(1001, "aria", "aria@garleno.test", "", "earlier-refresh-token"));

        await launcher.SendAsync("account:refresh");
        // Waits for the frame with a nameplate, since an earlier account:saved may arrive without
        // one.
        var card = (await launcher.Next("account:saved", p => Text(p.GetProperty("account"), "nameplate") is not null)).GetProperty("account");
        Assert.Equal(("1001", "aria"), (Text(card, "id"), Text(card, "username")));
        Assert.StartsWith("data:image/png;base64,", Text(card, "nameplate"));
        // The fetched look is cached under Looks, named by account id.
        Assert.True(File.Exists(Path.Combine(LauncherPaths.Looks, "1001.json")));

        await launcher.LoginAsync("aria", "sunrise-42", remember: true);
        // After logout the account stays linked, but launching needs a live session, so
        // game:launch fails with the session code.
        await launcher.SendAsync("auth:logout");
        await launcher.SendAsync("game:launch");
        Assert.Equal("session", Text(await launcher.Next("game:error"), "code"));
        Assert.Equal(1001, launcher.Vault.LinkedAccountId());

        // Removing the account clears both the saved card and the link.
        await launcher.SendAsync("account:remove", new { accountId = "1001" });
        Assert.False((await launcher.Next("account:saved", p => !p.TryGetProperty("account", out _))).TryGetProperty("account", out _));
        Assert.Null(launcher.Vault.LinkedAccountId());
    }

    [Fact]
    public async Task Site_refresh_reports_the_installed_client()
    {
        await using var launcher = await LauncherHarness.StartAsync();
        await launcher.SendAsync("site:refresh");
        // With no version file in the game folder, clientVersion is omitted rather than sent
        // empty.
        Assert.False((await launcher.Next("site:info")).TryGetProperty("clientVersion", out _));
        new PatchVersionFile("7.2").Save(launcher.GameDirectory);
        await launcher.SendAsync("site:refresh");
        Assert.Equal("7.2", Text(await launcher.Next("site:info"), "clientVersion"));
    }

    [Fact]
    public async Task Settings_keep_the_game_folder_the_language_and_the_game_settings()
    {
        await using var launcher = await LauncherHarness.StartAsync();
        await launcher.SendAsync("settings:get");
        var state = await launcher.Next("settings:state");
        Assert.Equal(launcher.GameDirectory, Text(state, "gameClientPath"));
        // No game settings are reported until some have been saved.
        Assert.False(state.TryGetProperty("game", out _));

        // Sent under game. The saved values are echoed back in settings:state and written to
        // Config.dat as lines such as "Fps 120".
        var game = new { fullScreen = true, resolution = 2, trueColor = true, effects = false, music = true, sound3D = false, openGl = false, fps = 120 };
        await launcher.SendAsync("settings:update", new { game });
        var saved = (await launcher.Next("settings:state")).GetProperty("game");
        Assert.Equal((true, 120, false), (saved.GetProperty("fullScreen").GetBoolean(), saved.GetProperty("fps").GetInt32(), saved.GetProperty("effects").GetBoolean()));
        Assert.Contains("Fps 120", File.ReadAllLines(Path.Combine(launcher.GameDirectory, "Config.dat")));

        // Changing the language resends the news in that language.
        await launcher.SendAsync("settings:update", new { language = "de" });
        Assert.Equal("Winterfest", Text((await launcher.Next("news:list"))[0], "title"));

        var other = launcher.Folder.Path("other game");
        // A relative path is ignored and the previous folder is reported again. An absolute path
        // is taken.
        await launcher.SendAsync("settings:update", new { gameClientPath = "relative/folder" });
        Assert.Equal(launcher.GameDirectory, Text(await launcher.Next("settings:state"), "gameClientPath"));
        await launcher.SendAsync("settings:update", new { gameClientPath = other });
        Assert.Equal(other, Text(await launcher.Next("settings:state"), "gameClientPath"));
    }
}
