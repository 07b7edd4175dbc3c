using System.Security.Cryptography;
using System.Text;

namespace TaltaVel.Core.Security;

/// <summary>Signature binding the offer's and answer's DTLS fingerprints to a session, so a relay
/// that rewrites an SDP fingerprint breaks the signature.</summary>
public static class SdpBinding
{
    private static readonly byte[] Label = Encoding.ASCII.GetBytes("nc-sdp-v1");

    public static byte[] BuildPayload(Guid sessionId, string offerFingerprint, string answerFingerprint)
    {
        // Normalizing before signing keeps differences in case or spacing between the two SDPs
        // from breaking the signature.
        var fpV = Encoding.ASCII.GetBytes(AccessProofCalculator.NormalizeFingerprint(offerFingerprint));
        var fpH = Encoding.ASCII.GetBytes(AccessProofCalculator.NormalizeFingerprint(answerFingerprint));
        // Layout: 9-byte label, 16-byte session GUID, offer fingerprint, zero byte, answer
        // fingerprint.
        var payload = new byte[Label.Length + 16 + fpV.Length + 1 + fpH.Length];
        var span = payload.AsSpan();
        Label.CopyTo(span);
        sessionId.TryWriteBytes(span[Label.Length..]);
        fpV.CopyTo(span[(Label.Length + 16)..]);
        // The zero byte fixes the boundary, so characters cannot move from one fingerprint to the
        // other with the payload unchanged.
        span[Label.Length + 16 + fpV.Length] = 0;
        fpH.CopyTo(span[(Label.Length + 16 + fpV.Length + 1)..]);
        return payload;
    }

    public static string Sign(DeviceKeyPair key, Guid sessionId, string offerFingerprint, string answerFingerprint)
    {
        ArgumentNullException.ThrowIfNull(key);
        return Convert.ToBase64String(key.Sign(BuildPayload(sessionId, offerFingerprint, answerFingerprint)));
    }

    /// <summary>False for an empty signature (a host that predates the binding) or garbage base64.</summary>
    public static bool Verify(
        ReadOnlySpan<byte> hostPublicKeySpki,
        Guid sessionId,
        string offerFingerprint,
        string answerFingerprint,
        string signatureBase64)
    {
        // Same empty and bad-base64 handling as RelayHandshake.Verify.
        if (string.IsNullOrEmpty(signatureBase64)) return false;
        byte[] sig;
        try { sig = Convert.FromBase64String(signatureBase64); }
        catch (FormatException) { return false; }
        return DevicePublicKey.Verify(hostPublicKeySpki, BuildPayload(sessionId, offerFingerprint, answerFingerprint), sig);
    }

    /// <summary>The DTLS fingerprint attribute's value from an SDP blob, if present.</summary>
    public static string? ExtractFingerprint(string? sdp)
    {
        if (string.IsNullOrEmpty(sdp)) return null;
        // Splitting on LF and trimming CR handles both LF and CRLF line endings.
        foreach (var line in sdp.Split('\n'))
        {
            var trimmed = line.TrimEnd('\r');
            // The first fingerprint line wins and later ones are ignored. The hash name stays in
            // the value: "sha-256 AB:CD" becomes "sha-256 ab:cd".
            if (trimmed.StartsWith("a=fingerprint:", StringComparison.OrdinalIgnoreCase))
                return AccessProofCalculator.NormalizeFingerprint(trimmed["a=fingerprint:".Length..]);
        }
        return null;
    }
}
