using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TaltaVel.Client.Core;

/// <summary>A decoded picture: 32-bit BGRA rows of <c>Width * BytesPerPixel</c> bytes.</summary>
public sealed record DecodedFrame(int Width, int Height, int BytesPerPixel, byte[] Pixels);

/// <summary>
/// The host's VP8 encoder (libvpx, real-time, constant bitrate, error resilient, no lag): one BGRA
/// frame in, one encoded frame out. A change of size starts a new stream, whose first frame is a
/// key frame. Thread-safe: the rate and key-frame requests may come from other threads.
/// </summary>
public sealed unsafe class Vp8Encoder : IDisposable
{
    private const int CpuUsed = -6; // real-time speed/quality trade-off (-16..16, negative for real time)

    private readonly object _gate = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private byte* _ctx, _cfg, _img;
    private int _width, _height, _kbps, _fps;
    private bool _rateChanged, _keyFrame, _disposed;
    private long _lastPts = -1;

    public Vp8Encoder(int kbps, int fps)
    {
        _kbps = kbps;
        _fps = fps;
    }

    public void SetRate(int kbps, int fps)
    {
        lock (_gate)
        {
            (_kbps, _fps, _rateChanged) = (kbps, fps, true);
        }
    }

    public void RequestKeyFrame()
    {
        lock (_gate) _keyFrame = true;
    }

    /// <summary>Encodes a BGRA frame (stride <c>width * 4</c>); null if the encoder produced no data.</summary>
    public byte[]? Encode(byte[] bgra, int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(bgra.Length, width * height * 4, nameof(bgra));
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (width != _width || height != _height)
                Open(width, height);
            else if (_rateChanged)
            {
                *(uint*)(_cfg + Vpx.CfgTargetBitrate) = (uint)_kbps;
                Vpx.Check(Vpx.EncConfigSet(_ctx, _cfg));
            }
            _rateChanged = false;

            Yuv.BgraToI420(bgra, width, height, _img);
            var pts = _lastPts = Math.Max(_clock.ElapsedMilliseconds, _lastPts + 1); // time base is 1 ms
            var flags = _keyFrame ? Vpx.EflagForceKf : 0;
            _keyFrame = false;
            Vpx.Check(Vpx.Encode(_ctx, _img, pts, new CULong((uint)(1000 / Math.Max(_fps, 1))), new CLong(flags),
                new CULong(Vpx.DlRealtime)));

            using var output = new MemoryStream();
            void* iter = null;
            byte* pkt;
            while ((pkt = Vpx.GetCxData(_ctx, &iter)) != null)
                if (*(int*)pkt == Vpx.CxFramePkt)
                    output.Write(new ReadOnlySpan<byte>(*(byte**)(pkt + Vpx.PktBuf), (int)*(nuint*)(pkt + Vpx.PktSize)));
            return output.Length == 0 ? null : output.ToArray();
        }
    }

    private void Open(int width, int height)
    {
        Close();
        _cfg = (byte*)NativeMemory.AllocZeroed(Vpx.CfgSize);
        _ctx = (byte*)NativeMemory.AllocZeroed(Vpx.CtxSize);
        Vpx.Check(Vpx.EncConfigDefault(Vpx.Vp8Cx(), _cfg, 0));
        *(uint*)(_cfg + Vpx.CfgThreads) = (uint)Math.Clamp(Environment.ProcessorCount / 2, 1, 4);
        *(uint*)(_cfg + Vpx.CfgWidth) = (uint)width;
        *(uint*)(_cfg + Vpx.CfgHeight) = (uint)height;
        *(int*)(_cfg + Vpx.CfgTimebase) = 1;
        *(int*)(_cfg + Vpx.CfgTimebase + 4) = 1000;
        *(uint*)(_cfg + Vpx.CfgErrorResilient) = Vpx.ErrorResilient;
        *(uint*)(_cfg + Vpx.CfgLagInFrames) = 0;
        *(uint*)(_cfg + Vpx.CfgEndUsage) = Vpx.Cbr;
        *(uint*)(_cfg + Vpx.CfgTargetBitrate) = (uint)_kbps;
        Vpx.InitEncoder(_ctx, _cfg);
        _img = Vpx.ImgAlloc(null, Vpx.ImgFmtI420, (uint)width, (uint)height, 16);
        if (_img == null) throw new OutOfMemoryException("vpx_img_alloc failed.");
        (_width, _height) = (width, height);
        Vpx.Check(Vpx.Control(_ctx, Vpx.Vp8eSetCpuUsed, CpuUsed));
    }

    private void Close()
    {
        if (_img != null) Vpx.ImgFree(_img);
        if (_ctx != null) Vpx.Destroy(_ctx);
        NativeMemory.Free(_ctx);
        NativeMemory.Free(_cfg);
        _img = _ctx = _cfg = null;
        _width = _height = 0;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            Close();
            _disposed = true;
        }
    }
}

