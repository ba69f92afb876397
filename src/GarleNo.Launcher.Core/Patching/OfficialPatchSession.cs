using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using GarleNo.Launcher.Core.Abstractions;
using GarleNo.Launcher.Core.Hashing;
using GarleNo.Launcher.Protocol;

namespace GarleNo.Launcher.Core.Patching;

/// <summary>
/// Brings a game directory up to the official manifest. Every file that is re-downloaded lands in a
/// <c>.part</c> first and is only moved into place once its own hash has verified.
/// A session is resumable: an interrupted attempt leaves its verified files in place, and the next one
/// re-checks and skips them instead of starting over.
/// </summary>
public sealed class OfficialPatchSession
{
    private readonly string _gameDirectory;
    private readonly string _baseUrl;
    private readonly IFileDownloader _downloader;
    /// <summary>
    /// Counts every try including the first; a pause-triggered abort does not consume one.
    /// </summary>
    public const int MaxAttempts = 6;
    private readonly Func<int, TimeSpan> _retryDelay;

    public OfficialPatchSession(string gameDirectory, string baseUrl, IFileDownloader downloader, PauseGate? pause = null, Func<int, TimeSpan>? retryDelay = null)
    {
        _gameDirectory = gameDirectory;
        _baseUrl = baseUrl;
        _downloader = downloader;
        _retryDelay = retryDelay ?? RetryDelay;
        _pause = pause ?? new PauseGate();
    }

    /// <summary>
    /// Doubles per attempt, capped at 30 s. Attempt 1 waits 2 s, then 4, 8, 16, and attempt 5 waits
    /// 30 s instead of 32. No delay follows the final attempt.
    /// </summary>
    public static TimeSpan RetryDelay(int attempt) => TimeSpan.FromSeconds(Math.Min(30, 1 << attempt));

    public const int ParallelDownloads = 6;

    private readonly PauseGate _pause;

    // Manifest flag for a file the player owns once it exists: it is never re-downloaded or compared.
    private const int KeepUserCopyFlag = 4;

    /// <exception cref="OperationCanceledException">The session was cancelled before it stopped itself.</exception>
    public async Task<bool> RunAsync(
        OfficialManifest manifest, IReadOnlySet<string> overlayFiles, bool fullVerify,
        Action<PatchProgressPayload> onProgress, CancellationToken ct, DateTimeOffset? trustedBefore = null)
    {
        onProgress(new PatchProgressPayload("checking", 0, string.Empty, 0, 0, 0, null));

        // Folder entries and files covered by the overlay are never checked or downloaded. Overlay
        // lookups go through PatchPath.Key, so both sides must be keyed the same way.
        var candidates = manifest.Entries
            .Where(entry => !entry.Folder && !overlayFiles.Contains(PatchPath.Key(_gameDirectory, entry.File)))
            .ToList();

        var pending = new List<OfficialEntry>();
        int checkedCount = 0;
        var throttle = Stopwatch.StartNew();

        foreach (var entry in candidates)
        {
            ct.ThrowIfCancellationRequested();

            // A full verify passes no trusted-before cutoff, so no file is trusted by its
            // timestamp alone.
            if (!await IsCurrentAsync(entry, fullVerify ? null : trustedBefore, ct))
                pending.Add(entry);
            else
                // The file is current, so any .part left behind by an earlier interrupted download is stale.
                File.Delete(PatchPath.ResolveUnderGameDirectory(_gameDirectory, entry.File + PatchManifest.PartialSuffix));

            checkedCount++;

            // Reports at most every 200 ms, but the last file always reports so the bar reaches
            // 100%. With no candidates the loop never runs, so the division cannot see zero.
            if (throttle.ElapsedMilliseconds >= 200 || checkedCount == candidates.Count)
            {
                throttle.Restart();
                onProgress(new PatchProgressPayload(
                    "checking", Math.Round(checkedCount * 100.0 / candidates.Count, 2), entry.File, checkedCount, candidates.Count, 0, null));
            }
        }

        return pending.Count == 0 || await DownloadAllAsync(pending, onProgress, ct);
    }

