/*
 * An incoming session request: the technician's name and UPN, the session mode, the requested
 * permissions and when the request expires.
 */
using MessagePack;
using TaltaVel.Core.Protocol;

namespace TaltaVel.Core.Signaling;

[MessagePackObject]
public sealed record IncomingSessionRequestDto(
    [property: Key(0)] Guid SessionId,
    [property: Key(1)] string TechnicianName,
    [property: Key(2)] string TechnicianUpn,
    [property: Key(3)] SessionMode Mode,
    [property: Key(4)] SessionPermissions RequestedPermissions,
    [property: Key(5)] DateTimeOffset ExpiresAt);
