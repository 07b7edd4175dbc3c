using System;
using System.Linq;
using System.Security.Cryptography;

namespace TaltaVel.Core.Security;

/// <summary>
/// Weryfikacja klucza publicznego urządzenia i podpisów. Format klucza: X.509 SubjectPublicKeyInfo (P-256, ECDSA).
/// </summary>
public static class DevicePublicKey
{
    /// <summary>Weryfikacja podpisu DER danych kluczem publicznym urządzenia.</summary>
    public static bool Verify(ReadOnlySpan<byte> spki, ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
    {
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(spki, out _);
            if (key.KeySize != 256) return false; // akceptujemy tylko P-256
            return key.VerifyData(data, signature, HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>Sprawdza, czy dane to kompletny SPKI klucza P-256.</summary>
    public static bool IsValidSpki(ReadOnlySpan<byte> spki)
    {
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(spki, out var read);
            return read == spki.Length && key.KeySize == 256;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>SHA-256 nad SPKI; zwraca postać hex (małe litery).</summary>
    public static string Fingerprint(ReadOnlySpan<byte> spki)
    {
        Span<byte> hash = stackalloc byte[SHA256.HashSizeInBytes];
        System.Security.Cryptography.SHA256.HashData(spki, hash);
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>Grupy po cztery znaki rozdzielone dwukropkiem.</summary>
    public static string FormatFingerprint(string hex)
        => string.Join(':', Enumerable.Range(0, hex.Length / 4).Select(i => hex.Substring(i * 4, 4)));
}
