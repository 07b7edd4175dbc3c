/*
 * Runs one SIPSorcery RTCPeerConnection that carries three ordered data channels and, optionally,
 * a VP8 video track. The offerer calls CreateOfferAsync and then ApplyAnswer; the answerer calls
 * CreateAnswerAsync. Both sides pass remote candidates to AddRemoteIceCandidate, which queues them
 * until a remote description exists, and send their own candidates out through IceCandidateReady.
 * Connection-state callbacks set State, complete Connected with true or false, and cancel the
 * channel tasks on failure or close. Each channel task completes when the channel with the
 * matching label opens. Sending video and requesting key frames do nothing until the peer is
 * connected and the needed format or remote SSRC is known.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TaltaVel.Core.Protocol;
using TaltaVel.Core.Signaling;
using TaltaVel.Core.Security;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace TaltaVel.Transport;

/// <summary>
/// The offerer creates the data channels and the offer; the answerer only adopts what arrives.
/// </summary>
public enum PeerRole { Offerer, Answerer }

/// <summary>
/// Mirrors RTCPeerConnectionState; any state that is not mapped becomes New.
/// </summary>
public enum PeerState { New, Connecting, Connected, Disconnected, Failed, Closed }

/// <summary>
/// A single WebRTC peer connection with the three TaltaVel data channels.
/// Built on SIPSorcery's RTCPeerConnection.
///
/// Offerer creates channels up front; the answerer adopts them as they arrive.
/// </summary>
public sealed class WebRtcPeer : ISessionPeer
{
    private readonly RTCPeerConnection _pc;
    private readonly WebRtcPeerOptions _options;
    private readonly ILogger _logger;
    /// <summary>
    /// Keyed by channel label with ordinal comparison. GetOrAdd means a label registered twice
    /// keeps one PeerChannel.
    /// </summary>
    private readonly ConcurrentDictionary<string, PeerChannel> _channels = new(StringComparer.Ordinal);
    /// <summary>
    /// Candidates that arrive before a remote description is set wait here, because addIceCandidate
    /// needs one first.
    /// </summary>
    private readonly ConcurrentQueue<RTCIceCandidateInit> _pendingRemoteCandidates = new();
    /// <summary>
    /// These task sources run continuations asynchronously, so code awaiting them does not run
    /// inline on the SIPSorcery callback thread that completes them.
    /// </summary>
    private readonly TaskCompletionSource<bool> _connected = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<PeerChannel> _controlReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<PeerChannel> _inputReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<PeerChannel> _fileReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _remoteDescriptionSet;
    /// <summary>
    /// Stays null until negotiation finds VP8; it gates both SendVideoFrame and IsVideoReady.
    /// </summary>
    private VideoFormat? _negotiatedVideoFormat;
    private bool _disposed;
    /// <summary>
    /// Zero means no video RTP packet has arrived yet, which blocks RequestKeyFrame.
    /// </summary>
    private uint _remoteVideoSsrc;

    public WebRtcPeer(WebRtcPeerOptions options, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        _logger = logger;

        // Each configured server expands into one RTCIceServer per URL, all sharing its username
        // and credential; a server with two URLs gives two entries. RelayOnly limits ICE to TURN
        // relay candidates.
        var config = new RTCConfiguration
        {
            iceServers = options.IceServers
                .SelectMany(s => s.Urls.Select(u => new RTCIceServer
                {
                    urls = u,
                    username = s.Username,
                    credential = s.Credential,
                    credentialType = RTCIceCredentialType.password
                }))
                .ToList(),
            iceTransportPolicy = options.RelayOnly ? RTCIceTransportPolicy.relay : RTCIceTransportPolicy.all,
            // Always negotiate the RTP/AVPF feedback profile.
            X_UseRtpFeedbackProfile = true,
            // Take host candidates from every interface rather
            // than only the one the OS prefers for the default route.
            X_ICEIncludeAllInterfaceAddresses = options.IncludeAllInterfaces
        };

        _pc = new RTCPeerConnection(config);

        // When screen sharing is requested, negotiate a video track up front.
        if (options.SendVideo)
        {
            // Sending wins: if both SendVideo and ReceiveVideo are set, only a send-only track is
            // added. VP8 uses payload type 96.
            var track = new MediaStreamTrack(new VideoFormat(VideoCodecsEnum.VP8, 96), MediaStreamStatusEnum.SendOnly);
            _pc.addTrack(track);
        }
        else if (options.ReceiveVideo)
        {
            var track = new MediaStreamTrack(new VideoFormat(VideoCodecsEnum.VP8, 96), MediaStreamStatusEnum.RecvOnly);
            _pc.addTrack(track);
        }

        // Takes the first VP8 format from the negotiated list. If there is none, the field stays
        // null and video sending stays off.
        _pc.OnVideoFormatsNegotiated += formats =>
        {
            _negotiatedVideoFormat = formats.FirstOrDefault(f => f.Codec == VideoCodecsEnum.VP8);
            _logger.LogInformation("Video format negotiated: {Format}", _negotiatedVideoFormat?.FormatName);
        };

        // Only the timestamp and frame bytes are passed on; the format argument is dropped.
        _pc.OnVideoFrameReceived += (_, timestamp, frame, format) =>
        {
            VideoFrameReceived?.Invoke(timestamp, frame);
        };

        // Keeps the SSRC of the latest video RTP packet, because a PLI must name the media source
        // it asks for a key frame from.
        _pc.OnRtpPacketReceived += (_, media, packet) =>
        {
            if (media == SDPMediaTypesEnum.video)
            {
                _remoteVideoSsrc = packet.Header.SyncSource;
            }
        };

        // A payload-specific PLI feedback on the video stream means the remote side wants a key
        // frame.
        _pc.OnReceiveReport += (_, media, report) =>
        {
            if (media == SDPMediaTypesEnum.video && report.Feedback?.Header.PayloadFeedbackMessageType == PSFBFeedbackTypesEnum.PLI)
            {
                KeyFrameRequested?.Invoke();
            }
        };

        // A null candidate marks the end of gathering and is not forwarded. Every other candidate
        // goes out as JSON to be signaled.
        _pc.onicecandidate += cand =>
        {
            if (cand is null) return;
            _logger.LogDebug("Local ICE candidate: {Type} {Protocol}", cand.type, cand.protocol);
            IceCandidateReady?.Invoke(cand.toJSON());
        };
        _pc.onicecandidateerror += (cand, err) => _logger.LogWarning("ICE candidate error: {Error}", err);
        _pc.oniceconnectionstatechange += state =>
        {
            _logger.LogInformation("ICE connection state: {State}", state);
            IceStateChanged?.Invoke(state.ToString());
        };
        _pc.onconnectionstatechange += state =>
        {
            _logger.LogInformation("Peer connection state: {State}", state);
            var mapped = state switch
            {
                RTCPeerConnectionState.connecting => PeerState.Connecting,
                RTCPeerConnectionState.connected => PeerState.Connected,
                RTCPeerConnectionState.disconnected => PeerState.Disconnected,
                RTCPeerConnectionState.failed => PeerState.Failed,
                RTCPeerConnectionState.closed => PeerState.Closed,
                _ => PeerState.New
            };
            State = mapped;
            // TrySet keeps the first outcome. Once Connected has completed as true, a later
            // failure does not change it.
            if (mapped == PeerState.Connected)
            {
                _connected.TrySetResult(true);
            }
            else if (mapped is PeerState.Failed or PeerState.Closed)
            {
                // On failure or close, anything waiting for the connection gets false, and channel
                // waiters get cancellation unless their channel already opened.
                _connected.TrySetResult(false);
                _controlReady.TrySetCanceled();
                _inputReady.TrySetCanceled();
                _fileReady.TrySetCanceled();
            }
            // Raised only after State and the tasks are updated, so handlers see consistent
            // values.
            StateChanged?.Invoke(mapped);
        };
        // The answerer receives the offerer's channels here.
        _pc.ondatachannel += dc => Register(dc);
    }

    public PeerState State { get; private set; } = PeerState.New;
    public event Action<PeerState>? StateChanged;
    public event Action<string>? IceStateChanged;
    public event Action<string>? IceCandidateReady;
    public event Action<uint, byte[]>? VideoFrameReceived;
    public event Action? KeyFrameRequested;
    public Task<PeerChannel> ControlChannel => _controlReady.Task;
    public Task<PeerChannel> InputChannel => _inputReady.Task;
    public Task<PeerChannel> FileChannel => _fileReady.Task;
    public Task<bool> Connected => _connected.Task;
    public bool IsVideoReady => _negotiatedVideoFormat is not null && State == PeerState.Connected;
    /// <summary>
    /// Both bindings come from fingerprints parsed out of the SDP text, not from LocalFingerprint.
    /// </summary>
    public string? LocalBinding => LocalSdpFingerprint;
    public string? RemoteBinding => RemoteFingerprint;

    /// <summary>Local DTLS certificate fingerprint.</summary>
    public string? LocalFingerprint
    {
        get
        {
            var fp = _pc.DtlsCertificateFingerprint;
            // The certificate's fingerprint is normalized with the same calculator used for access
            // proofs.
            return fp is null ? null : Core.Security.AccessProofCalculator.NormalizeFingerprint(fp.ToString()!);
        }
    }

    /// <summary>Best-guess path: host = direct, relay indicates a TURN relay was used.</summary>
    public ConnectionPath DetectConnectionPath()
    {
        try
        {
            // Reads the nominated ICE pair on the RTP channel; with no pair yet the path is
            // Unknown. A relay candidate on either end means TurnRelay. Any other pair, including
            // server-reflexive ones, counts as Direct.
            var entry = _pc.GetRtpChannel()?.NominatedEntry;
            if (entry is null) return ConnectionPath.Unknown;
            if (entry.LocalCandidate?.type == RTCIceCandidateType.relay ||
                entry.RemoteCandidate?.type == RTCIceCandidateType.relay)
            {
                return ConnectionPath.TurnRelay;
            }
            return ConnectionPath.Direct;
        }
        catch (Exception ex)
        {
            // Any failure while inspecting the pair yields Unknown instead of throwing.
            _logger.LogDebug(ex, "Could not determine connection path");
            return ConnectionPath.Unknown;
        }
    }

    /// <summary>Creates local offer (offerer role).</summary>
    public async Task<string> CreateOfferAsync()
    {
        if (_options.Role != PeerRole.Offerer)
        {
            throw new InvalidOperationException("Only the offerer creates offers.");
        }

        // The channels must exist before createOffer so the offer carries a data-channel section.
        // The labels must match the cases in Register's Bind.
        var control = await _pc.createDataChannel("nc-control", new RTCDataChannelInit { ordered = true }).ConfigureAwait(false);
        var input = await _pc.createDataChannel("nc-input", new RTCDataChannelInit { ordered = true }).ConfigureAwait(false);
        var file = await _pc.createDataChannel("nc-file", new RTCDataChannelInit { ordered = true }).ConfigureAwait(false);

        // Registering before the offer attaches the Opened handlers before the channels can open.
        Register(control);
        Register(input);
        Register(file);

        var offer = _pc.createOffer(null);
        // Setting the local description starts candidate gathering, after which onicecandidate
        // begins to fire.
        await _pc.setLocalDescription(offer).ConfigureAwait(false);
        return offer.toJSON();
    }

    /// <summary>Creates local answer from remote offer (answerer role).</summary>
    public async Task<string> CreateAnswerAsync(string offerJson)
    {
        if (_options.Role != PeerRole.Answerer)
        {
            throw new InvalidOperationException("Only the answerer creates answers.");
        }

        // Malformed JSON throws instead of silently continuing without a remote description.
        if (!RTCSessionDescriptionInit.TryParse(offerJson, out var offer))
        {
            throw new ProtocolException("Invalid offer SDP.");
        }

        // Any result other than OK rejects the offer, and no answer is made.
        var result = _pc.setRemoteDescription(offer);
        if (result != SetDescriptionResultEnum.OK)
        {
            throw new ProtocolException($"setRemoteDescription(offer) failed: {result}");
        }

        // The flag is set before draining so candidates arriving from now on are added directly
        // instead of being queued.
        _remoteDescriptionSet = true;
        DrainPendingCandidates();

        var answer = _pc.createAnswer(null);
        await _pc.setLocalDescription(answer).ConfigureAwait(false);
        return answer.toJSON();
    }

    /// <summary>
    /// No role check is made here; the offerer uses this to apply the answer to its own offer.
    /// </summary>
    public void ApplyAnswer(string answerJson)
    {
        if (!RTCSessionDescriptionInit.TryParse(answerJson, out var answer))
        {
            throw new ProtocolException("Invalid answer SDP.");
        }

        var result = _pc.setRemoteDescription(answer);
        if (result != SetDescriptionResultEnum.OK)
        {
            throw new ProtocolException($"setRemoteDescription(answer) failed: {result}");
        }

        _remoteDescriptionSet = true;
        DrainPendingCandidates();
    }

    public void AddRemoteIceCandidate(string candidateJson)
    {
        // A malformed candidate is logged and dropped; it does not fail the session.
        if (!RTCIceCandidateInit.TryParse(candidateJson, out var candidate))
        {
            _logger.LogWarning("Ignoring malformed remote ICE candidate");
            return;
        }

        if (!_remoteDescriptionSet)
        {
            _pendingRemoteCandidates.Enqueue(candidate);
            return;
        }

        _pc.addIceCandidate(candidate);
    }

    /// <summary>
    /// Both fingerprints are null until the matching description has been set.
    /// </summary>
    public string? RemoteFingerprint => TaltaVel.Core.Security.SdpBinding.ExtractFingerprint(RemoteSdp);

    public string? LocalSdpFingerprint => TaltaVel.Core.Security.SdpBinding.ExtractFingerprint(LocalSdp);

    public string? LocalSdp => _pc.localDescription?.sdp?.ToString();

    public string? RemoteSdp => _pc.remoteDescription?.sdp?.ToString();

    /// <summary>
    /// Sends one encoded video frame.
    /// </summary>
    /// <param name="durationRtpUnits">RTP clock ticks for this frame (e.g. 3000 at 30 fps with the 90 kHz clock).</param>
    public void SendVideoFrame(uint durationRtpUnits, byte[] encodedFrame)
    {
        // Frames are silently dropped before VP8 is negotiated or while not connected.
        if (_negotiatedVideoFormat is null || State != PeerState.Connected) return;
        _pc.SendVideo(durationRtpUnits, encodedFrame);
    }

    public void RequestKeyFrame()
    {
        // The PLI names our video RTCP SSRC, or 0 if there is no video session, as the sender and
        // the last seen remote SSRC as the media source. Send errors are only logged.
        if (_remoteVideoSsrc == 0 || State != PeerState.Connected) return;
        try
        {
            _pc.SendRtcpFeedback(SDPMediaTypesEnum.video, new RTCPFeedback(_pc.VideoRtcpSession?.Ssrc ?? 0, _remoteVideoSsrc, PSFBFeedbackTypesEnum.PLI));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not send PLI");
        }
    }

    public void Close(string? reason)
    {
        // Close does not set _disposed, so Dispose still releases the connection later.
        if (_disposed) return;
        _pc.Close(reason);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // A failing Close is logged so that Dispose is still reached.
        try { _pc.Close("disposed"); } catch (Exception ex) { _logger.LogDebug(ex, "Error closing peer connection"); }
        _pc.Dispose();
    }

    private void Register(RTCDataChannel dc)
    {
        // If the channel is already open, it is bound at once. Otherwise it is bound when Opened
        // fires.
        var channel = _channels.GetOrAdd(dc.label, _ => new PeerChannel(dc));
        if (channel.IsOpen)
        {
            Bind();
            return;
        }

        channel.Opened += Bind;

        void Bind()
        {
            // Each known label completes its task once; an unknown label is only logged.
            switch (dc.label)
            {
                case "nc-control":
                    _controlReady.TrySetResult(channel);
                    break;
                case "nc-input":
                    _inputReady.TrySetResult(channel);
                    break;
                case "nc-file":
                    _fileReady.TrySetResult(channel);
                    break;
                default:
                    _logger.LogWarning("Unexpected data channel {Label}", dc.label);
                    break;
            }
        }
    }

    private void DrainPendingCandidates()
    {
        // Empties the queue in arrival order into the connection now that a remote description
        // exists.
        while (_pendingRemoteCandidates.TryDequeue(out var candidate))
        {
            _pc.addIceCandidate(candidate);
        }
    }
}
