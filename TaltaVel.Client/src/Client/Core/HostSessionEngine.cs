/*
 * Runs the host end of one session on top of SessionEngine. It answers the viewer's WebRTC offer
 * with an answer signed by the device key, or lets the base class complete the relay handshake
 * when the direct path does not come up; either way OnTransportReadyAsync attaches the channels
 * and reports the connection to the hub. Control messages then drive the access handshake: the
 * first ViewerHello fixes the nonces and the granted permissions, and in unattended mode an
 * AccessProof must verify before Authenticated starts the stream loop. That loop runs on a pool
 * thread while control and input handlers write the fields it reads (_monitor, _keyFrame, and the
 * rate under _rateLock).
 */
using Microsoft.Extensions.Logging;
using TaltaVel.Core.Protocol;
using TaltaVel.Core.Security;
using TaltaVel.Core.Signaling;
using TaltaVel.Host.Capture;
using TaltaVel.Transport;

namespace TaltaVel.Client.Core;

/// <summary>
/// Ready supplies the session id, ICE servers, mode and server-granted permissions; InitialKbps and
/// MaxFps seed the encoder, and MaxFps also caps any frame rate the viewer asks for.
/// </summary>
public sealed class HostSessionOptions
{
    public required SessionReadyDto Ready { get; init; }
    public required string MachineName { get; init; }
    public required string FileTransferRoot { get; init; }
    public int InitialKbps { get; init; } = 4000;
    public int MaxFps { get; init; } = 30;
}

/// <summary>
/// The host's side of one session: answers the viewer's offer (signed with the device key) or its
/// relay handshake, checks the access proof, then streams the screen and applies input and
/// clipboard as the granted permissions allow.
/// </summary>
public sealed class HostSessionEngine : SessionEngine
{
    /// <summary>
    /// Both intervals are checked by the stream loop, so monitors and clipboard are not polled
    /// until streaming has begun.
    /// </summary>
    private static readonly TimeSpan MonitorPoll = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ClipboardPoll = TimeSpan.FromMilliseconds(500);

    private readonly HostSessionOptions _options;
    private readonly DeviceKeyPair _deviceKey;
    /// <summary>
    /// Null means unattended access is not set up; every access proof then fails.
    /// </summary>
    private readonly byte[]? _unattendedKey;
    private readonly IHostDesktop _desktop;
    private readonly ClientInfo _client;
    private readonly SessionMode _mode;
    /// <summary>
    /// Guards _kbps, _fps and _rateChanged, which SetQuality writes and the stream loop reads and
    /// clears.
    /// </summary>
    private readonly object _rateLock = new();
    /// <summary>
    /// Fresh for each engine; it goes into both the viewer's and the host's proof.
    /// </summary>
    private readonly byte[] _hostNonce = AccessProofCalculator.NewNonce();
    /// <summary>
    /// Stays empty until the first ViewerHello; OnViewerHello uses its length to ignore repeats.
    /// </summary>
    private byte[] _viewerNonce = [];
    /// <summary>
    /// The server's grant intersected with what the viewer requested.
    /// </summary>
    private SessionPermissions _granted;
    /// <summary>
    /// Written by control handlers and read by the stream loop on another thread.
    /// </summary>
    private volatile bool _streaming;
    private volatile int _monitor;
    private volatile bool _keyFrame;
    private int _kbps, _fps;
    /// <summary>
    /// Set by SetQuality so the loop calls encoder.SetRate once per change.
    /// </summary>
    private bool _rateChanged;
    /// <summary>
    /// The last clipboard text sent or received; it stops the poll from echoing the viewer's own
    /// text back.
    /// </summary>
    private string? _lastClipboard;
    private IReadOnlyList<MonitorInfo> _monitors = [];
    private SessionFileTransfer? _files;

    public HostSessionEngine(HostSessionOptions options, SignalingClient signaling, DeviceKeyPair deviceKey,
        byte[]? unattendedKey, IHostDesktop desktop, ClientInfo client, ILogger logger)
        : base(options.Ready.SessionId, options.Ready.IceServers, signaling, logger)
    {
        _options = options;
        _deviceKey = deviceKey;
        _unattendedKey = unattendedKey;
        _desktop = desktop;
        _client = client;
        _mode = options.Ready.Mode;
        _kbps = options.InitialKbps;
        _fps = options.MaxFps;
    }

