// Stand-in for DPAPI in TaltaVel.Client.Core.DpapiSecretStore off Windows, written for this project:
// DPAPI (System.Security.Cryptography.ProtectedData) works only on Windows, so the net10.0 build (not
// net10.0-windows) takes this part in place of DpapiSecretStore.Windows.cs. It really encrypts: each
// secret is sealed with AES-GCM under a random 256-bit key kept in the file "secrets.key" in the
// store's directory, which only the current user may read (directory 0700, key file 0600).
using System.Security.Cryptography;

// Only the net10.0 build, which runs off Windows, takes this file: there the Unix file modes apply.
#pragma warning disable CA1416

namespace TaltaVel.Client.Core;

public sealed partial class DpapiSecretStore
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>Layout: nonce | tag | ciphertext.</summary>
    private byte[] Protect(byte[] secret)
    {
        var sealedBytes = new byte[NonceSize + TagSize + secret.Length];
        RandomNumberGenerator.Fill(sealedBytes.AsSpan(0, NonceSize));
        using var aes = new AesGcm(Key(), TagSize);
        aes.Encrypt(sealedBytes.AsSpan(0, NonceSize), secret, sealedBytes.AsSpan(NonceSize + TagSize),
            sealedBytes.AsSpan(NonceSize, TagSize));
        return sealedBytes;
    }

    private byte[] Unprotect(byte[] sealedBytes)
    {
        var secret = new byte[sealedBytes.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(), TagSize);
        aes.Decrypt(sealedBytes.AsSpan(0, NonceSize), sealedBytes.AsSpan(NonceSize + TagSize),
            sealedBytes.AsSpan(NonceSize, TagSize), secret);
        return secret;
    }

    /// <summary>The user's key, made on first use.</summary>
    private byte[] Key()
    {
        var path = Path.Combine(_directory, "secrets.key");
        if (File.Exists(path))
        {
            return File.ReadAllBytes(path);
        }
        Directory.CreateDirectory(_directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var key = RandomNumberGenerator.GetBytes(32);
        using var file = new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        });
        file.Write(key);
        return key;
    }
}
