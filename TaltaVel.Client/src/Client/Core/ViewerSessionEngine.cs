/*
 * Runs the viewer's side of one remote session. StartAsync takes the steps in order: it checks the
 * host's key against its fingerprint and the stored pin, offers WebRTC and waits for a direct
 * connection whose signed answer verified (else it uses the relay), trades hellos, proves the
 * password when the host asks for it, opens file transfer and reaches Authenticated. OnControl and
 * OnSignal complete the task sources that StartAsync awaits. Video frames go through a decoder
 * that is made on the first frame. _stateLock and _streamStarted let Streaming follow
 * Authenticated whichever of the two events comes first.
 */
using Microsoft.Extensions.Logging;
using TaltaVel.Core.Protocol;
using TaltaVel.Core.Security;
using TaltaVel.Core.Signaling;
using TaltaVel.Transport;

namespace TaltaVel.Client.Core;

/// <summary>
/// States in the order StartAsync sets them; WaitingForPassword is set only when the host uses
/// password mode, and Streaming can be set by StartAsync or by OnControl.
/// </summary>
public enum ViewerSessionState
{
    New,
    VerifyingHost,
    Connecting,
    Connected,
    WaitingForPassword,
    Authenticated,
    Streaming,
    Ended,
}

public sealed class ViewerSessionOptions
{
    public required Guid SessionId { get; init; }
    public required SessionAcceptedDto Accepted { get; init; }
    public required string FileTransferRoot { get; init; }
    public required string TechnicianName { get; init; }
}

/// <summary>
/// The viewer's side of one session: verifies the host's key, offers the WebRTC connection (or
/// falls back to the relay), proves access, then decodes the video and sends the input.
/// </summary>
public sealed class ViewerSessionEngine : SessionEngine
{
    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(2);

    private readonly ViewerSessionOptions _options;
    private readonly SessionAcceptedDto _accepted;
    private readonly IKeyPinStore _pins;
    private readonly Func<Vp8FrameDecoder> _decoderFactory;
    private readonly ClientInfo _client;
    /// <summary>
    /// These three are completed by OnControl or OnSignal and awaited in StartAsync;
    /// RunContinuationsAsynchronously keeps the awaiting code from running inline on the thread
    /// that completes them.
    /// </summary>
    private readonly TaskCompletionSource<HostHello> _hostHello = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<AccessResult> _accessResult = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<bool> _answerVerified = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// StreamStarted can arrive before authentication ends; _streamStarted remembers it, and the
    /// lock makes sure exactly one side moves the state to Streaming.
    /// </summary>
    private readonly object _stateLock = new();
    private bool _streamStarted;
    private Vp8FrameDecoder? _decoder;
    private long _bytesReceived;

    public ViewerSessionEngine(ViewerSessionOptions options, SignalingClient signaling, IKeyPinStore pins,
        Func<Vp8FrameDecoder> decoderFactory, ClientInfo client, ILogger<ViewerSessionEngine> logger)
        : base(options.SessionId, options.Accepted.IceServers, signaling, logger)
    {
        _options = options;
        _accepted = options.Accepted;
        _pins = pins;
        _decoderFactory = decoderFactory;
        _client = client;
    }

    /// <summary>Asked for the unattended access password; null cancels.</summary>
    public Func<Task<string?>>? PasswordProvider { get; set; }

    /// <summary>Called with (pinned, presented) fingerprints when the host's key changed; true trusts the new key.</summary>
    public Func<string, string, Task<bool>>? PinMismatchHandler { get; set; }

    public ViewerSessionState State { get; private set; } = ViewerSessionState.New;
    public string? HostMachineName { get; private set; }
    public SessionPermissions GrantedPermissions { get; private set; }
    public int CurrentMonitor { get; private set; }
    public double RoundTripMs { get; private set; }
    public long BytesReceived => Interlocked.Read(ref _bytesReceived);

    /// <summary>The session's file transfer; null until authenticated, or when FileTransfer is not granted.</summary>
    public SessionFileTransfer? Files { get; private set; }

