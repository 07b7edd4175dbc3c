using MessagePack;

namespace TaltaVel.Core.Protocol;

[MessagePackObject]
public sealed class AccessProof : IProtocolMessage
{
    // MessagePack: instance properties on [MessagePackObject] types must be explicitly [Key]-ed
    // (MsgPack004: "Properties and fields of MessagePackObject-attributed types require either KeyAttribute or IgnoreMemberAttribute").
    [IgnoreMember] public MessageType Type => MessageType.AccessProof;
    /// <summary>
    /// The empty default has a different length from any real proof, so
    /// AccessProofCalculator.Verify treats it as a mismatch.
    /// </summary>
    [Key(0)] public byte[] Proof { get; set; } = Array.Empty<byte>();
}

[MessagePackObject]
public sealed class AccessResult : IProtocolMessage
{
    // MessagePack: instance properties on [MessagePackObject] types must be explicitly [Key]-ed
    // (MsgPack004: "Properties and fields of MessagePackObject-attributed types require either KeyAttribute or IgnoreMemberAttribute").
    [IgnoreMember] public MessageType Type => MessageType.AccessResult;
    [Key(0)] public bool Granted { get; set; }
    /// <summary>
    /// Nullable so a denial can omit it; AccessProofCalculator.Verify treats a null proof as a
    /// mismatch, not a crash.
    /// </summary>
    [Key(1)] public byte[]? HostProof { get; set; }
    [Key(2)] public string? FailureReason { get; set; }
    [Key(3)] public SessionPermissions GrantedPermissions { get; set; }
}