    /// <summary>
    /// A non-null key lets the base class answer the viewer's relay handshake.
    /// </summary>
    protected override DeviceKeyPair HostKey => _deviceKey;

    /// <summary>Waits for the viewer's offer or relay handshake; the session runs from there.</summary>
    public Task StartAsync()
    {
        // Read before any hello so HostHello can list monitors and SelectMonitor can be
        // range-checked; the clipboard snapshot keeps text already there from being sent on the
        // first poll.
        _monitors = _desktop.GetMonitors();
        _lastClipboard = _desktop.GetClipboardText();
        return Task.CompletedTask;
    }

    protected override void OnSignal(SignalEnvelope envelope)
    {
        // An offer is answered only while no WebRTC peer exists; ICE candidates are routed by the
        // base class.
        if (envelope.Kind != SignalKind.Offer || Rtc is not null) return;
        var rtc = NewRtc(PeerRole.Answerer);
        // Answering runs in the background; a failure is logged.
        Fire(AnswerAsync(rtc, envelope.Payload));
    }

    private async Task AnswerAsync(WebRtcPeer rtc, string offer)
    {
        var answer = await rtc.CreateAnswerAsync(offer).ConfigureAwait(false);
        // Binds the answer to this session and both sides' SDP fingerprints, remote first; a
        // missing fingerprint signs as an empty string.
        var signature = SdpBinding.Sign(_deviceKey, SessionId, rtc.RemoteFingerprint ?? "", rtc.LocalSdpFingerprint ?? "");
        await Signaling.SignalAsync(new SignalEnvelope(SessionId, SignalKind.Answer, answer, signature)).ConfigureAwait(false);
        // When the direct path does not come up, the viewer starts the relay handshake.
        if (await WaitDirectAsync(rtc).ConfigureAwait(false) && Rtc == rtc)
            await OnTransportReadyAsync(rtc).ConfigureAwait(false);
    }

    protected override async Task OnTransportReadyAsync(ISessionPeer peer)
    {
        // AttachAsync waits for all three channels, each up to StepTimeout, before the hub hears
        // of the connection and its path.
        await AttachAsync(peer).ConfigureAwait(false);
        await Signaling.ReportConnectedAsync(new ConnectedReport(SessionId, Path)).ConfigureAwait(false);
    }

    protected override void OnControl(IProtocolMessage message)
    {
        switch (message)
        {
            case ViewerHello hello: OnViewerHello(hello); break;
            case AccessProof proof: OnAccessProof(proof); break;
            // The rate takes effect at the loop's next turn. The frame rate is clamped to
            // 1..MaxFps: with MaxFps 30, a request of 60 gives 30 and a request of 0 gives 1.
            case SetQuality quality:
                lock (_rateLock)
                {
                    _kbps = quality.TargetKbps;
                    _fps = Math.Clamp(quality.MaxFps, 1, _options.MaxFps);
                    _rateChanged = true;
                }
                break;
            // An out-of-range index is ignored; the bound is the monitor list as last polled.
            case SelectMonitor select when select.Index >= 0 && select.Index < _monitors.Count:
                _monitor = select.Index;
                Report(SessionEventType.MonitorSwitched, select.Index.ToString(System.Globalization.CultureInfo.InvariantCulture));
                break;
            case RequestKeyFrame: OnKeyFrameRequested(); break;
            // Accepted only after authentication and with the Clipboard permission; _lastClipboard
            // is set before writing so the next poll does not send the same text back.
            case ClipboardText clip when _streaming && _granted.HasFlag(SessionPermissions.Clipboard):
                _lastClipboard = clip.Text;
                _desktop.SetClipboardText(clip.Text);
                Report(SessionEventType.ClipboardSynced, null);
                break;
            case Ping ping: SendControl(new Pong { SentAtTicks = ping.SentAtTicks, ReceivedAtTicks = DateTime.UtcNow.Ticks }); break;
        }
    }

