/*
 * Defines the handshake, stream-control and session messages. ProtocolCodec serializes each one as
 * an integer-keyed MessagePack array and keeps its Type out of the body. ViewerHello and HostHello
 * carry the version, public keys and permission flags. AccessProof answers the host's challenge,
 * and AccessResult reports the outcome along with the granted permissions. Array and string
 * properties default to empty, so newly created messages carry no nulls in those fields.
 */
using MessagePack;

namespace TaltaVel.Core.Protocol;

[MessagePackObject]
public sealed class ViewerHello : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.ViewerHello;
    [Key(0)] public int ProtocolVersion { get; set; }
    [Key(1)] public byte[] Nonce { get; set; } = [];
    [Key(2)] public byte[] ViewerPublicKey { get; set; } = [];
    /// <summary>
    /// SessionPermissions is a flags enum, so Requested can combine bits; for example, View |
    /// Control is 3.
    /// </summary>
    [Key(3)] public SessionPermissions Requested { get; set; }
    [Key(4)] public bool RequestUnattended { get; set; }
    /// <summary>
    /// Defaults to a single Vp8 entry, so a viewer that sets nothing still lists one codec.
    /// </summary>
    [Key(5)] public VideoCodec[] SupportedCodecs { get; set; } = [VideoCodec.Vp8];
}

[MessagePackObject]
public sealed class HostHello : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.HostHello;
    [Key(0)] public int ProtocolVersion { get; set; }
    [Key(1)] public byte[] HostPublicKey { get; set; } = [];
    [Key(2)] public byte[] Challenge { get; set; } = [];
    [Key(3)] public HostAuthMode AuthMode { get; set; }
    [Key(4)] public SessionPermissions Granted { get; set; }
    [Key(5)] public string[] ChannelsGranted { get; set; } = [];
}

[MessagePackObject]
public sealed class AccessProof : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.AccessProof;
    /// <summary>Proof of access derived from the host challenge. Never the raw password.</summary>
    [Key(0)] public byte[] Proof { get; set; } = [];
    /// <summary>
    /// Unlike ViewerHello's public key, this is nullable, so the field may be omitted.
    /// </summary>
    [Key(1)] public byte[]? ViewerPublicKey { get; set; }
}

[MessagePackObject]
public sealed class AccessResult : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.AccessResult;
    [Key(0)] public bool Accepted { get; set; }
    [Key(1)] public SessionPermissions Granted { get; set; }
    [Key(2)] public string? RejectReason { get; set; }
}

[MessagePackObject]
public sealed class StreamStarted : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.StreamStarted;
    [Key(0)] public string TrackId { get; set; } = "";
    [Key(1)] public int Width { get; set; }
    [Key(2)] public int Height { get; set; }
    [Key(3)] public VideoCodec Codec { get; set; }
}

[MessagePackObject]
public sealed class SelectMonitor : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.SelectMonitor;
    [Key(0)] public string MonitorId { get; set; } = "";
}

[MessagePackObject]
public sealed class SetQuality : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.SetQuality;
    /// <summary>
    /// Every field is nullable, so a message may set any subset of them.
    /// </summary>
    [Key(0)] public string? Preset { get; set; }
    [Key(1)] public int? MaxWidth { get; set; }
    [Key(2)] public int? Fps { get; set; }
    [Key(3)] public int? BitrateKbps { get; set; }
}

/// <summary>
/// Carries no fields; the type id alone conveys the request.
/// </summary>
[MessagePackObject]
public sealed class RequestKeyFrame : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.RequestKeyFrame;
}

[MessagePackObject]
public sealed class ClipboardText : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.ClipboardText;
    [Key(0)] public string Text { get; set; } = "";
}

[MessagePackObject]
public sealed class CursorShape : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.CursorShape;
    /// <summary>
    /// Nullable, so a cursor message may arrive without image bytes.
    /// </summary>
    [Key(0)] public byte[]? ImageData { get; set; }
    [Key(1)] public int HotspotX { get; set; }
    [Key(2)] public int HotspotY { get; set; }
    [Key(3)] public bool Hidden { get; set; }
}

[MessagePackObject]
public sealed class SessionEnd : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.SessionEnd;
    [Key(0)] public string? Reason { get; set; }
}

[MessagePackObject]
public sealed class Ping : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.Ping;
    /// <summary>
    /// Pong has the same single long field, so a ping's Timestamp can be copied into it unchanged.
    /// </summary>
    [Key(0)] public long Timestamp { get; set; }
}

[MessagePackObject]
public sealed class Pong : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.Pong;
    [Key(0)] public long Timestamp { get; set; }
}

[MessagePackObject]
public sealed class MonitorsChanged : IProtocolMessage
{
    /// <summary>
    /// Empty, like RequestKeyFrame: the id alone tells the peer that the monitors changed.
    /// </summary>
    [IgnoreMember] public MessageType Type => MessageType.MonitorsChanged;
}
