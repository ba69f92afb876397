/*
 * Keeps a single device token in a file, encrypted with DPAPI for the current user and written
 * through AtomicFile.Write. Load gives null when the file is missing, cannot be read or decrypted,
 * or holds anything but a valid token.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using GarleNo.Launcher.Core;
using GarleNo.Launcher.Core.Abstractions;

namespace GarleNo.Launcher.Infrastructure;

[SupportedOSPlatform("windows")]
public sealed class DpapiDeviceTokenStore : IDeviceTokenStore
{
    const int TokenLength = 64;

    readonly string _path;

    public DpapiDeviceTokenStore(string? path = null)
    {
        _path = path ?? LauncherPaths.Device;
    }

    public string? Load()
    {
        if (!File.Exists(_path))
            return null;

        try
        {
            var value = Encoding.ASCII.GetString(ProtectedData.Unprotect(File.ReadAllBytes(_path), null, DataProtectionScope.CurrentUser));
            return IsToken(value) ? value : null;
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Save(string token)
    {
        // An invalid token is dropped without error, and a token equal to the stored one is not
        // rewritten.
        if (!IsToken(token) || token == Load())
            return;

        AtomicFile.Write(_path, ProtectedData.Protect(Encoding.ASCII.GetBytes(token), null, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// A valid token is exactly 64 ASCII hex digits, in either case.
    /// </summary>
    static bool IsToken(string? value) => value is not null
        && value.Length == TokenLength
        && value.All(char.IsAsciiHexDigit);
}
