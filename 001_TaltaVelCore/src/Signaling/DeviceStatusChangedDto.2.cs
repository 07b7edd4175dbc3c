using System;

namespace TaltaVel.Core.Signaling;

// ----- Presence -----

public sealed record DeviceStatusChangedDto(
    Guid DeviceId,
    long DeviceNumber,
    bool IsOnline,
    DateTimeOffset At);
