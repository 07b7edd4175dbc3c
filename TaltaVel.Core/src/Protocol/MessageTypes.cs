/*
 * Assigns each protocol message a fixed 16-bit id, grouped in ranges: handshake and session from
 * 1, input from 100 and file transfer from 200. ProtocolCodec writes these ids as the frame
 * prefix, so changing a value breaks exchange with any peer using the old numbers.
 */
namespace TaltaVel.Core.Protocol;

/// <summary>All supported message types.</summary>
public enum MessageType : ushort
{
    // Handshake & session ----------------------------------------------------
    ViewerHello = 1,
    HostHello = 2,
    AccessProof = 3,
    AccessResult = 4,
    StreamStarted = 5,
    SelectMonitor = 6,
    SetQuality = 7,
    RequestKeyFrame = 8,
    ClipboardText = 9,
    CursorShape = 10,
    SessionEnd = 11,
    Ping = 12,
    Pong = 13,
    MonitorsChanged = 14,
    // Input ------------------------------------------------------------------
    MouseMove = 100,
    MouseButton = 101,
    MouseWheel = 102,
    KeyEvent = 103,
    SpecialAction = 104,
    // File transfer ----------------------------------------------------------
    FileOffer = 200,
    FileAccept = 201,
    FileReject = 202,
    FileChunk = 203,
    FileAck = 204,
    FileComplete = 205,
    FileCancel = 206,
    FileListRequest = 207,
    FileListResponse = 208,
}

/// <summary>Data channel labels.</summary>
public static class ChannelNames
{
    /// <summary>
    /// Labels for the data channels; both peers must use identical strings.
    /// </summary>
    public const string Control = "nc-control";
    public const string Input = "nc-input";
    public const string File = "nc-file";
}
