// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into builds off
// Windows so that DpapiTokenStore and DpapiDeviceTokenStore run there. It does not encrypt: it wraps
// the bytes in a marked envelope and refuses anything it did not wrap, as DPAPI refuses a blob of
// another user. Windows builds use the real package.
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

public static class ProtectedData
{
    static readonly byte[] Marker = Encoding.ASCII.GetBytes("DPAPI-STAND-IN:" + Environment.UserName + ":");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        [.. Marker, .. userData];

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        encryptedData.AsSpan().StartsWith(Marker)
            ? encryptedData[Marker.Length..]
            : throw new CryptographicException("The data was not protected for this user.");
}
