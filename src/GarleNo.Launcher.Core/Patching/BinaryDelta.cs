using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using GarleNo.Launcher.Core.Hashing;

namespace GarleNo.Launcher.Core.Patching;

// Gzipped delta ("NNDELTA1"): a sequence of 'C' instructions (offset and length of a run copied
// from the old file) and 'D' instructions (length followed by literal bytes of the new file).
// When applying, every run must lie inside the old file and the total output must stay within
// the given limit, so a hostile delta cannot read or write out of bounds.
// The old file is indexed by rolling checksums of its block-aligned 32-byte blocks; the first
// block with a given checksum key is kept.
public static class BinaryDelta
{
    public const string Suffix = ".nndelta";

    private const int Block = 32;
    private const string Corrupt = "Corrupt GarleNo delta.";
    private static ReadOnlySpan<byte> Magic => "NNDELTA1"u8;

    public static byte[]? TryCreate(string basePath, string baseSha256, string newPath, string newSha256)
    {
        // A delta is purely an optimisation: any read failure, memory pressure or overflow
        // falls back to sending the whole file.
        try { return FromFiles(basePath, baseSha256, newPath, newSha256); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or OutOfMemoryException or OverflowException)
        {
            Console.Error.WriteLine($"No delta for {newPath} ({error.Message}); sending the whole file.");
            return null;
        }
    }

    private static byte[]? FromFiles(string basePath, string baseSha256, string newPath, string newSha256)
    {
        if (!File.Exists(basePath)) return null;
        var old = File.ReadAllBytes(basePath);
        // Convert.ToHexString is uppercase, so hashes are compared through SameHash.
        if (!System.Convert.ToHexString(SHA256.HashData(old)).SameHash(baseSha256)) return null;
        var current = File.ReadAllBytes(newPath);
        var delta = Create(old, current);
        // Keep deltas useful only when they are meaningfully smaller than the full file.
        if (delta.Length * 10L > current.Length * 9L) return null;
        // Make sure the delta rebuilds a file with the expected hash.
        if (!System.Convert.ToHexString(SHA256.HashData(Apply(old, delta))).SameHash(newSha256))
        {
            Console.Error.WriteLine($"The delta of {newPath} does not rebuild it; sending the whole file.");
            return null;
        }
        return delta;
    }

    public static byte[] Create(byte[] old, byte[] current)
    {
        var heads = new Dictionary<uint, int>();
        for (var o = 0; o + Block <= old.Length; o += Block) heads.TryAdd(Key(Sums(old, o)), o);

        using var stream = new MemoryStream();
        using (var gzip = new GZipStream(stream, CompressionLevel.SmallestSize, leaveOpen: true))
        using (var writer = new BinaryWriter(gzip))
        {
            writer.Write(Magic);
            var copyStart = 0;
            var pos = 0;
            // Input shorter than one block skips the loop and becomes a single D instruction.
            // Empty input gives just the magic.
            var (roll, sum) = current.Length < Block ? (0u, 0u) : Sums(current, 0);
            while (pos + Block <= current.Length)
            {
                // Keys can collide, so the bytes are compared before a copy is emitted.
                if (heads.TryGetValue(Key((roll, sum)), out var candidate) &&
                    current.AsSpan(pos, Block).SequenceEqual(old.AsSpan(candidate, Block)))
                {
                    var back = 0;
                    while (pos - back > copyStart && candidate - back > 0 && current[pos - back - 1] == old[candidate - back - 1]) back++;
                    var copyTo = pos - back;
                    // Grows the match forwards for as long as both files agree. This can run into
                    // the old file's trailing partial block, which is never indexed itself.
                    var extra = back + Block + current.AsSpan(pos + Block).CommonPrefixLength(old.AsSpan(candidate + Block));
                    WriteData(writer, current, copyStart, copyTo);
                    writer.Write((byte)'C');
                    writer.Write((long)(candidate - back));
                    writer.Write((long)extra);
                    pos = copyStart = copyTo + extra;
                    // The window jumped, so the sums are recomputed rather than rolled.
                    if (pos + Block <= current.Length) (roll, sum) = Sums(current, pos);
                    continue;
                }
                // Stops here because the next roll would read one byte past the end.
                if (pos + Block == current.Length) break;
                var outgoing = current[pos];
                // Arithmetic is modulo 2^32, like Sums. Each remaining byte's weight rises by one,
                // and the incoming byte gets weight 1.
                roll = roll - outgoing + current[pos + Block];
                sum = sum - (uint)Block * outgoing + roll;
                pos++;
            }
            WriteData(writer, current, copyStart, current.Length);
        }
        return stream.ToArray();
    }

