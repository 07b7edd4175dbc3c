using MessagePack;

namespace TaltaVel.Core.Protocol;

[MessagePackObject]
public sealed class ViewerHello : IProtocolMessage
{
    // MessagePack: instance properties on [MessagePackObject] types must be explicitly [Key]-ed
    // (MsgPack004: "Properties and fields of MessagePackObject-attributed types require either KeyAttribute or IgnoreMemberAttribute").
    [IgnoreMember] public MessageType Type => MessageType.ViewerHello;
    /// <summary>
    /// Key numbers are wire positions, so renumbering or reusing one breaks peers. The non-null
    /// defaults mean a fresh instance serializes without nils.
    /// </summary>
    [Key(0)] public int ProtocolVersion { get; set; } = ProtocolConstants.Version;
    [Key(1)] public byte[] Nonce { get; set; } = Array.Empty<byte>();
    [Key(2)] public string ClientVersion { get; set; } = "";
    [Key(3)] public SessionPermissions RequestedPermissions { get; set; }
    [Key(4)] public string TechnicianName { get; set; } = "";
}
