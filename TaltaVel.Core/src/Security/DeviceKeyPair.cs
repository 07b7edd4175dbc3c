/*
 * Wraps one ECDSA key that is either created on P-256 or restored from PKCS#8 bytes. It exports
 * the private key, the public SPKI and the SPKI-derived fingerprint, and signs with SHA-256 in DER
 * signature form.
 */
using System.Security.Cryptography;

namespace TaltaVel.Core.Security;

/// <summary>P-256 ECDSA keypair. ECDSA instead of Ed25519: .NET's BCL doesn't implement
/// Ed25519.</summary>
public sealed class DeviceKeyPair : IDisposable
{
    private readonly ECDsa _key;

    private DeviceKeyPair(ECDsa key) => _key = key;

    public static DeviceKeyPair Generate() => new(ECDsa.Create(ECCurve.NamedCurves.nistP256));

    public static DeviceKeyPair FromPkcs8(ReadOnlySpan<byte> pkcs8)
    {
        var ecdsa = ECDsa.Create();
        // The imported bytes set the key and its curve; the ECDsa created just above carries no
        // chosen key until this call.
        ecdsa.ImportPkcs8PrivateKey(pkcs8, out _);
        return new DeviceKeyPair(ecdsa);
    }

    public byte[] ExportPkcs8() => _key.ExportPkcs8PrivateKey();

    public byte[] ExportPublicKeySpki() => _key.ExportSubjectPublicKeyInfo();

    public string PublicKeyFingerprint => DevicePublicKey.Fingerprint(ExportPublicKeySpki());

    public byte[] Sign(ReadOnlySpan<byte> data)
        => _key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);

    /// <summary>
    /// Disposing frees the underlying key, so the pair must not be used afterwards.
    /// </summary>
    public void Dispose() => _key.Dispose();
}