    public event Action<ViewerSessionState>? StateChanged;
    public event Action<DecodedFrame>? FrameDecoded;
    public event Action<IReadOnlyList<MonitorInfo>>? MonitorsChanged;
    public event Action<StreamStarted>? StreamStarted;
    public event Action<string>? ClipboardReceived;
    public event Action<string>? Warning;

    /// <summary>Runs the session up to Authenticated; throws with the reason when it cannot get there.</summary>
    public async Task StartAsync()
    {
        try
        {
            SetState(ViewerSessionState.VerifyingHost);
            await VerifyHostAsync().ConfigureAwait(false);

            SetState(ViewerSessionState.Connecting);
            var peer = await ConnectAsync().ConfigureAwait(false);
            await AttachAsync(peer).ConfigureAwait(false);
            SetState(ViewerSessionState.Connected);

            var viewerNonce = AccessProofCalculator.NewNonce();
            var viewerHello = new ViewerHello
            {
                Nonce = viewerNonce,
                ClientVersion = _client.Version,
                RequestedPermissions = _accepted.GrantedPermissions,
                TechnicianName = _options.TechnicianName,
            };
            // Repeated until the host answers: the host may not listen on its channel yet when the first one arrives.
            for (var sent = 0; sent < 30 && !_hostHello.Task.IsCompleted && !IsEnded; sent++)
            {
                // Each pass waits at most 500 ms for the hello, so 30 passes give the host about
                // 15 seconds before the final wait below.
                SendControl(viewerHello);
                await Task.WhenAny(_hostHello.Task, Task.Delay(500)).ConfigureAwait(false);
            }
            var hello = await Await(_hostHello.Task, StepTimeout).ConfigureAwait(false);
            HostMachineName = hello.MachineName;
            GrantedPermissions = hello.GrantedPermissions;
            MonitorsChanged?.Invoke(hello.Monitors);

            // In other auth modes no proof is sent, and the permissions from the hello stand.
            if (hello.AuthMode == HostAuthMode.Password)
                await ProveAccessAsync(peer, viewerNonce, hello.Nonce).ConfigureAwait(false);

            // Checked after ProveAccessAsync, which may have replaced GrantedPermissions with the
            // host's final grant.
            if (GrantedPermissions.HasFlag(SessionPermissions.FileTransfer) && FileChannel is { } files)
                Files = new SessionFileTransfer(files, _options.FileTransferRoot, isHost: false, Logger);
            lock (_stateLock)
            {
                SetState(ViewerSessionState.Authenticated);
                if (_streamStarted) SetState(ViewerSessionState.Streaming);
            }
            // Pings run only once the session is authenticated, one every PingInterval, until it
            // ends.
            Fire(PingLoopAsync());
        }
        catch (Exception ex) when (!IsEnded)
        {
            // Runs only when the session has not ended yet, so a failure after the end does not
            // call EndAsync a second time; the exception is rethrown either way.
            await EndAsync(ex.Message).ConfigureAwait(false);
            throw;
        }
    }

