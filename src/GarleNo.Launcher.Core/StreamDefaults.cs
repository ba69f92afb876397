namespace GarleNo.Launcher.Core;

/// <summary>
/// Launcher-wide streaming buffer sizes.
/// </summary>
public static class StreamDefaults
{
    /// <summary>
    /// Just under 85,000 bytes, so buffers stay off the large object heap.
    /// </summary>
    public const int BufferSize = 81920;          // 80 KiB
    public const int HashBufferSize = 1024 * 1024; // 1 MiB
}
