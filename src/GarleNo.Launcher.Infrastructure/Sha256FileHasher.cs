/*
 * Hashes a file with SHA-256 over the stream Sha256Hex.Open gives and returns the digest as
 * uppercase hex.
 */
using System.Security.Cryptography;
using GarleNo.Launcher.Core.Abstractions;
using GarleNo.Launcher.Core.Hashing;

namespace GarleNo.Launcher.Infrastructure;

public sealed class Sha256FileHasher : IFileHasher
{
    public async Task<string> ComputeSha256Async(string filePath, CancellationToken ct = default)
    {
        await using var stream = Sha256Hex.Open(filePath);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, ct));
    }
}
