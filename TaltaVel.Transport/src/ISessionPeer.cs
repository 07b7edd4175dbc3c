using TaltaVel.Core.Signaling;

namespace TaltaVel.Transport;

/// <summary>
/// The session's peer, whichever way it is carried: <see cref="WebRtcPeer"/> (direct or TURN) or
/// <see cref="RelayPeer"/> (the signaling hub).
/// </summary>
public interface ISessionPeer : IDisposable
{
    PeerState State { get; }
    event Action<PeerState>? StateChanged;
    Task<PeerChannel> ControlChannel { get; }
    Task<PeerChannel> InputChannel { get; }
    Task<PeerChannel> FileChannel { get; }
    Task<bool> Connected { get; }
    /// <summary>True when <see cref="SendVideoFrame"/> will carry frames.</summary>
    bool IsVideoReady { get; }
    /// <summary>What binds the access proof to this transport: the DTLS fingerprints, or the relay's
    /// ephemeral-key bindings.</summary>
    string? LocalBinding { get; }
    string? RemoteBinding { get; }
    ConnectionPath DetectConnectionPath();
    /// <param name="durationRtpUnits">RTP clock ticks for this frame.</param>
    void SendVideoFrame(uint durationRtpUnits, byte[] encodedFrame);
    void RequestKeyFrame();
    /// <summary>The other side asked for a key frame.</summary>
    event Action? KeyFrameRequested;
    event Action<uint, byte[]>? VideoFrameReceived;
    void Close(string? reason);
}
