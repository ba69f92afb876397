/*
 * Computes a file's SHA-256 digest asynchronously, returning it as a string.
 */
namespace GarleNo.Launcher.Core.Abstractions;

public interface IFileHasher
{
    Task<string> ComputeSha256Async(string filePath, CancellationToken ct = default);
}
