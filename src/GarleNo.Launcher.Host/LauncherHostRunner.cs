/*
 * Runs a local web host on the loopback address at a chosen port, with one WebSocket endpoint that
 * passes each accepted socket to a LauncherConnection. RunAsync loads the config, builds the app
 * through Build, starts it, reports the bound port through the optional started signal, then waits
 * for shutdown and disposes the app on both success and failure. Build sets up logging, Kestrel
 * and singleton services, then maps "/". There, non-WebSocket requests get 400, and when a
 * connection token is given, requests that ConnectionGate refuses get 403.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using GarleNo.Launcher.Core;
using GarleNo.Launcher.Core.Abstractions;
using GarleNo.Launcher.Infrastructure;

namespace GarleNo.Launcher.Host;

public static class LauncherHostRunner
{
    /// <summary>
    /// With no token or signals, the "/" endpoint skips the ConnectionGate check and each
    /// connection gets its own signal.
    /// </summary>
    public static Task RunAsync(string[] args, CancellationToken ct)
        => RunAsync(args, null, null, null, ct);

    public static async Task RunAsync(string[] args,
        string? connectionToken,
        TaskCompletionSource<int>? started,
        TaskCompletionSource<bool>? frontendConnected,
        CancellationToken ct)
    {
        // The version uses three parts, for example "1.2.3", and falls back to "0.1.0" when there
        // is no entry assembly or no version.
        var config = EnvConfigLoader.Load(AppContext.BaseDirectory,
            System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.1.0");
        WebApplication? app = null;
        // The port is picked before Build so that Kestrel listens on exactly this port and started
        // can report it after StartAsync.
        var port = Ports.Find();

        try
        {
            app = Build(args, config, port, connectionToken, frontendConnected);
            await app.StartAsync(ct);
            started?.TrySetResult(port);
            await app.WaitForShutdownAsync(ct);
        }
        catch
        {
            // TrySetResult, because a failure after StartAsync finds the signal already set to the
            // bound port; -1 tells a waiter that startup failed.
            started?.TrySetResult(-1);
            throw;
        }
        finally
        {
            // app stays null when Build throws, so there is nothing to dispose.
            if (app is not null)
            {
                await app.DisposeAsync();
            }
        }
    }

    private static WebApplication Build(string[] args,
        LauncherConfig config,
        int port,
        string? connectionToken,
        TaskCompletionSource<bool>? frontendConnected)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });

        // With the sources cleared, no settings files, environment variables or arguments reach
        // IConfiguration; settings come only from the config loaded in RunAsync.
        builder.Configuration.Sources.Clear();

        builder.Logging.ClearProviders();
        // Categories starting with "Microsoft" log only Warning and above.
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
        builder.Logging.AddSimpleConsole(options =>
        {
            options.SingleLine = true;
            options.TimestampFormat = "HH:mm:ss ";
        });

        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(System.Net.IPAddress.Loopback, port));

        builder.Services.AddSingleton(config);
        // One shared client: requests time out after 30 seconds, and buffered responses larger
        // than 16 MiB fail.
        builder.Services.AddSingleton(new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30),
            MaxResponseContentBufferSize = 16 * 1024 * 1024
        });
        // IDeviceTokenStore is registered only on Windows.
        if (OperatingSystem.IsWindows())
        {
            builder.Services.AddSingleton<IDeviceTokenStore>(_ => new DpapiDeviceTokenStore(null));
        }
        builder.Services.AddSingleton<ILauncherApi, WebApiClient>();
        builder.Services.AddSingleton<IFileDownloader>(services =>
            new HttpFileDownloader(services.GetRequiredService<HttpClient>(), null));
        builder.Services.AddSingleton<IFileHasher, Sha256FileHasher>();
        builder.Services.AddSingleton<IGameClientLauncher, GameforgePipeServer>();
        builder.Services.AddSingleton<GameProcessTracker>();
        builder.Services.AddSingleton<ILocalSettings, LocalSettingsStore>();
        // The factory runs on first resolution, so on other platforms the exception is thrown
        // then, not when the app is built.
        builder.Services.AddSingleton<ITokenStore>(_ =>
        {
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException("The GarleNo launcher host requires Windows.");
            }

            return new DpapiTokenStore();
        });

        var app = builder.Build();
        app.UseWebSockets(new WebSocketOptions
        {
            AllowedOrigins = { new Uri(config.FrontendUrl).GetLeftPart(UriPartial.Authority) }
        });
        app.Map("/", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                await context.Response.WriteAsync("GarleNo launcher host: WebSocket connections only.");
                return;
            }

            // A null token turns the gate off; a missing Origin header or token query value
            // reaches it as an empty string.
            if (connectionToken is not null &&
                !ConnectionGate.Allows(context.Request.Headers.Origin.ToString(),
                    context.Request.Query["token"].ToString(), connectionToken))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }

            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var logger = context.RequestServices.GetRequiredService<ILogger<LauncherConnection>>();

            logger.LogInformation("Frontend connected from {Remote}", context.Connection.RemoteIpAddress);
            // A caller-supplied signal is shared by every connection and stays set once set;
            // without one, each connection gets a fresh signal.
            var connectedSignal = frontendConnected ?? new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var connection = ActivatorUtilities.CreateInstance<LauncherConnection>(context.RequestServices, socket, connectedSignal);
            // RequestAborted ends the session when the client drops; the using declaration
            // disposes the socket after RunAsync returns.
            await connection.RunAsync(context.RequestAborted);
            logger.LogInformation("Frontend disconnected");
        });
        return app;
    }
}
