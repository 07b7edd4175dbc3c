/*
 * Converts protocol messages to and from byte frames. Encode writes the message's Type as a
 * little-endian ushort, followed by the MessagePack body of its runtime type. Decode reads that
 * prefix, looks up the CLR type in TypeMap and deserializes the rest. Ids missing from the map
 * come back as UnknownMessage holding the raw body, and serializer failures become
 * ProtocolException. PeekType reads only the prefix and never touches the body.
 */
using System.Buffers;
using System.Buffers.Binary;
using MessagePack;
using MessagePack.Resolvers;

namespace TaltaVel.Core.Protocol;

/// <summary>Frames every message as a 2-byte little-endian type id followed by a MessagePack body.</summary>
public static class ProtocolCodec
{
    /// <summary>Untrusted data mode: incoming bodies are deserialized with MessagePack's security
    /// limits enabled; a malformed frame surfaces as a <see cref="ProtocolException"/>.</summary>
    private static readonly MessagePackSerializerOptions Options =
        MessagePackSerializerOptions.Standard
            .WithResolver(StandardResolver.Instance)
            .WithSecurity(MessagePackSecurity.UntrustedData)
            .WithCompression(MessagePackCompression.None);

    /// <summary>Type-id → CLR type registry. Unknown ids are preserved as
    /// <see cref="UnknownMessage"/> rather than dropped.</summary>
    private static readonly Dictionary<MessageType, Type> TypeMap = new()
    {
        [MessageType.ViewerHello] = typeof(ViewerHello),
        [MessageType.HostHello] = typeof(HostHello),
        [MessageType.AccessProof] = typeof(AccessProof),
        [MessageType.AccessResult] = typeof(AccessResult),
        [MessageType.StreamStarted] = typeof(StreamStarted),
        [MessageType.SelectMonitor] = typeof(SelectMonitor),
        [MessageType.SetQuality] = typeof(SetQuality),
        [MessageType.RequestKeyFrame] = typeof(RequestKeyFrame),
        [MessageType.ClipboardText] = typeof(ClipboardText),
        [MessageType.CursorShape] = typeof(CursorShape),
        [MessageType.SessionEnd] = typeof(SessionEnd),
        [MessageType.Ping] = typeof(Ping),
        [MessageType.Pong] = typeof(Pong),
        [MessageType.MonitorsChanged] = typeof(MonitorsChanged),
        [MessageType.MouseMove] = typeof(MouseMove),
        [MessageType.MouseButton] = typeof(MouseButton),
        [MessageType.MouseWheel] = typeof(MouseWheel),
        [MessageType.KeyEvent] = typeof(KeyEvent),
        [MessageType.SpecialAction] = typeof(SpecialAction),
        [MessageType.FileOffer] = typeof(FileOffer),
        [MessageType.FileAccept] = typeof(FileAccept),
        [MessageType.FileReject] = typeof(FileReject),
        [MessageType.FileChunk] = typeof(FileChunk),
        [MessageType.FileAck] = typeof(FileAck),
        [MessageType.FileComplete] = typeof(FileComplete),
        [MessageType.FileCancel] = typeof(FileCancel),
        [MessageType.FileListRequest] = typeof(FileListRequest),
        [MessageType.FileListResponse] = typeof(FileListResponse),
    };

    public static byte[] Encode(IProtocolMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Serializing by the runtime type rather than the interface uses the concrete class's
        // keyed members.
        var body = MessagePackSerializer.Serialize(message.GetType(), message, Options);
        // For example, a 10-byte body gives a 12-byte frame, with the id in bytes 0–1 and the body
        // starting at index 2.
        var frame = new byte[2 + body.Length];
        // MouseMove, id 100 (0x0064), is written as the bytes 0x64 then 0x00.
        BinaryPrimitives.WriteUInt16LittleEndian(frame, (ushort)message.Type);
        body.CopyTo(frame, 2);
        return frame;
    }

    public static IProtocolMessage Decode(ReadOnlyMemory<byte> data)
    {
        // A frame of exactly 2 bytes passes this check, and its empty body is handed on to the
        // lookup and the deserializer.
        if (data.Length < 2) throw new ProtocolException("Message shorter than the 2-byte type prefix.");
        var type = (MessageType)BinaryPrimitives.ReadUInt16LittleEndian(data.Span);
        if (!TypeMap.TryGetValue(type, out var clrType))
        {
            // ToArray copies the body, so the UnknownMessage does not depend on the caller's
            // buffer afterwards.
            return new UnknownMessage(type, data[2..].ToArray());
        }
        try
        {
            // Only MessagePackSerializationException is translated below; other exception types
            // pass through unchanged.
            return (IProtocolMessage)MessagePackSerializer.Deserialize(clrType, data[2..], Options);
        }
        catch (MessagePackSerializationException ex)
        {
            throw new ProtocolException($"Malformed {type} message.", ex);
        }
    }

    public static MessageType PeekType(ReadOnlySpan<byte> data)
    {
        // Unlike Decode, this does not consult TypeMap, so an unregistered id is returned as a
        // plain enum value.
        if (data.Length < 2) throw new ProtocolException("Message too short.");
        return (MessageType)BinaryPrimitives.ReadUInt16LittleEndian(data);
    }
}

/// <summary>A message type this build doesn't implement. Callers can drop or log these and keep
/// going.</summary>
public sealed class UnknownMessage : IProtocolMessage
{
    /// <summary>
    /// Keeps the raw id, which may not be a named MessageType value, together with the undecoded
    /// body.
    /// </summary>
    public UnknownMessage(MessageType type, byte[] body) { Type = type; Body = body; }
    public MessageType Type { get; }
    public byte[] Body { get; }
}

public sealed class ProtocolException : Exception
{
    public ProtocolException(string message) : base(message) { }
    public ProtocolException(string message, Exception inner) : base(message, inner) { }
    public ProtocolException() { }
}