    private void OnViewerHello(ViewerHello hello)
    {
        // The viewer repeats its hello until it has the answer; the first one counts.
        if (_viewerNonce.Length > 0) return;
        _viewerNonce = hello.Nonce;
        // Example: the server grants Control and Clipboard, the viewer asks for Clipboard and
        // FileTransfer, so only Clipboard is granted.
        _granted = _options.Ready.GrantedPermissions & hello.RequestedPermissions;
        // Only unattended sessions need the password proof: HostHello goes out and the viewer must
        // answer with an AccessProof.
        var password = _mode == SessionMode.Unattended;
        var answer = new HostHello
        {
            Nonce = _hostNonce,
            AuthMode = password ? HostAuthMode.Password : HostAuthMode.None,
            Monitors = [.. _monitors],
            HostVersion = _client.Version,
            GrantedPermissions = _granted,
            MachineName = _options.MachineName,
        };
        // An attended session was approved by the person at the host already.
        if (password) SendControl(answer);
        else Authenticated(answer);
    }

    private void OnAccessProof(AccessProof proof)
    {
        // Ignored in attended mode and once streaming has started, so a repeated proof after
        // success does nothing.
        if (_mode != SessionMode.Unattended || _streaming) return;
        // Bindings of the attached transport; the proofs take the remote (viewer) binding before
        // the local one.
        string local = Peer?.LocalBinding ?? "", remote = Peer?.RemoteBinding ?? "";
        if (_unattendedKey is null || !AccessProofCalculator.Verify(
                AccessProofCalculator.ComputeViewerProof(_unattendedKey, _viewerNonce, _hostNonce, remote, local), proof.Proof))
        {
            // A failed proof is answered, reported to the hub and ends the session.
            var reason = _unattendedKey is null ? "Unattended access is not set up on this device." : "Wrong password.";
            SendControl(new AccessResult { Granted = false, FailureReason = reason });
            Report(SessionEventType.AccessProofFailed, reason);
            Fire(EndAsync(reason));
            return;
        }
        // On success the host proves the same key back, computed from the same nonces and
        // bindings.
        Authenticated(new AccessResult
        {
            Granted = true,
            GrantedPermissions = _granted,
            HostProof = AccessProofCalculator.ComputeHostProof(_unattendedKey, _viewerNonce, _hostNonce, remote, local),
        });
    }

    /// <summary>Serves files from here on, tells the viewer it is in, and starts streaming.</summary>
    private void Authenticated(IProtocolMessage answer)
    {
        Report(SessionEventType.AccessGranted, _granted.ToString());
        // FileChannel is set by AttachAsync; without the FileTransfer permission no file transfer
        // is created.
        if (_granted.HasFlag(SessionPermissions.FileTransfer) && FileChannel is { } files)
            _files = new SessionFileTransfer(files, _options.FileTransferRoot, isHost: true, Logger);
        // The answer goes out before streaming starts; input and clipboard handlers wait on
        // _streaming.
        SendControl(answer);
        _streaming = true;
        // Task.Run moves the loop off the thread that delivered the message.
        Fire(Task.Run(StreamLoopAsync));
    }

    protected override void OnKeyFrameRequested()
    {
        // The stream loop reads and clears this flag before its next encode.
        _keyFrame = true;
        Report(SessionEventType.KeyframeRequested, null);
    }

    protected override void OnInput(IProtocolMessage message)
    {
        // Input is dropped before authentication or without the Control permission.
        if (!_streaming || !_granted.HasFlag(SessionPermissions.Control)) return;
        if (message is SpecialAction special)
        {
            // Special actions do not depend on a monitor.
            _desktop.Special(special.Action);
            if (special.Action == SpecialActionKind.BlockHostInput) Report(SessionEventType.InputBlocked, null);
            return;
        }
        // Mouse messages name their own monitor; other input goes to the selected one, and an
        // invalid index drops the message.
        var index = message switch { MouseMove m => m.MonitorIndex, MouseButton b => b.MonitorIndex, _ => _monitor };
        if (index >= 0 && index < _monitors.Count) _desktop.Inject(message, _monitors[index]);
    }

