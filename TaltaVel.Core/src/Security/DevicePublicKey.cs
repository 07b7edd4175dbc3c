/*
 * Checks ECDSA signatures and SPKI blobs, accepting only 256-bit keys, and reports malformed input
 * as false instead of throwing. It also turns an SPKI into a lowercase hex SHA-256 fingerprint
 * that can be shown in colon-separated groups.
 */
using System.Linq;
using System.Security.Cryptography;

namespace TaltaVel.Core.Security;

/// <summary>
/// Verifies P-256 signatures against SPKI-encoded device public keys and computes their
/// hex-of-SHA-256-SPKI fingerprints.
/// </summary>
public static class DevicePublicKey
{
    public static bool Verify(ReadOnlySpan<byte> spki, ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(spki, out _);
            // The KeySize check rejects a key of any other size even if its signature would
            // verify. A failed SPKI import lands in the catch below.
            return ecdsa.KeySize == 256
                && ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    public static bool IsValidSpki(ReadOnlySpan<byte> spki)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(spki, out var bytesRead);
            // bytesRead must equal the input length, so trailing bytes after an otherwise valid
            // SPKI make it invalid.
            return bytesRead == spki.Length && ecdsa.KeySize == 256;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    public static string Fingerprint(ReadOnlySpan<byte> spki)
    {
        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(spki, hash);
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// Example: 64 hex characters give 16 groups such as "ab12:cd34:…"; any characters past the
    /// last full group of four are dropped.
    /// </summary>
    public static string FormatFingerprint(string hex)
        => string.Join(':', Enumerable.Range(0, hex.Length / 4).Select(i => hex.Substring(i * 4, 4)));
}
