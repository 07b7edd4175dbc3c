/*
 * Defines the host's greeting message and the per-monitor records it lists. Both are MessagePack
 * objects keyed by integers, so a field's key number, not its name, fixes its position on the
 * wire.
 */
using MessagePack;

namespace TaltaVel.Core.Protocol;

[MessagePackObject]
public sealed class MonitorInfo
{
    [Key(0)] public int Index { get; set; }
    [Key(1)] public string Name { get; set; } = "";
    [Key(2)] public int Width { get; set; }
    [Key(3)] public int Height { get; set; }
    [Key(4)] public int Left { get; set; }
    [Key(5)] public int Top { get; set; }
    [Key(6)] public bool IsPrimary { get; set; }
}

[MessagePackObject]
public sealed class HostHello : IProtocolMessage
{
    // MessagePack: instance properties on [MessagePackObject] types must be explicitly [Key]-ed
    // (MsgPack004: "Properties and fields of MessagePackObject-attributed types require either KeyAttribute or IgnoreMemberAttribute").
    [IgnoreMember] public MessageType Type => MessageType.HostHello;
    /// <summary>
    /// ProtocolVersion defaults to the shared constant, so a host advertises this build's protocol
    /// version unless a caller sets another.
    /// </summary>
    [Key(0)] public int ProtocolVersion { get; set; } = ProtocolConstants.Version;
    [Key(1)] public byte[] Nonce { get; set; } = Array.Empty<byte>();
    [Key(2)] public HostAuthMode AuthMode { get; set; }
    /// <summary>
    /// Monitors starts as an empty list, so a freshly built hello never holds a null list.
    /// </summary>
    [Key(3)] public List<MonitorInfo> Monitors { get; set; } = new();
    [Key(4)] public string HostVersion { get; set; } = "";
    [Key(5)] public SessionPermissions GrantedPermissions { get; set; }
    [Key(6)] public string MachineName { get; set; } = "";
}
