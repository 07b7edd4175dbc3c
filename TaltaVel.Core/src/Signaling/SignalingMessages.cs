using MessagePack;
using TaltaVel.Core.Protocol;

namespace TaltaVel.Core.Signaling;

/// <summary>
/// Host announces readiness to the signaling server.
/// </summary>
[MessagePackObject]
public sealed record HostPresence(
    [property: Key(0)] string AgentVersion,
    [property: Key(1)] string OsVersion,
    [property: Key(2)] string MachineName,
    [property: Key(3)] bool UnattendedAvailable);

/// <summary>
/// Viewer requests a session with a specific device number.
/// </summary>
[MessagePackObject]
public sealed record SessionRequest(
    [property: Key(0)] long DeviceNumber,
    [property: Key(1)] SessionMode Mode,
    [property: Key(2)] SessionPermissions RequestedPermissions);

/// <summary>
/// Signaling server's reply to a viewer's session request.
/// </summary>
[MessagePackObject]
public sealed record SessionRequestResult(
    [property: Key(0)] Guid SessionId,
    [property: Key(1)] string Status,
    [property: Key(2)] string? DeviceAlias,
    [property: Key(3)] bool HostOnline,
    [property: Key(4)] string? Error);

/// <summary>
/// Host's accept/reject for an inbound session request.
/// </summary>
[MessagePackObject]
public sealed record SessionResponse(
    [property: Key(0)] Guid SessionId,
    [property: Key(1)] bool Accepted,
    [property: Key(2)] string? Reason);

/// <summary>
/// Opaque WebRTC signal payload (offer, answer, or ICE candidate).
/// </summary>
[MessagePackObject]
public sealed record SignalEnvelope(
    [property: Key(0)] Guid SessionId,
    [property: Key(1)] SignalKind Kind,
    [property: Key(2)] string Payload,
    [property: Key(3)] string Signature);

/// <summary>
/// Host notification that a peer connection became active.
/// </summary>
[MessagePackObject]
public sealed record ConnectedReport(
    [property: Key(0)] Guid SessionId,
    [property: Key(1)] ConnectionPath Path);

/// <summary>
/// Lifecycle event reported for a session.
/// </summary>
[MessagePackObject]
public sealed record SessionEventReport(
    [property: Key(0)] Guid SessionId,
    [property: Key(1)] SessionEventType EventType,
    [property: Key(2)] string? Details);

/// <summary>
/// Request to end an active or pending session.
/// </summary>
[MessagePackObject]
public sealed record EndSessionRequest(
    [property: Key(0)] Guid SessionId,
    [property: Key(1)] string? Reason);
