using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GarleNo.Launcher.Core;
using GarleNo.Launcher.Core.Abstractions;
using GarleNo.Launcher.Core.Hashing;
using GarleNo.Launcher.Core.Patching;
using GarleNo.Launcher.Infrastructure;
using GarleNo.Launcher.Protocol;

namespace GarleNo.Launcher.Host;

/// <summary>
/// Handles the lifecycle of a single frontend connection over the bridge websocket.
/// </summary>
public sealed partial class LauncherConnection(
    WebSocket socket,
    LauncherConfig config,
    ILauncherApi api,
    ITokenStore tokenStore,
    IFileDownloader downloader,
    IFileHasher hasher,
    IGameClientLauncher gameLauncher,
    GameProcessTracker gameTracker,
    ILocalSettings settings,
    ILogger<LauncherConnection> logger,
    TaskCompletionSource<bool> frontendReady)
{
    /// <summary>Upper bound a single incoming frontend message may reach (it is a small JSON command).</summary>
    private const int MaxMessageBytes = 64 * 1024;

    /// <summary>Every how many ticks of the update check the official client's manifest is checked too.</summary>
    private const int OfficialCheckEvery = 15;

    /// <summary>
    /// How long the public catalogue may take before the sign-in continues without it. It is
    /// only decoration: a hung request must never hold the login up.
    /// </summary>
    private static readonly TimeSpan LookTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long the launcher waits before fetching the signed manifest once more after its
    /// signature did not match.
    /// </summary>
    private static readonly TimeSpan SignatureRetryDelay = TimeSpan.FromSeconds(2);

    /// <summary>Reads this device's id only, for the playing bar's hardware-ban check; created on demand.</summary>
    private static readonly Lazy<HardwareFingerprint?> Hardware = new(ReadHardware);

    /// <summary>
    /// The last public site settings received, sent again when the platform does not answer.
    /// </summary>
    private SiteSettings? _site;

    /// <summary>
    /// A WebSocket accepts only one send at a time. Sends come from the receive loop, the
    /// background look refresh, the not-awaited patch and launch handlers, and the game tracker's
    /// event, so every send goes through this lock.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private StoredSession? _session;

    /// <summary>
    /// The outstanding two-factor login, if any: the ticket the server demands a code against,
    /// and whether the session that wins should be remembered. Held here rather than on the
    /// frontend so the remembered choice is the one made at the first step, not the second.
    /// </summary>
    private (string Ticket, bool Remember)? _verification;

    /// <summary>1 while a launch is in flight; keeps a double Play click from spawning two clients.</summary>
    private int _launching;

    /// <summary>1 while a patch pass is in flight.</summary>
    private int _patching;

    /// <summary>
    /// Public catalogue entries keyed by account id. A signed-in session asks for its own entry
    /// alone; the menu of Saved Accounts asks for a name and a nameplate per account, and
    /// re-asking on every menu opening would leave it behind that many requests.
    /// </summary>
    private readonly ConcurrentDictionary<long, AccountLook> _looks = new();

    /// <summary>1 while the saved account's images are being refreshed in the background.</summary>
    private int _refreshingLook;

    /// <summary>The running patch pass, paused and resumed on the frontend's command.</summary>
    private PatchSession? _patch;

    /// <summary>The signed manifest the overlay was last verified against, kept for pre-launch checks.</summary>
    private PatchManifest? _verifiedOverlay;

    /// <summary>When <see cref="_verifiedOverlay"/> was checked against the files.</summary>
    private DateTimeOffset? _overlayVerifiedAt;

    /// <summary>Pause control of the official client's download.</summary>
    private readonly PauseGate _officialPause = new();

    public async Task RunAsync(CancellationToken ct)
    {
        // Subscribed before any message is read and removed in the finally, so a game that exits
        // after the connection ends does not send on this socket.
        gameTracker.StateChanged += OnGameStateChanged;
        // Linked so the check loop stops both when the caller cancels and when the receive loop
        // ends on its own (close frame, socket error).
        using var autoCheck = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var autoCheckLoop = AutoCheckLoopAsync(autoCheck.Token);
        try
        {
            await ReceiveLoopAsync(ct);
        }
        finally
        {
            gameTracker.StateChanged -= OnGameStateChanged;
            // Cancel first, then await, so RunAsync returns only after the check loop has left its
            // current tick. The loop swallows its own cancellation, so this await does not throw
            // for it.
            await autoCheck.CancelAsync();
            await autoCheckLoop;
        }
    }

    /// <summary>
    /// Tells the frontend when a tracked game starts or stops, and puts the desktop presence
    /// back to idle once it has stopped.
    /// </summary>
    private void OnGameStateChanged(long accountId, bool running)
    {
        if (!running)
        {
            // gameJustEnded forces idle even though the exiting process may still register as
            // running.
            ShowIdlePresence(gameJustEnded: true);
        }
        // Discarded because the event handler is synchronous. A closed socket only makes the send
        // return false.
        _ = SendGameStatusAsync(accountId.ToString(), running, CancellationToken.None);
    }

    /// <summary>
    /// Periodically re-checks the installed client against the remote manifests and starts
    /// an update by itself when the server publishes a newer one. Lets a returning player get
    /// the latest without pressing Play.
    /// Skips while any game instance runs (checksumming and patching under a live client corrupts it).
    /// </summary>
    private async Task AutoCheckLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(config.PatchCheckInterval);
        try
        {
            // Ticks start at 1 and count skipped ticks too, so the official check first runs on
            // the 15th interval and then on every 15th. With a 2-minute interval, that is every 30
            // minutes.
            var tick = 1;
            while (await timer.WaitForNextTickAsync(ct))
            {
                try
                {
                    if (_verifiedOverlay is null || Volatile.Read(ref _patching) == 1 ||
                        Volatile.Read(ref _launching) == 1 || IsAnyGameRunning()) { tick++; continue; }
                    // Short-circuits. The official manifest is fetched only when the overlay shows
                    // nothing new and the tick is a multiple of OfficialCheckEvery.
                    if (await NewPatchPublishedAsync(ct)
                        || (tick % OfficialCheckEvery == 0 && await OfficialUpdatePublishedAsync(ct)))
                    {
                        logger.LogInformation("A new update was published: updating the game by itself");
                        // Not awaited. A pass already in flight makes this call return at once,
                        // and the next ticks skip while _patching is 1.
                        HandlePatchStartAsync(ct);
                    }
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    logger.LogWarning("Update check skipped: {Message}", ex.Message);
                }
                tick++;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        // Receives in 8 KiB pieces and assembles up to MaxMessageBytes from them.
        var buffer = new byte[8 * 1024];
        using var message = new MemoryStream();

        while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            // The stream is reused and only truncated, so its buffer is not reallocated for every
            // message.
            message.SetLength(0);

            WebSocketReceiveResult result;
            try
            {
                do
                {
                    result = await socket.ReceiveAsync(buffer, ct);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                        return;
                    }
                    // Checked before writing, so the buffered message never grows past the limit.
                    // For example, 60 KiB already held plus an 8 KiB fragment is 68 KiB, which is
                    // more than 64 KiB, so the socket is closed with MessageTooBig and the
                    // connection ends.
                    if (message.Length + result.Count > MaxMessageBytes)
                    {
                        await socket.CloseAsync(WebSocketCloseStatus.MessageTooBig, null, CancellationToken.None);
                        return;
                    }
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (WebSocketException ex)
            {
                logger.LogWarning("WebSocket closed abruptly: {Message}", ex.Message);
                return;
            }

            // GetBuffer returns the stream's whole backing array, which can be longer than the
            // data. Length bounds the decode to the bytes of this message without copying them.
            var json = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);

            try
            {
                // Messages are handled one at a time, in order. A handler that waits holds up
                // every later message, which is why patch and launch are started without being
                // awaited. Any other failure, including malformed JSON, is logged and the loop
                // keeps reading.
                await HandleMessageAsync(json, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unhandled error while processing a launcher message");
            }
        }
    }

    private async Task HandleMessageAsync(string json, CancellationToken ct)
    {
        // Malformed JSON, or a root that is not an object, throws here and is logged by the
        // receive loop.
        using var document = JsonDocument.Parse(json);
        var type = document.RootElement.TryGetProperty("type", out var typeProp)
            ? typeProp.GetString()
            : null;

        if (type is null)
        {
            logger.LogWarning("Ignored a message without a type");
            return;
        }

        logger.LogInformation("<= {Type}", type);

        switch (type)
        {
            case "frontend:ready":
                // The ready signal and the startup pushes follow only once "backend:ready"
                // actually reached the socket.
                if (!await TrySendAsync("backend:ready", new ReadyPayload(true), ct))
                {
                    return;
                }
                // TrySetResult, because the frontend can announce itself more than once and the
                // second call must not throw.
                frontendReady.TrySetResult(true);
                ShowIdlePresence();
                await SendSiteInfoAsync(ct);
                await SendSavedAccountAsync(ct);
                await SendNewsAsync(ct);
                break;
            // Each answers once whatever happened: a throw here would otherwise leave the frontend
            // waiting on the button (see AnswerSignInAsync).
            case "auth:login":
                // GetProperty runs inside the lambda, so a missing payload throws inside
                // AnswerSignInAsync and the frontend still gets its "unreachable" answer.
                await AnswerSignInAsync(() => HandleLoginAsync(document.RootElement.GetProperty("payload"), ct), ct);
                break;
            case "auth:quick":
                await AnswerSignInAsync(() => HandleQuickLoginAsync(document.RootElement.GetProperty("payload"), ct), ct);
                break;
            case "auth:verify":
                await AnswerSignInAsync(() => HandleVerifyAsync(document.RootElement.GetProperty("payload"), ct), ct);
                break;
            case "auth:resend":
                await AnswerSignInAsync(() => HandleResendAsync(ct), ct);
                break;
            case "auth:logout":
                HandleLogout();
                break;
            case "account:refresh":
                // Re-reads the saved account while the launcher is open (called when the
                // character page is opened).
                await SendSavedAccountAsync(ct, refresh: true);
                break;
            case "site:refresh":
                await SendSiteInfoAsync(ct);
                break;
            case "account:remove":
                HandleAccountRemove(document.RootElement.GetProperty("payload"));
                await SendSavedAccountAsync(ct);
                break;

            case "patch:start":
                HandlePatchStartAsync(ct);
                break;
            case "patch:repair":
                HandlePatchStartAsync(ct, repair: true);
                break;
            case "patch:pause":
                // Pauses both the overlay pass (when one exists) and the official client's
                // download.
                _patch?.Pause();
                _officialPause.Pause();
                break;
            case "patch:resume":
                _patch?.Resume();
                _officialPause.Resume();
                break;
            case "game:launch":
                // Not awaited, so the launch's network waits do not hold up later messages;
                // _launching guards against a second one.
                HandleGameLaunchAsync(ct);
                break;
            case "settings:get":
                await SendSettingsAsync(ct);
                break;
            case "settings:update":
                await HandleSettingsUpdateAsync(document.RootElement.GetProperty("payload"), ct);
                break;

            case "window:minimize":
            case "window:close":
                logger.LogInformation("Window control '{Type}' received (handled by the desktop shell)", type);
                break;

            default:
                logger.LogWarning("Unknown message type '{Type}'", type);
                break;
        }
    }

    /// <summary>
    /// Runs one sign-in step and makes sure the frontend gets an answer: a step that fails
    /// without answering is reported as an unreachable server.
    /// </summary>
    private async Task AnswerSignInAsync(Func<Task> step, CancellationToken ct)
    {
        try
        {
            await step();
        }
        catch (Exception error) when (!ct.IsCancellationRequested)
        {
            logger.LogError(error, "A sign-in step failed without an answer");
            await SendAsync("auth:result", new AuthResultPayload(false, null, null, "unreachable", null, null), ct);
        }
    }

    private async Task HandleLoginAsync(JsonElement payload, CancellationToken ct)
    {
        var request = payload.Deserialize(LauncherJsonContext.Default.LoginRequest);
        if (request is null || string.IsNullOrWhiteSpace(request.Identifier) || string.IsNullOrEmpty(request.Password))
        {
            await SendAuthFailureAsync("Invalid credentials", ct);
            return;
        }

        // A fresh sign-in starts the two-factor flow from the top.
        _verification = null;
        // Cleared before the call, so a login that throws leaves no ticket from an earlier attempt
        // behind.
        var result = await api.LoginAsync(request.Identifier, request.Password, ct);
        await CompleteLoginAsync(result, request.Remember, ct);
    }

    /// <summary>
    /// Answers a login that the server parked behind a code. The ticket is the one held from the
    /// first step; without one the window has lapsed, and an empty code counts as a wrong one.
    /// </summary>
    private async Task HandleVerifyAsync(JsonElement payload, CancellationToken ct)
    {
        var request = payload.Deserialize(LauncherJsonContext.Default.VerifyRequest);
        // A null request yields a null code and counts as a wrong code. With no pending ticket,
        // the answer is "verification-expired" whatever the code was.
        if (_verification is not ({ } pending) || string.IsNullOrWhiteSpace(request?.Code))
        {
            await SendAsync("auth:result",
                new AuthResultPayload(false, null, null, _verification is null ? "verification-expired" : "verification-code-invalid",
                    null, null), ct);
            return;
        }

        var result = await api.VerifyLoginAsync(pending.Ticket, request.Code.Trim(), ct);
        // A lapsed window has no second chance, so it starts over; a wrong code keeps the flow.
        if (!result.Ok && AuthCode(result) is "verification-expired" or "verification-locked")
        {
            _verification = null;
        }
        else if (result.Ok)
        {
            // A successful code spends the ticket. A wrong one leaves _verification as it is, so
            // the player can try again against the same ticket and with the same remember choice.
            _verification = null;
        }

        // CompleteLoginAsync can set _verification again if the server answers with a new
        // challenge.
        await CompleteLoginAsync(result, pending.Remember, ct);
    }

    /// <summary>
    /// Asks for a fresh code against the outstanding ticket, answering with the same frame a login
    /// does so the verification screen needs no second decoder.
    /// </summary>
    private async Task HandleResendAsync(CancellationToken ct)
    {
        if (_verification is not { } pending)
        {
            await SendAsync("auth:result",
                new AuthResultPayload(false, null, null, "verification-expired", null, null), ct);
            return;
        }

        var result = await api.ResendLoginCodeAsync(pending.Ticket, ct);

        // A lapsed or locked ticket cannot be retried.
        var code = AuthCode(result);
        // AuthCode turns "verification_expired" into "verification-expired". A code sent comes
        // back accepted and uncoded, so it carries no code.
        if (code is "verification-expired" or "verification-locked")
        {
            _verification = null;
        }

        // Always answered as a failure. A resend never completes a login; the frontend acts on the
        // code.
        await SendAsync("auth:result",
            new AuthResultPayload(false, null, result.Error, code, null, null), ct);
    }

    /// <summary>
    /// The frontend's wording of what just went wrong. The platform speaks underscore codes, the
    /// frontend hyphenated ones; a failure that was neither coded, rejected nor accepted is an
    /// unreachable server.
    /// </summary>
    private static string? AuthCode(ApiLoginResult result) =>
        result.Code?.Replace('_', '-') ?? (result.Rejected || result.Accepted ? null : "unreachable");

    private async Task HandleQuickLoginAsync(JsonElement payload, CancellationToken ct)
    {
        var request = payload.Deserialize(LauncherJsonContext.Default.QuickLoginRequest);
        if (request is null || !long.TryParse(request.AccountId, out var accountId))
        {
            await SendAuthFailureAsync("Unknown account", ct);
            return;
        }

        var stored = tokenStore.Load(accountId);
        // No stored token means no request at all, and it is treated the same as a rejected
        // refresh.
        var result = stored is null ? null : await api.RefreshAsync(accountId, stored.RefreshToken, ct);

        // Drop the session only when the provider explicitly rejected it, a network failure or
        // an error page is not a reason to forget a working session.
        if (result is null || result.Rejected)
        {
            // Removed before the saved card is resent, so the card the frontend gets no longer
            // shows this account.
            tokenStore.Remove(accountId);
            logger.LogInformation("Saved session expired");
            await SendSavedAccountAsync(ct);
            await SendAsync("auth:result",
                new AuthResultPayload(false, null, result?.Error, "session-expired",
                    stored is null ? null : new SavedAccountDto(stored.AccountId.ToString(), stored.Username, null, null),
                    null), ct);
            return;
        }

        // Remembered again, so the rotated tokens from the refresh replace the stored ones.
        await CompleteLoginAsync(result, remember: true, ct);
    }

    private async Task CompleteLoginAsync(ApiLoginResult result, bool remember, CancellationToken ct)
    {
        // One handler for all three doors (the form, the one-click card and the verification
        // code): the refusal happens here, before anything is stored and before the frontend
        // hears "Login succeeded", so none of them can sneak an account past the lock.
        if (result.Verification is { } challenge)
        {
            // Replaces any earlier ticket. The remember choice is fixed here, at the step that
            // raised the challenge.
            _verification = (challenge.Ticket, remember);
            logger.LogInformation("Login needs a verification code for this device");
            await SendAsync("auth:result",
                new AuthResultPayload(false, null, null, "verification-required",
                    null, new VerificationDto(challenge.Method, challenge.EmailHint)), ct);
            return;
        }

        // A success missing the account or either token counts as a failure.
        if (!result.Ok || result.Account is null || result.AccessToken is null || result.RefreshToken is null)
        {
            logger.LogWarning("Login failed");
            await SendAsync("auth:result",
                new AuthResultPayload(false, null, result.Error,
                    AuthCode(result), null, null), ct);
            return;
        }

        var locked = await LinkedElsewhereAsync(result.Account.Id, ct);
        if (locked is not null)
        {
            logger.LogWarning("Login refused: this launcher is linked to another account");
            var message = "This launcher is linked to " + locked.Username + ". Remove it first to use a different account.";
            var saved = await SavedAccountOfAsync(locked.AccountId, locked.Username, ct);
            await SendAsync("auth:result",
                new AuthResultPayload(false, null, message, "linked-account", saved, null), ct);
            return;
        }

        // Set before the remember branch, so a login that is not remembered can still play during
        // this run.
        _session = new StoredSession(result.Account.Id, result.Account.Name, result.Account.Email, result.AccessToken, result.RefreshToken);

        if (remember)
        {
            tokenStore.Save(_session);
            await SendSavedAccountAsync(ct);
        }

        logger.LogInformation("Login succeeded");

        // The card shows the signed in account with its image (the known look when there is
        // one, else a fresh fetch).
        var avatar = (KnownLook(result.Account.Id) ?? await LookOfAsync(result.Account.Id, ct)).Avatar;
        // With no look in memory or on disk, this waits on a fresh fetch, for at most LookTimeout,
        // before the frontend hears the result.
        await SendAsync("auth:result", new AuthResultPayload(true, BuildAccountDto(result.Account, avatar), null, null, null, null), ct);
        // Reports a client the tracker already holds for this account, so the playing bar is right
        // straight after sign-in.
        await SendGameStatusAsync(result.Account.Id.ToString(), gameTracker.IsRunning(result.Account.Id), ct);
        await SendHardwareStatusAsync(ct);
        await SendNewsAsync(ct);
    }

    /// <summary>
    /// Asks the platform whether this device is barred, and sends the playing bar the answer.
    /// Without a session or a readable device id the answer is "not banned".
    /// </summary>
    private async Task<bool> SendHardwareStatusAsync(CancellationToken ct)
    {
        // Read only when there is a session. The Lazy runs ReadHardware once per process, so a
        // failed read stays null for the whole run.
        var hardware = _session is not null ? Hardware.Value : null;
        // Short-circuits: without a device id no request is made.
        var banned = hardware is not null && await api.IsHardwareBannedAsync(_session!.AccessToken, hardware, ct);
        await SendAsync("hardware:status", new HardwareStatusPayload(banned), ct);
        return banned;
    }

    /// <summary>
    /// Reads this device's id, or null off Windows or when it cannot be read.
    /// </summary>
    private static HardwareFingerprint? ReadHardware()
    {
        if (!OperatingSystem.IsWindows()) { return null; }
        try { return HardwareFingerprintReader.Read(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Net.NetworkInformation.NetworkInformationException) { return null; }
    }

    /// <summary>
    /// Whether this launcher already holds a device link for a <em>different</em> account than the one
    /// being signed in. The link is per machine (<see cref="ITokenStore.LinkedAccountId"/>) and stores only that
    /// account's id and refresh token. The linked account's still-held refresh token is used to check
    /// it is genuinely live (a removed account must not lock the launcher). Returns the linked session
    /// when the lock applies (its username for the error message), or null when this machine is free
    /// for the account being signed in. A rejected refresh for the linked account also drops the
    /// (now dead) record, so the machine does not stay locked.
    /// </summary>
    private async Task<StoredSession?> LinkedElsewhereAsync(long accountId, CancellationToken ct)
    {
        // No link, or a link to this same account, leaves the machine free.
        if (tokenStore.LinkedAccountId() is not { } linkedId || linkedId == accountId)
        {
            return null;
        }

        var linked = tokenStore.Load(linkedId);
        if (linked is null)
        {
            // A link whose token is gone is dropped, so it cannot lock the machine.
            tokenStore.Remove(linkedId);
            return null;
        }

        // This refresh checks whether the linked account is still live. Its result decides between
        // freeing the machine and keeping the lock.
        var result = await api.RefreshAsync(linkedId, linked.RefreshToken, ct);
        if (result.Rejected)
        {
            // The account was removed or the token is dead: clear the record so this machine frees up.
            tokenStore.Remove(linkedId);
            logger.LogInformation("Cleared a saved session that no longer signs in");
            await SendSavedAccountAsync(ct);
            return null;
        }
        if (!result.Ok || result.AccessToken is null || result.RefreshToken is null)
        {
            // Transient failure: keep the record and still treat the machine as locked.
            return linked;
        }

        // Rotate the linked account's tokens.
        var refreshed = linked with { AccessToken = result.AccessToken, RefreshToken = result.RefreshToken };
        // The new pair replaces the stored one, so the saved account keeps signing in with the
        // latest tokens.
        tokenStore.Save(refreshed);
        return refreshed;
    }

    /// <summary>
    /// The account's public look: its avatar and its nameplate, or either of them null when the
    /// account has set none. Cached for the launcher's run; a fetch that fails or times out keeps
    /// whatever was known before.
    /// </summary>
    private async Task<AccountLook> LookOfAsync(long accountId, CancellationToken ct, bool refresh = false)
    {
        var known = _looks.GetValueOrDefault(accountId);
        if (known is not null && !refresh)
        {
            return known;
        }

        // Linked so the caller's cancellation still applies on top of LookTimeout.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(LookTimeout);

        AccountLook fetched;
        // Only the timeout becomes an empty look. The caller's cancellation and any other failure
        // propagate.
        try { fetched = await api.GetLookAsync(accountId, timeout.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { fetched = new AccountLook(null, null); }

        // A missing image falls back to the one already known.
        var avatar = fetched.Avatar ?? known?.Avatar;
        var nameplate = fetched.Nameplate ?? known?.Nameplate;
        var look = new AccountLook(avatar, nameplate);
        // Stored even when both parts are null, so later calls return it without another fetch
        // unless refresh is asked for.
        _looks[accountId] = look;
        return look;
    }

    private async Task<SavedAccountDto> SavedAccountOfAsync(long accountId, string username, CancellationToken ct, bool refresh = false)
    {
        var look = await LookOfAsync(accountId, ct, refresh);
        return new SavedAccountDto(accountId.ToString(), username, look.Avatar, look.Nameplate);
    }

    private static AccountDto BuildAccountDto(ApiAccount account, string? avatar)
    {
        var characters = account.Characters?.Select(c => new CharacterDto(
            c.Slot, c.Name, c.Level, c.HeroLevel, c.ClassId, c.Gender == 1 ? "female" : "male")).ToList();
        // Highest level wins. On a tie, OrderByDescending is stable, so the first of them in list
        // order is used.
        var main = account.Characters?.OrderByDescending(c => c.Level).FirstOrDefault();
        // "O" is the round-trip ISO 8601 form of the moment the card was built.
        return new AccountDto(account.Id.ToString(), account.Name, account.Email, main?.Level,
            main is null ? null : ClassName(main.ClassId), DateTimeOffset.UtcNow.ToString("O"), characters, avatar);
    }

    private static string ClassName(int classId) => classId switch
    {
        1 => "swordsman",
        2 => "archer",
        3 => "mage",
        4 => "martial",
        _ => "adventurer",
    };

    /// <summary>
    /// Pushes the account card for the saved launcher account, with its known look, and refreshes
    /// the look in the background when none is known yet or the character page asks for it
    /// (<paramref name="refresh"/>). Nothing saved sends an empty card.
    /// </summary>
    private async Task SendSavedAccountAsync(CancellationToken ct, bool refresh = false)
    {
        var linked = tokenStore.LinkedAccountId() is { } id ? tokenStore.Load(id) : null;
        if (linked is null)
        {
            await SendAsync("account:saved", new SavedAccountPayload(null), ct);
            return;
        }

        // The cached look is sent first even when it is empty: a saved card that never reappears
        // would leave the menu without a name at all.
        var known = KnownLook(linked.AccountId);
        // Known look, no refresh: send only. Known look with refresh: no immediate send, and the
        // background fetch sends only when the look changed. No known look: send the bare card now
        // and fetch.
        if (known is null || !refresh)
        {
            await SendAsync("account:saved", new SavedAccountPayload(SavedAccountOf(linked, known)), ct);
        }

        if (known is null || refresh)
        {
            RefreshLookInBackground(linked, ct);
        }
    }

    /// <summary>The remembered look of an account: this run's memory, else the last run's disk copy.</summary>
    private AccountLook? KnownLook(long accountId)
    {
        // A disk copy is copied into memory, so the file is read at most once while that entry
        // exists.
        if (_looks.TryGetValue(accountId, out var look))
        {
            return look;
        }

        look = CachedLook(accountId);
        if (look is not null)
        {
            _looks[accountId] = look;
        }
        return look;
    }

    /// <summary>
    /// Fetches the saved account's look off the message loop, so the menu does not wait on the
    /// request. The look is stored on disk and sent again only when it changed.
    /// </summary>
    private void RefreshLookInBackground(StoredSession linked, CancellationToken ct)
    {
        // Only one refresh at a time. A request while one runs is dropped, not queued.
        if (Interlocked.Exchange(ref _refreshingLook, 1) == 1)
        {
            return;
        }

        // Started with no token so the task body always runs. The fetch and the send still honour
        // ct.
        _ = Task.Run(async () =>
        {
            try
            {
                // Snapshot taken before the fetch, to tell whether the fetch changed anything.
                var before = _looks.GetValueOrDefault(linked.AccountId);
                var look = await LookOfAsync(linked.AccountId, ct, refresh: true);
                if (look != before)
                {
                    CacheLook(linked.AccountId, look);
                    await SendAsync("account:saved",
                        new SavedAccountPayload(SavedAccountOf(linked, look)), ct);
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or ObjectDisposedException)
            {
                logger.LogDebug("Account images not refreshed: {Error}", ex.Message);
            }
            finally
            {
                // Reset in the finally, so a failed or cancelled refresh does not block later
                // ones.
                Volatile.Write(ref _refreshingLook, 0);
            }
        }, CancellationToken.None);
    }

    private static SavedAccountDto SavedAccountOf(StoredSession linked, AccountLook? look) =>
        new(linked.AccountId.ToString(), linked.Username, look?.Avatar, look?.Nameplate);

    /// <summary>
    /// The last look this account's images were seen at, kept on disk so a failed or hung
    /// refresh still paints the last known images.
    /// </summary>
    private static AccountLook? CachedLook(long accountId)
    {
        try
        {
            // One file per account, named after its id, for example 42.json.
            var path = Path.Combine(LauncherPaths.Looks, $"{accountId}.json");
            // A missing file throws FileNotFoundException, which is an IOException, so an account
            // never cached gives null.
            return JsonSerializer.Deserialize<AccountLook>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private void CacheLook(long accountId, AccountLook look)
    {
        try
        {
            Directory.CreateDirectory(LauncherPaths.Looks);
            File.WriteAllText(Path.Combine(LauncherPaths.Looks, $"{accountId}.json"), JsonSerializer.Serialize(look));
        }
        catch (Exception ex) when (ex.IsFileAccessError())
        {
            logger.LogWarning("Could not keep the account images: {Error}", ex.Message);
        }
    }

    /// <summary>
    /// Public site settings for the frontend, plus the launcher's own version and the installed
    /// client's. When the platform does not answer, the last settings received are sent again.
    /// </summary>
    private async Task SendSiteInfoAsync(CancellationToken ct)
    {
        // A null answer keeps the previous settings. Before any answer, the season is empty and
        // maintenance is off.
        _site = await api.GetSiteSettingsAsync(ct) ?? _site;
        await SendAsync("site:info", new SiteInfoPayload(
            _site?.Season ?? string.Empty,
            _site?.MaintenanceMode ?? false,
            config.LauncherVersion,
            InstalledClientVersion(),
            config.SiteUrl), ct);
    }

    /// <summary>
    /// The version recorded for the client in the game folder.
    /// </summary>
    private string? InstalledClientVersion() =>
        PatchVersionFile.Read(settings.GameDirectory(config));

    /// <summary>
    /// Sends the editable local settings: the configured client folder and the structured
    /// Config.dat document.
    /// </summary>
    private async Task SendSettingsAsync(CancellationToken ct)
    {
        var gameDirectory = settings.GameDirectory(config);
        await SendAsync("settings:state",
            new SettingsPayload(gameDirectory, GameConfigFile.Load(gameDirectory), null), ct);
    }

    /// <summary>
    /// Saves the client folder, the language (which resends the news) or the Game Settings form
    /// to Config.dat, then sends the settings back. A save that fails is logged.
    /// </summary>
    private async Task HandleSettingsUpdateAsync(JsonElement payload, CancellationToken ct)
    {
        var request = payload.Deserialize(LauncherJsonContext.Default.SettingsPayload);
        var clientFolder = request?.GameClientPath;
        // A folder that is not local is ignored without an answer of its own; the rest of the
        // request is still handled.
        if (clientFolder is not null && LocalSettingsExtensions.IsLocalFolder(clientFolder))
        {
            settings.SetGameClientPath(clientFolder);
            logger.LogInformation("Game client path updated");
        }

        var language = request?.Language;
        // A request carrying a language ends here. Game settings in the same request are not saved
        // and the settings are not sent back.
        if (language is { Length: > 0 })
        {
            if (language != settings.Language)
            {
                settings.SetLanguage(language);
                await SendNewsAsync(ct);
            }
            return;
        }

        var gameSettings = request?.Game;
        if (gameSettings is not null)
        {
            try
            {
                GameConfigFile.Save(settings.GameDirectory(config), gameSettings);
                logger.LogInformation("Game settings saved to Config.dat");
            }
            catch (Exception ex) when (ex.IsFileAccessError())
            {
                logger.LogWarning("Game settings could not be saved: {Message}", ex.Message);
            }
        }

        await SendSettingsAsync(ct);
    }

    /// <summary>Forgets the current session. The remember me token stays, logging out only switches the local session.</summary>
    private void HandleLogout()
    {
        // The stored tokens stay, so the saved account can quick-login again.
        _session = null;
        logger.LogInformation("Active session ended (saved accounts kept)");
    }

    /// <summary>Removes one saved session from the vault.</summary>
    private void HandleAccountRemove(JsonElement payload)
    {
        // Reads the same shape as a quick login, an account id as a string.
        var request = payload.Deserialize(LauncherJsonContext.Default.QuickLoginRequest);
        if (request is null || !long.TryParse(request.AccountId, out var accountId))
        {
            logger.LogWarning("account:remove with an invalid account id");
            return;
        }

        tokenStore.Remove(accountId);
        logger.LogInformation("Removed stored session");
    }

    // Started without being awaited: the patch must not freeze the WebSocket loop, otherwise no
    // one gets auth responses or the Pause command. A start while a patch runs is ignored.
    private async Task HandlePatchStartAsync(CancellationToken ct, bool repair = false)
    {
        // Exchange returns the previous value. 1 means a pass already runs, so an auto-check, a
        // Play-triggered repair and a button press cannot start two.
        if (Interlocked.Exchange(ref _patching, 1) == 1)
        {
            return;
        }

        try
        {
            await RunPatchAsync(repair, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation means the launcher is going away, nothing to report.
        }
        catch (Exception ex)
        {
            logger.LogError("Patch failed: {Message}", ex.Message);
            await SendPatchErrorAsync("The update could not be completed", CancellationToken.None);
        }
        finally
        {
            // Reset in the finally, so a failed pass does not block the next one.
            Interlocked.Exchange(ref _patching, 0);
        }
    }

    /// <summary>
    /// Fetches the patch manifest and checks its signature when the launcher is pinned to a key.
    /// A mismatch is retried once; returns null when a signed manifest keeps failing verification,
    /// so nothing falls back to a copy that was not signed.
    /// </summary>
    private async Task<string?> SignedPatchlistAsync(CancellationToken ct)
    {
        // At most two attempts: a mismatch, a 2-second wait, a second mismatch, then null.
        for (var attempt = 1; ; attempt++)
        {
            var json = await downloader.DownloadStringAsync(config.PatchlistUrl, ct);

            // With no pinned key, the manifest is used without any signature check.
            if (config.ManifestPublicKey is null)
            {
                return json;
            }

            // The signature is fetched from the manifest URL with ".sig" appended.
            var signature = await downloader.DownloadStringAsync(config.PatchlistUrl + ManifestSignature.Suffix, ct);
            if (ManifestSignature.IsValid(json, signature, config.ManifestPublicKey))
            {
                return json;
            }

            logger.LogWarning(
                "Patch manifest signature mismatch on attempt {Attempt}: manifest of {Length} characters (sha256 {Hash}), signature of {SignatureLength} characters",
                attempt, json.Length, Sha256Hex.Of(json)[..12], signature.Trim().Length);

            if (attempt == 2)
            {
                return null;
            }

            await Task.Delay(SignatureRetryDelay, ct);
        }
    }

    private Task SendPatchErrorAsync(string message, CancellationToken ct) =>
        SendAsync(
            "patch:progress",
            new PatchProgressPayload("error", 0, string.Empty, 0, 0, 0, message),
            ct);

    private Task SendPatchDoneAsync(CancellationToken ct) =>
        SendAsync(
            "patch:progress",
            new PatchProgressPayload("done", 100, string.Empty, 0, 0, 0, null),
            ct);

    private async Task HandleGameLaunchAsync(CancellationToken ct)
    {
        // Snapshot, so a logout during the awaits below does not pull the session out from under
        // the launch.
        var session = _session;
        if (session is null)
        {
            logger.LogWarning("game:launch received without an authenticated session");
            await SendGameErrorAsync("session", ct);
            return;
        }

        var accountId = session.AccountId.ToString();

        // Two Play clicks (the button being disabled in the frontend does not stop a
        // second WebSocket message) must not start two game clients.
        if (Interlocked.Exchange(ref _launching, 1) == 1)
        {
            logger.LogWarning("game:launch ignored: a launch is already in progress");
            return;
        }

        var launched = false;
        try
        {
            // Already one client running: do nothing.
            if (gameTracker.IsRunning(session.AccountId) || IsAnyGameRunning())
            {
                logger.LogWarning("game:launch ignored: a GarleNo game is already running");
                // Marked launched so the finally does not report "not running" over a client that
                // is running.
                launched = true;
                return;
            }

            // The installed GarleNo files changed after the last verification: repair before
            // Play.
            if (await OverlayChangedAsync(ct))
            {
                logger.LogWarning("GarleNo files changed since the last check: repairing before the game starts");
                // The launch ends here. Play has to be pressed again once the pass finishes, and
                // the finally resets the button.
                HandlePatchStartAsync(ct);
                return;
            }

            // A newer GarleNo patch may already be out: update first instead of launching
            // the stale files, even when nobody pressed Update.
            if (await NewPatchPublishedAsync(ct))
            {
                logger.LogWarning("A new GarleNo patch was published: updating before the game starts");
                HandlePatchStartAsync(ct);
                return;
            }

            // The token TTL is short: at launch, keep it warm.
            await RenewSessionAsync(ct);
            // Falls back to the snapshot if a logout cleared _session during the renewal.
            session = _session ?? session;

            // A banned device does not launch; the playing bar shows the banned state.
            var banned = await SendHardwareStatusAsync(ct);
            if (banned)
            {
                logger.LogWarning("game:launch refused: this computer is banned from GarleNo");
                return;
            }

            // Shown as running before the token fetch. Every early exit from here on is reset by
            // the finally.
            await SendGameStatusAsync(accountId, true, ct);

            var language = GameLanguages.AccountLanguage(settings.Language);
            // Hardware.Value is null off Windows or when the id could not be read.
            var playToken = await api.GetPlayTokenAsync(session.AccessToken, language, Hardware.Value, ct);
            if (playToken is null)
            {
                logger.LogError("Failed to obtain a play token");
                await SendGameErrorAsync("session", ct);
                return;
            }

            // The game sets its own desktop presence.
            DiscordPresence.Shared.Release();

            logger.LogInformation("Launching game");
            var process = await gameLauncher.LaunchAsync(playToken, session.Username, ct);
            // Counted as launched even if registration fails, because the process did start.
            if (!gameTracker.TryRegister(session.AccountId, process))
            {
                logger.LogWarning("The launched game could not be registered");
            }

            launched = true;
            // The status stays "running" until the tracker reports the process exited.
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The launcher is going down mid-launch.
        }
        catch (Exception ex)
        {
            logger.LogWarning("Game launch failed: {Reason}", ex.Message);
            // Sent without the token so the error still goes out as this method unwinds.
            await SendGameErrorAsync("launch", CancellationToken.None, ex.Message);
        }
        finally
        {
            // Reset before the final status send, so a Play click that arrives during that send is
            // not ignored.
            Interlocked.Exchange(ref _launching, 0);
            // Never left the UI stuck on "Launching...": back to idle unless the process was
            // actually started (the tracker owns the running state).
            if (!launched)
            {
                await SendGameStatusAsync(accountId, false, CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// Sends a game:error with the machine code the frontend keys its translated line on
    /// (session, launch) and the runtime's own reason when there is one.
    /// </summary>
    private Task SendGameErrorAsync(string code, CancellationToken ct, string? detail = null) =>
        SendAsync("game:error", new GameErrorPayload(code, detail), ct);

    /// <summary>
    /// Puts the desktop presence back to its idle state, unless the game still owns it.
    /// </summary>
    /// <remarks>
    /// <paramref name="gameJustEnded"/> breaks the tie: during an exit the process can still
    /// register as running, so this direction is the authoritative one.
    /// </remarks>
    private void ShowIdlePresence(bool gameJustEnded = false)
    {
        // Without the override, a running client keeps its own presence.
        if (!gameJustEnded && IsAnyGameRunning())
        {
            return;
        }

        // The presence shows the game as ready once an overlay was verified this run, and as in
        // the launcher before that.
        if (_verifiedOverlay is not null)
        {
            DiscordPresence.Shared.Ready(settings.Language);
            return;
        }

        DiscordPresence.Shared.InLauncher(settings.Language);
    }

    /// <summary>
    /// Whether the installed overlay has drifted from the manifest it was verified against.
    /// False until a patch has been checked this session.
    /// </summary>
    private async Task<bool> OverlayChangedAsync(CancellationToken ct)
    {
        var verified = _verifiedOverlay;
        if (verified is null)
        {
            return false;
        }

        var gameDir = settings.GameDirectory(config);
        // Compared against the manifest and time recorded at the last verification.
        var outdated = await ManifestComparer.GetOutdatedAsync(verified, gameDir, hasher, null, _overlayVerifiedAt, ct);
        return outdated.Count > 0;
    }

    /// <summary>
    /// Keeps the session's token fresh at the moment a play token is requested, and adopts
    /// the rotated access/refresh pair when the provider returns one. Best effort: a failed refresh
    /// leaves the session untouched and the token fetch reports the problem.
    /// </summary>
    private async Task RenewSessionAsync(CancellationToken ct)
    {
        var session = _session;
        if (session is null) { return; }

        var refreshed = await api.RefreshAsync(session.AccountId, session.RefreshToken, ct);
        if (!refreshed.Ok || refreshed.AccessToken is null || refreshed.RefreshToken is null)
        {
            logger.LogWarning("Could not renew the session before the game starts: {Error}", refreshed.Error);
            return;
        }

        // The rotated pair is adopted in memory unless a logout or another sign-in replaced the
        // session meanwhile. It is written to disk only when a token is already stored for this
        // account, so a session that is not remembered is never saved here.
        var renewed = session with { AccessToken = refreshed.AccessToken, RefreshToken = refreshed.RefreshToken };
        if (_session == session)
        {
            _session = renewed;
        }
        if (tokenStore.Load(session.AccountId) is not null)
        {
            tokenStore.Save(renewed);
        }
    }

    /// <summary>
    /// Whether the server published a newer overlay than the one recorded in the game folder, by
    /// checksum alone (one small request, no file reads). A failed request counts as no update.
    /// </summary>
    private async Task<bool> NewPatchPublishedAsync(CancellationToken ct)
    {
        // Nothing verified this run means nothing to compare against.
        if (_verifiedOverlay is null)
        {
            return false;
        }

        try
        {
            var response = await downloader.DownloadStringAsync(config.PatchlistUrl, ct);
            // Compares hashes of the whole manifest text, so any changed byte, whitespace
            // included, counts as a new patch.
            return Sha256Hex.Of(response) != PatchVersionFile.Load(settings.GameDirectory(config)).OverlayManifestSha256;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            logger.LogWarning("Could not check for a newer patch: {Message}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Whether the official client's own manifest differs from the one recorded (one
    /// small request). A failed request is ignored, like the overlay check: the next tick retries.
    /// </summary>
    private async Task<bool> OfficialUpdatePublishedAsync(CancellationToken ct)
    {
        // An empty URL turns the official check off.
        if (string.IsNullOrWhiteSpace(config.OfficialManifestUrl)) { return false; }
        try
        {
            var response = await downloader.DownloadStringAsync(config.OfficialManifestUrl, ct);
            return Sha256Hex.Of(response) != PatchVersionFile.Load(settings.GameDirectory(config)).OfficialManifestSha256;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            logger.LogWarning("Could not check for a newer Gameforge client: {Message}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Whether any game client instance is currently running, regardless of which account it
    /// belongs to. Files are never rewritten underneath a running client.
    /// </summary>
    private bool IsAnyGameRunning() =>
        GameProcesses.IsRunning(settings.GameDirectory(config), config.GameClientExe);

    /// <summary>
    /// Callers that do not care whether the frame went out drop the result.
    /// </summary>
    private Task SendAsync<T>(string type, T payload, CancellationToken ct) where T : class =>
        TrySendAsync(type, payload, ct);

    private Task SendAuthFailureAsync(string error, CancellationToken ct) =>
        SendAsync("auth:result", new AuthResultPayload(false, null, error, null, null, null), ct);

    private Task SendGameStatusAsync(string accountId, bool running, CancellationToken ct) =>
        SendAsync("game:status", new GameStatusPayload(accountId, running), ct);

    /// <summary>
    /// Sends the platform's news in the player's language.
    /// </summary>
    private async Task SendNewsAsync(CancellationToken ct)
    {
        var items = await api.GetNewsAsync(settings.Language, ct);
        await SendAsync("news:list", items.ToArray(), ct);
    }

    private async Task<bool> TrySendAsync<T>(string type, T payload, CancellationToken ct) where T : class
    {
        if (socket.State != WebSocketState.Open)
        {
            return false;
        }

        var json = LauncherJson.Serialize(type, payload);

        // The wait sits outside the try on purpose. A cancelled wait throws before the lock is
        // taken, so the finally never releases a lock this call does not hold.
        await _sendLock.WaitAsync(ct);
        try
        {
            // Checked again under the lock because the socket can close while this call waits
            // behind another send.
            if (socket.State != WebSocketState.Open)
            {
                return false;
            }

            // Sent as one complete text message per call; the frontend never gets partial frames.
            await socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, ct);
            // Progress frames are frequent, so they are left out of the log.
            if (type != "patch:progress")
            {
                logger.LogInformation("=> {Type}", type);
            }
            return true;
        }
        catch (WebSocketException ex)
        {
            // Only socket errors become false. Cancellation and disposal propagate to the caller.
            logger.LogWarning("Failed to send '{Type}': {Message}", type, ex.Message);
            return false;
        }
        finally
        {
            _sendLock.Release();
        }
    }

}
