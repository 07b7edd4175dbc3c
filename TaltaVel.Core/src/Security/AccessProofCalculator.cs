using System.Security.Cryptography;
using System.Text;

namespace TaltaVel.Core.Security;

/// <summary>
/// HMAC-SHA256 access proof bound to both nonces and both peers' key fingerprints, so a proof
/// captured in one session cannot be replayed in another. Passwords are PBKDF2-derived into a
/// 256-bit key.
/// </summary>
public static class AccessProofCalculator
{
    public const int Iterations = 600_000; // OWASP 2023 guidance for PBKDF2-SHA256
    private const int KeyLength = 32;

    /// <summary>
    /// The two labels make the viewer's and the host's proofs differ for the same key, nonces and
    /// fingerprints, so neither side can echo the other's proof back as its own.
    /// </summary>
    private static readonly byte[] ViewerLabel = Encoding.ASCII.GetBytes("nc-access-v1");
    private static readonly byte[] HostLabel = Encoding.ASCII.GetBytes("nc-access-host-v1");

    public static byte[] DeriveKey(string password, long deviceNumber)
    {
        // A null password throws ArgumentNullException and an empty one throws ArgumentException,
        // both before any hashing.
        ArgumentException.ThrowIfNullOrEmpty(password);
        // Per-device salt: a password cracked against one device's table entry gives no
        // advantage against any other device.
        var salt = Encoding.UTF8.GetBytes($"taltavel:{deviceNumber}");
        // FormKC folds compatibility forms such as full-width digits into their plain form, so
        // passwords that look the same derive the same 32-byte key.
        return Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password.Normalize(NormalizationForm.FormKC)),
            salt,
            Iterations,
            HashAlgorithmName.SHA256,
            KeyLength);
    }

    public static byte[] ComputeViewerProof(
        byte[] key, byte[] viewerNonce, byte[] hostNonce, string viewerFingerprint, string hostFingerprint)
        => Compute(key, ViewerLabel, viewerNonce, hostNonce, viewerFingerprint, hostFingerprint);

    public static byte[] ComputeHostProof(
        byte[] key, byte[] viewerNonce, byte[] hostNonce, string viewerFingerprint, string hostFingerprint)
        => Compute(key, HostLabel, viewerNonce, hostNonce, viewerFingerprint, hostFingerprint);

    /// <summary>
    /// Constant-time comparison, null-safe: a malformed client may omit the proof field, so both
    /// sides treat a null/absent proof as a mismatch instead of letting CryptographicOperations
    /// (which also ArgumentException-throws on unequal lengths) crash the connection handler.
    /// </summary>
    public static bool Verify(byte[] expected, byte[]? actual)
        => actual is not null && expected.Length == actual.Length && CryptographicOperations.FixedTimeEquals(expected, actual);

    private static byte[] Compute(
        byte[] key, byte[] label, byte[] nonceV, byte[] nonceH, string fpV, string fpH)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(nonceV);
        ArgumentNullException.ThrowIfNull(nonceH);
        // Normalize so the same key yields the same proof regardless of the host's fingerprint casing.
        var fpVBytes = Encoding.ASCII.GetBytes(NormalizeFingerprint(fpV));
        var fpHBytes = Encoding.ASCII.GetBytes(NormalizeFingerprint(fpH));
        using var hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, key);
        hmac.AppendData(label);
        hmac.AppendData(nonceV);
        hmac.AppendData(nonceH);
        hmac.AppendData(fpVBytes);
        // The zero byte fixes where one fingerprint ends, so "ab"+"c" and "a"+"bc" produce
        // different MACs.
        hmac.AppendData([0]);
        hmac.AppendData(fpHBytes);
        return hmac.GetHashAndReset();
    }

    /// <summary>
    /// Null becomes empty, outer whitespace is trimmed, runs of spaces collapse to one, and the
    /// result is lower-cased: "  AB  CD " gives "ab cd".
    /// </summary>
    public static string NormalizeFingerprint(string fp)
        => string.Join(' ', (fp ?? string.Empty).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();

    /// <summary>
    /// Nonces reuse KeyLength, giving 32 random bytes.
    /// </summary>
    public static byte[] NewNonce() => RandomNumberGenerator.GetBytes(KeyLength);
}
