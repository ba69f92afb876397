using System.Diagnostics;
using GarleNo.Launcher.Core.Abstractions;
using GarleNo.Launcher.Core.Hashing;
using GarleNo.Launcher.Protocol;

namespace GarleNo.Launcher.Core.Patching;

/// <summary>
/// One pass of the overlay: brings the game folder up to a signed <see cref="PatchManifest"/>. An
/// outdated file whose delta was made from the local copy is rebuilt from that delta, else it is
/// downloaded whole; either way it lands in a <c>.part</c> and moves into place only once its
/// SHA-256 matches. Files the manifest removes are deleted. Pause holds the transfers.
/// </summary>
public sealed class PatchSession
{
    private readonly string _gameDirectory;
    private readonly IFileDownloader _downloader;
    private readonly IFileHasher _hasher;
    private readonly PauseGate _pause = new();

    public PatchSession(string gameDirectory, IFileDownloader downloader, IFileHasher hasher)
    {
        _gameDirectory = gameDirectory;
        _downloader = downloader;
        _hasher = hasher;
    }

    public void Pause() => _pause.Pause();

    public void Resume() => _pause.Resume();

    /// <param name="trustedBefore">Files untouched since this moment are taken without hashing; null hashes all.</param>
    /// <exception cref="InvalidDataException">A file did not match its manifest hash.</exception>
    public async Task RunAsync(PatchManifest manifest, Action<PatchProgressPayload> onProgress, DateTimeOffset? trustedBefore, CancellationToken ct)
    {
        var outdated = await ManifestComparer.GetOutdatedAsync(manifest, _gameDirectory, _hasher,
            (done, total, file) => onProgress(new PatchProgressPayload("checking", Math.Round(done * 100.0 / total, 2), file, done, total, 0)),
            trustedBefore, ct);

        // Clamped to 1 so an outdated list of empty files never divides by zero.
        long totalBytes = Math.Max(1, outdated.Sum(e => e.Delta?.Size ?? e.Size));
        long finishedBytes = 0;
        var clock = Stopwatch.StartNew();
        for (var index = 0; index < outdated.Count; index++)
        {
            var entry = outdated[index];
            void Report(string phase, long received) => onProgress(new PatchProgressPayload(
                phase, Math.Round(Math.Min(100, (finishedBytes + received) * 100.0 / totalBytes), 2), entry.Path, index, outdated.Count,
                Math.Round((finishedBytes + received) / Math.Max(0.001, clock.Elapsed.TotalSeconds), 0)));

            while (true)
            {
                await _pause.WaitWhilePausedAsync(ct);
                using var transfer = CancellationTokenSource.CreateLinkedTokenSource(ct, _pause.Transfers);
                try
                {
                    await UpdateAsync(manifest, entry, received => Report("downloading", received), transfer.Token, ct);
                    break;
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested && _pause.IsPaused)
                {
                    // Paused, not failed: the file starts again once resumed.
                    Report("paused", 0);
                }
            }
            finishedBytes += entry.Delta?.Size ?? entry.Size;
            onProgress(new PatchProgressPayload("patching", Math.Round(Math.Min(100, finishedBytes * 100.0 / totalBytes), 2), entry.Path, index + 1, outdated.Count, 0));
        }

        foreach (var removed in manifest.Removed ?? [])
        {
            // A file whose folder was never there is already gone.
            try { File.Delete(PatchPath.ResolveUnderGameDirectory(_gameDirectory, removed)); }
            catch (DirectoryNotFoundException) { }
        }
    }

    private async Task UpdateAsync(PatchManifest manifest, PatchManifestEntry entry, Action<long> onReceived, CancellationToken transfer, CancellationToken ct)
    {
        var target = PatchPath.ResolveUnderGameDirectory(_gameDirectory, entry.Path);
        var part = target + PatchManifest.PartialSuffix;
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        if (entry.Delta is { } delta && File.Exists(target)
            && (await _hasher.ComputeSha256Async(target, ct)).SameHash(delta.From)
            && await RebuildAsync(manifest.DeltaUrlFor(entry), target, part, entry, onReceived, transfer, ct))
        {
            File.Move(part, target, overwrite: true);
            return;
        }

        // A missing or unusable delta falls back to the whole file.
        await _downloader.DownloadAsync(manifest.UrlFor(entry), part, onReceived, transfer);
        if (!(await _hasher.ComputeSha256Async(part, ct)).SameHash(entry.Sha256))
        {
            File.Delete(part);
            throw new InvalidDataException($"Integrity check failed for {entry.Path}");
        }
        File.Move(part, target, overwrite: true);
    }

    /// <summary>Rebuilds the file into <paramref name="part"/> from its delta; false when that did not give the manifest's bytes.</summary>
    private async Task<bool> RebuildAsync(string url, string target, string part, PatchManifestEntry entry, Action<long> onReceived, CancellationToken transfer, CancellationToken ct)
    {
        var deltaPath = part + BinaryDelta.Suffix;
        try
        {
            await _downloader.DownloadAsync(url, deltaPath, onReceived, transfer);
            await using (var old = File.OpenRead(target))
            await using (var delta = File.OpenRead(deltaPath))
            await using (var output = File.Create(part))
                BinaryDelta.Apply(old, delta, output, maxLength: entry.Size, ct);
            if ((await _hasher.ComputeSha256Async(part, ct)).SameHash(entry.Sha256))
                return true;
        }
        catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException or HttpRequestException)
        {
        }
        finally
        {
            File.Delete(deltaPath);
        }
        File.Delete(part);
        return false;
    }
}
