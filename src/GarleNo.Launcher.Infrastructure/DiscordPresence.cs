using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarleNo.Launcher.Core;

namespace GarleNo.Launcher.Infrastructure;

/// <summary>
/// Shows the launcher’s phase in the user’s Discord presence.
/// </summary>
/// <remarks>
/// <para>
/// Discord limits how often an activity may be written, and a launcher moves
/// through several phases within that window. The writer coalesces: callers
/// replace a single pending value and never wait, and the newest value is
/// published once the interval has elapsed.
/// </para>
/// <para>
/// No Discord SDK is referenced; the IPC transport is written here, and every
/// failure leaves the launcher untouched: the pipe is probed for ten indices, a
/// missing Discord is not an error, and a torn frame resets the connection.
/// </para>
/// </remarks>
public sealed class DiscordPresence
{
    /// <summary>
    /// The single instance for the process. Its constructor starts the writer loop, which runs
    /// until the process exits.
    /// </summary>
    public static DiscordPresence Shared
    {
        get;
    } = new("DISCORD_APPLICATION_ID");

    static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(15);
    const int MaxFrameBytes = 65536;

    readonly string _applicationId;
    /// <summary>
    /// Taken once, so the elapsed time shown in Discord counts from launcher start and does not
    /// restart with each phase.
    /// </summary>
    readonly long _startedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    readonly Lock _gate = new();
    readonly SemaphoreSlim _signal = new(0);

    // The newest text owed to Discord, read by the single writer loop.
    (string Details, string? State)? _wanted;
    (string Details, string? State)? _sent;
    /// <summary>
    /// MinValue makes the first quiet-period check negative, so the first write goes out at once.
    /// </summary>
    DateTime _sentAt = DateTime.MinValue;
    // The writer's own stream: only the loop thread ever opens, reads or replaces
    // it, so it needs no locking of its own.
    NamedPipeClientStream? _pipe;

    DiscordPresence(string applicationId)
    {
        _applicationId = applicationId;
        _ = Task.Run(WorkAsync);
    }

    /// <summary>The player is inside the launcher (shown when not in a game).</summary>
    /// <param name="language">A launcher language code, e.g. <c>en-GB</c>.</param>
    public void InLauncher(string language) => Show(PresenceText.For(language).InLauncher);

    /// <summary>The game is being updated to <paramref name="percent"/> complete.</summary>
    /// <param name="language">A launcher language code, e.g. <c>en-GB</c>.</param>
    public void Updating(string language, double percent)
    {
        // The cast truncates before clamping: 99.9 shows "99 %", 104.7 shows "100 %" and -3.2
        // shows "0 %".
        Show(PresenceText.For(language).Updating, $"{Math.Clamp((int)percent, 0, 100)} %");
    }

    /// <summary>Everything is current and the player can start the game.</summary>
    /// <param name="language">A launcher language code, e.g. <c>en-GB</c>.</param>
    public void Ready(string language) => Show(PresenceText.For(language).Ready);

    /// <summary>Clears the presence and closes the connection to Discord.</summary>
    public void Release()
    {
        using (_gate.EnterScope())
            _wanted = null;
        _signal.Release();
    }

    void Show(string details, string? state = null)
    {
        using (_gate.EnterScope())
            _wanted = (details, state);
        _signal.Release();
    }

    async Task WorkAsync()
    {
        while (true)
        {
            // Show, Release and each elapsed delay each add one count, so the loop can wake more
            // often than the value changes. Every pass rereads _wanted and skips when nothing is
            // owed.
            await _signal.WaitAsync();

            (string Details, string? State)? wanted;
            using (_gate.EnterScope())
                wanted = _wanted;

            if (wanted is null)
            {
                Disconnect();
                continue;
            }
            if (wanted == _sent)
                continue;

            // Example: last write at t=0 and now t=6 s gives 9 s. A wake-up is scheduled for then,
            // and later calls only replace the pending value.
            var quiet = _sentAt + MinInterval - DateTime.UtcNow;
            if (quiet > TimeSpan.Zero)
            {
                _ = Task.Delay(quiet).ContinueWith(_ => _signal.Release());
                continue;
            }
            if (!await ConnectAsync())
                continue;

            try
            {
                await SendAsync(1, SetActivity(wanted.Value));
                await ReadFrameAsync();
                // These advance only after Discord has answered, so a write that failed is not
                // counted as shown.
                _sent = wanted;
                _sentAt = DateTime.UtcNow;
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException)
            {
                // Disconnect also clears _sent, so after a reconnect the same text is written
                // again.
                Disconnect();
            }
        }
    }