    /// <summary>Captures, encodes and sends the selected monitor; watches monitors and the clipboard.</summary>
    private async Task StreamLoopAsync()
    {
        // The encoder lives as long as the loop and starts at the rate known when the loop begins.
        using var encoder = new Vp8Encoder(_kbps, _fps);
        // Monitor -1 forces a StreamStarted before the first frame.
        var sent = (Monitor: -1, Width: 0, Height: 0);
        // The first monitor poll comes after MonitorPoll; the clipboard is polled on the first
        // turn.
        DateTime nextMonitorPoll = DateTime.UtcNow + MonitorPoll, nextClipboardPoll = DateTime.UtcNow;
        while (!IsEnded)
        {
            // Snapshot of the frame rate for this turn: at 30 fps the frame lasts 90000/30 = 3000
            // ticks of the 90 kHz clock and the loop sleeps 1000/30 = 33 ms.
            var fps = _fps;
            try
            {
                lock (_rateLock)
                {
                    if (_rateChanged) encoder.SetRate(_kbps, _fps);
                    _rateChanged = false;
                }
                if (DateTime.UtcNow >= nextMonitorPoll) PollMonitors(ref nextMonitorPoll);
                if (DateTime.UtcNow >= nextClipboardPoll)
                {
                    nextClipboardPoll = DateTime.UtcNow + ClipboardPoll;
                    PollClipboard();
                }
                // Until the peer's video is ready a turn only polls and sleeps.
                if (Peer is { IsVideoReady: true } peer)
                {
                    // Read once so capture and the StreamStarted announcement agree even if
                    // SelectMonitor changes it meanwhile.
                    var monitor = _monitor;
                    var frame = _desktop.Capture(monitor);
                    // A new monitor or resolution is announced and forces a key frame so the
                    // viewer can decode the new size.
                    if (sent != (monitor, frame.Width, frame.Height))
                    {
                        sent = (monitor, frame.Width, frame.Height);
                        SendControl(new StreamStarted { MonitorIndex = monitor, Width = frame.Width, Height = frame.Height, Codec = VideoCodec.Vp8 });
                        _keyFrame = true;
                    }
                    if (_keyFrame)
                    {
                        _keyFrame = false;
                        encoder.RequestKeyFrame();
                    }
                    // An empty encoder output sends nothing.
                    if (encoder.Encode(frame.Bgra, frame.Width, frame.Height) is { Length: > 0 } encoded)
                        peer.SendVideoFrame((uint)(90_000 / fps), encoded);
                }
            }
            catch (Exception ex)
            {
                // A failing turn is logged and the loop goes on.
                Logger.LogWarning(ex, "Capture of session {SessionId} failed", SessionId);
            }
            // Ending cancels Stopping, which cuts the sleep short and leaves the loop.
            try { await Task.Delay(1000 / fps, Stopping.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void PollMonitors(ref DateTime next)
    {
        next = DateTime.UtcNow + MonitorPoll;
        var now = _desktop.GetMonitors();
        // Compares name, size, position and primary flag of each monitor in order, so any change
        // of these counts as a new layout.
        static string Shape(IReadOnlyList<MonitorInfo> m) => string.Join(';', m.Select(x => $"{x.Name},{x.Width},{x.Height},{x.Left},{x.Top},{x.IsPrimary}"));
        if (Shape(now) == Shape(_monitors)) return;
        _monitors = now;
        // If the selected monitor is gone, the first one is selected.
        if (_monitor >= now.Count) _monitor = 0;
        SendControl(new MonitorsChanged { Monitors = [.. now] });
    }

    private void PollClipboard()
    {
        if (!_granted.HasFlag(SessionPermissions.Clipboard)) return;
        var text = _desktop.GetClipboardText();
        // A null clipboard or unchanged text sends nothing.
        if (text is null || text == _lastClipboard) return;
        _lastClipboard = text;
        SendControl(new ClipboardText { Text = text });
    }

    /// <summary>
    /// Called by FinishAsync after Stopping is cancelled; clearing _streaming makes input and
    /// clipboard handlers drop further messages.
    /// </summary>
    protected override void OnEnded(string reason)
    {
        _streaming = false;
        _files?.Dispose();
    }
}
