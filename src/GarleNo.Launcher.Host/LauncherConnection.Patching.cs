using System.Text.Json;
using GarleNo.Launcher.Core;
using GarleNo.Launcher.Core.Hashing;
using GarleNo.Launcher.Core.Patching;
using GarleNo.Launcher.Infrastructure;
using GarleNo.Launcher.Protocol;
using Microsoft.Extensions.Logging;

namespace GarleNo.Launcher.Host;

public sealed partial class LauncherConnection
{
    /// <summary>
    /// One patch pass: the official client up to its own manifest first (when one is configured),
    /// then the signed overlay, then the version file that the next checks compare against.
    /// </summary>
    private async Task RunPatchAsync(bool repair, CancellationToken ct)
    {
        var gameDirectory = settings.GameDirectory(config);
        if (IsAnyGameRunning())
        {
            await SendPatchErrorAsync("Close the game before updating it", ct);
            return;
        }

        // Created first, so a pause during the official download also holds the overlay.
        var patch = _patch = new PatchSession(gameDirectory, downloader, hasher);
        try
        {
            await SendAsync("patch:progress", new PatchProgressPayload("checking", 0, string.Empty, 0, 0, 0), ct);
            var json = await SignedPatchlistAsync(ct);
            if (json is null)
            {
                await SendPatchErrorAsync("The update's signature did not verify", ct);
                return;
            }
            var manifest = JsonSerializer.Deserialize(json, PatchManifestJsonContext.Default.PatchManifest)
                ?? throw new InvalidDataException("The patch manifest is empty.");

            var overlaySha256 = Sha256Hex.Of(json);
            var recorded = PatchVersionFile.Load(gameDirectory);
            // Files untouched since they were verified against this same manifest are trusted by
            // their times; a repair or a changed manifest hashes them again.
            DateTimeOffset? TrustedBefore(string sha256, string? recordedSha256) =>
                !repair && sha256 == recordedSha256 ? recorded.VerifiedAt : null;
            var verifiedAt = DateTimeOffset.UtcNow;

            var officialSha256 = recorded.OfficialManifestSha256;
            if (!string.IsNullOrWhiteSpace(config.OfficialManifestUrl))
            {
                var officialJson = await downloader.DownloadStringAsync(config.OfficialManifestUrl, ct);
                var fetchedSha256 = Sha256Hex.Of(officialJson);
                var overlayFiles = manifest.Entries.Select(entry => PatchPath.Key(gameDirectory, entry.Path)).ToHashSet();
                var official = new OfficialPatchSession(gameDirectory, config.OfficialPatchBaseUrl, downloader, _officialPause);
                // A failed official pass has already sent its error frame.
                if (!await official.RunAsync(OfficialManifestSerializer.Parse(officialJson), overlayFiles, repair, ReportProgress, ct,
                    TrustedBefore(fetchedSha256, recorded.OfficialManifestSha256)))
                {
                    return;
                }
                officialSha256 = fetchedSha256;
            }

            await patch.RunAsync(manifest, ReportProgress, TrustedBefore(overlaySha256, recorded.OverlayManifestSha256), ct);

            new PatchVersionFile(manifest.Version, overlaySha256, officialSha256, verifiedAt).Save(gameDirectory);
            _verifiedOverlay = manifest;
            _overlayVerifiedAt = verifiedAt;
            logger.LogInformation("Game files are up to date ({Version})", manifest.Version);
            ShowIdlePresence();
            await SendPatchDoneAsync(ct);
        }
        finally
        {
            _patch = null;
        }

        void ReportProgress(PatchProgressPayload progress)
        {
            if (progress.Phase != "error")
            {
                DiscordPresence.Shared.Updating(settings.Language, progress.Percent);
            }
            _ = SendAsync("patch:progress", progress, ct);
        }
    }
}
