namespace TaltaVel.Client.Core;

/// <summary>
/// Small secrets, one file per name under a directory, protected for the current user: with DPAPI
/// in the net10.0-windows build (DpapiSecretStore.Windows.cs), in the net10.0 build with the stand-in
/// under stubs/.
/// </summary>
public sealed partial class DpapiSecretStore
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
        return Unprotect(await File.ReadAllBytesAsync(path));
    }

    /// <summary>Written before this returns: AuthService does not await the save.</summary>
    public Task SaveAsync(string name, byte[] secret)
    {
        var protectedBytes = Protect(secret);
        Directory.CreateDirectory(_directory);
        File.WriteAllBytes(PathOf(name), protectedBytes);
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
