/*
 * Starts a launcher host inside the test process and drives it the way the page does, over a
 * WebSocket. StartAsync starts the platform server first, because every URL in the config is built
 * from its BaseUrl. It then lets the caller adjust the config and removes what earlier launchers
 * left on the machine. It starts the host and connects the socket last, because ConnectAsync reads
 * the address the host bound. A background loop parses every incoming message into a locked frame
 * list. Next removes frames from that list and Holds only looks at them. DisposeAsync tears
 * everything down in the reverse order.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using GarleNo.Launcher.Core;
using GarleNo.Launcher.Core.Abstractions;
using GarleNo.Launcher.Host;
using GarleNo.Launcher.Infrastructure;
using GarleNo.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GarleNo.Launcher.Tests;

/// <summary>
/// The page's side of a launcher: a <see cref="LauncherConnection"/> built from the services
/// <c>LauncherHostRunner.Build</c> registers, pointed at the platform stand-in, and a WebSocket to it.
/// </summary>
public sealed class LauncherHarness : IAsyncDisposable
{
    /// <summary>
    /// Frames received and not yet taken, in arrival order. The receive loop and the test thread
    /// both touch this list, so every access locks it.
    /// </summary>
    readonly List<JsonElement> _frames = new();
    WebApplication _host = null!;
    ClientWebSocket _socket = new();
    /// <summary>
    /// Starts as a completed task, so the first ConnectAsync can await it and go straight on.
    /// </summary>
    Task _receiving = Task.CompletedTask;

    public PlatformServer Platform { get; private set; } = null!;
    public TempFolder Folder { get; } = new();
    public LauncherConfig Config { get; private set; } = null!;
    public string GameDirectory => Folder.Path("game");
    /// <summary>
    /// Handed to every LauncherConnection the host creates. RunContinuationsAsynchronously keeps
    /// the awaiting test code off the thread that completes it.
    /// </summary>
    public TaskCompletionSource<bool> FrontendReady { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Registered as the ITokenStore instance, so tests read the same object the launcher writes,
    /// across reconnects too.
    /// </summary>
    public DpapiTokenStore Vault { get; } = new();

    /// <summary>
    /// Gets the harness as well as the config, so an adjustment can build URLs from
    /// Platform.BaseUrl.
    /// </summary>
    public delegate LauncherConfig Adjust(LauncherHarness harness, LauncherConfig config);

    public static async Task<LauncherHarness> StartAsync(Adjust? adjust = null)
    {
        var harness = new LauncherHarness();
        var platform = harness.Platform = await PlatformServer.StartAsync();
        Directory.CreateDirectory(harness.GameDirectory);
        // Each relative part is resolved against BaseUrl: "api/" lands under BaseUrl's own path,
        // while "/" always gives the host root.
        harness.Config = new LauncherConfig
        {
            ApiUrl = new Uri(platform.BaseUrl, "api/").ToString(),
            SiteUrl = new Uri(platform.BaseUrl, "/").ToString(),
            CdnUrl = new Uri(platform.BaseUrl, "cdn/").ToString(),
            NewsUrl = new Uri(platform.BaseUrl, "api/v1/public/blog").ToString(),
            FrontendUrl = "https://launcher.garleno.com",
            GameClientDir = harness.GameDirectory,
            GameClientExe = Support.ClientExe,
            LauncherVersion = "1.4.0",
            ManifestPublicKey = platform.ManifestPublicKey,
            PatchCheckInterval = TimeSpan.FromMinutes(10),
        };
        // An adjustment usually returns a copy made with `with`. A null adjustment, or a null
        // result, keeps the defaults.
        harness.Config = adjust?.Invoke(harness, harness.Config) ?? harness.Config;
        // Each launcher starts with nothing remembered on this machine.
        Directory.CreateDirectory(LauncherPaths.Root);
        // File.Delete does nothing for a file that does not exist, so a first run needs no check.
        foreach (var file in new[] { LauncherPaths.Sessions, LauncherPaths.Device })
            File.Delete(file);
        if (Directory.Exists(LauncherPaths.Looks)) Directory.Delete(LauncherPaths.Looks, recursive: true);
        await harness.StartHostAsync();
        await harness.ConnectAsync();
        return harness;
    }

    async Task StartHostAsync()
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the system pick a free port; ConnectAsync reads the chosen one back from
        // IServerAddressesFeature.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0));
        builder.Services.AddSingleton(Config);
        builder.Services.AddSingleton(Support.Trusting(Platform));
        builder.Services.AddSingleton<IDeviceTokenStore>(_ => new DpapiDeviceTokenStore(null));
        builder.Services.AddSingleton<ILauncherApi, WebApiClient>();
        // GetRequiredService throws when no HttpClient is registered, so this factory depends on
        // the registrations above it.
        builder.Services.AddSingleton<IFileDownloader>(services => new HttpFileDownloader(services.GetRequiredService<HttpClient>(), null));
        builder.Services.AddSingleton<IFileHasher, Sha256FileHasher>();
        builder.Services.AddSingleton<IGameClientLauncher, GameforgePipeServer>();
        builder.Services.AddSingleton<GameProcessTracker>();
        // The settings file lives in this harness's temp folder, so no two launchers share
        // settings.
        builder.Services.AddSingleton<ILocalSettings>(new LocalSettingsStore(Folder.Path("settings.json")));
        builder.Services.AddSingleton<ITokenStore>(Vault);
        _host = builder.Build();
        // Must come before the route, so requests to "/" can be upgraded to WebSockets.
        _host.UseWebSockets();
        _host.Map("/", async context =>
        {
            // `using` disposes the server socket once RunAsync returns.
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            // ActivatorUtilities matches the socket and FrontendReady to constructor parameters by
            // type and resolves the rest from the request services.
            var connection = ActivatorUtilities.CreateInstance<LauncherConnection>(context.RequestServices, socket, FrontendReady);
            await connection.RunAsync(context.RequestAborted);
        });
        await _host.StartAsync();
    }

    /// <summary>Opens a new page connection; frames of the old one are dropped.</summary>
    public async Task ConnectAsync()
    {
        // A graceful close makes the old receive loop read a Close message and return.
        if (_socket.State == WebSocketState.Open)
            await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        // Waits for the old loop to finish, so it cannot add stale frames after the clear. It also
        // rethrows any error other than WebSocketException from that loop.
        await _receiving;
        lock (_frames) _frames.Clear();
        _socket = new ClientWebSocket();
        var address = _host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        await _socket.ConnectAsync(new Uri(address.Replace("http", "ws")), CancellationToken.None);
        // Deliberately not awaited: the loop runs in the background until the socket closes.
        _receiving = ReceiveAsync(_socket);
    }

    async Task ReceiveAsync(ClientWebSocket socket)
    {
        // One 1 MiB buffer is reused for every message; each message is reassembled from offset 0.
        var buffer = new byte[1 << 20];
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var count = 0;
                ValueWebSocketReceiveResult result;
                // Appends fragments at the running count until EndOfMessage, so one JSON text may
                // arrive in several reads.
                do
                {
                    result = await socket.ReceiveAsync(buffer.AsMemory(count), CancellationToken.None);
                    count += result.Count;
                } while (!result.EndOfMessage);
                if (result.MessageType == WebSocketMessageType.Close) return;
                // Clone lets the element outlive the document, which is disposed at the end of
                // this iteration.
                using var frame = JsonDocument.Parse(buffer.AsMemory(0, count));
                lock (_frames) _frames.Add(frame.RootElement.Clone());
            }
        }
        catch (WebSocketException)
        {
        }
    }

    /// <summary>
    /// Sends one complete text message shaped as {"type":…,"payload":…}; a missing payload is
    /// written as null.
    /// </summary>
    public Task SendAsync(string type, object? payload = null) =>
        _socket.SendAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { type, payload })), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>The payload of the first frame of that type not taken yet (and that passes the filter); taken by this call.</summary>
    public async Task<JsonElement> Next(string type, Func<JsonElement, bool>? where = null, int seconds = 15)
    {
        JsonElement? found = null;
        await Support.Eventually(() =>
        {
            lock (_frames)
            {
                // A frame without a payload hands the filter a default JsonElement (ValueKind
                // Undefined).
                var index = _frames.FindIndex(f => f.GetProperty("type").GetString() == type
                    && (where is null || where(f.TryGetProperty("payload", out var p) ? p : default)));
                if (index < 0) return false;
                found = _frames[index].TryGetProperty("payload", out var payload) ? payload : default;
                // Drops the match and every earlier frame. For example, with [progress checking,
                // progress done, status], a Next for a done frame returns it and leaves only
                // [status]. The order of Next calls must therefore follow the order frames arrive
                // in.
                _frames.RemoveRange(0, index + 1);
                return true;
            }
        }, seconds, $"a {type} frame");
        // found is set whenever the predicate returned true.
        return found!.Value;
    }

    /// <summary>Whether a frame of that type arrived and was not taken yet.</summary>
    public bool Holds(string type, Func<JsonElement, bool>? where = null)
    {
        // Unlike Next, this removes nothing.
        lock (_frames)
            return _frames.Any(f => f.GetProperty("type").GetString() == type
                && (where is null || where(f.TryGetProperty("payload", out var p) ? p : default)));
    }

    /// <summary>Sends patch:start (or another patch command) and waits for its done frame.</summary>
    public async Task PatchAsync(string command = "patch:start")
    {
        await SendAsync(command);
        // Waits up to 30 s for either ending phase. The assert then turns an error into a failure
        // that shows the phase.
        var end = await Next("patch:progress", p => p.GetProperty("phase").GetString() is "done" or "error", 30);
        Assert.Equal("done", end.GetProperty("phase").GetString());
    }

    /// <summary>Signs in through the page's form and returns the result frame.</summary>
    public async Task<JsonElement> LoginAsync(string name, string password, bool remember = false)
    {
        await SendAsync("auth:login", new { identifier = name, password, remember });
        return await Next("auth:result");
    }

    public async ValueTask DisposeAsync()
    {
        // Kills the game client first, then closes the socket so the connection ends normally. The
        // host and platform stop before the temp folder they use is deleted.
        GameProcesses.Kill(GameDirectory, Config.GameClientExe);
        if (_socket.State == WebSocketState.Open)
            await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        await _host.StopAsync();
        await _host.DisposeAsync();
        await Platform.DisposeAsync();
        Folder.Dispose();
    }
}
