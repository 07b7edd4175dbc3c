using System.Text.Json;

namespace TaltaVel.Host.Capture;

/// <summary>
/// What the host agent keeps between runs, in state.json: the device's identity at its server. The
/// standalone viewer reads the numeric DeviceNumber from it. Secrets (device key, server credential,
/// unattended password key) are not here but in the agent's secret store.
/// </summary>
public sealed class HostAgentState
{
    public const string FileName = "state.json";
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>LocalApplicationData/TaltaVel/Host: the state file, the secrets and the logs/ folder.</summary>
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaltaVel", "Host");

    public Guid? DeviceId { get; set; }
    public long? DeviceNumber { get; set; }
    public string? ServerUrl { get; set; }
    public string? Alias { get; set; }

    /// <summary>The saved state, or an empty one when there is none yet.</summary>
    public static HostAgentState Load(string directory)
    {
        var path = Path.Combine(directory, FileName);
        return File.Exists(path) ? JsonSerializer.Deserialize<HostAgentState>(File.ReadAllText(path)) ?? new() : new();
    }

    public void Save(string directory)
    {
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, FileName), JsonSerializer.Serialize(this, Indented));
    }
}
