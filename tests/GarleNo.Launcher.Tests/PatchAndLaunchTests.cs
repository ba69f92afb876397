/*
 * Integration tests for patching, repair, launching and Discord presence, all driven through
 * LauncherHarness. Each test writes version folders into its temp folder and publishes them
 * through the platform server. A folder is published as an overlay, optionally with the previous
 * folder as base so deltas can be made, or as the official client. The test then sends page
 * commands and waits on the frames that answer them. Files are checked in the game directory and
 * the version is checked with PatchVersionFile.
 */
using System.Security.Cryptography;
using System.Text.Json;
using GarleNo.Launcher.Core.Patching;

namespace GarleNo.Launcher.Tests;

/// <summary>
/// xUnit runs the classes of one collection one after another. This matters because each harness
/// clears files under LauncherPaths that are shared across the machine.
/// </summary>
[Collection(SharedState.Name)]
public class PatchAndLaunchTests
{
    /// <summary>
    /// Returns null when phase is JSON null, and throws when the property is missing.
    /// </summary>
    static string? Phase(JsonElement progress) => progress.GetProperty("phase").GetString();

    /// <summary>
    /// Copies the bytes, then overwrites 100 of them with random bytes starting at `at`; the input
    /// array is left unchanged. Changed(big, 20_000) on 40 000 bytes rewrites bytes 20 000 to 20
    /// 099.
    /// </summary>
    static byte[] Changed(byte[] bytes, int at)
    {
        var copy = bytes.ToArray();
        RandomNumberGenerator.Fill(copy.AsSpan(at, 100));
        return copy;
    }

    /// <summary>
    /// The returned adjustment adds official manifest and patch URLs under the platform's BaseUrl.
    /// A null interval keeps the harness default of ten minutes.
    /// </summary>
    static LauncherHarness.Adjust WithOfficial(TimeSpan? checkEvery = null) => (harness, config) => config with
    {
        OfficialManifestUrl = new Uri(harness.Platform.BaseUrl, "official/manifest.json").ToString(),
        OfficialPatchBaseUrl = new Uri(harness.Platform.BaseUrl, "official/").ToString(),
        PatchCheckInterval = checkEvery ?? config.PatchCheckInterval,
    };

    [Fact]
    public async Task The_signed_overlay_is_applied_with_deltas_and_removals()
    {
        await using var launcher = await LauncherHarness.StartAsync();
        var folder = launcher.Folder;
        var big = RandomNumberGenerator.GetBytes(40_000);
        folder.Write("v1/a.NOS", big);
        folder.Write("v1/sub/b.NOS", RandomNumberGenerator.GetBytes(3_000));
        folder.Write("v1/retired/old.NOS", "retired"u8.ToArray());
        // The first overlay has no base, so every file is published whole.
        launcher.Platform.PublishOverlay(folder.Path("v1"), "1.0");
        await launcher.PatchAsync();
        Assert.Equal(big, File.ReadAllBytes(Path.Combine(launcher.GameDirectory, "a.NOS")));
        Assert.Equal("1.0", PatchVersionFile.Read(launcher.GameDirectory));

        var changed = Changed(big, 20_000);
        folder.Write("v2/a.NOS", changed);
        // Write with no bytes gives the target path, and File.Copy then overwrites it, so v2's
        // b.NOS is byte-identical to v1's.
        File.Copy(folder.Path("v1/sub/b.NOS"), folder.Write("v2/sub/b.NOS", []), overwrite: true);
        folder.Write("v2/new.NOS", "fresh"u8.ToArray());
        // Passing v1 as the base lets the platform publish deltas. retired/old.NOS is absent from
        // v2, so it becomes a removal.
        launcher.Platform.PublishOverlay(folder.Path("v2"), "2.0", folder.Path("v1"));
        // Only the delta is left on the CDN: the pass has to rebuild a.NOS from the local copy.
        File.Delete(Path.Combine(launcher.Platform.CdnDirectory, "files", "a.NOS"));
        await launcher.PatchAsync();
        Assert.Equal(changed, File.ReadAllBytes(Path.Combine(launcher.GameDirectory, "a.NOS")));
        Assert.Equal("fresh", File.ReadAllText(Path.Combine(launcher.GameDirectory, "new.NOS")));
        Assert.False(File.Exists(Path.Combine(launcher.GameDirectory, "retired", "old.NOS")));
        Assert.Equal("2.0", PatchVersionFile.Read(launcher.GameDirectory));

        // A fresh folder never had the removed file's folder: the pass still installs everything.
        var fresh = folder.Path("fresh game");
        // Puts the whole a.NOS back on the CDN, because a fresh folder has no local copy to apply
        // the delta to.
        File.WriteAllBytes(Path.Combine(launcher.Platform.CdnDirectory, "files", "a.NOS"), changed);
        await launcher.SendAsync("settings:update", new { gameClientPath = fresh });
        // Waiting for settings:state makes sure the new path is in effect before the pass starts.
        await launcher.Next("settings:state");
        await launcher.PatchAsync();
        Assert.Equal(changed, File.ReadAllBytes(Path.Combine(fresh, "a.NOS")));
        Assert.Equal("2.0", PatchVersionFile.Read(fresh));
    }

