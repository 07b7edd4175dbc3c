namespace TaltaVel.Host.Agent.Services;

/// <summary>
/// Connection state of the Host Agent.
/// </summary>
public enum AgentStatus
{
    /// <summary>
    /// First member, so it is the default value.
    /// </summary>
    NotEnrolled,
    Connecting,
    Online,
    Offline,
    Error
}
