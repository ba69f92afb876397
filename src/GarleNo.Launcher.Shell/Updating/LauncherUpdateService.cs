/*
 * Checks a remote manifest for a newer launcher, stages it in a fresh directory under the updates
 * folder, and starts a separate worker process to apply it. CheckAndStageAsync fetches the
 * manifest, plus its detached signature when a public key is configured, and validates it with
 * LauncherUpdatePolicy. It then downloads the package with a stall guard, verifies its size and
 * SHA-256, extracts only the listed files, checks the executable's file version and writes
 * update-plan.json beside the payload folder. StartApplyWorker must run after staging: it refuses
 * a staging directory without that plan and payload, then relaunches the running executable with a
 * bootstrap switch and elevates when the install directory is not writable. CleanupStaleArtifacts
 * removes day-old staging output and leftover worker copies.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using GarleNo.Launcher.Core;
using GarleNo.Launcher.Core.Hashing;

namespace GarleNo.Launcher.Shell.Updating;

public static class LauncherUpdateService
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads, and the same options serialize
    /// the apply plan written during staging.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// The plan and payload names link staging to StartApplyWorker, which checks that both exist
    /// before it launches anything.
    /// </summary>
    internal const string PlanFileName = "update-plan.json";
    internal const string PayloadDirectoryName = "payload";
    /// <summary>
    /// The longest wait allowed for a single read of the package stream before the download is
    /// abandoned.
    /// </summary>
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Parses the URL and the version string first, so ArgumentException or InvalidDataException is
    /// thrown before any network traffic, then defers to the Uri overload.
    /// </summary>
    public static Task<StagedLauncherUpdate?> CheckAndStageAsync(
        string manifestUrl,
        string currentVersion,
        CancellationToken ct = default,
        IProgress<int>? downloaded = null)
    {
        if (!Uri.TryCreate(manifestUrl, UriKind.Absolute, out Uri? manifestUri))
        {
            throw new ArgumentException("The launcher update manifest URL is invalid.", nameof(manifestUrl));
        }

        return CheckAndStageAsync(manifestUri, LauncherUpdatePolicy.ParseVersion(currentVersion), ct, downloaded);
    }

    /// <summary>
    /// Returns null when the health check asks to skip or when the manifest is not newer. It
    /// returns the staging location only after the package and the extracted files are verified and
    /// the plan is written.
    /// </summary>
    public static async Task<StagedLauncherUpdate?> CheckAndStageAsync(Uri manifestUri, Version currentVersion, CancellationToken ct = default, IProgress<int>? downloaded = null)
    {
        ArgumentNullException.ThrowIfNull(manifestUri);
        ArgumentNullException.ThrowIfNull(currentVersion);
        if (LauncherUpdateHealth.ShouldSkipUpdateCheck())
        {
            return null;
        }

        LauncherUpdatePolicy.EnsureSecureRemoteUri(manifestUri);
        using HttpClient http = new() { Timeout = TimeSpan.FromMinutes(10) };
        using CancellationTokenSource manifestTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The manifest and its signature share one 15-second budget linked to the caller's token,
        // while the package download below uses only the caller's token and the client's
        // ten-minute timeout.
        manifestTimeout.CancelAfter(TimeSpan.FromSeconds(15));
        string manifestJson = await LauncherUpdatePolicy.GetSecureStringAsync(http, manifestUri, manifestTimeout.Token);
        string? publicKey = LauncherDefaults.ManifestPublicKey;
        if (publicKey is not null)
        {
            // The signature URL is the manifest URL text with the suffix appended, and the
            // signature is checked over the raw JSON before it is deserialized. When no key is
            // configured, the manifest is used unsigned.
            string signature = await LauncherUpdatePolicy.GetSecureStringAsync(
                http, new Uri(manifestUri + ManifestSignature.Suffix), manifestTimeout.Token);
            if (!ManifestSignature.IsValid(manifestJson, signature, publicKey))
            {
                throw new InvalidDataException("The launcher update manifest signature is invalid.");
            }
        }

        LauncherUpdateManifest manifest = JsonSerializer.Deserialize<LauncherUpdateManifest>(manifestJson, JsonOptions)
            ?? throw new InvalidDataException("The launcher update manifest is invalid.");
        // A version that is not newer yields null rather than an exception, unlike EnsureUpgrade.
        Version candidateVersion = LauncherUpdatePolicy.ParseVersion(manifest.Version);
        if (candidateVersion <= currentVersion)
        {
            return null;
        }

        // The file list, package hash and package size are all validated before any directory is
        // created or any byte is downloaded.
        LauncherUpdateFile[] files = LauncherUpdatePolicy.ValidateFiles(manifest.Files);
        LauncherUpdatePolicy.ValidateSha256(manifest.Sha256, "package");
        // The size must lie between 1 and MaxPackageBytes, and a positive size also keeps the
        // percentage division in DownloadPackageAsync from dividing by zero.
        if (manifest.Size <= 0 || manifest.Size > LauncherUpdatePolicy.MaxPackageBytes)
        {
            throw new InvalidDataException("The launcher update package size is invalid.");
        }
        // PackageUrl resolves against the manifest URI, so a relative "pkg.zip" becomes a sibling
        // of the manifest file while an absolute URL is used as given. The result gets its own
        // scheme check.
        if (!Uri.TryCreate(manifestUri, manifest.PackageUrl, out Uri? packageUri))
        {
            throw new InvalidDataException("The launcher update package URL is invalid.");
        }
        LauncherUpdatePolicy.EnsureSecureRemoteUri(packageUri);

        // The GUID suffix, for example "2.1.0-" followed by 32 hex digits, gives each attempt its
        // own directory, which the CreateNew file modes below rely on.
        string stagingDirectory = Path.Combine(LauncherPaths.Updates, $"{candidateVersion}-{Guid.NewGuid():N}");
        try
        {
            Directory.CreateDirectory(stagingDirectory);
            string packagePath = Path.Combine(stagingDirectory, "package.zip");
            await DownloadPackageAsync(http, packageUri, packagePath, manifest.Size, downloaded, ct);
            // The package is read back from disk and hashed after the download, so the bytes are
            // checked as they were stored.
            await VerifyFileAsync(packagePath, manifest.Size, manifest.Sha256, ct);

            string payloadDirectory = Path.Combine(stagingDirectory, PayloadDirectoryName);
            Directory.CreateDirectory(payloadDirectory);
            await ExtractPayloadAsync(packagePath, payloadDirectory, files, ct);
            // Confirms that the extracted executable's embedded file version matches the manifest,
            // in addition to its hash.
            VerifyExecutableVersion(Path.Combine(payloadDirectory, LauncherUpdatePolicy.LauncherExecutableName), candidateVersion);

            // The plan carries the normalized and validated file list, not the manifest's raw
            // paths.
            LauncherApplyPlan plan = new()
            {
                Version = candidateVersion.ToString(),
                Files = files
            };
            await File.WriteAllTextAsync(Path.Combine(stagingDirectory, PlanFileName), JsonSerializer.Serialize(plan, JsonOptions), ct);
            return new StagedLauncherUpdate(candidateVersion.ToString(), stagingDirectory);
        }
        catch
        {
            TryDeleteDirectory(stagingDirectory);
            throw;
        }
    }

    /// <summary>
    /// Returns the started worker, and the caller owns the Process object. Throws if the staging is
    /// incomplete, if the running binary is not the expected executable in the base directory, or
    /// if elevation would be needed without a configured publisher thumbprint.
    /// </summary>
    public static Process StartApplyWorker(StagedLauncherUpdate update)
    {
        ArgumentNullException.ThrowIfNull(update);
        string staging = Path.GetFullPath(update.StagingDirectory);
        string plan = Path.Combine(staging, PlanFileName);
        string payload = Path.Combine(staging, PayloadDirectoryName);
        if (!File.Exists(plan) || !Directory.Exists(payload))
        {
            throw new InvalidDataException("The staged launcher update is incomplete.");
        }

        // The worker is this same executable relaunched, so it must be the launcher file inside
        // the directory being updated.
        string currentExe = Environment.ProcessPath
            ?? throw new InvalidOperationException("The launcher executable path is unavailable.");
        string launcherDirectory = Path.GetFullPath(AppContext.BaseDirectory);
        string expectedExe = Path.Combine(launcherDirectory, LauncherUpdatePolicy.LauncherExecutableName);
        if (!LauncherUpdatePolicy.PathsEqual(currentExe, expectedExe))
        {
            throw new InvalidOperationException("The running executable must be LordaDor.exe.");
        }

        // Elevation is decided by actually probing for write access rather than by inspecting
        // permissions.
        bool requiresElevation = !CanWriteDirectory(launcherDirectory);
        if (requiresElevation && string.IsNullOrWhiteSpace(LauncherDefaults.PublisherCertificateThumbprint))
        {
            throw new InvalidOperationException("An unsigned launcher update cannot request elevation.");
        }

        // The "runas" verb takes effect only with UseShellExecute, so the elevated path goes
        // through the shell while the normal path starts the process directly without a window.
        ProcessStartInfo startInfo = new()
        {
            FileName = currentExe,
            WorkingDirectory = launcherDirectory,
            UseShellExecute = requiresElevation,
            CreateNoWindow = !requiresElevation,
            Verb = requiresElevation ? "runas" : string.Empty,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // The arguments go in this order: the bootstrap switch, this process's ID, the staging
        // directory and the launcher directory.
        startInfo.ArgumentList.Add(LauncherUpdateWorker.BootstrapSwitch);
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
        startInfo.ArgumentList.Add(staging);
        startInfo.ArgumentList.Add(launcherDirectory);
        return Process.Start(startInfo) ?? throw new InvalidOperationException("Failed to start the launcher update bootstrap.");
    }

    /// <summary>
    /// Creates a uniquely named file with CreateNew and DeleteOnClose, and treats access-denied or
    /// IO errors as not writable. The delete in finally covers a probe that closing did not remove.
    /// </summary>
    private static bool CanWriteDirectory(string directory)
    {
        string probe = Path.Combine(directory, $".garleno-write-{Guid.NewGuid():N}.tmp");
        try
        {
            using FileStream _ = new(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1,
                FileOptions.DeleteOnClose);
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }
        finally
        {
            ShellActions.TryDelete(probe);
        }
    }

    /// <summary>
    /// Staging directories and temp worker folders are removed when their last write time is over
    /// one day old, while worker copies in the install directory are removed regardless of age.
    /// </summary>
    public static void CleanupStaleArtifacts()
    {
        DateTime cutoff = DateTime.UtcNow.AddDays(-1);
        CleanupChildren(LauncherPaths.Updates, cutoff);
        CleanupChildren(Path.Combine(Path.GetTempPath(), "GarleNo", "update-workers"), cutoff);
        CleanupWorkerCopies(AppContext.BaseDirectory);
    }

    /// <summary>
    /// Any exception from enumeration or deletion is swallowed here, so this cleanup never throws.
    /// </summary>
    internal static void CleanupWorkerCopies(string root)
    {
        try
        {
            foreach (string workerPath in Directory.EnumerateFiles(root, ".garleno-update-worker-*.exe", SearchOption.TopDirectoryOnly))
            {
                ShellActions.TryDelete(workerPath);
            }
        }
        catch
        {
            // The copied worker is never the live launcher executable.
        }
    }

    /// <summary>
    /// Entries written within the cutoff are skipped, and each entry is deleted in its own try so
    /// one locked item does not stop the rest.
    /// </summary>
    private static void CleanupChildren(string root, DateTime cutoff)
    {
        try
        {
            if (!Directory.Exists(root))
            {
                return;
            }

            foreach (string child in Directory.EnumerateFileSystemEntries(root))
            {
                try
                {
                    // File.GetLastWriteTimeUtc also works on directories and returns the
                    // directory's own timestamp.
                    if (File.GetLastWriteTimeUtc(child) >= cutoff)
                    {
                        continue;
                    }

                    if (Directory.Exists(child))
                    {
                        Directory.Delete(child, recursive: true);
                    }
                    else
                    {
                        File.Delete(child);
                    }
                }
                catch
                {
                    // Best effort: cleanup cannot interfere with app startup.
                }
            }
        }
        catch
        {
            // Best effort: cleanup cannot interfere with app startup.
        }
    }

    /// <summary>
    /// Streams the response into a new file and enforces the declared size three ways: against
    /// Content-Length when it is sent, on every chunk, and on the final total.
    /// </summary>
    private static async Task DownloadPackageAsync(
        HttpClient http,
        Uri packageUri,
        string destination,
        long expectedSize,
        IProgress<int>? downloaded,
        CancellationToken ct)
    {
        using HttpResponseMessage response = await http.GetSecureAsync(packageUri, HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.Content.Headers.ContentLength is { } contentLength
            && contentLength != expectedSize)
        {
            throw new InvalidDataException($"Launcher update package size mismatch: expected {expectedSize}, received {contentLength}.");
        }

        // CreateNew fails if the file already exists, and a fresh staging directory rules that
        // out.
        await using FileStream output = new(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, StreamDefaults.BufferSize,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        await using Stream input = await response.Content.ReadAsStreamAsync(ct);
        byte[] buffer = new byte[StreamDefaults.BufferSize];
        long received = 0;
        int percent = -1;
        using CancellationTokenSource stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        while (true)
        {
            stall.CancelAfter(StallTimeout);
            int read;
            try
            {
                read = await input.ReadAsync(buffer, stall.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new IOException($"The launcher update stopped receiving data for {StallTimeout.TotalSeconds:F0} seconds.");
            }
            finally
            {
                stall.CancelAfter(Timeout.InfiniteTimeSpan);
            }
            if (read <= 0)
            {
                break;
            }

            received += read;
            // When no Content-Length is sent, this per-chunk check stops an oversized stream
            // before the extra bytes are written.
            if (received > expectedSize)
            {
                throw new InvalidDataException("The launcher update package exceeded its declared size.");
            }
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
            // Example: 50 of 200 bytes gives 25. The value is reported only when it changes, so
            // there are at most 101 reports.
            int nextPercent = (int)(received * 100 / expectedSize);
            if (nextPercent != percent)
            {
                percent = nextPercent;
                downloaded?.Report(nextPercent);
            }
        }

        // Catches a stream that ends early when no Content-Length was sent.
        if (received != expectedSize)
        {
            throw new InvalidDataException($"Launcher update package size mismatch: expected {expectedSize}, received {received}.");
        }
    }

    /// <summary>
    /// Extracts only the entries named in the validated list and removes each from the expected
    /// set, so duplicates and missing files are detected. Every written file's size and hash are
    /// verified.
    /// </summary>
    private static async Task ExtractPayloadAsync(
        string packagePath,
        string payloadDirectory,
        LauncherUpdateFile[] files,
        CancellationToken ct)
    {
        Dictionary<string, LauncherUpdateFile> expected = files
            .ToDictionary(file => file.Path, StringComparer.OrdinalIgnoreCase);

        using ZipArchive archive = ZipFile.OpenRead(packagePath);
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Entry names go through the same normalization as manifest paths, so unsafe names
            // fail before anything is written and lookups use the same form.
            string relativePath = LauncherUpdatePolicy.NormalizeRelativePath(entry.FullName);
            // An entry whose Name is empty is a directory entry, and it is allowed only when some
            // expected file lies under it.
            if (string.IsNullOrEmpty(entry.Name))
            {
                if (!expected.Keys.Any(path => path.StartsWith(relativePath + "/", StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidDataException("Unexpected directory in launcher update: " + entry.FullName);
                }
                continue;
            }

            // Remove both matches the entry and consumes it, so a second archive entry with the
            // same path fails as unexpected.
            if (!expected.Remove(relativePath, out LauncherUpdateFile? expectedFile))
            {
                throw new InvalidDataException("Unexpected file in launcher update: " + entry.FullName);
            }
            // The archive's declared uncompressed length is checked before extraction, and
            // VerifyFileAsync later checks the bytes actually written.
            if (entry.Length != expectedFile.Size)
            {
                throw new InvalidDataException("Size mismatch for staged file: " + relativePath);
            }

            // ResolveUnderRoot repeats the containment check on the final absolute path.
            string destination = LauncherUpdatePolicy.ResolveUnderRoot(payloadDirectory, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            await using (Stream input = entry.Open())
            await using (FileStream output = new(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, StreamDefaults.BufferSize,
                FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                await input.CopyToAsync(output, ct);
            }

            await VerifyFileAsync(destination, expectedFile.Size, expectedFile.Sha256, ct);
            // When a publisher thumbprint is configured, the executable also has its signature
            // checked against it.
            if (relativePath.Equals(LauncherUpdatePolicy.LauncherExecutableName, StringComparison.OrdinalIgnoreCase)
                && LauncherDefaults.PublisherCertificateThumbprint is { Length: > 0 } thumbprint)
            {
                LauncherSignatureVerifier.Verify(destination, thumbprint);
            }
        }

        // Any expected file that never appeared in the archive fails the staging.
        if (expected.Count > 0)
        {
            throw new InvalidDataException("Launcher update package is missing: " + string.Join(", ", expected.Keys));
        }
    }

    /// <summary>
    /// Checks the length first, so a wrong-size file is rejected without hashing.
    /// Convert.ToHexString produces uppercase hex, and how it compares with the expected string is
    /// left to HashExtensions.SameHash.
    /// </summary>
    internal static async Task VerifyFileAsync(string path, long expectedSize, string expectedSha256, CancellationToken ct)
    {
        FileInfo info = new(path);
        if (info.Length != expectedSize)
        {
            throw new InvalidDataException("Size mismatch for " + Path.GetFileName(path) + ".");
        }

        await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, StreamDefaults.BufferSize,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        byte[] hash = await SHA256.HashDataAsync(stream, ct);
        string actual = Convert.ToHexString(hash);
        if (!HashExtensions.SameHash(actual, expectedSha256))
        {
            throw new InvalidDataException("SHA-256 mismatch for " + Path.GetFileName(path) + ".");
        }
    }

    internal static void VerifyExecutableVersion(string path, Version expectedVersion)
    {
        FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(path);
        Version actual = LauncherUpdatePolicy.ParseVersion(fileVersion.FileVersion ?? string.Empty);
        if (!string.Equals(actual.ToString(3), expectedVersion.ToString(3), StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"Launcher payload version {actual.ToString(3)} does not match manifest {expectedVersion.ToString(3)}.");
        }
    }

    /// <summary>
    /// Swallows every failure, so a cleanup error never replaces the exception being rethrown.
    /// </summary>
    internal static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch
        {
            // Leaving a stale staging folder is safer than masking the original failure.
        }
    }
}

/// <summary>
/// Deserialized from the manifest JSON with camelCase names. The defaults are empty, so a missing
/// Version, Sha256, Size or Files fails the later checks.
/// </summary>
public sealed class LauncherUpdateManifest
{
    public string Version { get; init; } = string.Empty;
    public string PackageUrl { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
    public long Size { get; init; }
    public LauncherUpdateFile[] Files { get; init; } = Array.Empty<LauncherUpdateFile>();
}

/// <summary>
/// One allowed payload entry, holding a forward-slash relative path, the expected SHA-256 hex and
/// the byte size.
/// </summary>
public sealed class LauncherUpdateFile
{
    public string Path { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
    public long Size { get; init; }
}

/// <summary>
/// Written as update-plan.json in the staging directory for the apply worker, recording the staged
/// version and the validated file list.
/// </summary>
internal sealed class LauncherApplyPlan
{
    public string Version { get; init; } = string.Empty;
    public LauncherUpdateFile[] Files { get; init; } = Array.Empty<LauncherUpdateFile>();
}
