using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleNo.Launcher.Core;
using GarleNo.Launcher.Core.Abstractions;

namespace GarleNo.Launcher.Infrastructure;

/// <summary>
/// Starts the game client and answers it over a named pipe: the client asks for the account name
/// and the authorization code, and gets the account name and the play token. The pipe's name and a
/// per-launch session id reach the client through its environment; questions and answers are
/// JSON-RPC 2.0 messages, one per line.
/// </summary>
public sealed class GameforgePipeServer : IGameClientLauncher
{
    public const string PipeVariable = "GF_PIPE_NAME";
    public const string SessionVariable = "_TNT_SESSION_ID";

    readonly LauncherConfig _config;
    readonly ILocalSettings _settings;

    public GameforgePipeServer(LauncherConfig config, ILocalSettings settings)
    {
        _config = config;
        _settings = settings;
    }

    public Task<Process> LaunchAsync(string playToken, string accountName, CancellationToken cancellationToken)
    {
        var gameDirectory = _settings.GameDirectory(_config);
        var pipeName = $"GarleNo-{Guid.NewGuid():N}";
        var sessionId = Guid.NewGuid().ToString();
        // Listening before the client starts, so its first connect finds the pipe.
        var pipe = NewPipe(pipeName);

        var start = new ProcessStartInfo(Path.Combine(gameDirectory, _config.GameClientExe))
        {
            WorkingDirectory = gameDirectory,
            UseShellExecute = false,
        };
        start.Environment[PipeVariable] = pipeName;
        start.Environment[SessionVariable] = sessionId;
        Process process;
        try
        {
            process = Process.Start(start) ?? throw new InvalidOperationException("The game client did not start.");
        }
        catch
        {
            pipe.Dispose();
            throw;
        }

        _ = ServeAsync(pipe, pipeName, sessionId, accountName, playToken, process);
        return Task.FromResult(process);
    }

    static NamedPipeServerStream NewPipe(string name) =>
        new(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    /// <summary>Answers the client, one connection after another, until it exits.</summary>
    static async Task ServeAsync(NamedPipeServerStream pipe, string pipeName, string sessionId, string accountName, string playToken, Process process)
    {
        // Not disposed: the Exited handler may still cancel it after serving has ended.
        var exited = new CancellationTokenSource();
        // A handle of its own: the caller owns the one it gets and may dispose it while the game
        // still runs, and a disposed Process raises no Exited.
        Process? watched = null;
        try
        {
            watched = Process.GetProcessById(process.Id);
            watched.EnableRaisingEvents = true;
            watched.Exited += (_, _) => exited.Cancel();
            if (watched.HasExited) exited.Cancel();
        }
        catch (Exception ex) when (ex is ArgumentException || ex.IsProcessGone())
        {
            exited.Cancel(); // already gone
        }
        try
        {
            while (!exited.IsCancellationRequested)
            {
                await using (pipe)
                {
                    await pipe.WaitForConnectionAsync(exited.Token);
                    using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
                    await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
                    while (await reader.ReadLineAsync(exited.Token) is { } line)
                        await writer.WriteLineAsync(Answer(line, sessionId, accountName, playToken));
                }
                pipe = NewPipe(pipeName);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException)
        {
        }
        finally
        {
            await pipe.DisposeAsync();
            watched?.Dispose();
        }
    }

    /// <summary>The JSON-RPC answer to one question of the client.</summary>
    public static string Answer(string request, string sessionId, string accountName, string playToken)
    {
        JsonNode? id = null;
        try
        {
            var message = JsonNode.Parse(request)?.AsObject() ?? throw new JsonException("Not an object.");
            id = message["id"]?.DeepClone();
            var method = (string?)message["method"];
            // Only the client started for this launch knows its session id.
            if (method != "ClientLibrary.isClientRunning" && (string?)message["params"]?["sessionId"] != sessionId)
                return Error(id, -32001, "Unknown session.");
            JsonNode? result = method switch
            {
                "ClientLibrary.isClientRunning" => true,
                "ClientLibrary.initSession" => sessionId,
                "ClientLibrary.queryGameAccountName" => accountName,
                "ClientLibrary.queryAuthorizationCode" => playToken,
                _ => null,
            };
            return result is null
                ? Error(id, -32601, "Method not found.")
                : new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result }.ToJsonString();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return Error(id, -32700, "Parse error.");
        }
    }

    static string Error(JsonNode? id, int code, string message) =>
        new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }.ToJsonString();
}
