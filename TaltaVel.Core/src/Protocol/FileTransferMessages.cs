using MessagePack;

namespace TaltaVel.Core.Protocol;

/// <summary>A message that can be framed by <see cref="ProtocolCodec"/>.</summary>
public interface IProtocolMessage
{
    MessageType Type { get; }
}

[MessagePackObject]
public sealed class FileOffer : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.FileOffer;
    [Key(0)] public Guid TransferId { get; set; }
    [Key(1)] public TransferDirection Direction { get; set; }
    /// <summary>Display name only. Receivers assign their own destination path.</summary>
    [Key(2)] public string FileName { get; set; } = "";
    [Key(3)] public long Size { get; set; }
    [Key(4)] public byte[] Sha256 { get; set; } = [];
    [Key(5)] public int ChunkSize { get; set; } = ProtocolConstants.DefaultFileChunkSize;
    /// <summary>Original relative path under the selected folder. Absent for whole-file transfers.</summary>
    [Key(6)] public string? SourceRelativePath { get; set; }
}

[MessagePackObject]
public sealed class FileAccept : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.FileAccept;
    [Key(0)] public Guid TransferId { get; set; }
    /// <summary>Resume point. Zero starts fresh; non-zero asks the sender to seek there.</summary>
    [Key(1)] public long ResumeFromOffset { get; set; }
}

[MessagePackObject]
public sealed class FileReject : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.FileReject;
    [Key(0)] public Guid TransferId { get; set; }
    [Key(1)] public string Reason { get; set; } = "";
}

[MessagePackObject]
public sealed class FileChunk : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.FileChunk;
    [Key(0)] public Guid TransferId { get; set; }
    /// <summary>Byte offset of this chunk.</summary>
    [Key(1)] public long Offset { get; set; }
    [Key(2)] public byte[] Data { get; set; } = [];
}

[MessagePackObject]
public sealed class FileAck : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.FileAck;
    [Key(0)] public Guid TransferId { get; set; }
    /// <summary>Highest contiguous byte offset the receiver has written. Resume point if the
    /// connection drops.</summary>
    [Key(1)] public long AckedOffset { get; set; }
}

[MessagePackObject]
public sealed class FileComplete : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.FileComplete;
    [Key(0)] public Guid TransferId { get; set; }
    /// <summary>Final SHA-256 as computed by the receiver.</summary>
    [Key(1)] public byte[] Sha256 { get; set; } = [];
    /// <summary>True only if Sha256 matches the offer.</summary>
    [Key(2)] public bool Verified { get; set; }
}

[MessagePackObject]
public sealed class FileCancel : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.FileCancel;
    [Key(0)] public Guid TransferId { get; set; }
    [Key(1)] public string Reason { get; set; } = "";
}

[MessagePackObject]
public sealed class FileListRequest : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.FileListRequest;
    /// <summary>Path relative to the host's shared root.</summary>
    [Key(0)] public string RelativePath { get; set; } = "";
}

[MessagePackObject]
public sealed class FileEntry
{
    [Key(0)] public string Name { get; set; } = "";
    [Key(1)] public bool IsDirectory { get; set; }
    [Key(2)] public long Size { get; set; }
    [Key(3)] public DateTime ModifiedUtc { get; set; }
}

[MessagePackObject]
public sealed class FileListResponse : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.FileListResponse;
    [Key(0)] public string RelativePath { get; set; } = "";
    [Key(1)] public List<FileEntry> Entries { get; set; } = [];
    [Key(2)] public string? Error { get; set; }
}
