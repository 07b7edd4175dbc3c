/*
 * Shared protocol numbers. 64 * 1024 is 65,536 bytes, so 16 such chunks total 1 MiB.
 */
namespace TaltaVel.Core.Protocol;

public static class ProtocolConstants
{
    public const int Version = 1;
    /// <summary>Viewer nonce length.</summary>
    public const int NonceLength = 32;
    public const int DefaultFileChunkSize = 64 * 1024;
    public const int FileAckEveryChunks = 16;
}