    async Task<bool> ConnectAsync()
    {
        if (_pipe is { IsConnected: true })
            return true;

        for (var index = 0; index < 10; index++)
        {
            // CurrentUserOnly only accepts a pipe owned by the same Windows user. Each absent
            // index waits up to 200 ms, so a full miss costs about two seconds.
            var pipe = new NamedPipeClientStream(".", $"discord-ipc-{index}", PipeDirection.InOut,
                PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
            try
            {
                await pipe.ConnectAsync(200);
                // Assigned before the handshake because SendAsync and ReadFrameAsync both work on
                // _pipe.
                _pipe = pipe;
                await SendAsync(0, JsonSerializer.Serialize(new { v = 1, client_id = _applicationId }));
                // Only a reply with op 1 counts as a completed handshake. Any other reply disposes
                // this pipe and tries the next index.
                if ((await ReadFrameAsync()).Op == 1)
                    return true;
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException) { }
            pipe.Dispose();
            _pipe = null;
        }

        // No client is running – the normal case for a player without Discord.
        return false;
    }

    void Disconnect()
    {
        _sent = null;
        _pipe?.Dispose();
        _pipe = null;
    }

    string SetActivity((string Details, string? State) activity)
    {
        var body = new
        {
            cmd   = "SET_ACTIVITY",
            nonce = Guid.NewGuid().ToString(),
            args  = new
            {
                pid      = Environment.ProcessId,
                activity = new
                {
                    details    = activity.Details,
                    state      = activity.State,
                    timestamps = new { start = _startedAt },
                    assets     = new { large_image = "garleno", large_text = "GarleNo" },
                    buttons    = new[] { new { label = "Play NosTale", url = "https://garleno.com" } },
                },
            },
        };
        // WhenWritingNull leaves state out of the JSON when it is null instead of sending a null
        // value.
        return JsonSerializer.Serialize(body, new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });
    }

    async Task SendAsync(int op, string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        // Op in bytes 0–3 and body length in bytes 4–7, both little-endian, then the UTF-8 body. A
        // 100-byte body makes a 108-byte frame.
        var frame = new byte[8 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, op);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), body.Length);
        body.CopyTo(frame.AsSpan(8));
        await _pipe!.WriteAsync(frame).AsTask().WaitAsync(TimeSpan.FromSeconds(3));
    }

    async Task<(int Op, string Body)> ReadFrameAsync()
    {
        var header = new byte[8];
        await _pipe!.ReadExactlyAsync(header).AsTask().WaitAsync(TimeSpan.FromSeconds(3));
        var length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
        // Checked before allocating, so a corrupt header cannot ask for a huge or negative buffer.
        // The IOException resets the connection.
        if (length is < 0 or > MaxFrameBytes)
            throw new IOException($"Discord sent a {length} byte frame.");

        var body = new byte[length];
        await _pipe.ReadExactlyAsync(body).AsTask().WaitAsync(TimeSpan.FromSeconds(3));
        return (BinaryPrimitives.ReadInt32LittleEndian(header), Encoding.UTF8.GetString(body));
    }

    sealed record PresenceText(string InLauncher, string Updating, string Ready)
    {
        public static PresenceText For(string language)
            => LanguageTable.For(Texts, language);

        static readonly Dictionary<string, PresenceText> Texts = new(StringComparer.OrdinalIgnoreCase)
        {
            ["en-GB"] = new("In the launcher", "Updating the game", "Ready to play"),
            ["es"]    = new("En el launcher", "Actualizando el juego", "Listo para jugar"),
            ["de"]    = new("Im Launcher", "Spiel wird aktualisiert", "Bereit zum Spielen"),
            ["fr"]    = new("Dans le launcher", "Mise à jour du jeu", "Prêt à jouer"),
            ["it"]    = new("Nel launcher", "Aggiornamento del gioco", "Pronto per giocare"),
            ["pl"]    = new("W launcherze", "Aktualizacja gry", "Gotowy do gry"),
            ["cs"]    = new("V launcheru", "Aktualizace hry", "Připraveno ke hře"),
            ["tr"]    = new("Başlatıcıda", "Oyun güncelleniyor", "Oynamaya hazır"),
            ["ru"]    = new("В лаунчере", "Обновление игры", "Готов к игре"),
            ["th"]    = new("อยู่ในตัวเปิดเกม", "กำลังอัปเดตเกม", "พร้อมเล่น"),
            ["zh-hk"] = new("在啟動器中", "正在更新遊戲", "準備開始遊戲"),
        };
    }
}
