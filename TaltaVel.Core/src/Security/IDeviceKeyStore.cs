/*
 * Holds a device's public and private key pair and the async contract for loading and saving it.
 * LoadAsync's result is nullable, so callers must handle a missing pair.
 */
namespace TaltaVel.Core.Security;

/// <summary>Device identity key pair.</summary>
public sealed class DeviceKeyPair
{
    public DeviceKeyPair(byte[] publicKey, byte[] privateKey)
    {
        PublicKey = publicKey;
        PrivateKey = privateKey;
    }

    public byte[] PublicKey { get; }
    public byte[] PrivateKey { get; }
}

public interface IDeviceKeyStore
{
    Task<DeviceKeyPair?> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(DeviceKeyPair keyPair, CancellationToken ct = default);
}
