// Stand-in for SIPSorcery (SIPSorcery.Net), written for this project: the configuration,
// description, candidate, data channel, RTP and RTCP types that WebRtcPeer and PeerChannel use.
// RTCPeerConnection.cs carries them over a loopback TCP socket.
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public enum RTCIceCredentialType { password }
public enum RTCIceTransportPolicy { all, relay }
/// <summary>
/// Only host and relay candidates exist in this stub, unlike WebRTC ICE, which also has
/// server-reflexive (srflx) and peer-reflexive (prflx) types, so Parse returns null for lines of
/// those types.
/// </summary>
public enum RTCIceCandidateType { host, relay }
public enum RTCPeerConnectionState { @new, connecting, connected, disconnected, failed, closed }
/// <summary>
/// WebRTC's completed and disconnected ICE states are absent here, so a handler never receives
/// them.
/// </summary>
public enum RTCIceConnectionState { @new, checking, connected, failed, closed }
public enum RTCDataChannelState { connecting, open, closed }
public enum SetDescriptionResultEnum { OK, DtlsFingerprintMissing }
public enum SDPMediaTypesEnum { video }
public enum MediaStreamStatusEnum { SendOnly, RecvOnly }
public enum PSFBFeedbackTypesEnum { PLI = 1 }
public enum DataChannelPayloadProtocols { WebRTC_Binary = 53 }

[JsonConverter(typeof(JsonStringEnumConverter<RTCSdpType>))]
public enum RTCSdpType { offer, answer }

public sealed class RTCIceServer
{
    public string? urls { get; set; }
    public string? username { get; set; }
    public string? credential { get; set; }
    public RTCIceCredentialType credentialType { get; set; }
}

public sealed class RTCConfiguration
{
    public List<RTCIceServer> iceServers { get; set; } = new();
    public RTCIceTransportPolicy iceTransportPolicy { get; set; }
    public bool X_UseRtpFeedbackProfile { get; set; }
    public bool X_ICEIncludeAllInterfaceAddresses { get; set; }
}

public sealed class RTCSessionDescriptionInit
{
    public RTCSdpType type { get; set; }
    public string sdp { get; set; } = "";

    public string toJSON() => JsonSerializer.Serialize(this);

    public static bool TryParse(string json, [NotNullWhen(true)] out RTCSessionDescriptionInit? init)
    {
        try { init = JsonSerializer.Deserialize<RTCSessionDescriptionInit>(json); }
        catch (JsonException) { init = null; }
        return init is not null;
    }
}

public sealed class RTCIceCandidateInit
{
    public string candidate { get; set; } = "";

    public static bool TryParse(string json, [NotNullWhen(true)] out RTCIceCandidateInit? init)
    {
        try { init = JsonSerializer.Deserialize<RTCIceCandidateInit>(json); }
        catch (JsonException) { init = null; }
        return init is not null;
    }
}

public sealed class RTCIceCandidate
{
    public RTCIceCandidateType type { get; init; }
    /// <summary>
    /// toJSON writes the same foundation, component and priority for every candidate, whereas ICE
    /// derives a candidate's priority from its type and address.
    /// </summary>
    public string protocol { get; init; } = "tcp";
    public string address { get; init; } = "";
    public int port { get; init; }

    /// <summary>"candidate:1 1 tcp 2130706431 127.0.0.1 50000 typ host" as JSON.</summary>
    public string toJSON() => JsonSerializer.Serialize(new RTCIceCandidateInit
    {
        candidate = $"candidate:1 1 {protocol} 2130706431 {address} {port} typ {type}"
    });

    internal static RTCIceCandidate Host(EndPoint? endPoint)
    {
        var ep = (IPEndPoint)endPoint!;
        return new() { type = RTCIceCandidateType.host, address = ep.Address.ToString(), port = ep.Port };
    }

    internal static RTCIceCandidate? Parse(string line)
    {
        var p = line.Split(' ');
        return p.Length >= 8 && int.TryParse(p[5], out var port) && Enum.TryParse<RTCIceCandidateType>(p[7], out var type)
            ? new() { protocol = p[2], address = p[4], port = port, type = type }
            : null;
    }
}

public sealed class RTCDtlsFingerprint
{
    public string algorithm { get; init; } = "sha-256";
    public string value { get; init; } = "";
    public override string ToString() => $"{algorithm} {value}";
}

public sealed class MediaStreamTrack
{
    public MediaStreamTrack(VideoFormat format, MediaStreamStatusEnum streamStatus)
    {
        Format = format;
        StreamStatus = streamStatus;
    }

    internal VideoFormat Format { get; }
    internal MediaStreamStatusEnum StreamStatus { get; }
}

public sealed class RTCDataChannelInit
{
    public bool? ordered { get; set; }
}

/// <summary>A data channel; its messages travel as frames on the connection's socket.</summary>
public sealed class RTCDataChannel
{
    private readonly RTCPeerConnection _pc;

    internal RTCDataChannel(RTCPeerConnection pc, uint id, string label)
    {
        _pc = pc;
        Id = id;
        this.label = label;
    }

    internal uint Id { get; }
    public string label { get; }
    public RTCDataChannelState readyState { get; private set; } = RTCDataChannelState.connecting;
    /// <summary>Always zero: <see cref="send"/> writes to the socket before it returns.</summary>
    public ulong bufferedAmount => 0;

    public event Action? onopen;
    public event Action? onclose;
    public event Action<string>? onerror;
    public event Action<RTCDataChannel, DataChannelPayloadProtocols, byte[]>? onmessage;

    public void send(byte[] data, int offset, int count)
    {
        if (readyState != RTCDataChannelState.open || !_pc.SendData(Id, data.AsSpan(offset, count)))
        {
            onerror?.Invoke($"Data channel {label} could not send.");
        }
    }

    internal void Open()
    {
        readyState = RTCDataChannelState.open;
        onopen?.Invoke();
    }

    internal void Closed()
    {
        readyState = RTCDataChannelState.closed;
        onclose?.Invoke();
    }

    internal void Receive(byte[] data) => onmessage?.Invoke(this, DataChannelPayloadProtocols.WebRTC_Binary, data);
}

public sealed class RTPHeader
{
    public uint SyncSource { get; init; }
}

public sealed class RTPPacket
{
    public RTPHeader Header { get; init; } = new();
}

public sealed class RTCPHeader
{
    public PSFBFeedbackTypesEnum PayloadFeedbackMessageType { get; init; }
}

public sealed class RTCPFeedback
{
    public RTCPFeedback(uint senderSsrc, uint mediaSsrc, PSFBFeedbackTypesEnum feedbackMessageType)
    {
        SenderSSRC = senderSsrc;
        MediaSSRC = mediaSsrc;
        Header = new RTCPHeader { PayloadFeedbackMessageType = feedbackMessageType };
    }

    public RTCPHeader Header { get; }
    public uint SenderSSRC { get; }
    public uint MediaSSRC { get; }
}

public sealed class RTCPCompoundPacket
{
    public RTCPFeedback? Feedback { get; init; }
}

public sealed class RTCPSession
{
    public uint Ssrc { get; init; }
}

public sealed class ChecklistEntry
{
    public RTCIceCandidate? LocalCandidate { get; init; }
    public RTCIceCandidate? RemoteCandidate { get; init; }
}

public sealed class RtpIceChannel
{
    public ChecklistEntry? NominatedEntry { get; internal set; }
}
