namespace GarleNo.Launcher.Core.Abstractions;

/// <summary>
/// onProgress receives a running total rather than per-chunk deltas, so callers should assign it,
/// not add it.
/// </summary>
public interface IFileDownloader
{
    /// <summary>
    /// Downloads <paramref name="url"/> into <paramref name="destinationPath"/>.
    /// Reports progress as cumulative bytes received, throttled by the
    /// implementation to roughly once per second.
    /// </summary>
    Task DownloadAsync(string url, string destinationPath, Action<long> onProgress, CancellationToken ct);

    /// <summary>
    /// Fetches a small text resource (e.g. a .yaml copy file) without writing
    /// it to disk — useful when the caller wants to parse it in memory.
    /// </summary>
    Task<string> DownloadStringAsync(string url, CancellationToken ct);
}
