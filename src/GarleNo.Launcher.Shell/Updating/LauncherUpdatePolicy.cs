/*
 * Holds the validation rules that the launcher self-update applies to versions, URLs, file lists,
 * relative paths and SHA-256 strings, and each check throws InvalidDataException on failure
 * instead of returning a flag. The update service parses manifest versions with ParseVersion and
 * gates remote URLs through EnsureSecureRemoteUri. It fetches through GetSecureAsync, which checks
 * the scheme again on the URL the response actually came from. ValidateFiles builds the normalized
 * file list that extraction and the apply plan key on, and ResolveUnderRoot keeps each of those
 * relative paths inside a target directory.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace GarleNo.Launcher.Shell.Updating;

internal static class LauncherUpdatePolicy
{
    /// <summary>
    /// The only file name an update may list, and ValidateFiles also requires it to be present and
    /// non-empty.
    /// </summary>
    public const string LauncherExecutableName = "LordaDor.exe";
    /// <summary>
    /// Caps the downloaded package at 512 MiB, which the service checks against the size the
    /// manifest declares.
    /// </summary>
    public const long MaxPackageBytes = 512L * 1024 * 1024;
    /// <summary>
    /// Caps the summed sizes of all listed files at 1 GiB, which bounds what extraction can write.
    /// </summary>
    private const long MaxExpandedBytes = 1024L * 1024 * 1024;

    /// <summary>
    /// Accepts tags such as "v1.2.3-beta": trimming, stripping leading v characters and cutting at
    /// the first hyphen leaves "1.2.3". Version.TryParse needs at least two numeric parts, so "v7"
    /// is rejected.
    /// </summary>
    public static Version ParseVersion(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidDataException("The launcher version is missing.");
        }

        string normalized = value.Trim().TrimStart('v', 'V');
        int suffix = normalized.IndexOf('-');
        if (suffix >= 0)
        {
            normalized = normalized[..suffix];
        }
        if (!Version.TryParse(normalized, out Version? version))
        {
            throw new InvalidDataException("Invalid launcher version: " + value);
        }
        return version;
    }

    /// <summary>
    /// Equal versions count as no upgrade, so reinstalling the running version is refused just like
    /// a downgrade.
    /// </summary>
    public static void EnsureUpgrade(Version candidate, Version current)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(current);
        if (candidate <= current)
        {
            throw new InvalidDataException($"Launcher update {candidate} is not newer than the running worker {current}.");
        }
    }

    public static void EnsureSecureRemoteUri(Uri uri)
    {
        if (!uri.IsAbsoluteUri
            || (uri.Scheme != Uri.UriSchemeHttps
                && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)))
        {
            throw new InvalidDataException("Launcher updates require HTTPS (HTTP is allowed only on loopback).");
        }
    }

    /// <summary>
    /// Checks the URL recorded on the response's request message, which after followed redirects is
    /// the final one, so a redirect to a non-loopback HTTP host is rejected. On success the caller
    /// owns the response and must dispose it; on any failure it is disposed here before the
    /// exception is rethrown.
    /// </summary>
    public static async Task<HttpResponseMessage> GetSecureAsync(
        this HttpClient http, Uri uri,
        HttpCompletionOption completion, CancellationToken ct)
    {
        HttpResponseMessage response = await http.GetAsync(uri, completion, ct);
        try
        {
            Uri responseUri = response.RequestMessage?.RequestUri
                ?? throw new InvalidDataException($"The response URL of {uri} is unavailable.");
            EnsureSecureRemoteUri(responseUri);
            response.EnsureSuccessStatusCode();
            return response;
        }
        catch
        {
            response.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Buffers the whole body before reading it, which suits the small manifest and signature
    /// texts.
    /// </summary>
    public static async Task<string> GetSecureStringAsync(
        this HttpClient http, Uri uri, CancellationToken ct)
    {
        using HttpResponseMessage response = await http.GetSecureAsync(
            uri, HttpCompletionOption.ResponseContentRead, ct);
        return await response.Content.ReadAsStringAsync(ct);
    }

    /// <summary>
    /// Throws on the first bad entry and returns fresh copies that carry normalized paths, so
    /// callers key on the forward-slash form. The owned-path check admits only the launcher
    /// executable and the duplicate check ignores case, so an accepted list holds exactly that one
    /// entry.
    /// </summary>
    public static LauncherUpdateFile[] ValidateFiles(LauncherUpdateFile[]? files)
    {
        if (files is null || files.Length is 0)
        {
            throw new InvalidDataException("The launcher update file allowlist is empty.");
        }

        List<LauncherUpdateFile> validated = new(files.Length);
        HashSet<string> paths = new(StringComparer.OrdinalIgnoreCase);
        long expandedBytes = 0;
        foreach (LauncherUpdateFile file in files)
        {
            string path = NormalizeRelativePath(file.Path);
            if (!IsLauncherOwnedPath(path))
            {
                throw new InvalidDataException("The update is not allowed to replace: " + file.Path);
            }
            if (!paths.Add(path))
            {
                throw new InvalidDataException("Duplicate launcher update path: " + path);
            }
            // A negative size is rejected before it is added, so it cannot lower the running
            // total, which is compared after each addition.
            if (file.Size < 0 || (expandedBytes += file.Size) > MaxExpandedBytes)
            {
                throw new InvalidDataException("The launcher update expands beyond the allowed size.");
            }
            if (path.Equals(LauncherExecutableName, StringComparison.OrdinalIgnoreCase)
                && file.Size is 0)
            {
                throw new InvalidDataException("LordaDor.exe cannot be empty.");
            }
            ValidateSha256(file.Sha256, path);
            validated.Add(new LauncherUpdateFile
            {
                Path = path,
                Sha256 = file.Sha256,
                Size = file.Size
            });
        }

        // The set uses the ordinal ignore-case comparer, so "lordador.exe" also satisfies this
        // check.
        if (!paths.Contains(LauncherExecutableName))
        {
            throw new InvalidDataException("The update package must contain LordaDor.exe.");
        }
        return [.. validated];
    }

    /// <summary>
    /// Example: "dir\app.exe/" becomes "dir/app.exe". Rooted paths are rejected, as is anything
    /// containing a colon such as "C:x", and any empty, "." or ".." segment such as "a//b" or
    /// "../x".
    /// </summary>
    public static string NormalizeRelativePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidDataException("The update contains an empty path.");
        }

        string normalized = path.Replace('\\', '/').TrimEnd('/');
        if (normalized.Length is 0 || normalized.StartsWith('/') || normalized.Contains(':')
            || normalized.Split('/').Any(segment => segment is "" or "." or ".."))
        {
            throw new InvalidDataException("Unsafe launcher update path: " + path);
        }

        return normalized;
    }

    /// <summary>
    /// The root gets exactly one trailing separator before the prefix test, so a root of C:\stage
    /// does not accept C:\stage2\file. GetFullPath first collapses any dot segments in the
    /// candidate.
    /// </summary>
    public static string ResolveUnderRoot(string root, string relativePath)
    {
        string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string candidate = Path.GetFullPath(Path.Combine(fullRoot, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        if (!candidate.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Update path escapes its target directory: " + relativePath);
        }
        return candidate;
    }

    /// <summary>
    /// Only the length and the hex characters are checked, in either case; VerifyFileAsync matches
    /// the hash against real content.
    /// </summary>
    public static void ValidateSha256(string sha256, string label)
    {
        if (sha256.Length != 64 || sha256.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new InvalidDataException("Invalid SHA-256 for " + label + ".");
        }
    }

    /// <summary>
    /// Compares fully resolved paths and ignores case, so relative and absolute forms of the same
    /// file match.
    /// </summary>
    public static bool PathsEqual(string left, string right)
    {
        return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsLauncherOwnedPath(string path)
    {
        return path.Equals(LauncherExecutableName, StringComparison.OrdinalIgnoreCase);
    }
}
