/*
 * A notice that a session ended, with the reason and who ended it.
 */
using MessagePack;

namespace TaltaVel.Core.Signaling;

[MessagePackObject]
public sealed record SessionEndedDto(
    [property: Key(0)] Guid SessionId,
    [property: Key(1)] string Reason,
    [property: Key(2)] string EndedBy);
