using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using TaltaVel.Core.Security;
using TaltaVel.Core.Signaling;

namespace TaltaVel.Transport;

/// <summary>
/// <see cref="ISessionPeer"/> over the signaling hub instead of WebRTC, for networks that neither
/// ICE nor TURN can cross.
/// <para>
/// Every message is encrypted end to end: the server routes opaque bytes it cannot read.
/// </para>
/// <para>
/// <b>Security.</b> Each direction has its own data key from <see cref="RelayKeys"/> and its own
/// nonce prefix, so neither side can send under the other's key and nonce reuse across directions
/// cannot occur. The counter in each frame's nonce is checked to increase by exactly one, which
/// rejects both replays and reordering; the hub delivers in order, so this tolerates no loss. Every
/// frame's associated data binds the session.
/// </para>
/// <para>
/// <b>Video backpressure.</b> When the queue passes <see cref="VideoDropThreshold"/>, or the
/// unacknowledged backlog passes <see cref="WindowBytes"/>, a frame is dropped rather than queued
/// and a key frame is requested, which is what recovers the picture.
/// </para>
/// </summary>
public sealed class RelayPeer : ISessionPeer
{
    // Message kinds.
    private const byte KindControl = 1;
    private const byte KindInput = 2;
    private const byte KindFile = 3;
    private const byte KindVideo = 4;
    private const byte KindKeyFrameRequest = 5;
    private const byte KindClose = 6;

    /// <summary>
    /// Acknowledges received frames up to a counter. The basis of congestion detection: bytes sent
    /// but not yet acknowledged is how far a viewer is falling behind.
    /// </summary>
    private const byte KindAck = 7;

    /// <summary>
    /// Fragmentation flags. Messages larger than <see cref="MaxFragment"/> are split into segments;
    /// the framing is invisible to everything above this class.
    /// </summary>
    private const byte FragmentWhole = 0;
    private const byte FragmentMore = 1;
    private const byte FragmentLast = 2;

    /// <summary>
    /// The payload of one segment.
    /// </summary>
    public const int MaxFragment = 48 * 1024;

    private const long VideoDropThreshold = 1536 * 1024;
    /// <summary>
    /// Flow-control window: once the peer acknowledges frames, video frames are dropped while more
    /// than this much is queued or sent and not yet acknowledged.
    /// </summary>
    public const long WindowBytes = 384 * 1024;

    private const int AckEvery = 32 * 1024;    // acknowledge at least this often so the window never stalls

    private const int MaxMessage = 16 * 1024 * 1024;
    private const int TagSize = 16;            // GCM tag, appended by Encrypt
    private const int CounterSize = 8;

    // Nonce prefixes, one per direction.
    private const uint DirectionViewerToHost = 0x76326800;
    private const uint DirectionHostToViewer = 0x68327600;

    private readonly Guid _sessionId;
    private readonly byte[] _associatedData;
    private readonly Func<byte[], Task> _sendFrame;
    private readonly ILogger _logger;

    private readonly AesGcm _sendCipher;
    private readonly AesGcm _receiveCipher;
    private readonly uint _sendDirection;
    private readonly uint _receiveDirection;

    private readonly Channel<(byte Kind, byte[] Payload)> _queue =
        Channel.CreateUnbounded<(byte, byte[])>(new UnboundedChannelOptions { SingleReader = true });
    private readonly CancellationTokenSource _cts = new();

    private readonly PeerChannel _control;
    private readonly PeerChannel _input;
    private readonly PeerChannel _file;

    private long _queuedBytes;
    private ulong _sendCounter;
    private ulong _receiveCounter;
    private readonly Dictionary<byte, MemoryStream> _partial = new();
    private int _closed;

    // Congestion: ciphertext bytes written vs. bytes the viewer has consumed.
    private long _sentTotal;
    private long _ackedTotal;
    private readonly object _ackLock = new();
    private readonly Queue<(ulong Counter, long EndOffset)> _unacked = new();
    private volatile bool _peerAcks;
    private int _receivedSinceAck;

    public RelayPeer(Guid sessionId, bool isViewer, RelayKeys keys, string? localBinding,
        string? remoteBinding, Func<byte[], Task> sendFrame, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(keys);
        _sessionId = sessionId;
        _associatedData = sessionId.ToByteArray();
        _sendFrame = sendFrame;
        _logger = logger;
        LocalBinding = localBinding;
        RemoteBinding = remoteBinding;

        _sendCipher = new AesGcm(isViewer ? keys.ViewerToHost : keys.HostToViewer, TagSize);
        _receiveCipher = new AesGcm(isViewer ? keys.HostToViewer : keys.ViewerToHost, TagSize);
        _sendDirection = isViewer ? DirectionViewerToHost : DirectionHostToViewer;
        _receiveDirection = isViewer ? DirectionHostToViewer : DirectionViewerToHost;

        _control = NewChannel("nc-control", KindControl);
        _input = NewChannel("nc-input", KindInput);
        _file = NewChannel("nc-file", KindFile);

        _ = Task.Run(SendLoopAsync);
    }