    public static byte[] Apply(byte[] old, byte[] delta)
    {
        using var output = new MemoryStream();
        Apply(new MemoryStream(old), new MemoryStream(delta), output, maxLength: int.MaxValue);
        return output.ToArray();
    }

    // Streams the output through the bounds described on the type; `maxLength` bounds what the
    // delta may produce.
    public static void Apply(Stream old, Stream delta, Stream output, long maxLength, CancellationToken ct = default)
    {
        using var gzip = new GZipStream(delta, CompressionMode.Decompress, leaveOpen: true);
        // One shared buffer handles both the delta header read and data copying, and is returned
        // on every path (including cancellation).
        var buf = System.Buffers.ArrayPool<byte>.Shared.Rent(StreamDefaults.BufferSize);
        try
        {
            // A delta shorter than the magic throws EndOfStreamException, not
            // InvalidDataException.
            gzip.ReadExactly(buf, 0, Magic.Length);
            if (!buf.AsSpan(0, Magic.Length).SequenceEqual(Magic)) throw new InvalidDataException("Not a GarleNo delta.");
            var outputLength = 0L;
            int kind;
            while ((kind = gzip.ReadByte()) != -1)
            {
                if (kind is not ('C' or 'D')) throw new InvalidDataException(Corrupt);
                var isRun = kind == 'C';
                var seek = isRun ? ReadInt64(gzip, buf) : 0L;
                var length = ReadInt64(gzip, buf);
                // The limits are checked by subtraction so the sums cannot overflow. old must
                // report its Length and allow seeking.
                if (seek < 0 || length < 0 || length > maxLength - outputLength || isRun && seek > old.Length - length) throw new InvalidDataException(Corrupt);
                var source = isRun ? old : gzip;
                if (isRun) old.Position = seek;
                var remaining = length;
                while (remaining > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    // The cast cannot overflow because the count is capped at the buffer size.
                    var read = source.Read(buf, 0, (int)Math.Min(remaining, buf.Length));
                    // A zero read means the delta or the old stream ended before the promised
                    // length.
                    if (read == 0) throw new InvalidDataException(Corrupt);
                    output.Write(buf, 0, read);
                    remaining -= read;
                }
                outputLength += length;
            }
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(buf);
        }
    }

    private static long ReadInt64(Stream stream, byte[] buffer)
    {
        stream.ReadExactly(buffer, 0, 8);
        // Little-endian, matching what BinaryWriter.Write(long) produces.
        return BinaryPrimitives.ReadInt64LittleEndian(buffer);
    }

    private static (uint Roll, uint Sum) Sums(byte[] data, int offset)
    {
        uint roll = 0, sum = 0;
        for (var i = 0; i < Block; i++) { roll += data[offset + i]; sum += (uint)(Block - i) * data[offset + i]; }
        return (roll, sum);
    }

    /// <summary>
    /// Keeps the low 16 bits of roll and of sum. For example, roll 0x1234 and sum 0xABCD give
    /// 0xABCD1234. Different blocks can share a key.
    /// </summary>
    private static uint Key((uint Roll, uint Sum) sums) => sums.Roll & ushort.MaxValue | sums.Sum << 16;

    private static void WriteData(BinaryWriter writer, byte[] data, int from, int to)
    {
        // Empty ranges write nothing, so no zero-length D instruction is emitted.
        if (to <= from) return;
        writer.Write((byte)'D');
        writer.Write((long)(to - from));
        writer.Write(data, from, to - from);
    }
}
