using System.Runtime.CompilerServices;

namespace TaltaVel.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// Before any test: LocalApplicationData (XDG_DATA_HOME) becomes a fresh temporary folder, so
    /// the viewer's and host's saved state never mixes with the user's or another run's.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        var folder = Directory.CreateTempSubdirectory("taltavel-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try
            {
                Directory.Delete(folder, recursive: true);
            }
            catch (IOException)
            {
            }
        };
    }
}

/// <summary>
/// Tests that use the saved state under LocalApplicationData (AuthService.DataDirectory: guest name,
/// remembered refresh token) join this collection, so they run one at a time.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class DataDirectoryCollection
{
    public const string Name = "DataDirectory";
}
