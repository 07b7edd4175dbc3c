/*
 * Defines the MessagePack payloads for streaming, input, clipboard, cursor, keep-alive and
 * session-end messages. Every class follows one pattern: a Type property marked [IgnoreMember], so
 * it is never written to the wire, plus settable properties tagged with integer [Key] indexes.
 * MessagePack writes keyed objects as arrays in key order, so each index is a wire position, and
 * renumbering or reusing one breaks compatibility with peers that still use the old layout. None
 * of these classes validates ranges or lengths. That is left to whatever code builds or consumes
 * them.
 */
using MessagePack;

namespace TaltaVel.Core.Protocol;

/// <summary>
/// Announces a stream: which monitor, its pixel size and the codec. Width and Height are plain
/// ints, and no positivity check is made here.
/// </summary>
[MessagePackObject]
public sealed class StreamStarted : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.StreamStarted;

    [Key(0)] public int MonitorIndex { get; set; }
    [Key(1)] public int Width { get; set; }
    [Key(2)] public int Height { get; set; }
    [Key(3)] public VideoCodec Codec { get; set; }
}

[MessagePackObject]
public sealed class SelectMonitor : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.SelectMonitor;
    /// <summary>
    /// Index is sent as given. Nothing in this type checks it against the monitor list carried by
    /// MonitorsChanged.
    /// </summary>
    [Key(0)] public int Index { get; set; }
}

[MessagePackObject]
public sealed class SetQuality : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.SetQuality;
    /// <summary>
    /// Both limits are raw ints with no bounds here, so zero or negative values reach the receiver
    /// unchanged.
    /// </summary>
    [Key(0)] public int TargetKbps { get; set; }
    [Key(1)] public int MaxFps { get; set; }
}

/// <summary>
/// Has no keyed members, so its payload is an empty object and the message type alone carries the
/// request.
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

    [Key(0)] public int Width { get; set; }
    [Key(1)] public int Height { get; set; }
    [Key(2)] public int HotspotX { get; set; }
    [Key(3)] public int HotspotY { get; set; }
    /// <summary>
    /// Nothing here ties the byte count to Width and Height. A consumer has to check the length
    /// before treating it as pixels.
    /// </summary>
    [Key(4)] public byte[] Bgra { get; set; } = Array.Empty<byte>();
    /// <summary>
    /// Defaults to true, so a newly constructed CursorShape is visible unless a sender clears the
    /// flag.
    /// </summary>
    [Key(5)] public bool Visible { get; set; } = true;
}

[MessagePackObject]
public sealed class SessionEnd : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.SessionEnd;
    [Key(0)] public string Reason { get; set; } = "";
}

[MessagePackObject]
public sealed class Ping : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.Ping;
    [Key(0)] public long SentAtTicks { get; set; }
}

[MessagePackObject]
public sealed class Pong : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.Pong;
    /// <summary>
    /// Both timestamps are plain longs, and this type fixes no unit or clock for them. Comparing
    /// the two values is left to the code that handles them.
    /// </summary>
    [Key(0)] public long SentAtTicks { get; set; }
    [Key(1)] public long ReceivedAtTicks { get; set; }
}

[MessagePackObject]
public sealed class MonitorsChanged : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.MonitorsChanged;
    /// <summary>
    /// Starts as an empty list rather than null, so a freshly built message can be iterated without
    /// a null check.
    /// </summary>
    [Key(0)] public List<MonitorInfo> Monitors { get; set; } = new();
}

[MessagePackObject]
public sealed class MouseMove : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.MouseMove;

    [Key(0)] public int MonitorIndex { get; set; }

    [Key(1)] public int X { get; set; }
    [Key(2)] public int Y { get; set; }
}

[MessagePackObject]
public sealed class MouseButton : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.MouseButton;
    [Key(0)] public MouseButtonKind Button { get; set; }
    [Key(1)] public bool Down { get; set; }

    /// <summary>Pozycja kliknięcia.</summary>
    [Key(2)] public int MonitorIndex { get; set; }
    [Key(3)] public int X { get; set; }
    [Key(4)] public int Y { get; set; }
}

[MessagePackObject]
public sealed class MouseWheel : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.MouseWheel;

    /// <summary>
    /// Carries only the two deltas and no monitor or position, unlike MouseMove and MouseButton.
    /// </summary>
    [Key(0)] public int DeltaVertical { get; set; }
    [Key(1)] public int DeltaHorizontal { get; set; }
}

[MessagePackObject]
public sealed class KeyEvent : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.KeyEvent;

    /// <summary>
    /// A key is described in several ways at once: scan code with its Extended flag, an optional
    /// character and a virtual-key code. Because Unicode is nullable, "no character" is written as
    /// nil and stays distinct from a '\0' character.
    /// </summary>
    [Key(0)] public ushort ScanCode { get; set; }
    [Key(1)] public bool Extended { get; set; }
    [Key(2)] public bool Down { get; set; }
    /// <summary>Jeśli ustawiony — znak Unicode.</summary>
    [Key(3)] public char? Unicode { get; set; }

    /// <summary>Wirtualny kod klawisza.</summary>
    [Key(4)] public ushort VirtualKey { get; set; }
}

[MessagePackObject]
public sealed class SpecialAction : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.SpecialAction;
    [Key(0)] public SpecialActionKind Action { get; set; }
}
