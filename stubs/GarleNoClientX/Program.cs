// Stand-in for the game client GarleNoClientX: connects to the launcher's pipe named in its
// environment, asks for the account name and the authorization code over JSON-RPC, writes what it
// got to GarleNoClientX.received.json in its working folder, and stays up until it is ended.
// Not the game.
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var pipeName = Environment.GetEnvironmentVariable("GF_PIPE_NAME") ?? throw new InvalidOperationException("Start me from the launcher.");
var sessionId = Environment.GetEnvironmentVariable("_TNT_SESSION_ID");

using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
{
    await pipe.ConnectAsync(10_000);
    using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
    using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
    var id = 0;

    async Task<JsonNode?> Ask(string method)
    {
        var request = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = ++id, ["method"] = method, ["params"] = new JsonObject { ["sessionId"] = sessionId } };
        await writer.WriteLineAsync(request.ToJsonString());
        var answer = JsonNode.Parse(await reader.ReadLineAsync() ?? throw new IOException("The launcher hung up."))!;
        return answer["result"]?.DeepClone() ?? throw new InvalidOperationException($"{method}: {answer["error"]?["message"]}");
    }

    var received = new JsonObject
    {
        ["running"] = await Ask("ClientLibrary.isClientRunning"),
        ["session"] = await Ask("ClientLibrary.initSession"),
        ["accountName"] = await Ask("ClientLibrary.queryGameAccountName"),
        ["code"] = await Ask("ClientLibrary.queryAuthorizationCode"),
    };
    File.WriteAllText("GarleNoClientX.received.json", received.ToJsonString());
}

await Task.Delay(Timeout.Infinite);
