/*
 * Defines the input events a viewer sends to a host. Each is a MessagePack object with integer
 * keys, so ProtocolCodec serializes it as a positional array behind its 2-byte type prefix. The
 * Type property is left out of the body because the codec writes it as the prefix instead.
 * Renumbering a Key therefore changes the wire layout.
 */
using MessagePack;

namespace TaltaVel.Core.Protocol;

/// <summary>Coordinates are normalized 0.0–1.0 against the selected monitor, never raw viewer pixels.</summary>
[MessagePackObject]
public sealed class MouseMove : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.MouseMove;
    [Key(0)] public double X { get; set; }
    [Key(1)] public double Y { get; set; }
    [Key(2)] public string? MonitorId { get; set; }
}

[MessagePackObject]
public sealed class MouseButton : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.MouseButton;
    /// <summary>
    /// MouseButtonKind is sent as its underlying integer, so reordering that enum's members would
    /// change the meaning of values already in use.
    /// </summary>
    [Key(0)] public MouseButtonKind Button { get; set; }
    [Key(1)] public bool Down { get; set; }
    [Key(2)] public double X { get; set; }
    [Key(3)] public double Y { get; set; }
    [Key(4)] public string? MonitorId { get; set; }
}

[MessagePackObject]
public sealed class MouseWheel : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.MouseWheel;
    [Key(0)] public double DeltaX { get; set; }
    [Key(1)] public double DeltaY { get; set; }
}

[MessagePackObject]
public sealed class KeyEvent : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.KeyEvent;
    /// <summary>
    /// Defaults to empty rather than null, so a newly created KeyEvent never has a null Code.
    /// </summary>
    [Key(0)] public string Code { get; set; } = "";
    [Key(1)] public bool Down { get; set; }
    [Key(2)] public bool Ctrl { get; set; }
    [Key(3)] public bool Alt { get; set; }
    [Key(4)] public bool Shift { get; set; }
    [Key(5)] public bool Meta { get; set; }
    [Key(6)] public bool Local { get; set; }
}

[MessagePackObject]
public sealed class SpecialAction : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.SpecialAction;
    [Key(0)] public SpecialActionKind Action { get; set; }
}
