// Stand-in for SIPSorcery (SIPSorceryMedia.Abstractions), written for this project: only the
// video format types WebRtcPeer names.
namespace SIPSorceryMedia.Abstractions;

public enum VideoCodecsEnum { VP8 }

public sealed class VideoFormat
{
    public VideoFormat(VideoCodecsEnum codec, int formatID)
    {
        Codec = codec;
        FormatID = formatID;
    }

    public VideoCodecsEnum Codec { get; }
    public int FormatID { get; }
    public string FormatName => Codec.ToString();
}
