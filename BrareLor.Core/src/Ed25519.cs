/*
 * Signs and verifies messages with Ed25519, holding curve points as two-element BigInteger arrays
 * in [x, y] order. GetPublicKey and Sign hash the 32-byte seed with SHA-512, clamp its first half
 * into the secret scalar a and multiply the base point. Sign also hashes the second half with the
 * message to get the nonce r, hashes R, A and the message into k, and returns R followed by s = r
 * + k·a mod L. Verify recomputes k from the same bytes and checks that s·B equals R + k·A. Points
 * and scalars cross the API as 32-byte little-endian strings, and no state is shared between
 * calls.
 */
using System.Numerics;
using System.Security.Cryptography;

namespace BrareLor.Core;

/// <summary>
/// Minimal Ed25519 signing and verification (RFC 8032) for license keys, built on
/// <see cref="BigInteger"/> arithmetic.
/// </summary>
public static class Ed25519
{
    public const int PublicKeySize = 32;
    public const int PrivateKeySize = 32;
    public const int SignatureSize = 64;

    /// <summary>
    /// Q is the modulus for every coordinate operation, while L is the modulus for scalars: it
    /// reduces hashes and bounds s in Verify.
    /// </summary>
    private static readonly BigInteger Q = BigInteger.Pow(2, 255) - 19;
    private static readonly BigInteger L = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
    private static readonly BigInteger D = BigInteger.Parse("37095705934669439343138083508754565189542113879843219016388785533085940283555");
    private static readonly BigInteger I = BigInteger.Parse("19681161376707505956807079304988542015446066515923890162744021073123829784752");
    private static readonly BigInteger By = BigInteger.Parse("46316835694926478169428394003475163141307993866256225615783033603165251855960");
    private static readonly BigInteger Bx = BigInteger.Parse("15112221349535400772501151409588531511454012693041857206046113283949847762202");
    /// <summary>
    /// Every public key, every R and the s·B term in Verify are multiples of this [x, y] point.
    /// </summary>
    private static readonly BigInteger[] BasePoint = [Bx, By];

    /// <summary>Derives the public key that corresponds to a 32-byte private key.</summary>
    public static byte[] GetPublicKey(byte[] privateKey)
    {
        GuardArg.ThrowIfNull(privateKey);
        if (privateKey.Length != PrivateKeySize)
            throw new ArgumentException($"Private key must be {PrivateKeySize} bytes.", nameof(privateKey));
        BigInteger a = ClampScalar(Sha512(privateKey));
        return EncodePoint(ScalarMultiply(BasePoint, a));
    }

    /// <summary>Generates a fresh 32-byte seed suitable for Ed25519 signing.</summary>
    public static byte[] GenerateKey()
    {
        byte[] seed = new byte[PrivateKeySize];
        FillRandom(seed);
        return seed;
    }

    /// <summary>Produces a 64-byte detached signature over the given message.</summary>
    public static byte[] Sign(byte[] message, byte[] privateKey)
    {
        GuardArg.ThrowIfNull(message);
        GuardArg.ThrowIfNull(privateKey);
        if (privateKey.Length != PrivateKeySize)
            throw new ArgumentException($"Private key must be {PrivateKeySize} bytes.", nameof(privateKey));

        byte[] h = Sha512(privateKey);
        BigInteger a = ClampScalar(h);
        byte[] A = EncodePoint(ScalarMultiply(BasePoint, a));
        var prefix = new byte[PrivateKeySize];
        // The upper 32 bytes of the seed hash form the prefix that, hashed with the message, makes
        // r deterministic, so one key and message always yield the same signature.
        Buffer.BlockCopy(h, PrivateKeySize, prefix, 0, PrivateKeySize);

        BigInteger r = HashToScalar(Concat(prefix, message));
        byte[] R = EncodePoint(ScalarMultiply(BasePoint, r));
        // Verify hashes the same R, A, message concatenation; changing the order here breaks every
        // check.
        BigInteger k = HashToScalar(Concat(R, A, message));
        BigInteger s = Mod(r + k * a, L);

        return Concat(R, EncodeScalar(s));
    }

