namespace TaltaVel.Core.Protocol;

public enum SessionMode
{
    Attended,
    Unattended,
}

public enum TransferDirection
{
    ToHost,
    ToViewer,
}

public enum HostAuthMode
{
    None,
    Password,
}

/// <summary>Host-profile capabilities. Bit positions are stable — add new bits only, never
/// renumber.</summary>
[Flags]
public enum SessionPermissions
{
    None = 0,
    View = 1 << 0,
    Control = 1 << 1,
    FileTransfer = 1 << 2,
    Clipboard = 1 << 3,
    Unattended = 1 << 4,
    All = View | Control | FileTransfer | Clipboard | Unattended,
}

public enum MouseButtonKind { Left, Right, Middle, X1, X2 }

public enum SpecialActionKind
{
    CtrlAltDel,
    LockWorkstation,
    BlockHostInput,
    UnblockHostInput,
    /// <summary>Release any held modifiers/keys.</summary>
    ReleaseAllKeys,
}

public enum VideoCodec
{
    Vp8,
    H264,
}
