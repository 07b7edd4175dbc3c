using System.Runtime.InteropServices;

namespace TaltaVel.Client.Core;

/// <summary>
/// The few libvpx functions the VP8 encoder and decoder use, bound by <see cref="NativeLibrary"/>
/// to unmanaged function pointers (so no DllImport resolver is needed for the assembly).
/// <para>
/// <b>Structures.</b> libvpx's structures are kept as native memory and read or written at the
/// offsets below, taken from the libvpx 1.12 headers for LP64 (Linux x64 and Arm64) and equally
/// valid for Windows x64: only leading fields are used, whose offsets have not moved between
/// releases, and the encoder configuration is filled by the library itself
/// (<c>vpx_codec_enc_config_default</c>) into a buffer larger than any release's struct.
/// </para>
/// <para>
/// <b>ABI versions.</b> <c>vpx_codec_{enc,dec}_init_ver</c> reject a version number they do not
/// support (1.12 accepts any up to its own). From the libvpx 1.12 headers (Debian 12's libvpx7):
/// VPX_IMAGE_ABI_VERSION 5, VPX_CODEC_ABI_VERSION 4 + 5 = 9, VPX_EXT_RATECTRL_ABI_VERSION 1, so
/// VPX_ENCODER_ABI_VERSION 15 + 9 + 1 = 25 and VPX_DECODER_ABI_VERSION 3 + 9 = 12. Other releases
/// use other numbers (mostly the encoder's); as the check comes before anything is read, on
/// VPX_CODEC_ABI_MISMATCH the other numbers are tried, and the one accepted is kept.
/// </para>
/// <para>
/// <c>vpx_codec_control_</c> is variadic and is called as if it took one int, which holds for the
/// System V x64, Windows x64 and Linux Arm64 calling conventions (not for Apple Arm64).
/// </para>
/// </summary>
internal static unsafe class Vpx
{
    public const int ImgFmtI420 = 0x102;     // VPX_IMG_FMT_PLANAR | 2
    public const uint DlRealtime = 1;        // VPX_DL_REALTIME
    public const int EflagForceKf = 1;       // VPX_EFLAG_FORCE_KF
    public const int CxFramePkt = 0;         // VPX_CODEC_CX_FRAME_PKT
    public const int Vp8eSetCpuUsed = 13;    // VP8E_SET_CPUUSED
    public const uint Cbr = 1;               // VPX_CBR
    public const uint ErrorResilient = 1;    // VPX_ERROR_RESILIENT_DEFAULT
    private const int AbiMismatch = 3;       // VPX_CODEC_ABI_MISMATCH

    public const int CtxSize = 64;           // sizeof(vpx_codec_ctx_t) is 56
    public const int CfgSize = 2048;         // sizeof(vpx_codec_enc_cfg_t) is 504 in 1.12

    // vpx_codec_enc_cfg_t
    public const int CfgThreads = 4, CfgWidth = 12, CfgHeight = 16, CfgTimebase = 28, CfgErrorResilient = 36,
        CfgLagInFrames = 44, CfgEndUsage = 72, CfgTargetBitrate = 112;
    // vpx_image_t
    public const int ImgDisplayWidth = 24, ImgDisplayHeight = 28, ImgPlanes = 48, ImgStrides = 80;
    // vpx_codec_cx_pkt_t: kind at 0, data.frame.buf and data.frame.sz
    public const int PktBuf = 8, PktSize = 16;

    private static int _encoderAbi = 25, _decoderAbi = 12;

    private static readonly IntPtr Lib = Load();

