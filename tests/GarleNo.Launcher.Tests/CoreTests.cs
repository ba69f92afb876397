/*
 * Tests that a binary delta rebuilds the new file, and that ManifestSignature accepts only the
 * exact signed text. BinaryDeltaTests first round-trips a real delta from a seeded buffer and an
 * edited copy. It then builds gzip streams by hand and feeds them to the stream overload of Apply,
 * which must reject each with InvalidDataException. ManifestSignatureTests signs a manifest string
 * with a fresh P-256 key. Only that text, that key and the raw fixed-field signature encoding
 * verify.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using GarleNo.Launcher.Core;
using GarleNo.Launcher.Core.Patching;

namespace GarleNo.Launcher.Tests;

public class BinaryDeltaTests
{
    /// <summary>
    /// Seeded, so each run gives the same bytes, and different seeds give unrelated buffers.
    /// </summary>
    static byte[] Random(int length, int seed)
    {
        var bytes = new byte[length];
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// Lowercase hex SHA-256, the form TryCreate takes its expected hashes in.
    /// </summary>
    static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    [Fact]
    public void A_delta_rebuilds_the_new_file_and_TryCreate_only_keeps_useful_ones()
    {
        var old = Random(100_000, 1);
        var current = old.ToArray();
        // Overwrites 500 bytes at offset 40,000, then appends 300 more. The new file is 100,300
        // bytes with only 800 of them new, so a delta under 5,000 bytes shows the unchanged runs
        // were copied rather than stored.
        Array.Copy(Random(500, 2), 0, current, 40_000, 500);
        current = current.Concat(Random(300, 3)).ToArray();

        var delta = BinaryDelta.Create(old, current);
        Assert.Equal(current, BinaryDelta.Apply(old, delta));
        Assert.True(delta.Length < 5_000);

        using var folder = new TempFolder();
        var oldPath = folder.Write("old.bin", old);
        var newPath = folder.Write("new.bin", current);
        // TryCreate returns null when the delta is refused, hence the ! here, where both hashes
        // are correct.
        var made = BinaryDelta.TryCreate(oldPath, Hash(old), newPath, Hash(current));
        Assert.Equal(current, BinaryDelta.Apply(old, made!));
        // A base that is not the one named, a new file unlike the old one, or a wrong target hash: no delta.
        Assert.Null(BinaryDelta.TryCreate(oldPath, Hash(current), newPath, Hash(current)));
        var unrelated = folder.Write("unrelated.bin", Random(100_000, 4));
        Assert.Null(BinaryDelta.TryCreate(oldPath, Hash(old), unrelated, Hash(File.ReadAllBytes(unrelated))));
        Assert.Null(BinaryDelta.TryCreate(oldPath, Hash(old), newPath, Hash(old)));
        // A missing old file also yields null rather than an exception.
        Assert.Null(BinaryDelta.TryCreate(folder.Path("missing.bin"), Hash(old), newPath, Hash(current)));
    }

    /// <summary>
    /// Writes the magic and then whatever instructions the caller supplies, all inside a gzip
    /// stream, to build a delta file without going through Create.
    /// </summary>
    static byte[] Hostile(Action<BinaryWriter> write, string magic = "NNDELTA1")
    {
        using var stream = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the writer and gzip stream are disposed.
        // Disposing them first flushes the compressed trailer, so ToArray sees a complete stream.
        using (var gzip = new GZipStream(stream, CompressionLevel.Fastest, leaveOpen: true))
        using (var writer = new BinaryWriter(gzip))
        {
            writer.Write(Encoding.ASCII.GetBytes(magic));
            write(writer);
        }
        return stream.ToArray();
    }

    [Fact]
    public void Hostile_deltas_are_refused()
    {
        var old = Random(64, 5);
        // Applies the delta to the 64-byte old file with an output cap, 1,000 by default, and
        // requires InvalidDataException.
        void Refused(byte[] delta, long max = 1_000)
        {
            using var output = new MemoryStream();
            Assert.ThrowsAny<InvalidDataException>(() => BinaryDelta.Apply(new MemoryStream(old), new MemoryStream(delta), output, max));
        }

        // A run past the end of the old file, and one before its start.
        Refused(Hostile(w => { w.Write((byte)'C'); w.Write(10L); w.Write(60L); }));
        // A 'C' copy takes an offset and a length as Int64. Offset 10 with length 60 ends at 70,
        // past the 64 old bytes, and offset -1 starts before byte 0. The next case copies all 64
        // valid bytes, one more than a cap of 63.
        Refused(Hostile(w => { w.Write((byte)'C'); w.Write(-1L); w.Write(4L); }));
        // Output beyond the limit.
        Refused(Hostile(w => { w.Write((byte)'C'); w.Write(0L); w.Write(64L); }), max: 63);
        // Literal data promised but not there, an unknown instruction, the wrong magic.
        Refused(Hostile(w => { w.Write((byte)'D'); w.Write(50L); w.Write(new byte[10]); }));
        Refused(Hostile(w => w.Write((byte)'X')));
        Refused(Hostile(_ => { }, magic: "NOTDELTA"));
    }
}

public class ManifestSignatureTests
{
    [Fact]
    public void A_P256_signature_over_the_manifest_verifies_and_nothing_else_does()
    {
        // Two independent keys: the second checks that a valid signature fails under any other
        // key.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var manifest = "{\"version\":\"1.2.0\",\"entries\":[]}";
        // Raw fixed-field form, base64 encoded, the only encoding accepted.
        var signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(manifest), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

        // A trailing newline on the signature still verifies.
        Assert.True(ManifestSignature.IsValid(manifest, signature + "\n", publicKey));
        // Changing one character of the signed text breaks verification.
        Assert.False(ManifestSignature.IsValid(manifest.Replace("1.2.0", "1.2.1"), signature, publicKey));
        Assert.False(ManifestSignature.IsValid(manifest, signature, Convert.ToBase64String(other.ExportSubjectPublicKeyInfo())));
        // Text that is not base64 or not a key yields false rather than an exception.
        Assert.False(ManifestSignature.IsValid(manifest, signature, "not a key"));
        Assert.False(ManifestSignature.IsValid(manifest, signature, Convert.ToBase64String(new byte[91])));
        Assert.False(ManifestSignature.IsValid(manifest, Convert.ToBase64String(new byte[64]), publicKey));
        // The DER form of the same signature is not the raw r||s the launcher expects.
        var der = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(manifest), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        Assert.False(ManifestSignature.IsValid(manifest, der, publicKey));
        Assert.False(ManifestSignature.IsValid(manifest, "", publicKey));
    }
}
