using System.Security.Cryptography;
using System.Text;

namespace TaltaVel.Core.Security;

/// <summary>Viewer and host swap single-use P-256 ECDH ephemerals, signed with their long-term
/// device keys over the session and both ephemerals. This binds the relayed stream to a verified
/// device key and yields keys the relay server never holds. P-256 is used because .NET's BCL has
/// no X25519 class; it keeps the agreement on the same curve as the device key.</summary>
public static class RelayHandshake
{
    /// <summary>
    /// This label covers the signed payload only; KeyInfoLabel keeps the key schedule distinct from
    /// it.
    /// </summary>
    private static readonly byte[] Label = Encoding.ASCII.GetBytes("nc-relay-v1");
    /// <summary>The key schedule gets its own label, separate from the signed payload's.</summary>
    private static readonly byte[] KeyInfoLabel = Encoding.ASCII.GetBytes("nc-relay-keys-v1");

    /// <summary>A fresh single-use ephemeral for one relayed session. Forward secrecy: only this
    /// process holds the private half, so a later device-key compromise can't be rewound.</summary>
    public static ECDiffieHellman NewEphemeral() => ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>True only when the bytes are exactly one P-256 SubjectPublicKeyInfo; false for an
    /// empty field or garbage.</summary>
    public static bool IsValidEphemeral(ReadOnlySpan<byte> spki)
    {
        try
        {
            using var ecdh = ECDiffieHellman.Create();
            ecdh.ImportSubjectPublicKeyInfo(spki, out var bytesRead);
            // The same checks as DevicePublicKey.IsValidSpki: no trailing bytes, and a 256-bit
            // key.
            return bytesRead == spki.Length && ecdh.KeySize == 256;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>The signed bytes: label, session ID, viewer ephemeral, a zero separator, host
    /// ephemeral.</summary>
    public static byte[] BuildPayload(Guid sessionId, ReadOnlySpan<byte> viewerEphemeral, ReadOnlySpan<byte> hostEphemeral)
    {
        // Layout: 11-byte label, 16-byte session GUID, viewer SPKI, zero byte, host SPKI. With two
        // 91-byte P-256 SPKIs this is 11+16+91+1+91 = 210 bytes.
        var payload = new byte[Label.Length + 16 + viewerEphemeral.Length + 1 + hostEphemeral.Length];
        var span = payload.AsSpan();
        Label.CopyTo(span);
        // Guid.TryWriteBytes uses .NET's GUID byte order. Both sides must write it the same way or
        // the signature fails.
        sessionId.TryWriteBytes(span[Label.Length..]);
        viewerEphemeral.CopyTo(span[(Label.Length + 16)..]);
        // The separator stops bytes from shifting between the two ephemerals without changing the
        // payload.
        span[Label.Length + 16 + viewerEphemeral.Length] = 0; // separator
        hostEphemeral.CopyTo(span[(Label.Length + 16 + viewerEphemeral.Length + 1)..]);
        return payload;
    }

    public static string Sign(DeviceKeyPair deviceKey, Guid sessionId, ReadOnlySpan<byte> viewerEphemeral, ReadOnlySpan<byte> hostEphemeral)
    {
        ArgumentNullException.ThrowIfNull(deviceKey);
        return Convert.ToBase64String(deviceKey.Sign(BuildPayload(sessionId, viewerEphemeral, hostEphemeral)));
    }

    /// <summary>False for an empty signature (a host that predates the binding) or garbage base64.</summary>
    public static bool Verify(
        ReadOnlySpan<byte> hostPublicKeySpki,
        Guid sessionId,
        ReadOnlySpan<byte> viewerEphemeral,
        ReadOnlySpan<byte> hostEphemeral,
        string signatureBase64)
    {
        // Returns false before decoding, so an empty signature never reaches the verifier.
        if (string.IsNullOrEmpty(signatureBase64)) return false;
        byte[] sig;
        try { sig = Convert.FromBase64String(signatureBase64); }
        catch (FormatException) { return false; }
        return DevicePublicKey.Verify(hostPublicKeySpki, BuildPayload(sessionId, viewerEphemeral, hostEphemeral), sig);
    }

    /// <summary>Both sides run the same HKDF over the shared secret, salted with a hash of both
    /// ephemerals and bound to the session, and split the output into one key per direction.</summary>
    public static RelayKeys DeriveKeys(ECDiffieHellman mine, ReadOnlySpan<byte> peerEphemeral, Guid sessionId, ReadOnlySpan<byte> viewerEphemeral, ReadOnlySpan<byte> hostEphemeral)
    {
        ArgumentNullException.ThrowIfNull(mine);
        using var peer = ECDiffieHellman.Create();
        // Throws CryptographicException on malformed bytes; IsValidEphemeral is the non-throwing
        // check.
        peer.ImportSubjectPublicKeyInfo(peerEphemeral, out _);
        var shared = mine.DeriveRawSecretAgreement(peer.PublicKey);
        try
        {
            // The order is always viewer then host, whichever side calls, so both derive the same
            // salt.
            var transcript = new byte[viewerEphemeral.Length + hostEphemeral.Length];
            viewerEphemeral.CopyTo(transcript);
            hostEphemeral.CopyTo(transcript.AsSpan(viewerEphemeral.Length));
            var salt = SHA256.HashData(transcript);
            var info = new byte[KeyInfoLabel.Length + 16];
            KeyInfoLabel.CopyTo(info, 0);
            sessionId.TryWriteBytes(info.AsSpan(KeyInfoLabel.Length));
            // 64 bytes: the first 32 become the viewer-to-host key and the last 32 the
            // host-to-viewer key.
            var okm = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, outputLength: 64, salt, info);
            var keys = new RelayKeys(okm[..32], okm[32..]);
            CryptographicOperations.ZeroMemory(okm); // the split keys are copies; wipe the combined output
            return keys;
        }
        finally
        {
            // The shared secret is wiped even when HKDF or the split throws.
            CryptographicOperations.ZeroMemory(shared);
        }
    }

    /// <summary>The session binding the hello carries: "relay " followed by the hex SHA-256 of the
    /// ephemeral.</summary>
    public static string Binding(ReadOnlySpan<byte> ephemeralSpki)
        => "relay " + Convert.ToHexStringLower(SHA256.HashData(ephemeralSpki));
}

/// <summary>Per-direction keys derived for a relayed session.</summary>
public sealed record RelayKeys(byte[] ViewerToHost, byte[] HostToViewer);