    public static readonly delegate* unmanaged<IntPtr> Vp8Cx = (delegate* unmanaged<IntPtr>)Get("vpx_codec_vp8_cx");
    public static readonly delegate* unmanaged<IntPtr> Vp8Dx = (delegate* unmanaged<IntPtr>)Get("vpx_codec_vp8_dx");
    public static readonly delegate* unmanaged<IntPtr, byte*, uint, int> EncConfigDefault =
        (delegate* unmanaged<IntPtr, byte*, uint, int>)Get("vpx_codec_enc_config_default");
    public static readonly delegate* unmanaged<byte*, byte*, int> EncConfigSet =
        (delegate* unmanaged<byte*, byte*, int>)Get("vpx_codec_enc_config_set");
    public static readonly delegate* unmanaged<byte*, int, int, int> Control =
        (delegate* unmanaged<byte*, int, int, int>)Get("vpx_codec_control_");
    public static readonly delegate* unmanaged<byte*, byte*, long, CULong, CLong, CULong, int> Encode =
        (delegate* unmanaged<byte*, byte*, long, CULong, CLong, CULong, int>)Get("vpx_codec_encode");
    public static readonly delegate* unmanaged<byte*, void**, byte*> GetCxData =
        (delegate* unmanaged<byte*, void**, byte*>)Get("vpx_codec_get_cx_data");
    public static readonly delegate* unmanaged<byte*, byte*, uint, void*, CLong, int> Decode =
        (delegate* unmanaged<byte*, byte*, uint, void*, CLong, int>)Get("vpx_codec_decode");
    public static readonly delegate* unmanaged<byte*, void**, byte*> GetFrame =
        (delegate* unmanaged<byte*, void**, byte*>)Get("vpx_codec_get_frame");
    public static readonly delegate* unmanaged<byte*, int> Destroy = (delegate* unmanaged<byte*, int>)Get("vpx_codec_destroy");
    public static readonly delegate* unmanaged<byte*, int, uint, uint, uint, byte*> ImgAlloc =
        (delegate* unmanaged<byte*, int, uint, uint, uint, byte*>)Get("vpx_img_alloc");
    public static readonly delegate* unmanaged<byte*, void> ImgFree = (delegate* unmanaged<byte*, void>)Get("vpx_img_free");
    private static readonly delegate* unmanaged<byte*, IntPtr, byte*, CLong, int, int> EncInitVer =
        (delegate* unmanaged<byte*, IntPtr, byte*, CLong, int, int>)Get("vpx_codec_enc_init_ver");
    private static readonly delegate* unmanaged<byte*, IntPtr, byte*, CLong, int, int> DecInitVer =
        (delegate* unmanaged<byte*, IntPtr, byte*, CLong, int, int>)Get("vpx_codec_dec_init_ver");
    private static readonly delegate* unmanaged<int, IntPtr> ErrToString =
        (delegate* unmanaged<int, IntPtr>)Get("vpx_codec_err_to_string");

    public static void InitEncoder(byte* ctx, byte* cfg)
    {
        var iface = Vp8Cx();
        var res = EncInitVer(ctx, iface, cfg, default, _encoderAbi);
        for (var ver = 1; res == AbiMismatch && ver < 100; ver++)
            if ((res = EncInitVer(ctx, iface, cfg, default, ver)) != AbiMismatch) _encoderAbi = ver;
        Check(res);
    }

    public static void InitDecoder(byte* ctx)
    {
        var iface = Vp8Dx();
        var res = DecInitVer(ctx, iface, null, default, _decoderAbi);
        for (var ver = 1; res == AbiMismatch && ver < 100; ver++)
            if ((res = DecInitVer(ctx, iface, null, default, ver)) != AbiMismatch) _decoderAbi = ver;
        Check(res);
    }

    public static void Check(int res)
    {
        if (res != 0)
            throw new InvalidOperationException("libvpx: " + Marshal.PtrToStringUTF8(ErrToString(res)));
    }

    private static IntPtr Load()
    {
        string[] names = OperatingSystem.IsWindows() ? ["vpx", "libvpx"] : ["libvpx.so.9", "libvpx.so.8", "libvpx.so.7"];
        foreach (var name in names)
            if (NativeLibrary.TryLoad(name, typeof(Vpx).Assembly, null, out var handle))
                return handle;
        throw new DllNotFoundException("libvpx not found (tried " + string.Join(", ", names) + ").");
    }

    private static IntPtr Get(string name) => NativeLibrary.GetExport(Lib, name);
}