/// <summary>
/// The viewer's VP8 decoder. A frame that cannot be decoded (a delta frame without its key frame,
/// corrupt data) gives null; the size follows the stream's key frames.
/// </summary>
public sealed unsafe class Vp8FrameDecoder : IDisposable
{
    private readonly object _gate = new();
    private byte* _ctx;

    public Vp8FrameDecoder()
    {
        _ctx = (byte*)NativeMemory.AllocZeroed(Vpx.CtxSize);
        try
        {
            Vpx.InitDecoder(_ctx);
        }
        catch
        {
            NativeMemory.Free(_ctx);
            throw;
        }
    }

    public DecodedFrame? Decode(byte[] encoded)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_ctx == null, this);
            fixed (byte* data = encoded)
                if (Vpx.Decode(_ctx, data, (uint)encoded.Length, null, default) != 0)
                    return null;
            DecodedFrame? frame = null;
            void* iter = null;
            byte* img;
            while ((img = Vpx.GetFrame(_ctx, &iter)) != null)
                frame = Yuv.I420ToBgra(img);
            return frame;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_ctx == null) return;
            Vpx.Destroy(_ctx);
            NativeMemory.Free(_ctx);
            _ctx = null;
        }
    }
}

/// <summary>BGRA ↔ I420 with BT.601 limited-range coefficients (8-bit fixed point).</summary>
internal static unsafe class Yuv
{
    public static void BgraToI420(byte[] bgra, int width, int height, byte* img)
    {
        var planes = (byte**)(img + Vpx.ImgPlanes);
        var strides = (int*)(img + Vpx.ImgStrides);
        fixed (byte* src = bgra)
            for (var y = 0; y < height; y += 2)
            {
                var y2 = Math.Min(y + 1, height - 1); // an odd last row pairs with itself
                byte* s0 = src + y * width * 4, s1 = src + y2 * width * 4;
                byte* l0 = planes[0] + y * strides[0], l1 = planes[0] + y2 * strides[0];
                byte* u = planes[1] + (y >> 1) * strides[1], v = planes[2] + (y >> 1) * strides[2];
                for (var x = 0; x < width; x += 2)
                {
                    var x2 = Math.Min(x + 1, width - 1);
                    int b = 0, g = 0, r = 0;
                    Luma(s0 + x * 4, l0 + x, ref b, ref g, ref r);
                    Luma(s0 + x2 * 4, l0 + x2, ref b, ref g, ref r);
                    Luma(s1 + x * 4, l1 + x, ref b, ref g, ref r);
                    Luma(s1 + x2 * 4, l1 + x2, ref b, ref g, ref r);
                    // r, g, b are sums of four pixels: >> 10 is the average's >> 8.
                    u[x >> 1] = (byte)(((-38 * r - 74 * g + 112 * b + 512) >> 10) + 128);
                    v[x >> 1] = (byte)(((112 * r - 94 * g - 18 * b + 512) >> 10) + 128);
                }
            }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void Luma(byte* p, byte* luma, ref int b, ref int g, ref int r)
    {
        int pb = p[0], pg = p[1], pr = p[2];
        *luma = (byte)(((66 * pr + 129 * pg + 25 * pb + 128) >> 8) + 16);
        b += pb;
        g += pg;
        r += pr;
    }

    public static DecodedFrame I420ToBgra(byte* img)
    {
        int width = *(int*)(img + Vpx.ImgDisplayWidth), height = *(int*)(img + Vpx.ImgDisplayHeight);
        var planes = (byte**)(img + Vpx.ImgPlanes);
        var strides = (int*)(img + Vpx.ImgStrides);
        var pixels = GC.AllocateUninitializedArray<byte>(width * height * 4);
        fixed (byte* dst0 = pixels)
            for (var y = 0; y < height; y++)
            {
                byte* l = planes[0] + y * strides[0], u = planes[1] + (y >> 1) * strides[1], v = planes[2] + (y >> 1) * strides[2];
                var dst = (uint*)(dst0 + y * width * 4); // B, G, R, A in little-endian order
                for (var x = 0; x < width; x += 2)
                {
                    int d = u[x >> 1] - 128, e = v[x >> 1] - 128;
                    int bd = 516 * d + 128, gd = -100 * d - 208 * e + 128, rd = 409 * e + 128;
                    var c = 298 * (l[x] - 16);
                    dst[x] = Bgra(c + bd, c + gd, c + rd);
                    if (x + 1 == width) break;
                    c = 298 * (l[x + 1] - 16);
                    dst[x + 1] = Bgra(c + bd, c + gd, c + rd);
                }
            }
        return new DecodedFrame(width, height, 4, pixels);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint Bgra(int b, int g, int r) => 0xFF000000u | Clip(r) << 16 | Clip(g) << 8 | Clip(b);

    /// <summary>value >> 8 limited to 0..255 (out of range is rare, so the branch predicts well).</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint Clip(int value)
    {
        value >>= 8;
        return (uint)value <= 255 ? (uint)value : (uint)(~value >> 31) & 255;
    }
}
