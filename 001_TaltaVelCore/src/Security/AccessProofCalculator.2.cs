using System.Security.Cryptography;
using System.Text;

namespace TaltaVel.Core.Security;

/// <summary>
/// Obliczanie i weryfikacja dowodu dostępu.
///
/// Dla udostępnienia hasłem:
///   klucz = PBKDF2(haslo, salt=utf8("taltavel:" + nrUrzadzenia),
///                  iteracje=600000, HMAC-SHA256, 32 bajty).
/// Sól zawiera numer urządzenia, dzięki czemu wynik nie może posłużyć do
/// precomputacji dla innych urządzeń.
///
/// Proofy (HMAC-SHA256) wiążą nonce obu stron, fingerprinty obu kluczy oraz rolę
/// (viewer / host). Porównanie jest stałoczasowe.
/// </summary>
public static class AccessProofCalculator
{
    public const int Iterations = 600_000;
    private const int KeyLength = 32;

    private static readonly byte[] ViewerLabel = Encoding.ASCII.GetBytes("nc-access-v1");
    private static readonly byte[] HostLabel = Encoding.ASCII.GetBytes("nc-access-host-v1");

    /// <summary>Klucz roboczy z hasła; sól zawiera numer urządzenia (brak precomputacji).</summary>
    public static byte[] DeriveKey(string password, long deviceNumber)
    {
        ArgumentException.ThrowIfNullOrEmpty(password);
        var salt = Encoding.UTF8.GetBytes($"taltavel:{deviceNumber}");
        var normalized = Encoding.UTF8.GetBytes(password.Normalize(NormalizationForm.FormKC));
        return Rfc2898DeriveBytes.Pbkdf2(normalized, salt, Iterations, HashAlgorithmName.SHA256, KeyLength);
    }

    /// <summary>Proof viewera wiążący klucz, nonce obu stron i fingerprinty obu kluczy z etykietą roli viewera.</summary>
    public static byte[] ComputeViewerProof(byte[] key, byte[] viewerNonce, byte[] hostNonce,
        string viewerFingerprint, string hostFingerprint)
        => Compute(key, ViewerLabel, viewerNonce, hostNonce, viewerFingerprint, hostFingerprint);

    /// <summary>Proof hosta — te same dane z etykietą roli hosta.</summary>
    public static byte[] ComputeHostProof(byte[] key, byte[] viewerNonce, byte[] hostNonce,
        string viewerFingerprint, string hostFingerprint)
        => Compute(key, HostLabel, viewerNonce, hostNonce, viewerFingerprint, hostFingerprint);

    /// <summary>Porównanie stałoczasowe.</summary>
    public static bool Verify(byte[] expected, byte[] actual)
        => actual is not null && expected.Length == actual.Length
           && CryptographicOperations.FixedTimeEquals(expected, actual);

    private static byte[] Compute(byte[] key, byte[] label, byte[] nonceV, byte[] nonceH,
        string fpV, string fpH)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(nonceV);
        ArgumentNullException.ThrowIfNull(nonceH);

        var fpVBytes = Encoding.ASCII.GetBytes(NormalizeFingerprint(fpV));
        var fpHBytes = Encoding.ASCII.GetBytes(NormalizeFingerprint(fpH));

        using var hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, key);
        hmac.AppendData(label);
        hmac.AppendData(nonceV);
        hmac.AppendData(nonceH);
        hmac.AppendData(fpVBytes);
        hmac.AppendData([0x00]);   // rozdzielnik \0 zabezpiecza przed niejednoznacznością
        hmac.AppendData(fpHBytes);
        return hmac.GetHashAndReset();
    }

    /// <summary>Normalizacja: przycięcie, pojedyncze spacje, małe litery.</summary>
    public static string NormalizeFingerprint(string fp)
        => string.Join(' ', (fp ?? string.Empty).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .ToLowerInvariant();

    /// <summary>Losowy nonce (32 B).</summary>
    public static byte[] NewNonce() => RandomNumberGenerator.GetBytes(KeyLength);
}
