using System.Security.Cryptography;

namespace TaltaVel.Core.Security;

/// <summary>
/// Para kluczy tożsamości urządzenia (ECDSA P-256).
/// </summary>
public sealed class DeviceKeyPair : IDisposable
{
    private readonly ECDsa _key;

    private DeviceKeyPair(ECDsa key) => _key = key;

    /// <summary>Generowanie nowej pary P-256.</summary>
    public static DeviceKeyPair Generate() => new(ECDsa.Create(ECCurve.NamedCurves.nistP256));

    public static DeviceKeyPair FromPkcs8(ReadOnlySpan<byte> pkcs8)
    {
        var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(pkcs8, out _);
        return new DeviceKeyPair(key);
    }

    /// <summary>Klucz prywatny w PKCS#8 DER.</summary>
    public byte[] ExportPkcs8() => _key.ExportPkcs8PrivateKey();

    /// <summary>Klucz publiczny jako X.509 SubjectPublicKeyInfo.</summary>
    public byte[] ExportPublicKeySpki() => _key.ExportSubjectPublicKeyInfo();

    /// <summary>SHA-256 nad SPKI w postaci <c>hex</c>.</summary>
    public string PublicKeyFingerprint => DevicePublicKey.Fingerprint(ExportPublicKeySpki());

    public byte[] Sign(ReadOnlySpan<byte> data)
        => _key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);

    public void Dispose() => _key.Dispose();
}