    public event Action<PeerState>? StateChanged;
    /// <summary>Raised when the other side asks for a key frame, and when a video frame is dropped.</summary>
    public event Action? KeyFrameRequested;
    /// <summary>
    /// The viewer has fallen too far behind to receive this frame. Raised for each dropped video
    /// frame; <see cref="KeyFrameRequested"/> follows as the recovery request.
    /// </summary>
    public event Action? Congested;

    public PeerState State { get; private set; } = PeerState.Connected;

    public Task<PeerChannel> ControlChannel => Task.FromResult(_control);
    public Task<PeerChannel> InputChannel => Task.FromResult(_input);
    public Task<PeerChannel> FileChannel => Task.FromResult(_file);
    public Task<bool> Connected => Task.FromResult(State == PeerState.Connected);
    // There is no media negotiation on the relay path.
    public bool IsVideoReady => State == PeerState.Connected;
    public string? LocalBinding { get; }
    public string? RemoteBinding { get; }

    public long QueuedBytes => Interlocked.Read(ref _queuedBytes);

    /// <summary>
    /// Ciphertext bytes handed to the hub but not yet acknowledged (see <see cref="KindAck"/>).
    /// Zero until the peer has sent an acknowledgement.
    /// </summary>
    public long InFlightBytes
    {
        get
        {
            if (!_peerAcks) return 0;
            lock (_ackLock) return _sentTotal - _ackedTotal;
        }
    }

    /// <summary>
    /// Everything the viewer has not yet consumed: what is still queued plus what has been handed
    /// to the hub and not yet acknowledged.
    /// </summary>
    public long BacklogBytes => QueuedBytes + InFlightBytes;
    public ConnectionPath DetectConnectionPath() => ConnectionPath.Relay;

    public void SendVideoFrame(uint durationRtpUnits, byte[] encodedFrame)
    {
        if (State != PeerState.Connected) return;

        if (QueuedBytes > VideoDropThreshold
            || (_peerAcks && BacklogBytes > WindowBytes))
        {
            // Drop rather than queue: a stale frame is worthless and would delay every frame
            // behind it. Ask for a key frame so the picture recovers.
            Congested?.Invoke();
            KeyFrameRequested?.Invoke();
            return;
        }

        var payload = new byte[4 + encodedFrame.Length];
        BinaryPrimitives.WriteUInt32BigEndian(payload, durationRtpUnits);
        encodedFrame.CopyTo(payload, 4);
        Enqueue(KindVideo, payload);
    }

    public void RequestKeyFrame() => Enqueue(KindKeyFrameRequest, Array.Empty<byte>());

    /// <summary>Called by the session for each relay frame. Decrypts, verifies, dispatches.</summary>
    public void Receive(byte[] frame)
    {
        if (State != PeerState.Connected) return;
        if (frame == null || frame.Length < CounterSize + TagSize + 2)
        {
            Fail("Relay frame too short");
            return;
        }

        var counter = BinaryPrimitives.ReadUInt64BigEndian(frame);
        if (counter != _receiveCounter + 1)
        {
            Fail($"Relay frame out of order (expected {_receiveCounter + 1}, got {counter})");
            return;
        }

        int bodyLength = frame.Length - CounterSize - TagSize;
        var body = new byte[bodyLength];
        try
        {
            _receiveCipher.Decrypt(Nonce(_receiveDirection, counter),
                frame.AsSpan(CounterSize, bodyLength), frame.AsSpan(frame.Length - TagSize),
                body, _associatedData);
        }
        catch (CryptographicException)
        {
            Fail("Relay frame failed authentication");
            return;
        }

        _receiveCounter = counter;
        byte kind = body[0];
        byte flag = body[1];
        var data = body.AsSpan(2);

        // Acknowledgements are consumed here, never dispatched.
        if (kind == KindAck)
        {
            OnAck(data);
            return;
        }

        // Counted for every data frame, not only message completions: a viewer stalled between
        // fragments of one large message has consumed bytes and must keep the sender informed.
        _receivedSinceAck += frame.Length;

        // A complete video message is acknowledged at once, so the sender's backlog clears
        // without waiting for the byte threshold.
        if (_receivedSinceAck >= AckEvery || (kind == KindVideo && flag != FragmentMore))
        {
            _receivedSinceAck = 0;
            var ack = new byte[CounterSize];
            BinaryPrimitives.WriteUInt64BigEndian(ack, counter);
            Enqueue(KindAck, ack);
        }

        byte[] message;
        if (flag == FragmentWhole)
        {
            message = data.ToArray();
        }
        else
        {
            if (!_partial.TryGetValue(kind, out var buffer)) _partial[kind] = buffer = new MemoryStream();
            if (buffer.Length + data.Length > MaxMessage) { Fail("Relay message too large"); return; }
            buffer.Write(data);
            if (flag != FragmentLast) return;
            message = buffer.ToArray();
            _partial.Remove(kind);
        }

        Dispatch(kind, message);
    }

