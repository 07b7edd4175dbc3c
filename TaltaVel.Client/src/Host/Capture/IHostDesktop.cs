using TaltaVel.Core.Protocol;

namespace TaltaVel.Host.Capture;

/// <summary>
/// The host's desktop as a session sees it: its monitors and their pictures, input injected into it and
/// its clipboard. <see cref="WindowsDesktop"/> on Windows; tests hand in a stand-in.
/// </summary>
public interface IHostDesktop
{
    IReadOnlyList<MonitorInfo> GetMonitors();

    /// <summary>One picture of the monitor at <paramref name="monitorIndex"/> (its index in <see cref="GetMonitors"/>).</summary>
    CapturedFrame Capture(int monitorIndex);

    /// <summary>Injects MouseMove, MouseButton, MouseWheel or KeyEvent; pixel coordinates are on <paramref name="monitor"/>.</summary>
    void Inject(IProtocolMessage input, MonitorInfo monitor);

    void Special(SpecialActionKind action);

    string? GetClipboardText();

    void SetClipboardText(string text);
}

/// <summary>A captured picture: 32-bit BGRA, top-down, Width * 4 bytes per row.</summary>
public sealed record CapturedFrame(int Width, int Height, byte[] Bgra);
