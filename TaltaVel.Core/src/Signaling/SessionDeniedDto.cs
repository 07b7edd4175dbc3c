/*
 * A refused session request, carrying the session id and a text reason.
 */
using MessagePack;

namespace TaltaVel.Core.Signaling;

[MessagePackObject]
public sealed record SessionDeniedDto(
    [property: Key(0)] Guid SessionId,
    [property: Key(1)] string Reason);
