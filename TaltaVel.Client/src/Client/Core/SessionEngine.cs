/*
 * Holds the transport and lifecycle of one session for either side. The constructor subscribes to
 * the shared signaling client, whose events each handler filters by SessionId: ICE candidates go
 * to the WebRTC peer, other signals to OnSignal, and relay frames to an active relay peer, to a
 * viewer's pending handshake reply, or, on a host, to a new relay handshake. Once AttachAsync
 * adopts a peer, control and input bytes are decoded and passed to OnControl and OnInput. Every
 * ending goes through FinishAsync, which completes _ended once; that task also cuts short Await
 * and WaitDirectAsync, and Stopping cancels the subclass's loops.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using TaltaVel.Core.Protocol;
using TaltaVel.Core.Security;
using TaltaVel.Core.Signaling;
using TaltaVel.Transport;

namespace TaltaVel.Client.Core;

/// <summary>
/// What the viewer's and the host's side of one session share: the transport (WebRTC first, the
/// hub relay when WebRTC does not come up), the three channels, and how a session ends. The
/// engines above it talk only to <see cref="ISessionPeer"/>.
/// </summary>
public abstract class SessionEngine : IAsyncDisposable
{
    /// <summary>How long the direct connection may take before both sides switch to the relay.</summary>
    protected static readonly TimeSpan DirectTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Limits each channel wait and the viewer's wait for the relay reply.
    /// </summary>
    protected static readonly TimeSpan StepTimeout = TimeSpan.FromSeconds(30);

    protected readonly Guid SessionId;
    protected readonly SignalingClient Signaling;
    protected readonly ILogger Logger;
    protected readonly IceServerDto[] IceServers;
    /// <summary>
    /// Holds the end reason; the first TrySetResult wins. Continuations run asynchronously so
    /// waiters do not resume inside FinishAsync.
    /// </summary>
    private readonly TaskCompletionSource<string> _ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Cancelled when the session finishes or is disposed.
    /// </summary>
    protected readonly CancellationTokenSource Stopping = new();
    /// <summary>
    /// The current WebRTC peer; set to null when the session switches to the relay.
    /// </summary>
    protected WebRtcPeer? Rtc;
    private RelayPeer? _relay;
    private PeerChannel? _control, _input;
    private PeerChannel? _file;

    protected SessionEngine(Guid sessionId, IceServerDto[] iceServers, SignalingClient signaling, ILogger logger)
    {
        SessionId = sessionId;
        IceServers = iceServers;
        Signaling = signaling;
        Logger = logger;
        // These handlers stay subscribed until DisposeAsync removes them.
        Signaling.SignalReceived += OnSignalEnvelope;
        Signaling.RelayReceived += OnRelayFrame;
        Signaling.SessionEnded += OnHubSessionEnded;
        Signaling.Reconnected += OnHubReplaced;
    }

    /// <summary>The session's peer once a transport is up.</summary>
    protected ISessionPeer? Peer { get; private set; }

    /// <summary>
    /// Unknown until AttachAsync asks the peer which path it took.
    /// </summary>
    public ConnectionPath Path { get; private set; } = ConnectionPath.Unknown;
    public bool IsEnded => _ended.Task.IsCompleted;
    protected Task<string> EndedTask => _ended.Task;
    protected PeerChannel? FileChannel => _file;

    /// <summary>Raised once, with the reason, however the session ends.</summary>
    public event Action<string>? Ended;

    /// <summary>Relay-only ICE policy when every ICE server the session was given is a TURN server.</summary>
    protected WebRtcPeerOptions RtcOptions(PeerRole role) => new()
    {
        Role = role,
        IceServers = IceServers,
        SendVideo = role == PeerRole.Answerer,
        ReceiveVideo = role == PeerRole.Offerer,
        RelayOnly = IceServers.Length > 0 && IceServers.All(s =>
            s.Urls.All(u => u.StartsWith("turn", StringComparison.OrdinalIgnoreCase))),
    };

    protected WebRtcPeer NewRtc(PeerRole role)
    {
        var rtc = new WebRtcPeer(RtcOptions(role), Logger);
        // Local candidates go over the hub with an empty signature.
        rtc.IceCandidateReady += c => Fire(Signaling.SignalAsync(new SignalEnvelope(SessionId, SignalKind.IceCandidate, c, "")));
        rtc.IceStateChanged += s => Report(SessionEventType.IceStateChanged, s);
        // Set here so OnSignalEnvelope routes incoming candidates to this peer.
        Rtc = rtc;
        return rtc;
    }

    /// <summary>Waits for the WebRTC connection; false when it fails or does not come up in time.</summary>
    protected async Task<bool> WaitDirectAsync(WebRtcPeer rtc)
    {
        // Timeout and session end both count as failure; a cancelled delay also completes the
        // race. True only when Connected finished first with true.
        var finished = await Task.WhenAny(rtc.Connected, Task.Delay(DirectTimeout, Stopping.Token), _ended.Task).ConfigureAwait(false);
        return finished == rtc.Connected && rtc.Connected.Result;
    }

    /// <summary>Adopts the transport: its channels, its video and the end of the connection.</summary>
    protected async Task AttachAsync(ISessionPeer peer)
    {
        Peer = peer;
        Path = peer.DetectConnectionPath();
        // Closed, Failed or Disconnected ends the session and notifies the hub.
        peer.StateChanged += s =>
        {
            if (s is PeerState.Closed or PeerState.Failed or PeerState.Disconnected)
                Fire(EndAsync("The connection was lost"));
        };
        peer.VideoFrameReceived += OnVideoFrame;
        peer.KeyFrameRequested += OnKeyFrameRequested;
        // The channels are awaited in order, each up to StepTimeout; a timeout throws
        // TimeoutException and an ending throws InvalidOperationException.
        _control = await Await(peer.ControlChannel, StepTimeout).ConfigureAwait(false);
        _input = await Await(peer.InputChannel, StepTimeout).ConfigureAwait(false);
        _file = await Await(peer.FileChannel, StepTimeout).ConfigureAwait(false);
        // The file channel is not dispatched here; subclasses read it through FileChannel.
        _control.MessageReceived += data => Dispatch(data, OnControl);
        _input.MessageReceived += data => Dispatch(data, OnInput);
        Logger.LogInformation("Session {SessionId} transport up over {Path}", SessionId, Path);
    }

    // ----- relay fallback -----

    /// <summary>The viewer's half: sends its ephemeral over the hub, verifies the host's signed reply.</summary>
    protected async Task<ISessionPeer> StartRelayAsViewerAsync(string hostPublicKeySpki)
    {
        // Once the WebRTC peer is dropped, late ICE candidates are discarded.
        Rtc?.Dispose();
        Rtc = null;
        using var mine = RelayHandshake.NewEphemeral();
        var viewerEphemeral = mine.ExportSubjectPublicKeyInfo();
        // Set before sending so OnRelayFrame routes the host's reply here instead of to the host
        // path.
        _relayReply = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        await Signaling.RelaySendAsync(SessionId, viewerEphemeral).ConfigureAwait(false);
        var reply = await Await(_relayReply.Task, StepTimeout).ConfigureAwait(false);
        // Reply layout: a two-byte big-endian length, the host's ephemeral, then the signature.
        // Example: a 200-byte reply with length 91 yields ephemeral bytes 2 to 92 and a 107-byte
        // signature.
        var length = reply.Length >= 2 ? BinaryPrimitives.ReadUInt16BigEndian(reply) : 0;
        var hostEphemeral = reply.AsSpan(2, Math.Min(length, reply.Length - 2)).ToArray();
        var signature = Convert.ToBase64String(reply.AsSpan(2 + hostEphemeral.Length));
        // Checked against the host's public key, so a relay reply from any other signer is
        // refused.
        if (!RelayHandshake.IsValidEphemeral(hostEphemeral)
            || !RelayHandshake.Verify(Convert.FromBase64String(hostPublicKeySpki), SessionId, viewerEphemeral, hostEphemeral, signature))
        {
            throw new CryptographicException("The host's relay handshake signature did not verify.");
        }
        // Both sides derive keys from the session id and the two ephemerals in viewer-then-host
        // order.
        var keys = RelayHandshake.DeriveKeys(mine, hostEphemeral, SessionId, viewerEphemeral, hostEphemeral);
        return _relay = NewRelay(true, keys, viewerEphemeral, hostEphemeral);
    }

    /// <summary>The host's half: answers the viewer's ephemeral with its own, signed with the device key.</summary>
    private async Task StartRelayAsHostAsync(byte[] viewerEphemeral)
    {
        // An invalid ephemeral, or no device key, leaves the frame unanswered.
        if (!RelayHandshake.IsValidEphemeral(viewerEphemeral) || HostKey is null) return;
        Rtc?.Dispose();
        Rtc = null;
        using var mine = RelayHandshake.NewEphemeral();
        var hostEphemeral = mine.ExportSubjectPublicKeyInfo();
        // The base64 signature is decoded so the reply carries raw bytes.
        var signature = Convert.FromBase64String(RelayHandshake.Sign(HostKey, SessionId, viewerEphemeral, hostEphemeral));
        var keys = RelayHandshake.DeriveKeys(mine, viewerEphemeral, SessionId, viewerEphemeral, hostEphemeral);
        // Set before the reply goes out so the viewer's next frames reach the relay peer.
        var relay = _relay = NewRelay(false, keys, hostEphemeral, viewerEphemeral);
        // Mirrors the layout the viewer parses: length, ephemeral, signature.
        var reply = new byte[2 + hostEphemeral.Length + signature.Length];
        BinaryPrimitives.WriteUInt16BigEndian(reply, (ushort)hostEphemeral.Length);
        hostEphemeral.CopyTo(reply, 2);
        signature.CopyTo(reply, 2 + hostEphemeral.Length);
        await Signaling.RelaySendAsync(SessionId, reply).ConfigureAwait(false);
        await OnTransportReadyAsync(relay).ConfigureAwait(false);
    }

    /// <summary>
    /// The relay peer sends its frames through the hub.
    /// </summary>
    private RelayPeer NewRelay(bool isViewer, RelayKeys keys, byte[] localEphemeral, byte[] remoteEphemeral)
        => new(SessionId, isViewer, keys, RelayHandshake.Binding(localEphemeral), RelayHandshake.Binding(remoteEphemeral),
            frame => Signaling.RelaySendAsync(SessionId, frame), Logger);

    /// <summary>
    /// Non-null only on the viewer after it started the relay handshake.
    /// </summary>
    private TaskCompletionSource<byte[]>? _relayReply;

    /// <summary>The host's device key; null on the viewer's side.</summary>
    protected virtual DeviceKeyPair? HostKey => null;

    /// <summary>The host's side: the transport is up (direct or relay).</summary>
    protected virtual Task OnTransportReadyAsync(ISessionPeer peer) => Task.CompletedTask;

    private void OnRelayFrame(Guid sessionId, byte[] frame)
    {
        if (sessionId != SessionId || IsEnded) return;
        // An active relay takes the frame first, then a pending viewer reply; otherwise a host
        // treats the frame as a viewer's ephemeral.
        if (_relay is { } relay) relay.Receive(frame);
        else if (_relayReply is { } reply) reply.TrySetResult(frame);
        else if (HostKey is not null) Fire(StartRelayAsHostAsync(frame));
    }

    // ----- signaling -----

    private void OnSignalEnvelope(SignalEnvelope envelope)
    {
        // Envelopes for other sessions or after the end are ignored, and handler failures are
        // logged rather than thrown into the signaling client.
        if (envelope.SessionId != SessionId || IsEnded) return;
        try
        {
            // A candidate that arrives while no WebRTC peer exists is dropped.
            if (envelope.Kind == SignalKind.IceCandidate) Rtc?.AddRemoteIceCandidate(envelope.Payload);
            else OnSignal(envelope);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Signal {Kind} for session {SessionId} failed", envelope.Kind, SessionId);
        }
    }

    /// <summary>An offer (host) or an answer (viewer).</summary>
    protected abstract void OnSignal(SignalEnvelope envelope);

    private void OnHubSessionEnded(SessionEndedDto dto)
    {
        // The hub already knows, so it is not told again.
        if (dto.SessionId == SessionId) Fire(FinishAsync(dto.Reason, notifyHub: false));
    }

    /// <summary>A new hub connection: the hub has ended the sessions of the one it replaced.</summary>
    private void OnHubReplaced() => Fire(FinishAsync("The connection to the server was lost.", notifyHub: false));

    // ----- messages -----

    protected abstract void OnControl(IProtocolMessage message);
    protected virtual void OnInput(IProtocolMessage message) { }
    protected virtual void OnVideoFrame(uint duration, byte[] frame) { }
    protected virtual void OnKeyFrameRequested() { }

    /// <summary>
    /// A SessionEnd from the other side ends the session without notifying the hub; undecodable
    /// messages are logged and dropped.
    /// </summary>
    private void Dispatch(byte[] data, Action<IProtocolMessage> handler)
    {
        try
        {
            var message = ProtocolCodec.Decode(data);
            if (message is SessionEnd end) Fire(FinishAsync(end.Reason, notifyHub: false));
            else handler(message);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Message on session {SessionId} dropped", SessionId);
        }
    }

    protected void SendControl(IProtocolMessage message) => TrySend(_control, message);
    protected void SendInput(IProtocolMessage message) => TrySend(_input, message);

    private void TrySend(PeerChannel? channel, IProtocolMessage message)
    {
        // Sending is skipped before the channel opens, after it closes or once the session has
        // ended; a failed send is only logged.
        if (channel is null || !channel.IsOpen || IsEnded) return;
        try { channel.Send(message); }
        catch (Exception ex) { Logger.LogDebug(ex, "Send on {Channel} failed", channel.Label); }
    }

    /// <summary>
    /// Reported in the background; the caller does not wait.
    /// </summary>
    protected void Report(SessionEventType type, string? details)
        => Fire(Signaling.ReportSessionEventAsync(new SessionEventReport(SessionId, type, details)));

    /// <summary>Awaits a step of the session; throws with the end reason when the session ends first.</summary>
    protected async Task<T> Await<T>(Task<T> task, TimeSpan timeout)
    {
        // The delay has no token, so a timed-out step still waits its full timeout unless the task
        // or the end finishes first.
        var finished = await Task.WhenAny(task, _ended.Task, Task.Delay(timeout)).ConfigureAwait(false);
        if (finished == task) return await task.ConfigureAwait(false);
        // Throws with the end reason as message.
        if (finished == _ended.Task) throw new InvalidOperationException(_ended.Task.Result);
        throw new TimeoutException("The other side did not answer in time.");
    }

    protected void Fire(Task task) => Logger.Fire(task, $"A background step of session {SessionId}");

    // ----- end -----

    /// <summary>Ends the session on both sides and at the hub.</summary>
    public Task EndAsync(string reason) => FinishAsync(reason, notifyHub: true);

    private async Task FinishAsync(string reason, bool notifyHub)
    {
        // Only the first call proceeds; later callers return at once.
        if (!_ended.TrySetResult(reason)) return;
        Logger.LogInformation("Session {SessionId} ended: {Reason}", SessionId, reason);
        if (notifyHub)
        {
            // Tells the other side and then the hub; failures are swallowed so teardown always
            // continues.
            try { _control?.Send(new SessionEnd { Reason = reason }); } catch (Exception) { }
            try { await Signaling.EndSessionAsync(new EndSessionRequest(SessionId, reason)).ConfigureAwait(false); }
            catch (Exception ex) { Logger.LogDebug(ex, "EndSession at the hub failed"); }
        }
        // Cancelling first stops loops before OnEnded and the peers close; Ended is raised last.
        Stopping.Cancel();
        OnEnded(reason);
        Peer?.Close(reason);
        Rtc?.Close(reason);
        Ended?.Invoke(reason);
    }

    protected virtual void OnEnded(string reason) { }

    public virtual ValueTask DisposeAsync()
    {
        Signaling.SignalReceived -= OnSignalEnvelope;
        Signaling.RelayReceived -= OnRelayFrame;
        Signaling.SessionEnded -= OnHubSessionEnded;
        Signaling.Reconnected -= OnHubReplaced;
        // Completes _ended with "Disposed" so pending Await calls end, without raising Ended or
        // notifying the hub.
        _ended.TrySetResult("Disposed");
        Stopping.Cancel();
        Peer?.Dispose();
        Rtc?.Dispose();
        GC.SuppressFinalize(this);
        return ValueTask.CompletedTask;
    }
}
