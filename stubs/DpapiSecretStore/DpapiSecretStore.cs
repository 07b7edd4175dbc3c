// Stand-in for TaltaVel.Client.Core.DpapiSecretStore off Windows, written for this project: DPAPI
// (System.Security.Cryptography.ProtectedData) works only on Windows, so where the build is not on
// Windows this type takes its place. It really encrypts: each secret is sealed with AES-GCM under a
// random 256-bit key kept in the file "secrets.key" in the same directory, which only the current
// user may read (directory 0700, key file 0600).
using System.Security.Cryptography;

// The build takes this file only when it is not on Windows, where the Unix file modes apply.
#pragma warning disable CA1416

namespace TaltaVel.Client.Core;

public sealed class DpapiSecretStore
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly string _directory;

    public DpapiSecretStore(string directory)
    {
        _directory = directory;
    }

    public async Task<byte[]?> LoadAsync(string name)
    {
        var path = PathOf(name);
        if (!File.Exists(path))
        {
            return null;
        }
        // File layout: nonce | tag | ciphertext.
        var sealedBytes = await File.ReadAllBytesAsync(path);
        var secret = new byte[sealedBytes.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(), TagSize);
        aes.Decrypt(sealedBytes.AsSpan(0, NonceSize), sealedBytes.AsSpan(NonceSize + TagSize),
            sealedBytes.AsSpan(NonceSize, TagSize), secret);
        return secret;
    }

    /// <summary>Written before this returns: AuthService does not await the save.</summary>
    public Task SaveAsync(string name, byte[] secret)
    {
        var sealedBytes = new byte[NonceSize + TagSize + secret.Length];
        RandomNumberGenerator.Fill(sealedBytes.AsSpan(0, NonceSize));
        using (var aes = new AesGcm(Key(), TagSize))
        {
            aes.Encrypt(sealedBytes.AsSpan(0, NonceSize), secret, sealedBytes.AsSpan(NonceSize + TagSize),
                sealedBytes.AsSpan(NonceSize, TagSize));
        }
        File.WriteAllBytes(PathOf(name), sealedBytes);
        return Task.CompletedTask;
    }

    public void Delete(string name)
    {
        if (File.Exists(PathOf(name)))
        {
            File.Delete(PathOf(name));
        }
    }

    private string PathOf(string name) => Path.Combine(_directory, name + ".bin");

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
