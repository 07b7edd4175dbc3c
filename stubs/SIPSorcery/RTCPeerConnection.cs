// Stand-in for SIPSorcery's RTCPeerConnection, written for this project (no registry here serves
// SIPSorcery). It really connects two peers, in one process or two, over one loopback TCP socket:
// the answerer listens on 127.0.0.1 and announces the port as its "host" ICE candidate, the offerer
// connects to it. Each side first sends the DTLS fingerprint its SDP announced (checked against the
// remote SDP, as DTLS would); then data channel messages, video frames and RTCP feedback travel as
// length-prefixed frames. There is no TURN: with the relay-only policy no candidate is gathered and
// the connection fails after IceTimeout.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public sealed class RTCPeerConnection : IDisposable
{
    /// <summary>How long ICE may take before the connection fails.</summary>
    private static readonly TimeSpan IceTimeout = TimeSpan.FromSeconds(5);

    // Frame kinds. A frame is a 4-byte big-endian length (kind byte plus body), the kind, the body.
    private const byte KindHello = 1;    // body: "sha-256 XX:XX..." of the sender
    private const byte KindOpen = 2;     // body: channel id, label
    private const byte KindData = 3;     // body: channel id, message
    private const byte KindVideo = 4;    // body: RTP timestamp, SSRC, encoded frame
    private const byte KindFeedback = 5; // body: sender SSRC, media SSRC, feedback type

    private readonly RTCConfiguration _config;
    private readonly ConcurrentDictionary<uint, RTCDataChannel> _channels = new();
    private readonly RtpIceChannel _iceChannel = new();
    private readonly object _writeLock = new();
    private MediaStreamTrack? _videoTrack;
    private VideoFormat? _videoFormat;
    private TcpListener? _listener;
    private TcpClient? _client;
    private NetworkStream? _stream;
    private RTCPeerConnectionState _state;
    private uint _videoTimestamp;
    private int _closed;

    public RTCPeerConnection(RTCConfiguration config)
    {
        _config = config;
        // The fingerprint is 32 random bytes written as hex pairs rather than a hash of a DTLS
        // certificate; it is compared only against the hello frame and the remote SDP.
        DtlsCertificateFingerprint = new RTCDtlsFingerprint
        {
            value = string.Join(':', RandomNumberGenerator.GetBytes(32).Select(b => b.ToString("X2")))
        };
    }

    public event Action<RTCIceCandidate>? onicecandidate;
    public event Action<RTCIceCandidate?, string>? onicecandidateerror;
    public event Action<RTCIceConnectionState>? oniceconnectionstatechange;
    public event Action<RTCPeerConnectionState>? onconnectionstatechange;
    public event Action<RTCDataChannel>? ondatachannel;
    public event Action<List<VideoFormat>>? OnVideoFormatsNegotiated;
    public event Action<IPEndPoint, uint, byte[], VideoFormat>? OnVideoFrameReceived;
    public event Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket>? OnRtpPacketReceived;
    public event Action<IPEndPoint, SDPMediaTypesEnum, RTCPCompoundPacket>? OnReceiveReport;

    public RTCDtlsFingerprint DtlsCertificateFingerprint { get; }
    public RTCSessionDescriptionInit? localDescription { get; private set; }
    public RTCSessionDescriptionInit? remoteDescription { get; private set; }
    public RTCPSession? VideoRtcpSession { get; private set; }

    public RtpIceChannel GetRtpChannel() => _iceChannel;

    public void addTrack(MediaStreamTrack track)
    {
        _videoTrack = track;
        VideoRtcpSession = new RTCPSession { Ssrc = (uint)RandomNumberGenerator.GetInt32(1, int.MaxValue) };
    }

    public Task<RTCDataChannel> createDataChannel(string label, RTCDataChannelInit? init)
    {
        var dc = new RTCDataChannel(this, (uint)_channels.Count, label);
        _channels[dc.Id] = dc;
        return Task.FromResult(dc);
    }

    public RTCSessionDescriptionInit createOffer(object? options) => new() { type = RTCSdpType.offer, sdp = BuildSdp() };

    public RTCSessionDescriptionInit createAnswer(object? options) => new() { type = RTCSdpType.answer, sdp = BuildSdp() };

    public Task setLocalDescription(RTCSessionDescriptionInit init)
    {
        localDescription = init;
        StartChecks();
        if (_config.iceTransportPolicy == RTCIceTransportPolicy.relay)
        {
            onicecandidateerror?.Invoke(null, "No TURN relay in this stand-in: no relay candidate gathered.");
        }
        else if (init.type == RTCSdpType.answer)
        {
            // Only the answerer gathers a candidate here, a single loopback TCP port, and
            // X_ICEIncludeAllInterfaceAddresses is never read; in WebRTC both sides gather host
            // candidates from their network interfaces.
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            onicecandidate?.Invoke(RTCIceCandidate.Host(_listener.LocalEndpoint));
            _ = AcceptAsync(_listener);
        }
        return Task.CompletedTask;
    }

    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit init)
    {
        if (SdpValue(init.sdp, "a=fingerprint:") is null) return SetDescriptionResultEnum.DtlsFingerprintMissing;
        remoteDescription = init;
        // Only the first a=fingerprint line and the first a=rtpmap line are read, and the codec
        // matches by name alone; payload type, clock rate and further media lines are not compared
        // as in full SDP negotiation, and X_UseRtpFeedbackProfile is never read.
        var remoteCodec = SdpValue(init.sdp, "a=rtpmap:")?.Split(' ', '/')[1];
        if (_videoTrack is not null && remoteCodec == _videoTrack.Format.FormatName)
        {
            _videoFormat = _videoTrack.Format;
            OnVideoFormatsNegotiated?.Invoke([_videoFormat]);
        }
        StartChecks();
        return SetDescriptionResultEnum.OK;
    }

    public void addIceCandidate(RTCIceCandidateInit init)
    {
        var candidate = RTCIceCandidate.Parse(init.candidate);
        // Every candidate other than host is dropped, so a relay candidate from the remote side
        // never leads to a connection; in WebRTC, remote candidates join the checklist whatever
        // their type.
        if (candidate?.type != RTCIceCandidateType.host || _config.iceTransportPolicy == RTCIceTransportPolicy.relay) return;
        _ = ConnectAsync(new IPEndPoint(IPAddress.Parse(candidate.address), candidate.port));
    }

    public void SendVideo(uint durationRtpUnits, byte[] sample)
    {
        if (_videoFormat is null || _state != RTCPeerConnectionState.connected) return;
        Send(KindVideo, Pack(sample, _videoTimestamp, VideoRtcpSession!.Ssrc));
        _videoTimestamp += durationRtpUnits;
    }

    public void SendRtcpFeedback(SDPMediaTypesEnum mediaType, RTCPFeedback feedback)
        => Send(KindFeedback, Pack([], feedback.SenderSSRC, feedback.MediaSSRC, (uint)feedback.Header.PayloadFeedbackMessageType));

    public void Close(string? reason) => Shutdown(RTCPeerConnectionState.closed);

    public void Dispose() => Close("disposed");

    internal bool SendData(uint channelId, ReadOnlySpan<byte> data) => Send(KindData, Pack(data, channelId));

    private string BuildSdp()
    {
        var sdp = new StringBuilder("v=0\r\no=- ").Append(RandomNumberGenerator.GetInt32(int.MaxValue))
            .Append(" 2 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n")
            .Append("a=fingerprint:").Append(DtlsCertificateFingerprint).Append("\r\n");
        if (_videoTrack is { } track)
        {
            sdp.Append($"m=video 9 UDP/TLS/RTP/SAVPF {track.Format.FormatID}\r\n")
                .Append($"a=rtpmap:{track.Format.FormatID} {track.Format.FormatName}/90000\r\n")
                .Append($"a={track.StreamStatus.ToString().ToLowerInvariant()}\r\n");
        }
        return sdp.Append("m=application 9 UDP/DTLS/SCTP webrtc-datachannel\r\n").ToString();
    }

    private static string? SdpValue(string sdp, string prefix)
        => sdp.Split('\n').Select(l => l.TrimEnd('\r')).FirstOrDefault(l => l.StartsWith(prefix, StringComparison.Ordinal))?[prefix.Length..];

    /// <summary>Once both descriptions are set, ICE checks run until the socket is up or the timeout.</summary>
    private void StartChecks()
    {
        if (localDescription is null || remoteDescription is null) return;
        SetIceState(RTCIceConnectionState.checking);
        SetState(RTCPeerConnectionState.connecting);
        _ = Task.Delay(IceTimeout).ContinueWith(_ =>
        {
            if (_state == RTCPeerConnectionState.connecting) Shutdown(RTCPeerConnectionState.failed);
        }, TaskScheduler.Default);
    }

    private async Task AcceptAsync(TcpListener listener)
    {
        try
        {
            var client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
            listener.Stop();
            Attach(client);
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            // Closed before the offerer connected.
        }
    }

    private async Task ConnectAsync(IPEndPoint endPoint)
    {
        var client = new TcpClient();
        try
        {
            await client.ConnectAsync(endPoint).ConfigureAwait(false);
            Attach(client);
        }
        catch (SocketException)
        {
            client.Dispose(); // the ICE timeout fails the connection
        }
    }

    private void Attach(TcpClient client)
    {
        if (_closed == 1)
        {
            client.Dispose();
            return;
        }
        client.NoDelay = true;
        _client = client;
        _iceChannel.NominatedEntry = new ChecklistEntry
        {
            LocalCandidate = RTCIceCandidate.Host(client.Client.LocalEndPoint),
            RemoteCandidate = RTCIceCandidate.Host(client.Client.RemoteEndPoint)
        };
        _stream = client.GetStream();
        SetIceState(RTCIceConnectionState.connected);
        Send(KindHello, Encoding.ASCII.GetBytes(DtlsCertificateFingerprint.ToString()));
        _ = ReadLoopAsync(_stream, (IPEndPoint)client.Client.RemoteEndPoint!);
    }

    private async Task ReadLoopAsync(NetworkStream stream, IPEndPoint remote)
    {
        try
        {
            var header = new byte[5];
            while (true)
            {
                await stream.ReadExactlyAsync(header).ConfigureAwait(false);
                var body = new byte[BinaryPrimitives.ReadInt32BigEndian(header) - 1];
                await stream.ReadExactlyAsync(body).ConfigureAwait(false);
                Dispatch(header[4], body, remote);
            }
        }
        catch (Exception)
        {
            // End of stream, a closed socket, or a bad hello: the connection is over.
        }
        Shutdown(_state == RTCPeerConnectionState.connected ? RTCPeerConnectionState.closed : RTCPeerConnectionState.failed);
    }

    private void Dispatch(byte kind, byte[] body, IPEndPoint remote)
    {
        uint Word(int index) => BinaryPrimitives.ReadUInt32BigEndian(body.AsSpan(index * 4));
        switch (kind)
        {
            case KindHello:
                if (Encoding.ASCII.GetString(body) != SdpValue(remoteDescription!.sdp, "a=fingerprint:"))
                    throw new InvalidDataException("The remote fingerprint does not match its SDP.");
                SetState(RTCPeerConnectionState.connected);
                if (localDescription!.type == RTCSdpType.offer)
                {
                    foreach (var dc in _channels.Values)
                    {
                        Send(KindOpen, Pack(Encoding.UTF8.GetBytes(dc.label), dc.Id));
                        dc.Open();
                    }
                }
                break;
            case KindOpen:
                var channel = new RTCDataChannel(this, Word(0), Encoding.UTF8.GetString(body, 4, body.Length - 4));
                _channels[channel.Id] = channel;
                channel.Open();
                ondatachannel?.Invoke(channel);
                break;
            case KindData:
                if (_channels.TryGetValue(Word(0), out var target)) target.Receive(body[4..]);
                break;
            case KindVideo:
                OnRtpPacketReceived?.Invoke(remote, SDPMediaTypesEnum.video, new RTPPacket { Header = new RTPHeader { SyncSource = Word(1) } });
                if (_videoFormat is not null) OnVideoFrameReceived?.Invoke(remote, Word(0), body[8..], _videoFormat);
                break;
            case KindFeedback:
                OnReceiveReport?.Invoke(remote, SDPMediaTypesEnum.video,
                    new RTCPCompoundPacket { Feedback = new RTCPFeedback(Word(0), Word(1), (PSFBFeedbackTypesEnum)Word(2)) });
                break;
        }
    }

    private static byte[] Pack(ReadOnlySpan<byte> tail, params ReadOnlySpan<uint> words)
    {
        var body = new byte[words.Length * 4 + tail.Length];
        for (var i = 0; i < words.Length; i++) BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(i * 4), words[i]);
        tail.CopyTo(body.AsSpan(words.Length * 4));
        return body;
    }

    private bool Send(byte kind, byte[] body)
    {
        var stream = _stream;
        if (stream is null || _closed == 1) return false;
        var header = new byte[5];
        BinaryPrimitives.WriteInt32BigEndian(header, body.Length + 1);
        header[4] = kind;
        try
        {
            lock (_writeLock)
            {
                stream.Write(header);
                stream.Write(body);
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            return false;
        }
    }

    private void Shutdown(RTCPeerConnectionState final)
    {
        if (Interlocked.Exchange(ref _closed, 1) == 1) return;
        _listener?.Stop();
        _client?.Dispose();
        foreach (var dc in _channels.Values) dc.Closed();
        SetIceState(final == RTCPeerConnectionState.closed ? RTCIceConnectionState.closed : RTCIceConnectionState.failed);
        SetState(final);
    }

    private void SetIceState(RTCIceConnectionState state) => oniceconnectionstatechange?.Invoke(state);

    private void SetState(RTCPeerConnectionState state)
    {
        _state = state;
        onconnectionstatechange?.Invoke(state);
    }
}
