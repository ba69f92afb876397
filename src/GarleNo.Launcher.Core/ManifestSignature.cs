/*
 * Verifies a Base64 ECDSA signature over a manifest string using hand-written P-256 arithmetic on
 * BigInteger. IsValid decodes both inputs, PublicPoint turns the key bytes into a curve point, and
 * Verify checks r and s and computes u1·G + u2·Q through Multiply and Add. Point arithmetic stays
 * in affine coordinates modulo P, with a null Point? standing for the point at infinity, while the
 * scalar math in Verify works modulo N. Bad Base64 in either input yields false instead of an
 * exception.
 */
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace GarleNo.Launcher.Core;

/// <summary>
/// Raw ECDSA P-256 signatures using SHA-256: 32-byte r concatenated with 32-byte s.
/// PKIX P-256 public keys contain the standard x and y coordinates.
/// </summary>
public static class ManifestSignature
{
    public const string Suffix = ".sig";
    private const int FieldBytes = 32;

    public static bool IsValid(string manifest, string signature, string publicKey)
    {
        // Blank signatures fail before any decoding.
        if (string.IsNullOrWhiteSpace(signature)) return false;
        try
        {
            var key = Convert.FromBase64String(publicKey);
            var sig = Convert.FromBase64String(signature.Trim());
            // The signature must be exactly 64 bytes, and the && chain skips hashing when the key
            // cannot be parsed.
            return sig.Length == 64 && PublicPoint(key) is { } q && Verify(SHA256.HashData(Encoding.UTF8.GetBytes(manifest)), sig, q);
        }
        catch (FormatException) { return false; }
    }

    private static Point? PublicPoint(byte[] subjectPublicKeyInfo)
    {
        // The key must be the fixed prefix followed by exactly 64 bytes of x and y.
        if (subjectPublicKeyInfo.Length != P256KeyPrefix.Length + 64 ||
            !subjectPublicKeyInfo.AsSpan(0, P256KeyPrefix.Length).SequenceEqual(P256KeyPrefix)) return null;

        var x = Number(subjectPublicKeyInfo.AsSpan(P256KeyPrefix.Length, FieldBytes));
        var y = Number(subjectPublicKeyInfo.AsSpan(P256KeyPrefix.Length + FieldBytes, FieldBytes));
        // Rejects coordinates outside the field and points that do not satisfy y² = x³ + Ax + B
        // mod P.
        return x < P && y < P && Mod(y * y - (x * x * x + A * x + B)) == 0 ? new Point(x, y) : null;
    }

    private static bool Verify(byte[] hash, byte[] rs, Point q)
    {
        var r = Number(rs.AsSpan(0, FieldBytes));
        var s = Number(rs.AsSpan(FieldBytes, FieldBytes));
        // Both halves must lie in 1..N-1.
        if (r.IsZero || r >= N || s.IsZero || s >= N) return false;

        // Computes the inverse of s modulo the prime N by Fermat's little theorem.
        var w = BigInteger.ModPow(s, N - 2, N);
        var u1 = Number(hash) * w % N;
        var u2 = r * w % N;
        var point = Add(Multiply(G, u1), Multiply(q, u2));
        return point is { } p && p.X % N == r;
    }

    private static Point? Multiply(Point point, BigInteger k)
    {
        // Double-and-add from the lowest bit: for k = 5 (binary 101), result collects point plus
        // 4·point.
        Point? result = null, addend = point;
        while (!k.IsZero)
        {
            if (!k.IsEven) result = Add(result, addend);
            addend = Add(addend, addend);
            k >>= 1;
        }
        return result;
    }

    private static Point? Add(Point? left, Point? right)
    {
        // A null operand is infinity, the identity for addition.
        if (left is not { } a) return right;
        if (right is not { } b) return left;
        if (a.X == b.X)
        {
            // Adding a point to its negation, or doubling a point with y = 0, gives infinity.
            if (a.Y != b.Y || a.Y.IsZero) return null;
            var doubleSlope = (3 * a.X * a.X + A) * Inverse(2 * a.Y);
            var dx = Mod(doubleSlope * doubleSlope - 2 * a.X);
            return new(dx, Mod(doubleSlope * (a.X - dx) - a.Y));
        }
        var slope = (b.Y - a.Y) * Inverse(b.X - a.X);
        var x = Mod(slope * slope - a.X - b.X);
        return new(x, Mod(slope * (a.X - x) - a.Y));
    }

    private static BigInteger Inverse(BigInteger value) => BigInteger.ModPow(Mod(value), P - 2, P);

    private static BigInteger Mod(BigInteger value)
    {
        var result = value % P;
        // BigInteger % keeps the dividend's sign, so -3 becomes P - 3.
        return result.Sign < 0 ? result + P : result;
    }

    /// <summary>
    /// Unsigned parsing keeps a leading byte of 0x80 or more from making the number negative.
    /// </summary>
    private static BigInteger Number(ReadOnlySpan<byte> bigEndian) =>
        new(bigEndian, isUnsigned: true, isBigEndian: true);

    private static BigInteger Number(string hex) => Number(Convert.FromHexString(hex));

    private static readonly byte[] P256KeyPrefix =
        Convert.FromHexString("3059301306072A8648CE3D020106082A8648CE3D03010703420004");
    private static readonly BigInteger P =
        Number("FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF");
    /// <summary>
    /// Equals -3 modulo P.
    /// </summary>
    private static readonly BigInteger A = P - 3;
    private static readonly BigInteger B =
        Number("5AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B");
    private static readonly BigInteger N =
        Number("FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551");
    private static readonly Point G = new(
        Number("6B17D1F2E12C4247F8BCE6E563A440F277037D812DEB33A0F4A13945D898C296"),
        Number("4FE342E2FE1A7F9B8EE7EB4A7C0F9E162BCE33576B315ECECBB6406837BF51F5"));

    private readonly record struct Point(BigInteger X, BigInteger Y);
}