    [Fact]
    public async Task A_delta_that_does_not_fit_the_local_file_falls_back_to_the_whole_file_and_repair_rehashes()
    {
        await using var launcher = await LauncherHarness.StartAsync();
        var folder = launcher.Folder;
        var big = RandomNumberGenerator.GetBytes(40_000);
        folder.Write("v1/a.NOS", big);
        folder.Write("v1/b.NOS", "bravo"u8.ToArray());
        launcher.Platform.PublishOverlay(folder.Path("v1"), "1.0");
        await launcher.PatchAsync();

        // A change near the start of the file, unlike the local damage made below.
        var next = Changed(big, 1_000);
        folder.Write("v2/a.NOS", next);
        folder.Write("v2/b.NOS", "bravo"u8.ToArray());
        launcher.Platform.PublishOverlay(folder.Path("v2"), "2.0", folder.Path("v1"));
        // Confirms the publish made a delta for a.NOS.
        Assert.True(File.Exists(Path.Combine(launcher.Platform.CdnDirectory, "files", "a.NOS.nndelta")));
        // The local a.NOS now differs from v1, so the delta cannot rebuild v2 from it.
        File.WriteAllBytes(Path.Combine(launcher.GameDirectory, "a.NOS"), Changed(big, 30_000));
        await launcher.PatchAsync();
        Assert.Equal(next, File.ReadAllBytes(Path.Combine(launcher.GameDirectory, "a.NOS")));

        // Same size, and its times say it was not touched since the last verification.
        var b = Path.Combine(launcher.GameDirectory, "b.NOS");
        File.WriteAllText(b, "BRAVO");
        // Sets the write time back an hour. An ordinary pass then trusts the file and keeps
        // "BRAVO", while patch:repair rehashes it and restores "bravo".
        File.SetLastWriteTimeUtc(b, DateTime.UtcNow.AddHours(-1));
        await launcher.PatchAsync();
        Assert.Equal("BRAVO", File.ReadAllText(b));
        await launcher.PatchAsync("patch:repair");
        Assert.Equal("bravo", File.ReadAllText(b));
    }

    [Fact]
    public async Task A_manifest_whose_signature_fails_delivers_nothing()
    {
        await using var launcher = await LauncherHarness.StartAsync();
        launcher.Folder.Write("v1/a.NOS", "alpha"u8.ToArray());
        launcher.Platform.PublishOverlay(launcher.Folder.Path("v1"), "1.0");
        var manifest = Path.Combine(launcher.Platform.CdnDirectory, PatchManifest.DefaultFileName);
        // Changing the version text after signing makes the manifest fail its signature check.
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("\"1.0\"", "\"1.1\""));

