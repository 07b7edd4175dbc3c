using TaltaVel.Core.Protocol;

namespace TaltaVel.Client.Core;

/// <summary>What this client is: the version of the running program, as <see cref="ClientUserAgent"/> gives it.</summary>
public sealed class ClientInfo
{
    /// <summary>"major.minor.patch"; 0.0.0 when the entry assembly has no version.</summary>
    public string Version { get; } = ClientUserAgent.Value.Split('/', ' ')[1];
}
