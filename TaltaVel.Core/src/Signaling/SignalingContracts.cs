/*
 * Shared names for the signaling hub: its route, the method names clients invoke and the event
 * names the server sends. It also holds enums for signal kinds and for the connection path a
 * session used. Most names come from nameof, so the string equals the constant's own identifier.
 */
namespace TaltaVel.Core.Signaling;

/// <summary>Which transport a peer connection actually used.</summary>
public enum ConnectionPath
{
    Unknown,
    Direct,
    Relay,
    /// <summary>WebRTC through a TURN server (not the hub relay).</summary>
    TurnRelay,
}

/// <summary>Hub method and event names.</summary>
public static class SignalingHubContract
{
    public const string Route = "/hubs/signaling";

    // Client → server
    public const string RegisterOnline = nameof(RegisterOnline);
    public const string RequestSession = nameof(RequestSession);
    public const string RespondToSessionRequest = nameof(RespondToSessionRequest);
    public const string Signal = nameof(Signal);
    public const string ReportConnected = nameof(ReportConnected);
    public const string ReportSessionEvent = nameof(ReportSessionEvent);
    public const string EndSession = nameof(EndSession);
    public const string Heartbeat = nameof(Heartbeat);
    public const string WatchDevices = nameof(WatchDevices);

    // Server → client events
    public const string IncomingSessionRequest = nameof(IncomingSessionRequest);
    public const string SessionAccepted = nameof(SessionAccepted);
    public const string SessionDenied = nameof(SessionDenied);
    public const string SessionReady = nameof(SessionReady);
    /// <summary>
    /// OnSignal uses nameof(Signal), so its value is "Signal", the same string as the client method
    /// Signal.
    /// </summary>
    public const string OnSignal = nameof(Signal);
    public const string SessionEnded = nameof(SessionEnded);
    public const string DeviceStatusChanged = nameof(DeviceStatusChanged);
}

public enum SignalKind
{
    Offer,
    Answer,
    IceCandidate,
}