    private async Task<bool> DownloadAllAsync(List<OfficialEntry> pending, Action<PatchProgressPayload> onProgress, CancellationToken ct)
    {
        // Clamped to 1 so the percentage never divides by zero when every pending size is 0.
        long totalBytes = Math.Max(1, pending.Sum(e => e.Size));
        long finishedBytes = 0;
        int done = 0;

        var inFlight = new ConcurrentDictionary<string, long>();
        string? failure = null;
        string failedFile = string.Empty;

        var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // Reports at most every 0.4s; a "downloading" tick inside that window is merely dropped, but a
        // phase change is never skipped or the UI could be left showing a stale phase. Parallel.ForEachAsync
        // reports from several threads at once, so the throttle window is claimed under a lock.
        var lastReport = Stopwatch.StartNew();
        long lastReportedBytes = 0;
        double speed = 0;
        var reportGate = new Lock();

        void Report(string phase, string file)
        {
            using (reportGate.EnterScope())
            {
                // Completed files count at their manifest size; running downloads count at their
                // bytes received so far.
                long downloaded = Interlocked.Read(ref finishedBytes) + inFlight.Values.Sum();
                double elapsed = lastReport.Elapsed.TotalSeconds;

                if (phase == "downloading" && elapsed < 0.4)
                    return;

                if (elapsed >= 0.4)
                {
                    // Bytes since the last measured report over the time taken. For example,
                    // 2,000,000 bytes in 0.5 s gives 4,000,000 B/s. Clamped at 0 because removing
                    // an aborted in-flight count can make the total drop.
                    speed = Math.Max(0L, downloaded - lastReportedBytes) / elapsed;
                    lastReportedBytes = downloaded;
                    lastReport.Restart();
                }

                // Capped at 100 since bytes received in flight may exceed the manifest sizes.
                onProgress(new PatchProgressPayload(
                    phase, Math.Round(Math.Min(100, downloaded * 100.0 / totalBytes), 2), file,
                    Volatile.Read(ref done), pending.Count, Math.Round(speed, 0), null));
            }
        }

        // Finishing the many small files first would leave the count frozen while a handful of large files
        // trickle in at the end. Largest first keeps the weighted bar and the count moving at the same rate.
        try
        {
            try
            {
                await Parallel.ForEachAsync(
                    pending.OrderByDescending(e => e.Size),
                    new ParallelOptions { MaxDegreeOfParallelism = ParallelDownloads, CancellationToken = stop.Token },
                    async (entry, token) =>
                    {
                        string? error = null;
                        bool ok = false;
                        int attempt = 1;

                        while (attempt <= MaxAttempts && !ok)
                        {
                            await _pause.WaitWhilePausedAsync(token);
                            // Pausing cancels only this transfer token, which aborts the running
                            // download. The worker token still governs real cancellation.
                            using var transfer = CancellationTokenSource.CreateLinkedTokenSource(token, _pause.Transfers);

                            try
                            {
                                ok = await DownloadAsync(entry, received =>
                                    {
                                        inFlight[entry.File] = received;
                                        Report("downloading", entry.File);
                                    },
                                    transfer.Token, token);

                                error = ok ? null : $"Integrity check failed for {entry.File}";
                            }
                            catch (OperationCanceledException) when (!token.IsCancellationRequested && _pause.IsPaused)
                            {
                                // Paused, not failed: wait for the gate to reopen and retry without spending an attempt.
                                inFlight.TryRemove(entry.File, out _);
                                Report("paused", entry.File);
                                continue;
                            }
                            catch (Exception ex) when (!token.IsCancellationRequested)
                            {
                                error = ex.Message;
                            }

                            // Drop this attempt's partial bytes before any retry, so a failed or
                            // repeated download is never counted twice.
                            inFlight.TryRemove(entry.File, out _);
                            if (!ok && attempt < MaxAttempts)
                                await Task.Delay(_retryDelay(attempt), token);

                            attempt++;
                        }

                        if (!ok)
                        {
                            failure = error;
                            failedFile = entry.File;

                            // Workers still running would each keep writing until their own downloads time
                            // out; cancel them instead so the UI stops updating and the retry starts clean.
                            await stop.CancelAsync();
                            return;
                        }

                        // The in-flight entry is already removed, so the file's bytes move into
                        // the finished total without double counting.
                        Interlocked.Add(ref finishedBytes, entry.Size);
                        Interlocked.Increment(ref done);
                        Report("patching", entry.File);
                    });
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested && failure != null)
            {
                // Cancelled by a worker that gave up; the failure is reported below.
            }

            if (failure is null)
                return true;

            onProgress(new PatchProgressPayload("error", 0, failedFile, done, pending.Count, 0, failure));
            return false;
        }
        finally
        {
            stop?.Dispose();
        }
    }

    private async Task<bool> IsCurrentAsync(OfficialEntry entry, DateTimeOffset? trustedBefore, CancellationToken ct)
    {
        var file = new FileInfo(PatchPath.ResolveUnderGameDirectory(_gameDirectory, entry.File));
        if (!file.Exists)
            return false;

        // Its bytes belong to the player once it exists, so neither its size nor its hash is checked.
        if ((entry.Flags & KeepUserCopyFlag) != 0)
            return true;

        if (file.Length != entry.Size)
            return false;

        // The size check is a cheap gate first. Hashing runs only when the timestamp check does
        // not vouch for the file.
        return ManifestComparer.IsUntouchedSince(file, trustedBefore) || await Sha1MatchesAsync(file.FullName, entry.Sha1, ct);
    }

    /// <returns><c>false</c> when the downloaded bytes fail the integrity check; nothing is left behind in that case.</returns>
    private async Task<bool> DownloadAsync(OfficialEntry entry, Action<long> onReceived, CancellationToken transfer, CancellationToken ct)
    {
        var dest = PatchPath.ResolveUnderGameDirectory(_gameDirectory, entry.File);
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);

        var part = PatchPath.ResolveUnderGameDirectory(_gameDirectory, entry.File + PatchManifest.PartialSuffix);

        // Bytes land in the .part file, so the existing file stays intact until the new copy
        // verifies.
        await _downloader.DownloadAsync(UrlHelper.Join(_baseUrl, entry.Path), part, onReceived, transfer);

        // Verification uses the worker token, not the transfer token, so a pause cannot abort
        // hashing.
        if (!await Sha1MatchesAsync(part, entry.Sha1, ct))
        {
            File.Delete(part);
            return false;
        }

        // Overwrite replaces the outdated copy in one move once the hash has matched.
        File.Move(part, dest, overwrite: true);
        return true;
    }

    private static Task<bool> Sha1MatchesAsync(string path, string expected, CancellationToken ct) =>
        Task.Run(() =>
        {
            using var stream = Sha256Hex.Open(path);
            return Convert.ToHexString(SHA1.HashData(stream)).SameHash(expected);
        }, ct);
}
