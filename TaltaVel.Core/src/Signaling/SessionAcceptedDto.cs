/*
 * An accepted-session reply: ICE servers, the host public key and its fingerprint, the granted
 * permissions, and the device number and alias.
 */
using MessagePack;
using TaltaVel.Core.Protocol;

namespace TaltaVel.Core.Signaling;

/// <summary>
/// The integer keys fix each field's position in the MessagePack array, so renumbering them breaks
/// compatibility with existing data.
/// </summary>
[MessagePackObject]
public sealed record SessionAcceptedDto(
    [property: Key(0)] Guid SessionId,
    [property: Key(1)] IceServerDto[] IceServers,
    [property: Key(2)] string HostPublicKeySpki,
    [property: Key(3)] string HostKeyFingerprint,
    [property: Key(4)] SessionPermissions GrantedPermissions,
    [property: Key(5)] long DeviceNumber,
    [property: Key(6)] string DeviceAlias);