    /// <summary>Verifies a detached signature. Any tampering or malformed input returns false.</summary>
    public static bool Verify(byte[] message, byte[] signature, byte[] publicKey)
    {
        if (message == null || signature == null || publicKey == null)
            return false;
        if (signature.Length != SignatureSize || publicKey.Length != PublicKeySize)
            return false;

        try
        {
            var r = new byte[32];
            var sBytes = new byte[32];
            Buffer.BlockCopy(signature, 0, r, 0, 32);
            Buffer.BlockCopy(signature, 32, sBytes, 0, 32);
            BigInteger s = DecodeScalar(sBytes);
            // Rejecting s at or above L keeps s + L from passing as a second encoding of the same
            // signature.
            if (s >= L)
                return false;

            BigInteger[]? A = DecodePoint(publicKey);
            BigInteger[]? R = DecodePoint(r);
            if (A == null || R == null)
                return false;

            // The raw received r and publicKey bytes are hashed, matching the encoded R and A that
            // Sign hashed.
            BigInteger k = HashToScalar(Concat(r, publicKey, message));
            BigInteger[] left = ScalarMultiply(BasePoint, s);
            BigInteger[] right = Edwards(R, ScalarMultiply(A, k));
            return left[0] == right[0] && left[1] == right[1];
        }
        catch (Exception)
        {
            // Any exception during decoding or arithmetic becomes false, so Verify never throws on
            // malformed input.
            return false;
        }
    }

    private static BigInteger ClampScalar(byte[] hash)
    {
        var a = new byte[32];
        Buffer.BlockCopy(hash, 0, a, 0, 32);
        // Clearing the low three bits makes the scalar a multiple of 8; the next two lines clear
        // bit 255 and set bit 254. Example: a[0]=0xFF becomes 0xF8, a[31]=0x00 becomes 0x40.
        a[0] &= 248;
        a[31] &= 127;
        a[31] |= 64;
        return DecodeScalar(a);
    }

    private static BigInteger HashToScalar(byte[] data)
    {
        // The 64-byte digest is read as a 512-bit unsigned integer, then reduced below L.
        BigInteger h = DecodeLittleEndian(Sha512(data));
        return Mod(h, L);
    }

    private static BigInteger[] Edwards(BigInteger[] p, BigInteger[] q)
    {
        BigInteger x1 = p[0], y1 = p[1], x2 = q[0], y2 = q[1];
        // The product d·x1·x2·y1·y2 is reduced after each multiply so intermediates stay near the
        // size of Q.
        BigInteger dxxyy = D * x1 * x2 % Q * y1 % Q * y2 % Q;
        BigInteger x3 = (x1 * y2 + x2 * y1) % Q * Inverse(BigInteger.One + dxxyy) % Q;
        BigInteger y3 = (y1 * y2 + x1 * x2) % Q * Inverse(BigInteger.One - dxxyy) % Q;
        // BigInteger % keeps the dividend's sign, so Mod maps negative results back into [0, Q).
        return [Mod(x3, Q), Mod(y3, Q)];
    }

    private static BigInteger[] ScalarMultiply(BigInteger[] point, BigInteger scalar)
    {
        // Zero returns the identity (0, 1). Recursive double-and-add: 5 → 2 → 1 → 0 gives
        // identity, then P, then 2P, then 4P + P = 5P.
        if (scalar.IsZero)
            return [BigInteger.Zero, BigInteger.One];
        BigInteger[] half = ScalarMultiply(point, scalar / 2);
        half = Edwards(half, half);
        return scalar.IsEven ? half : Edwards(half, point);
    }

    private static byte[] EncodePoint(BigInteger[] point)
    {
        // The y coordinate fills the low 255 bits; the top bit of byte 31 carries x's parity.
        byte[] encoded = ToUnsignedLittleEndian(point[1]);
        var result = new byte[32];
        Buffer.BlockCopy(encoded, 0, result, 0, Math.Min(encoded.Length, 32));
        if (!point[0].IsEven)
            result[31] |= 0x80;
        return result;
    }

    private static BigInteger[]? DecodePoint(byte[] data)
    {
        // Masking off the top bit leaves y; the bit itself selects which root of x is used.
        var value = DecodeLittleEndian(data) & ((BigInteger.One << 255) - 1);
        BigInteger? recovered = RecoverX(value);
        if (recovered == null)
            return null;

        BigInteger x = recovered.Value;
        bool targetBitOne = (data[31] & 0x80) != 0;
        // If the recovered root's parity disagrees with the sign bit, the other root Q − x is
        // taken.
        if (x.IsEven == targetBitOne)
            x = Q - x;

        var point = new[] { x, value };
        return IsOnCurve(point) ? point : null;
    }

