/*
 * Fetches files and text over an injected HttpClient. DownloadAsync streams the body into a file
 * in buffer-sized chunks, reporting the running byte count at most once per interval and once more
 * at the end; DownloadStringAsync reads the whole response as text. Both throw on a non-success
 * status.
 */
using System.Diagnostics;
using GarleNo.Launcher.Core;
using GarleNo.Launcher.Core.Abstractions;

namespace GarleNo.Launcher.Infrastructure;

/// <summary>Downloads over the shared <see cref="HttpClient"/>, streaming straight to disk.</summary>
public sealed class HttpFileDownloader : IFileDownloader
{
    readonly HttpClient _http;
    readonly TimeSpan _reportEvery;

    /// <param name="reportEvery">How often progress is reported; null is once a second.</param>
    public HttpFileDownloader(HttpClient http, TimeSpan? reportEvery)
    {
        _http = http;
        _reportEvery = reportEvery ?? TimeSpan.FromSeconds(1);
    }

    public async Task DownloadAsync(string url, string destinationPath, Action<long> onProgress, CancellationToken ct)
    {
        // Completing on headers lets the body be read as a stream instead of buffered in memory
        // first.
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        // FileMode.Create replaces any file already at the destination.
        await using var destination = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, StreamDefaults.BufferSize, useAsync: true);

        var buffer = new byte[StreamDefaults.BufferSize];
        var received = 0L;
        var sinceReport = Stopwatch.StartNew();
        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), ct);
            received += read;
            if (sinceReport.Elapsed >= _reportEvery)
            {
                onProgress(received);
                sinceReport.Restart();
            }
        }
        // The final report always carries the full total, even when the whole download fits inside
        // one interval: a file fetched in 0.2 s gets only this call.
        onProgress(received);
    }

    public async Task<string> DownloadStringAsync(string url, CancellationToken ct)
    {
        using var response = await _http.GetAsync(url, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(ct);
    }
}
