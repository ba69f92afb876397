using System.Security.Cryptography;
using System.Text;

namespace GarleNo.Launcher.Core.Hashing;

public static class Sha256Hex
{
    /// <summary>A sequential read stream for hashing a game file.</summary>
    public static FileStream Open(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.Read, StreamDefaults.HashBufferSize, FileOptions.SequentialScan);

    /// <summary>Hex SHA-256 of the text's UTF-8 bytes.</summary>
    public static string Of(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
