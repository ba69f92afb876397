// Runs the stand-ins by hand: the GarleNo platform on loopback and Discord's IPC endpoint.
// dotnet run --project stubs/GarleNo.Stubs [-- port]
using GarleNo.Stubs;

var port = args.Length > 0 && int.TryParse(args[0], out var chosen) ? chosen : 0;
await using var platform = await PlatformServer.StartAsync(port: port);
using var discord = new DiscordIpcEndpoint();
Console.WriteLine($"GarleNo platform stand-in on {platform.BaseUrl} (state in {platform.StateDirectory})");
Console.WriteLine($"  api {platform.BaseUrl}api/  news {platform.BaseUrl}api/v1/public/blog  cdn {platform.BaseUrl}cdn/");
Console.WriteLine($"  the overlay manifest's public key: {platform.ManifestPublicKey}");
Console.WriteLine("Press Ctrl+C to stop.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
