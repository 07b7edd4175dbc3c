/*
 * A notice that a session is ready: ICE servers, granted permissions, the technician's name and
 * the session mode.
 */
using MessagePack;
using TaltaVel.Core.Protocol;

namespace TaltaVel.Core.Signaling;

[MessagePackObject]
public sealed record SessionReadyDto(
    [property: Key(0)] Guid SessionId,
    [property: Key(1)] IceServerDto[] IceServers,
    [property: Key(2)] SessionPermissions GrantedPermissions,
    [property: Key(3)] string TechnicianName,
    [property: Key(4)] SessionMode Mode);
