/*
 * The test checks that a VP8 stream can only be joined part-way through a requested key frame. A
 * test image is encoded twice, so the second output is a delta frame that a decoder with no
 * earlier state cannot decode. After RequestKeyFrame, the next output is a key frame that a new
 * decoder turns back into pixels close to the source.
 */
using TaltaVel.Client.Core;

namespace TaltaVel.Tests;

public class Vp8Tests
{
    // 16x16 blocks of distinct colours.
    private static byte[] Blocks(int width, int height)
    {
        var px = new byte[width * height * 4];
        for (var i = 0; i < width * height; i++)
        {
            // Block index is column/16 plus row/16 times 11; for example, column 20 on row 33
            // gives 1 + 2*11 = 23, and the byte casts below wrap each product mod 256.
            var block = i % width / 16 + i / width / 16 * 11;
            px[i * 4] = (byte)(block * 53);
            px[i * 4 + 1] = (byte)(block * 97 + 40);
            px[i * 4 + 2] = (byte)(block * 151 + 90);
            px[i * 4 + 3] = 255;
        }
        return px;
    }

    private static void AssertClose(byte[] expected, DecodedFrame frame, int width, int height)
    {
        Assert.Equal((width, height, 4), (frame.Width, frame.Height, frame.BytesPerPixel));
        for (var c = 0; c < 4; c++)
        {
            long sum = 0;
            for (var i = c; i < expected.Length; i += 4)
                sum += Math.Abs(expected[i] - frame.Pixels[i]);
            // Lossy coding is allowed, but each channel's mean absolute error per pixel must stay
            // below 12.
            Assert.True(sum / (double)(width * height) < 12, $"channel {c}: mean error {sum / (double)(width * height)}");
        }
    }

    /// <summary>
    /// In a VP8 frame's first byte, bit 0 clear marks a key frame.
    /// </summary>
    private static bool IsKeyFrame(byte[] vp8) => (vp8[0] & 1) == 0;

    [Fact]
    public void RequestedKeyFrameStartsAFreshDecoder()
    {
        using var encoder = new Vp8Encoder(2000, 30);
        var frame = Blocks(96, 64);
        encoder.Encode(frame, 96, 64);
        var delta = encoder.Encode(frame, 96, 64)!;
        Assert.False(IsKeyFrame(delta));
        using (var late = new Vp8FrameDecoder())
            Assert.Null(late.Decode(delta));

        encoder.RequestKeyFrame();
        var key = encoder.Encode(frame, 96, 64)!;
        Assert.True(IsKeyFrame(key));
        using var decoder = new Vp8FrameDecoder();
        AssertClose(frame, decoder.Decode(key)!, 96, 64);
    }
}
