/*
 * Tests launcher self-update staging and the rules the shell applies. LauncherUpdateServiceTests
 * serves a temp "site" folder over loopback HTTP. Publish zips the given files into package.zip
 * and writes latest.json with the package hash and size and one entry per file. CheckAndStageAsync
 * is then run against that manifest. An accepted build must leave its payload and update-plan.json
 * in the stage, and a refused one must leave LauncherPaths.Updates empty. ShellRuleTests call the
 * policy, worker, health and single-instance helpers directly with fixed inputs.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using GarleNo.Launcher.Core;
using GarleNo.Launcher.Shell;
using GarleNo.Launcher.Shell.Updating;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace GarleNo.Launcher.Tests;

/// <summary>
/// Shares the collection with the launcher tests, because staging writes under
/// LauncherPaths.Updates.
/// </summary>
[Collection(SharedState.Name)]
public class LauncherUpdateServiceTests : IAsyncLifetime
{
    readonly TempFolder _folder = new();
    WebApplication _server = null!;
    int _port;

    public async Task InitializeAsync()
    {
        // The port is chosen up front because Publish writes it into the manifest URL.
        _port = Infrastructure.Ports.Find();
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, _port));
        _server = builder.Build();
        // The folder must exist before PhysicalFileProvider is created over it.
        Directory.CreateDirectory(_folder.Path("site"));
        _server.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(_folder.Path("site")), ServeUnknownFileTypes = true });
        await _server.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        _folder.Dispose();
    }

    static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>Publishes a package of the given files and a manifest for it; returns the manifest URL.</summary>
    string Publish(string version, Dictionary<string, byte[]> files, Func<object, object>? alter = null, IEnumerable<string>? allowlist = null)
    {
        // ZipArchiveMode.Create refuses an existing file, so the previous package is deleted
        // first.
        var package = _folder.Path("site", "package.zip");
        File.Delete(package);
        using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
            foreach (var (name, bytes) in files)
                using (var entry = zip.CreateEntry(name).Open()) entry.Write(bytes);
        var packageBytes = File.ReadAllBytes(package);
        // The file list comes from the allowlist when one is given, otherwise from every zipped
        // file. Each listed name must be a key of files, since its hash is read from there.
        object manifest = new
        {
            version,
            packageUrl = "package.zip",
            sha256 = Sha256(packageBytes),
            size = packageBytes.Length,
            files = (allowlist ?? files.Keys).Select(name => new { path = name, sha256 = Sha256(files[name]), size = files[name].Length }),
        };
        // alter may replace the whole manifest; a null result keeps the original.
        File.WriteAllText(_folder.Path("site", "latest.json"), JsonSerializer.Serialize(alter?.Invoke(manifest) ?? manifest));
        // The URL is plain http on loopback, which EnsureSecureRemoteUri accepts, as tested below.
        return $"http://127.0.0.1:{_port}/latest.json";
    }

    /// <summary>A managed image whose file version is 1.0.0.0 stands in for the new LordaDor.exe.</summary>
    static byte[] Launcher => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "GarleNoClientX.dll"));

    /// <summary>
    /// True when the updates folder is missing or empty.
    /// </summary>
    static bool NothingStaged() => !Directory.Exists(LauncherPaths.Updates) || !Directory.EnumerateFileSystemEntries(LauncherPaths.Updates).Any();

    [Fact]
    public async Task A_newer_build_is_staged_with_its_plan_and_the_same_or_an_older_one_is_not()
    {
        var url = Publish("1.0.0", new() { ["LordaDor.exe"] = Launcher });
        var percents = new List<int>();
        // SyncProgress reports inline, so percents is complete as soon as the call returns.
        var staged = await LauncherUpdateService.CheckAndStageAsync(url, "0.9.5", default, new SyncProgress(percents.Add));

        Assert.Equal("1.0.0", staged!.Version);
        Assert.Equal(Launcher, File.ReadAllBytes(Path.Combine(staged.StagingDirectory, "payload", "LordaDor.exe")));
        using (var plan = JsonDocument.Parse(File.ReadAllText(Path.Combine(staged.StagingDirectory, "update-plan.json"))))
            Assert.Equal("LordaDor.exe", plan.RootElement.GetProperty("files")[0].GetProperty("path").GetString());
        Assert.Equal(100, percents.Last());
        // Removing this stage lets NothingStaged prove that the two later checks staged nothing.
        Directory.Delete(staged.StagingDirectory, recursive: true);

        Assert.Null(await LauncherUpdateService.CheckAndStageAsync(url, "1.0.0"));
        // The installed version "v1.2.0-beta" parses as 1.2.0, which is newer than 1.0.0, so
        // nothing is offered.
        Assert.Null(await LauncherUpdateService.CheckAndStageAsync(url, "v1.2.0-beta"));
        Assert.True(NothingStaged());
    }

    [Fact]
    public async Task A_wrong_hash_a_file_outside_the_allowlist_or_a_wrong_version_refuses_and_leaves_no_stage()
    {
        var wrongHash = Publish("1.0.0", new() { ["LordaDor.exe"] = Launcher }, manifest =>
        {
            var node = JsonSerializer.SerializeToNode(manifest)!;
            // A well-formed hash that does not match the package.
            node["sha256"] = new string('a', 64);
            return node;
        });
        await Assert.ThrowsAsync<InvalidDataException>(() => LauncherUpdateService.CheckAndStageAsync(wrongHash, "0.9.0"));

        // The zip carries evil.dll, but the manifest lists only the executable.
        var smuggled = Publish("1.0.0", new() { ["LordaDor.exe"] = Launcher, ["evil.dll"] = [1, 2, 3] }, allowlist: ["LordaDor.exe"]);
        await Assert.ThrowsAsync<InvalidDataException>(() => LauncherUpdateService.CheckAndStageAsync(smuggled, "0.9.0"));

        var listed = Publish("1.0.0", new() { ["LordaDor.exe"] = Launcher, ["evil.dll"] = [1, 2, 3] });
        // Listing the extra file does not get it accepted either.
        await Assert.ThrowsAsync<InvalidDataException>(() => LauncherUpdateService.CheckAndStageAsync(listed, "0.9.0"));

        // The executable's own version must be the one the manifest announces.
        var mismatched = Publish("1.1.0", new() { ["LordaDor.exe"] = Launcher });
        // The manifest says 1.1.0, but the image's version is 1.0.0.0.
        await Assert.ThrowsAsync<InvalidDataException>(() => LauncherUpdateService.CheckAndStageAsync(mismatched, "0.9.0"));
        Assert.True(NothingStaged());
    }

    /// <summary>
    /// Calls the delegate on the reporting thread, unlike Progress&lt;T&gt;, which posts to a
    /// captured context.
    /// </summary>
    sealed class SyncProgress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }
}

public class ShellRuleTests
{
    [Fact]
    public void Update_versions_paths_and_addresses_follow_the_policy()
    {
        // The leading "v" and the suffix are ignored; a single component such as "2" is refused.
        Assert.Equal(new Version(2, 4, 0), LauncherUpdatePolicy.ParseVersion("v2.4.0-beta"));
        Assert.Throws<InvalidDataException>(() => LauncherUpdatePolicy.ParseVersion("2"));
        Assert.Throws<InvalidDataException>(() => LauncherUpdatePolicy.EnsureUpgrade(new Version(2, 4, 0), new Version(2, 4, 0)));

        // Backslashes become slashes and the trailing slash is dropped.
        Assert.Equal("dir/a.dll", LauncherUpdatePolicy.NormalizeRelativePath(@"dir\a.dll/"));
        // Refused in turn: parent step, rooted path, drive-relative path, empty segment, dot
        // segment and blank.
        foreach (var unsafePath in new[] { "../x", "/abs", "C:x", "a//b", "./a", " " })
            Assert.Throws<InvalidDataException>(() => LauncherUpdatePolicy.NormalizeRelativePath(unsafePath));
        var root = Path.Combine(Path.GetTempPath(), "payload");
        // The result would be the sibling folder payload2, whose path text begins with the root's;
        // it still counts as outside the root.
        Assert.Throws<InvalidDataException>(() => LauncherUpdatePolicy.ResolveUnderRoot(root, "../payload2/x"));

        LauncherUpdatePolicy.EnsureSecureRemoteUri(new Uri("https://cdn.garleno.com/latest.json"));
        LauncherUpdatePolicy.EnsureSecureRemoteUri(new Uri("http://127.0.0.1:8080/latest.json"));
        // https is accepted for any host, but http only for loopback.
        Assert.Throws<InvalidDataException>(() => LauncherUpdatePolicy.EnsureSecureRemoteUri(new Uri("http://cdn.garleno.com/latest.json")));

        var exe = new LauncherUpdateFile { Path = "LordaDor.exe", Sha256 = new string('a', 64), Size = 10 };
        Assert.Single(LauncherUpdatePolicy.ValidateFiles([exe]));
        // Two paths differing only in case count as duplicates.
        Assert.Throws<InvalidDataException>(() => LauncherUpdatePolicy.ValidateFiles([exe, new LauncherUpdateFile { Path = "lordador.EXE", Sha256 = exe.Sha256, Size = 10 }]));
        Assert.Throws<InvalidDataException>(() => LauncherUpdatePolicy.ValidateFiles([new LauncherUpdateFile { Path = "LordaDor.exe", Sha256 = "abc", Size = 10 }]));
        Assert.Throws<InvalidDataException>(() => LauncherUpdatePolicy.ValidateFiles([new LauncherUpdateFile { Path = "LordaDor.exe", Sha256 = exe.Sha256, Size = 0 }]));
    }

    [Fact]
    public void The_worker_and_the_health_channel_take_only_their_own_arguments()
    {
        Assert.True(LauncherUpdateWorker.IsApplyCommand(["--BOOTSTRAP-UPDATE"]));
        Assert.False(LauncherUpdateWorker.IsApplyCommand(["--after", "12"]));
        // Malformed arguments give exit code 2, while well-formed ones naming missing paths give
        // 1.
        Assert.Equal(2, LauncherUpdateWorker.Run(["--apply-update", "12"]));
        Assert.Equal(2, LauncherUpdateWorker.Run(["--bootstrap-update", "-4", "a", "b"]));
        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Assert.Equal(1, LauncherUpdateWorker.Run(["--bootstrap-update", "12", missing, missing]));

        // A unique event name in the Local namespace, so runs do not collide.
        var health = @"Local\GarleNo.Launcher.UpdateHealth." + Guid.NewGuid().ToString("N");
        Assert.True(LauncherUpdateHealth.ShouldSkipUpdateCheck(["--skip-update-once"]));
        // The flag is found anywhere in the arguments, after the program name here.
        Assert.True(LauncherUpdateHealth.ShouldSkipUpdateCheck(["LordaDor.exe", "--update-health", health]));
        Assert.False(LauncherUpdateHealth.ShouldSkipUpdateCheck(["--update-health", "Global\\other"]));
        // A repeated flag is refused even when its last value is valid.
        Assert.False(LauncherUpdateHealth.ShouldSkipUpdateCheck(["--update-health", "x", "--update-health", health]));
        Assert.False(LauncherUpdateHealth.SignalStartupHealthy(["--update-health", "not-an-event"]));
    }

    [Fact]
    public void A_running_launcher_is_replaced_only_when_silent_old_enough_and_without_a_game()
    {
        var now = new DateTime(2026, 12, 15, 20, 0, 0);
        // Measures from the latest start time: now minus five seconds. An empty list gives zero.
        Assert.Equal(TimeSpan.FromSeconds(5), SingleInstance.RunningFor([now.AddMinutes(-10), now.AddSeconds(-5)], now));
        Assert.Equal(TimeSpan.Zero, SingleInstance.RunningFor([], now));
        // Replacement needs all three: no response, at least 30 s running (29 s is not enough) and
        // no game running.
        Assert.True(SingleInstance.ShouldReplace(responded: false, TimeSpan.FromSeconds(30), gameRunning: false));
        Assert.False(SingleInstance.ShouldReplace(responded: true, TimeSpan.FromMinutes(5), gameRunning: false));
        Assert.False(SingleInstance.ShouldReplace(responded: false, TimeSpan.FromSeconds(29), gameRunning: false));
        Assert.False(SingleInstance.ShouldReplace(responded: false, TimeSpan.FromMinutes(5), gameRunning: true));
    }
}
