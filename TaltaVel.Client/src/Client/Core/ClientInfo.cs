using System.Reflection;

namespace TaltaVel.Client.Core;

/// <summary>
/// What this client is: the version of the running program, read from the entry assembly
/// as <see cref="TaltaVel.Core.Protocol.ClientUserAgent"/> does.
/// </summary>
public sealed class ClientInfo
{
    /// <summary>"major.minor.patch"; 0.0.0 when the entry assembly has no version.</summary>
    public string Version { get; } = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
}
