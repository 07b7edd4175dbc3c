namespace TaltaVel.Core.Signaling;

/// <summary>Payload for the server's DeviceStatusChanged push.</summary>
public sealed record DeviceStatusChangedDto(Guid DeviceId, long DeviceNumber, bool IsOnline, DateTimeOffset At);
