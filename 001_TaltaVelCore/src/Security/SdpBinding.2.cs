using System;
using System.Text;

namespace TaltaVel.Core.Security;

/// <summary>
/// Host podpisuje fingerprinty oferty i odpowiedzi razem z identyfikatorem sesji.
/// Viewer weryfikuje podpis kluczem publicznym urządzenia.
/// </summary>
public static class SdpBinding
{
    private static readonly byte[] Label = Encoding.ASCII.GetBytes("nc-sdp-v1");

    /// <summary>Bajty do podpisu: etykieta, identyfikator sesji i oba fingerprinty.</summary>
    public static byte[] BuildPayload(Guid sessionId, string offerFingerprint, string answerFingerprint)
    {
        var fpOffer = Encoding.ASCII.GetBytes(AccessProofCalculator.NormalizeFingerprint(offerFingerprint));
        var fpAnswer = Encoding.ASCII.GetBytes(AccessProofCalculator.NormalizeFingerprint(answerFingerprint));

        var payload = new byte[Label.Length + 16 + fpOffer.Length + 1 + fpAnswer.Length];
        var span = payload.AsSpan();
        Label.CopyTo(span);
        sessionId.TryWriteBytes(span[Label.Length..]);
        fpOffer.CopyTo(span[(Label.Length + 16)..]);
        span[Label.Length + 16 + fpOffer.Length] = 0x00;        // separator \0
        fpAnswer.CopyTo(span[(Label.Length + 16 + fpOffer.Length + 1)..]);
        return payload;
    }

    /// <summary>Podpis DER w base64 (<c>HostSignature</c>).</summary>
    public static string Sign(DeviceKeyPair key, Guid sessionId, string offerFingerprint, string answerFingerprint)
    {
        ArgumentNullException.ThrowIfNull(key);
        return Convert.ToBase64String(key.Sign(BuildPayload(sessionId, offerFingerprint, answerFingerprint)));
    }

    /// <summary>Weryfikacja podpisu hosta kluczem publicznym urządzenia.</summary>
    public static bool Verify(ReadOnlySpan<byte> hostPublicKeySpki,
        Guid sessionId, string offerFingerprint, string answerFingerprint, string signatureBase64)
    {
        if (string.IsNullOrEmpty(signatureBase64)) return false;
        byte[] signature;
        try { signature = Convert.FromBase64String(signatureBase64); }
        catch (FormatException) { return false; }
        return DevicePublicKey.Verify(hostPublicKeySpki,
            BuildPayload(sessionId, offerFingerprint, answerFingerprint), signature);
    }

    /// <summary>
    /// Fingerprint z linii <c>a=fingerprint:</c> SDP. Zwraca <c>null</c>, gdy takiej linii nie ma.
    /// </summary>
    public static string? ExtractFingerprint(string? sdp)
    {
        if (string.IsNullOrEmpty(sdp)) return null;
        foreach (var line in sdp.Split('\n'))
        {
            var trimmed = line.TrimEnd('\r');
            if (trimmed.StartsWith("a=fingerprint:", StringComparison.OrdinalIgnoreCase))
                return AccessProofCalculator.NormalizeFingerprint(trimmed["a=fingerprint:".Length..]);
        }
        return null;
    }
}