    private async Task VerifyHostAsync()
    {
        // The key's fingerprint must equal the advertised one. The pin store is consulted next,
        // and only a Mismatch goes further: without a handler, or when it answers false, the host
        // is refused. The pin is replaced only after consent; a missing pinned value reaches the
        // handler as an empty string.
        var spki = Convert.FromBase64String(_accepted.HostPublicKeySpki);
        var presented = DevicePublicKey.Fingerprint(spki);
        if (!string.Equals(presented, _accepted.HostKeyFingerprint, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The host's key does not match its fingerprint.");
        if (await _pins.CheckAndPinAsync(_accepted.DeviceNumber, presented).ConfigureAwait(false) != PinCheckResult.Mismatch)
            return;
        var pinned = await _pins.GetPinnedAsync(_accepted.DeviceNumber).ConfigureAwait(false) ?? "";
        if (PinMismatchHandler is null || !await PinMismatchHandler(pinned, presented).ConfigureAwait(false))
            throw new InvalidOperationException("The host presented a different key than before; not trusted.");
        await _pins.ReplacePinAsync(_accepted.DeviceNumber, presented).ConfigureAwait(false);
    }

    private async Task<ISessionPeer> ConnectAsync()
    {
        // Direct path first: the offer goes out by signaling, and a direct connection counts only
        // once OnSignal has verified the answer's signature within StepTimeout.
        var rtc = NewRtc(PeerRole.Offerer);
        var offer = await rtc.CreateOfferAsync().ConfigureAwait(false);
        await Signaling.SignalAsync(new SignalEnvelope(SessionId, SignalKind.Offer, offer, "")).ConfigureAwait(false);
        if (await WaitDirectAsync(rtc).ConfigureAwait(false))
        {
            // A connection whose answer did not verify was already refused in OnSignal.
            await Await(_answerVerified.Task, StepTimeout).ConfigureAwait(false);
            return rtc;
        }
        // When the wait failed because the session ended, for example after a bad answer
        // signature, the end reason is thrown instead of falling back to the relay.
        if (IsEnded) throw new InvalidOperationException(await EndedTask.ConfigureAwait(false));
        Logger.LogInformation("Session {SessionId}: no direct connection, switching to the relay", SessionId);
        return await StartRelayAsViewerAsync(_accepted.HostPublicKeySpki).ConfigureAwait(false);
    }

    protected override void OnSignal(SignalEnvelope envelope)
    {
        // Only answers matter here, and only while an Rtc peer exists.
        if (envelope.Kind != SignalKind.Answer || Rtc is not { } rtc) return;
        rtc.ApplyAnswer(envelope.Payload);
        // The signature must cover the host's key, the session id and both SDP fingerprints; a
        // missing fingerprint is checked as an empty string.
        if (SdpBinding.Verify(Convert.FromBase64String(_accepted.HostPublicKeySpki), SessionId,
                rtc.LocalSdpFingerprint ?? "", rtc.RemoteFingerprint ?? "", envelope.Signature))
        {
            _answerVerified.TrySetResult(true);
            return;
        }
        Logger.LogWarning("Session {SessionId}: the host's answer signature did not verify", SessionId);
        Fire(EndAsync("The host's answer signature did not verify."));
    }

    /// <summary>
    /// Mutual proof: the viewer's proof binds the password key to both nonces and both channel
    /// bindings. After a grant, the host's own proof is checked too, so a host that does not know
    /// the password is refused even when it grants access.
    /// </summary>
    private async Task ProveAccessAsync(ISessionPeer peer, byte[] viewerNonce, byte[] hostNonce)
    {
        SetState(ViewerSessionState.WaitingForPassword);
        var password = PasswordProvider is null ? null : await PasswordProvider().ConfigureAwait(false);
        // A null provider, a null answer and an empty string all end the session here.
        if (string.IsNullOrEmpty(password))
            throw new InvalidOperationException("No access password was given.");
        // The key comes from the password and the device number and is derived on the thread pool.
        var key = await Task.Run(() => AccessProofCalculator.DeriveKey(password, _accepted.DeviceNumber)).ConfigureAwait(false);
        string local = peer.LocalBinding ?? "", remote = peer.RemoteBinding ?? "";
        SendControl(new AccessProof { Proof = AccessProofCalculator.ComputeViewerProof(key, viewerNonce, hostNonce, local, remote) });
        var result = await Await(_accessResult.Task, StepTimeout).ConfigureAwait(false);
        if (!result.Granted)
            throw new InvalidOperationException(result.FailureReason ?? "Access was refused.");
        if (!AccessProofCalculator.Verify(AccessProofCalculator.ComputeHostProof(key, viewerNonce, hostNonce, local, remote), result.HostProof))
            throw new InvalidOperationException("The host could not prove that it knows the access password.");
        // The access result replaces the permissions taken from the hello.
        GrantedPermissions = result.GrantedPermissions;
    }

    protected override void OnControl(IProtocolMessage message)
    {
        switch (message)
        {
            case HostHello hello: _hostHello.TrySetResult(hello); break;
            case AccessResult result: _accessResult.TrySetResult(result); break;
            case StreamStarted started:
                CurrentMonitor = started.MonitorIndex;
                StreamStarted?.Invoke(started);
                lock (_stateLock)
                {
                    _streamStarted = true;
                    if (State == ViewerSessionState.Authenticated) SetState(ViewerSessionState.Streaming);
                }
                break;
            case MonitorsChanged changed: MonitorsChanged?.Invoke(changed.Monitors); break;
            case ClipboardText clip: ClipboardReceived?.Invoke(clip.Text); break;
            // The pong echoes the ticks this side sent; with 100 ns ticks, a pong 350,000 ticks
            // after its ping gives 35 ms.
            case Pong pong: RoundTripMs = TimeSpan.FromTicks(DateTime.UtcNow.Ticks - pong.SentAtTicks).TotalMilliseconds; break;
        }
    }

    protected override void OnVideoFrame(uint duration, byte[] frame)
    {
        // Counted before decoding, so frames that fail to decode still count as received.
        Interlocked.Add(ref _bytesReceived, frame.Length);
        try
        {
            // A null result raises no event. When Decode throws, the frame is dropped with a
            // warning and a key frame is requested.
            if ((_decoder ??= _decoderFactory()).Decode(frame) is { } decoded) FrameDecoded?.Invoke(decoded);
        }
        catch (Exception ex)
        {
            Warning?.Invoke("A video frame could not be decoded.");
            Logger.LogDebug(ex, "Decode failed");
            RequestKeyFrame();
        }
    }

    private async Task PingLoopAsync()
    {
        while (!IsEnded)
        {
            SendControl(new Ping { SentAtTicks = DateTime.UtcNow.Ticks });
            // Cancelling Stopping ends the wait with an exception; otherwise the IsEnded check
            // stops the loop.
            await Task.Delay(PingInterval, Stopping.Token).ConfigureAwait(false);
        }
    }

    public void SetQuality(int kbps, int fps) => SendControl(new SetQuality { TargetKbps = kbps, MaxFps = fps });
    public void SelectMonitor(int index) => SendControl(new SelectMonitor { Index = index });
    public void RequestKeyFrame() => SendControl(new RequestKeyFrame());
    public void SendClipboard(string text) => SendControl(new ClipboardText { Text = text });
    public void SendMouseMove(int monitor, int x, int y) => SendInput(new MouseMove { MonitorIndex = monitor, X = x, Y = y });

    public void SendMouseButton(int monitor, int x, int y, MouseButtonKind button, bool down)
        => SendInput(new MouseButton { MonitorIndex = monitor, X = x, Y = y, Button = button, Down = down });

    public void SendMouseWheel(int deltaVertical, int deltaHorizontal)
        => SendInput(new MouseWheel { DeltaVertical = deltaVertical, DeltaHorizontal = deltaHorizontal });

    public void SendKey(ushort scanCode, bool extended, bool down, char? unicode, ushort virtualKey)
        => SendInput(new KeyEvent { ScanCode = scanCode, Extended = extended, Down = down, Unicode = unicode, VirtualKey = virtualKey });

    public void SendSpecial(SpecialActionKind action) => SendInput(new SpecialAction { Action = action });

    protected override void OnEnded(string reason)
    {
        // Disposing Files cancels running transfers and tells the other side.
        Files?.Dispose();
        SetState(ViewerSessionState.Ended);
    }

    private void SetState(ViewerSessionState state)
    {
        State = state;
        StateChanged?.Invoke(state);
    }

    public override ValueTask DisposeAsync()
    {
        // The decoder is released before the base class's disposal.
        _decoder?.Dispose();
        return base.DisposeAsync();
    }
}