    private static BigInteger? RecoverX(BigInteger y)
    {
        BigInteger ySquared = y * y % Q;
        BigInteger numerator = Mod(ySquared - BigInteger.One, Q);
        BigInteger denominator = Mod(D * ySquared + BigInteger.One, Q);
        // x² = (y² − 1) / (d·y² + 1) mod Q.
        BigInteger xSquared = numerator * Inverse(denominator) % Q;

        // The (Q + 3)/8 power gives a root candidate; if its square misses, it is multiplied by I;
        // if that still misses, no x exists and null is returned.
        BigInteger exponent = (Q + 3) / 8;
        BigInteger x = BigInteger.ModPow(xSquared, exponent, Q);
        if (Mod(x * x - xSquared, Q) != 0)
            x = x * I % Q;

        return Mod(x * x - xSquared, Q) == 0 ? Mod(x, Q) : null;
    }

    private static bool IsOnCurve(BigInteger[] point)
    {
        BigInteger x = point[0], y = point[1];
        BigInteger xx = x * x % Q, yy = y * y % Q;
        // Tests −x² + y² = 1 + d·x²·y² mod Q.
        return Mod(yy - xx - 1 - D * xx % Q * yy % Q, Q).IsZero;
    }

    private static BigInteger Inverse(BigInteger value) =>
        BigInteger.ModPow(Mod(value, Q), Q - 2, Q);

    private static BigInteger DecodeScalar(byte[] data) =>
        DecodeLittleEndian(data);

    private static byte[] EncodeScalar(BigInteger value)
    {
        byte[] result = ToUnsignedLittleEndian(value);
        var buffer = new byte[32];
        Buffer.BlockCopy(result, 0, buffer, 0, Math.Min(result.Length, 32));
        return buffer;
    }

    private static BigInteger DecodeLittleEndian(byte[] data) => FromUnsignedLittleEndian(data);

    private static BigInteger Mod(BigInteger value, BigInteger modulus)
    {
        // Example: -3 % 7 is -3, so the result is -3 + 7 = 4.
        BigInteger r = value % modulus;
        return r.Sign >= 0 ? r : r + modulus;
    }

    private static byte[] Concat(params byte[][] arrays)
    {
        int total = 0;
        foreach (byte[] a in arrays) total += a.Length;
        var result = new byte[total];
        int offset = 0;
        foreach (byte[] a in arrays)
        {
            Buffer.BlockCopy(a, 0, result, offset, a.Length);
            offset += a.Length;
        }
        return result;
    }

    private static byte[] Sha512(byte[] data)
    {
        using SHA512 sha = SHA512.Create();
        return sha.ComputeHash(data);
    }

    private static void FillRandom(byte[] buffer)
    {
        using var rng = new RNGCryptoServiceProvider();
        rng.GetBytes(buffer);
    }

    /// <summary>Encodes a BigInteger as little-endian bytes without the trailing zero sign byte.</summary>
    private static byte[] ToUnsignedLittleEndian(BigInteger value)
    {
        // ToByteArray is little-endian two's complement, adding a 0x00 byte when the top byte's
        // high bit is set; that byte is trimmed here, and the length check keeps zero as one byte.
        byte[] result = value.ToByteArray();
        if (result.Length > 1 && result[result.Length - 1] == 0)
        {
            var trimmed = new byte[result.Length - 1];
            Buffer.BlockCopy(result, 0, trimmed, 0, trimmed.Length);
            return trimmed;
        }
        return result;
    }

    /// <summary>Decodes unsigned little-endian bytes into a non-negative BigInteger.</summary>
    private static BigInteger FromUnsignedLittleEndian(byte[] data)
    {
        // The extra zero high byte forces a non-negative read: {0xFF} alone would be −1, {0xFF,
        // 0x00} is 255.
        var extended = new byte[data.Length + 1];
        Buffer.BlockCopy(data, 0, extended, 0, data.Length);
        return new BigInteger(extended);
    }
}
