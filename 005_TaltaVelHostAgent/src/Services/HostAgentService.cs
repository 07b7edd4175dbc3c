using TaltaVel.Client.Core;
using TaltaVel.Core.Protocol;

namespace TaltaVel.Host.Agent.Services;

/// <summary>Agent tunables.</summary>
public sealed class HostAgentOptions
{
    public string ServerUrl { get; set; } = "https://localhost:7001/";
    public int MaxFps { get; set; } = 30;
    public int InitialKbps { get; set; } = 4000;
    public string? FileTransferRoot { get; set; }
}

/// <summary>One open session the host can see and end.</summary>
public sealed record ActiveSessionInfo(
    Guid SessionId,
    string TechnicianName,
    SessionMode Mode,
    DateTime StartedUtc,
    HostSessionEngine Engine);
