using System.Security.Cryptography;

namespace TaltaVel.Client.Core;

/// <summary>
/// Small secrets, one file per name under a directory, protected with DPAPI for the current
/// Windows user: another account, or another machine, cannot read them.
/// </summary>
public sealed class DpapiSecretStore
{
    private readonly string _directory;

    public DpapiSecretStore(string directory)
    {
        _directory = directory;
    }

    /// <summary>The secret saved under this name, or null when there is none.</summary>
    public async Task<byte[]?> LoadAsync(string name)
    {
        var path = PathOf(name);
        if (!File.Exists(path))
        {
            return null;
        }
        var protectedBytes = await File.ReadAllBytesAsync(path);
        return ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
    }

    /// <summary>Written before this returns: AuthService does not await the save.</summary>
    public Task SaveAsync(string name, byte[] secret)
    {
        Directory.CreateDirectory(_directory);
        File.WriteAllBytes(PathOf(name), ProtectedData.Protect(secret, null, DataProtectionScope.CurrentUser));
        return Task.CompletedTask;
    }

    /// <summary>Removes the secret; nothing happens when there is none.</summary>
    public void Delete(string name)
    {
        if (File.Exists(PathOf(name)))
        {
            File.Delete(PathOf(name));
        }
    }

    private string PathOf(string name) => Path.Combine(_directory, name + ".bin");
}