        await launcher.SendAsync("patch:start");
        var end = await launcher.Next("patch:progress", p => Phase(p) is "done" or "error", 30);
        Assert.Equal("error", Phase(end));
        Assert.False(File.Exists(Path.Combine(launcher.GameDirectory, "a.NOS")));
        // No version file is written, so Read returns null.
        Assert.Null(PatchVersionFile.Read(launcher.GameDirectory));
    }

    [Fact]
    public async Task The_official_client_comes_first_and_pause_holds_it_until_resume()
    {
        await using var launcher = await LauncherHarness.StartAsync(WithOfficial());
        var folder = launcher.Folder;
        folder.Write("official/client.bin", RandomNumberGenerator.GetBytes(5_000));
        folder.Write("official/data/base.NOS", RandomNumberGenerator.GetBytes(2_000));
        folder.Write("official/Lang.NOS", "official copy"u8.ToArray());
        launcher.Platform.PublishOfficial(folder.Path("official"));
        folder.Write("overlay/Lang.NOS", "overlay copy"u8.ToArray());
        launcher.Platform.PublishOverlay(folder.Path("overlay"), "1.0");

        // Pausing before the start holds the pass once it reaches the checking phase.
        await launcher.SendAsync("patch:pause");
        await launcher.SendAsync("patch:start");
        await launcher.Next("patch:progress", p => Phase(p) == "checking");
        // Gives a held pass 700 ms in which it could wrongly finish or install files.
        await Task.Delay(700);
        Assert.False(launcher.Holds("patch:progress", p => Phase(p) is "done" or "error"));
        Assert.False(File.Exists(Path.Combine(launcher.GameDirectory, "client.bin")));

        await launcher.SendAsync("patch:resume");
        Assert.Equal("done", Phase(await launcher.Next("patch:progress", p => Phase(p) is "done" or "error", 30)));
        Assert.Equal(File.ReadAllBytes(folder.Path("official/data/base.NOS")), File.ReadAllBytes(Path.Combine(launcher.GameDirectory, "data", "base.NOS")));
        // Lang.NOS is in both sets and the overlay copy wins, because it is applied after the
        // official client.
        Assert.Equal("overlay copy", File.ReadAllText(Path.Combine(launcher.GameDirectory, "Lang.NOS")));
    }

    [Fact]
    public async Task The_auto_check_starts_a_pass_when_an_update_is_published()
    {
        // A 200 ms check interval makes the automatic check run many times within the waits below.
        await using var launcher = await LauncherHarness.StartAsync(WithOfficial(TimeSpan.FromMilliseconds(200)));
        var folder = launcher.Folder;
        folder.Write("official/client.bin", "client 1"u8.ToArray());
        launcher.Platform.PublishOfficial(folder.Path("official"));
        folder.Write("v1/a.NOS", "alpha"u8.ToArray());
        launcher.Platform.PublishOverlay(folder.Path("v1"), "1.0");
        await launcher.PatchAsync();

        // A tick that reads the files while they are being published fails, and the next tick tries again.
        folder.Write("v2/a.NOS", "alpha 2"u8.ToArray());
        launcher.Platform.PublishOverlay(folder.Path("v2"), "2.0", folder.Path("v1"));
        // No command is sent here, so this done frame can only come from an automatic pass.
        await launcher.Next("patch:progress", p => Phase(p) == "done", 40);
        Assert.Equal("alpha 2", File.ReadAllText(Path.Combine(launcher.GameDirectory, "a.NOS")));

        // The official manifest is checked on every 15th tick.
        folder.Write("official/client.bin", "client 2"u8.ToArray());
        launcher.Platform.PublishOfficial(folder.Path("official"));
        await launcher.Next("patch:progress", p => Phase(p) == "done", 40);
        Assert.Equal("client 2", File.ReadAllText(Path.Combine(launcher.GameDirectory, "client.bin")));
    }

    [Fact]
    public async Task Launch_needs_a_session_repairs_and_updates_first_then_starts_and_tracks_the_client()
    {
        await using var launcher = await LauncherHarness.StartAsync();
        var folder = launcher.Folder;
        folder.Write("v1/a.NOS", "alpha"u8.ToArray());
        launcher.Platform.PublishOverlay(folder.Path("v1"), "1.0");
        await launcher.PatchAsync();

        await launcher.SendAsync("game:launch");
        // Launching before any sign-in fails with code "session".
        Assert.Equal("session", (await launcher.Next("game:error")).GetProperty("code").GetString());
        await launcher.LoginAsync("aria", "sunrise-42");

        // No client in the game folder: the start itself fails.
        await launcher.SendAsync("game:launch");
        // Signed in, but with no client installed, the start itself fails with code "launch".
        Assert.Equal("launch", (await launcher.Next("game:error")).GetProperty("code").GetString());
        Support.InstallClient(launcher.GameDirectory);

        // A changed file is repaired instead of starting; so is a newly published patch.
        File.WriteAllText(Path.Combine(launcher.GameDirectory, "a.NOS"), "ALPHA");
        await launcher.SendAsync("game:launch");
        Assert.Equal("done", Phase(await launcher.Next("patch:progress", p => Phase(p) is "done" or "error", 30)));
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(launcher.GameDirectory, "a.NOS")));
        folder.Write("v2/a.NOS", "alpha 2"u8.ToArray());
        launcher.Platform.PublishOverlay(folder.Path("v2"), "2.0", folder.Path("v1"));
        await launcher.SendAsync("game:launch");
        Assert.Equal("done", Phase(await launcher.Next("patch:progress", p => Phase(p) is "done" or "error", 30)));
        // The client writes this file once it runs, so its absence shows that both launches above
        // only patched.
        Assert.False(File.Exists(Path.Combine(launcher.GameDirectory, "GarleNoClientX.received.json")));

        await launcher.SendAsync("game:launch");
        // Next drops earlier frames, so the hardware status must arrive before the running status.
        Assert.False((await launcher.Next("hardware:status")).GetProperty("banned").GetBoolean());
        Assert.True((await launcher.Next("game:status")).GetProperty("running").GetBoolean());
        var received = Path.Combine(launcher.GameDirectory, "GarleNoClientX.received.json");
        await Support.Eventually(() => File.Exists(received), 20, "the client's answers");
        using (var answers = JsonDocument.Parse(File.ReadAllText(received)))
        {
            Assert.Equal("aria", answers.RootElement.GetProperty("accountName").GetString());
            // Only the length of the code is checked.
            Assert.Equal(32, answers.RootElement.GetProperty("code").GetString()!.Length);
        }

        Infrastructure.GameProcesses.Kill(launcher.GameDirectory, launcher.Config.GameClientExe);
        var stopped = await launcher.Next("game:status", p => !p.GetProperty("running").GetBoolean());
        // Even the not-running status still carries the account id.
        Assert.Equal(("1001", false), (stopped.GetProperty("accountId").GetString(), stopped.GetProperty("running").GetBoolean()));
    }

    [Fact]
    public async Task Discord_shows_the_launcher_the_update_and_ready_and_lets_go_for_the_game()
    {
        await using var launcher = await LauncherHarness.StartAsync(WithOfficial());
        var folder = launcher.Folder;
        folder.Write("official/client.bin", "client"u8.ToArray());
        launcher.Platform.PublishOfficial(folder.Path("official"));
        folder.Write("v1/a.NOS", "alpha"u8.ToArray());
        launcher.Platform.PublishOverlay(folder.Path("v1"), "1.0");
        Support.InstallClient(launcher.GameDirectory);
        // Activities recorded before this point belong to earlier tests; Shown only looks at later
        // ones.
        var seen = Support.Discord.Activities.Count;
        bool Shown(Func<JsonElement, bool> activity) => Support.Discord.Activities.Skip(seen).Any(activity);
        // Checks ValueKind first, because a released presence is recorded as JSON null.
        bool Details(JsonElement a, string text) => a.ValueKind == JsonValueKind.Object && a.GetProperty("details").GetString() == text;

        // Whatever an earlier launcher left shown is let go, so this one's phases are all new to Discord.
        Infrastructure.DiscordPresence.Shared.Release();
        await Task.Delay(500);
        await launcher.SendAsync("frontend:ready");
        await Support.Eventually(() => Shown(a => Details(a, "In the launcher")), 30, "the launcher presence");
        await launcher.SendAsync("patch:pause");
        // With the pass held, the update presence must show a state ending in " %".
        await launcher.SendAsync("patch:start");
        await Support.Eventually(() => Shown(a => Details(a, "Updating the game") && a.GetProperty("state").GetString()!.EndsWith(" %")), 30, "the update presence");
        await launcher.SendAsync("patch:resume");
        await Support.Eventually(() => Shown(a => Details(a, "Ready to play")), 30, "the ready presence");

        await launcher.LoginAsync("aria", "sunrise-42");
        await launcher.SendAsync("game:launch");
        await launcher.Next("game:status", p => p.GetProperty("running").GetBoolean());
        // Once the game runs, the launcher lets the presence go, so the last activity recorded is
        // null.
        await Support.Eventually(() => Support.Discord.Activities.Skip(seen).LastOrDefault().ValueKind == JsonValueKind.Null, 20, "the presence to be let go");
    }
}
