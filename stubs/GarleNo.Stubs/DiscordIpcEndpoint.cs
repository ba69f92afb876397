// Stand-in for Discord's local IPC endpoint (the discord-ipc-N pipe): answers the handshake with
// op 1 and records each SET_ACTIVITY it is sent, answering it as Discord does. Not Discord.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace GarleNo.Stubs;

public sealed class DiscordIpcEndpoint : IDisposable
{
    readonly CancellationTokenSource _stop = new();
    readonly ConcurrentQueue<JsonElement> _activities = new();
    static readonly JsonDocument Cleared = JsonDocument.Parse("null");

    public DiscordIpcEndpoint(int index = 0)
    {
        _ = ServeAsync($"discord-ipc-{index}");
    }

    /// <summary>The activity of each SET_ACTIVITY received, oldest first; a JSON null where the launcher let go.</summary>
    public IReadOnlyList<JsonElement> Activities => _activities.ToArray();

    async Task ServeAsync(string name)
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(_stop.Token);
                while (await ReadAsync(pipe) is { } frame)
                {
                    using var body = JsonDocument.Parse(frame.Body);
                    // Discord answers a ping frame (op 3) with op 4 and replies to every command;
                    // here a body without cmd ends the connection, and other commands get no
                    // reply.
                    if (frame.Op == 0)
                    {
                        // Discord's READY also carries config and user data and checks the
                        // handshake's client_id, while this stub sends only v and checks nothing.
                        await WriteAsync(pipe, 1, "{\"cmd\":\"DISPATCH\",\"evt\":\"READY\",\"data\":{\"v\":1}}");
                    }
                    else if (body.RootElement.GetProperty("cmd").GetString() == "SET_ACTIVITY")
                    {
                        var activity = body.RootElement.GetProperty("args").GetProperty("activity").Clone();
                        _activities.Enqueue(activity);
                        Console.WriteLine($"Discord stand-in: activity {activity}");
                        await WriteAsync(pipe, 1, JsonSerializer.Serialize(new { cmd = "SET_ACTIVITY", data = activity, nonce = body.RootElement.GetProperty("nonce").GetString() }));
                    }
                }
                // The launcher let go of its presence: Discord clears it.
                _activities.Enqueue(Cleared.RootElement);
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or JsonException or KeyNotFoundException)
            {
            }
        }
    }

    static async Task<(int Op, string Body)?> ReadAsync(Stream pipe)
    {
        var header = new byte[8];
        if (await pipe.ReadAtLeastAsync(header, 8, throwOnEndOfStream: false) < 8) return null;
        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
        await pipe.ReadExactlyAsync(body);
        return (BinaryPrimitives.ReadInt32LittleEndian(header), Encoding.UTF8.GetString(body));
    }

    static async Task WriteAsync(Stream pipe, int op, string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        var frame = new byte[8 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, op);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), body.Length);
        body.CopyTo(frame, 8);
        await pipe.WriteAsync(frame);
        await pipe.FlushAsync();
    }

    public void Dispose() => _stop.Cancel();
}