    public void Close(string? reason)
    {
        if (Interlocked.Exchange(ref _closed, 1) == 1) return;
        _logger.LogInformation("Relay for session {SessionId} closing: {Reason}", _sessionId, reason);
        SetState(PeerState.Closed);
        Shutdown();
    }

    public void Dispose() => Close("disposed");

    private PeerChannel NewChannel(string label, byte kind)
        => new(label, isOpen: () => State == PeerState.Connected,
            bufferedAmount: () => (ulong)Math.Max(0, BacklogBytes),
            send: data => Enqueue(kind, data));

    private void OnAck(ReadOnlySpan<byte> body)
    {
        if (body.Length < CounterSize) return;
        var upTo = BinaryPrimitives.ReadUInt64BigEndian(body);
        lock (_ackLock)
        {
            while (_unacked.Count > 0 && _unacked.Peek().Counter <= upTo)
                _ackedTotal = _unacked.Dequeue().EndOffset;
        }
        _peerAcks = true;
    }

    private void Enqueue(byte kind, byte[] payload)
    {
        if (State != PeerState.Connected) return;
        Interlocked.Add(ref _queuedBytes, payload.Length);
        if (!_queue.Writer.TryWrite((kind, payload))) Interlocked.Add(ref _queuedBytes, -payload.Length);
    }

    private async Task SendLoopAsync()
    {
        try
        {
            await foreach (var (kind, payload) in _queue.Reader.ReadAllAsync(_cts.Token).ConfigureAwait(false))
            {
                try
                {
                    if (payload.Length <= MaxFragment)
                    {
                        await SendFragmentAsync(kind, FragmentWhole, payload).ConfigureAwait(false);
                    }
                    else
                    {
                        for (int offset = 0; offset < payload.Length; offset += MaxFragment)
                        {
                            int take = Math.Min(MaxFragment, payload.Length - offset);
                            byte flag = offset + take >= payload.Length ? FragmentLast : FragmentMore;
                            await SendFragmentAsync(kind, flag, payload.AsMemory(offset, take)).ConfigureAwait(false);
                        }
                    }
                }
                finally
                {
                    Interlocked.Add(ref _queuedBytes, -payload.Length);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Relay send failed for session {SessionId}", _sessionId);
            Fail("Relay send failed");
        }
    }

    private Task SendFragmentAsync(byte kind, byte flag, ReadOnlyMemory<byte> body)
    {
        var plain = new byte[2 + body.Length];
        plain[0] = kind;
        plain[1] = flag;
        body.Span.CopyTo(plain.AsSpan(2));

        ulong counter = ++_sendCounter;
        var frame = new byte[CounterSize + plain.Length + TagSize];
        BinaryPrimitives.WriteUInt64BigEndian(frame, counter);
        _sendCipher.Encrypt(Nonce(_sendDirection, counter),
            plain, frame.AsSpan(CounterSize, plain.Length), frame.AsSpan(CounterSize + plain.Length),
            _associatedData);

        if (kind != KindAck)
        {
            lock (_ackLock)
            {
                _sentTotal += frame.Length;
                _unacked.Enqueue((counter, _sentTotal));
            }
        }
        return _sendFrame(frame);
    }

    private static byte[] Nonce(uint direction, ulong counter)
    {
        var nonce = new byte[12];
        BinaryPrimitives.WriteUInt32BigEndian(nonce, direction);
        BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), counter);
        return nonce;
    }

    private void Dispatch(byte kind, byte[] message)
    {
        try
        {
            switch (kind)
            {
                case KindControl: _control.RaiseMessage(message); break;
                case KindInput: _input.RaiseMessage(message); break;
                case KindFile: _file.RaiseMessage(message); break;
                case KindVideo when message.Length >= 4:
                    VideoFrameReceived?.Invoke(BinaryPrimitives.ReadUInt32BigEndian(message),
                        message[4..]);
                    break;
                case KindKeyFrameRequest: KeyFrameRequested?.Invoke(); break;
                case KindClose: Close("Closed by the other side"); break;
                default: _logger.LogDebug("Unknown relay message kind {Kind}", kind); break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Relay message handler failed (kind {Kind})", kind);
        }
    }

    /// <summary>Incoming video frames: duration in RTP units and the encoded frame.</summary>
    public event Action<uint, byte[]>? VideoFrameReceived;

    private void Fail(string reason)
    {
        if (Interlocked.Exchange(ref _closed, 1) == 1) return;
        _logger.LogWarning("Relay for session {SessionId} failed: {Reason}", _sessionId, reason);
        SetState(PeerState.Failed);
        Shutdown();
    }

    private void Shutdown()
    {
        _queue.Writer.TryComplete();
        _cts.Cancel();
        _control.RaiseClosed();
        _input.RaiseClosed();
        _file.RaiseClosed();
        _sendCipher.Dispose();
        _receiveCipher.Dispose();
    }

    private void SetState(PeerState state) { State = state; StateChanged?.Invoke(state); }
}
