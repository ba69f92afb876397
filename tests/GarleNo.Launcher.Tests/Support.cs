using System.Runtime.CompilerServices;
using GarleNo.Stubs;

namespace GarleNo.Launcher.Tests;

/// <summary>What every test shares: the launcher's own files in a folder of the run, and Discord's stand-in.</summary>
public static class Support
{
    public static DiscordIpcEndpoint Discord { get; private set; } = null!;

    [ModuleInitializer]
    internal static void Start()
    {
        // LauncherPaths lives under the user's local application data: here, a folder of this run.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("garleno-appdata-").FullName);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Environment.GetEnvironmentVariable("XDG_DATA_HOME"));
        // Listening before any presence is shown, so the first one is not lost.
        Discord = new DiscordIpcEndpoint();
    }

    /// <summary>A client that trusts the platform stand-in's own certificate and nothing else.</summary>
    public static HttpClient Trusting(PlatformServer platform) => new(new SocketsHttpHandler
    {
        SslOptions = { RemoteCertificateValidationCallback = (_, certificate, _, _) =>
            certificate is not null && certificate.GetCertHashString() == platform.Certificate.GetCertHashString() },
    });

    /// <summary>The game client stand-in's name in a game folder on this OS.</summary>
    public static string ClientExe => OperatingSystem.IsWindows() ? "GarleNoClientX.exe" : "GarleNoClientX";

    /// <summary>Copies the game client stand-in into a game folder.</summary>
    public static void InstallClient(string gameDirectory)
    {
        Directory.CreateDirectory(gameDirectory);
        foreach (var file in new[] { ClientExe, "GarleNoClientX.dll", "GarleNoClientX.runtimeconfig.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(gameDirectory, file), overwrite: true);
    }

    /// <summary>Waits for a condition to hold, failing after the timeout.</summary>
    public static async Task Eventually(Func<bool> condition, int seconds = 10, string? what = null)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) Assert.Fail($"Timed out waiting for {what ?? "the condition"}.");
            await Task.Delay(50);
        }
    }
}

/// <summary>Tests that share process-wide state (the environment, the launcher's vault) run one at a time.</summary>
[CollectionDefinition(Name)]
public sealed class SharedState
{
    public const string Name = "launcher files and environment";
}
