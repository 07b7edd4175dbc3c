// Stand-in for the Windows desktop (screen, keyboard, mouse, clipboard) on machines without one:
// monitors of fixed sizes whose picture is four flat colour quadrants that depend only on the monitor
// index (with fixed fine detail on request), input and special actions recorded in order, and
// clipboard text held in memory.
using TaltaVel.Core.Protocol;

namespace TaltaVel.Host.Capture;

public sealed class StandInDesktop : IHostDesktop
{
    // BGR; monitor i paints its quadrants (top-left, top-right, bottom-left, bottom-right) with colours i..i+3.
    private static readonly byte[][] Palette =
        [[0, 0, 255], [0, 255, 0], [255, 0, 0], [255, 255, 255], [0, 255, 255], [255, 0, 255]];

    private readonly List<MonitorInfo> _monitors = new();
    private string? _clipboard;

    /// <summary>Monitors side by side, the first primary: 640x360 and 320x240.</summary>
    public StandInDesktop()
    {
        (int Width, int Height)[] sizes = [(640, 360), (320, 240)];
        var left = 0;
        for (var i = 0; i < sizes.Length; i++)
        {
            _monitors.Add(new MonitorInfo
            {
                Index = i, Name = $@"\\.\DISPLAY{i + 1}", Width = sizes[i].Width, Height = sizes[i].Height,
                Left = left, IsPrimary = i == 0,
            });
            left += sizes[i].Width;
        }
    }

    /// <summary>Fine detail over the quadrants, the same on every capture, as text and photos give: large key frames.</summary>
    public bool Detailed { get; set; }

    /// <summary>What Inject was given, in order; lock the list to read it while a session runs.</summary>
    public List<IProtocolMessage> Inputs { get; } = new();

    /// <summary>What Special was given, in order; lock the list to read it while a session runs.</summary>
    public List<SpecialActionKind> Specials { get; } = new();

    public IReadOnlyList<MonitorInfo> GetMonitors() => _monitors;

    public CapturedFrame Capture(int monitorIndex)
    {
        var m = _monitors[monitorIndex];
        var bgra = new byte[m.Width * m.Height * 4];
        for (var y = 0; y < m.Height; y++)
            for (var x = 0; x < m.Width; x++)
            {
                var colour = Palette[(monitorIndex + (y < m.Height / 2 ? 0 : 2) + (x < m.Width / 2 ? 0 : 1)) % Palette.Length];
                var p = (y * m.Width + x) * 4;
                bgra[p] = colour[0];
                bgra[p + 1] = colour[1];
                bgra[p + 2] = colour[2];
                bgra[p + 3] = 255;
            }
        if (Detailed)
        {
            var noise = new byte[bgra.Length];
            new Random(monitorIndex).NextBytes(noise);
            for (var i = 0; i < bgra.Length; i++)
                if (i % 4 != 3) bgra[i] ^= (byte)(noise[i] & 0x3F);
        }
        return new CapturedFrame(m.Width, m.Height, bgra);
    }

    public void Inject(IProtocolMessage input, MonitorInfo monitor)
    {
        lock (Inputs) Inputs.Add(input);
    }

    public void Special(SpecialActionKind action)
    {
        lock (Specials) Specials.Add(action);
    }

    public string? GetClipboardText() => Volatile.Read(ref _clipboard);

    public void SetClipboardText(string text) => Volatile.Write(ref _clipboard, text);
}
