/*
 * Custom is pinned at 99, while the other members take 0–10 in declaration order, so inserting a
 * member renumbers every later one.
 */
namespace TaltaVel.Core.Signaling;

/// <summary>Kinds of session events.</summary>
public enum SessionEventType
{
    StateChanged,
    MonitorSwitched,
    FileTransferStarted,
    FileTransferCompleted,
    FileTransferFailed,
    ClipboardSynced,
    InputBlocked,
    KeyframeRequested,
    AccessProofFailed,
    AccessGranted,
    IceStateChanged,
    Custom = 99,
}
