using System.Collections.Generic;
using MessagePack;

namespace TaltaVel.Core.Protocol;

[MessagePackObject]
public sealed class ViewerHello : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.ViewerHello;

    [Key(0)] public int ProtocolVersion { get; set; } = 1;
    [Key(1)] public byte[] Nonce { get; set; } = Array.Empty<byte>();
    [Key(2)] public string ClientVersion { get; set; } = "";

    /// <summary>Bitflagi <see cref="SessionPermissions"/>.</summary>
    [Key(3)] public SessionPermissions RequestedPermissions { get; set; }

    [Key(4)] public string TechnicianName { get; set; } = "";
}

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
    [IgnoreMember] public MessageType Type => MessageType.HostHello;

    [Key(0)] public int ProtocolVersion { get; set; } = 1;
    [Key(1)] public byte[] Nonce { get; set; } = Array.Empty<byte>();
    [Key(2)] public HostAuthMode AuthMode { get; set; }
    [Key(3)] public List<MonitorInfo> Monitors { get; set; } = new();
    [Key(4)] public string HostVersion { get; set; } = "";

    /// <summary>Nazwa maszyny hosta.</summary>
    [Key(6)] public string MachineName { get; set; } = "";

    /// <summary>Przyznane <see cref="SessionPermissions"/>.</summary>
    [Key(5)] public SessionPermissions GrantedPermissions { get; set; }
}

[MessagePackObject]
public sealed class AccessProof : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.AccessProof;

    /// <summary>Dowód viewera (HMAC-SHA256).</summary>
    [Key(0)] public byte[] Proof { get; set; } = Array.Empty<byte>();
}

[MessagePackObject]
public sealed class AccessResult : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.AccessResult;

    [Key(0)] public bool Granted { get; set; }

    /// <summary>Dowód hosta (HMAC-SHA256) — weryfikacja dwukierunkowa.</summary>
    [Key(1)] public byte[]? HostProof { get; set; }

    /// <summary>Przyczyna odrzucenia.</summary>
    [Key(2)] public string? FailureReason { get; set; }

    /// <summary>Przyznane <see cref="SessionPermissions"/>.</summary>
    [Key(3)] public SessionPermissions GrantedPermissions { get; set; }
}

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
    [Key(0)] public int Index { get; set; }
}

[MessagePackObject]
public sealed class SetQuality : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.SetQuality;
    [Key(0)] public int TargetKbps { get; set; }
    [Key(1)] public int MaxFps { get; set; }
}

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
    [Key(4)] public byte[] Bgra { get; set; } = Array.Empty<byte>();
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
    [Key(0)] public long SentAtTicks { get; set; }
    [Key(1)] public long ReceivedAtTicks { get; set; }
}

[MessagePackObject]
public sealed class MonitorsChanged : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.MonitorsChanged;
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

    [Key(0)] public int DeltaVertical { get; set; }
    [Key(1)] public int DeltaHorizontal { get; set; }
}

[MessagePackObject]
public sealed class KeyEvent : IProtocolMessage
{
    [IgnoreMember] public MessageType Type => MessageType.KeyEvent;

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
