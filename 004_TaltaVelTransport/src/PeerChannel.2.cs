using SIPSorcery.Net;
using TaltaVel.Core.Protocol;

namespace TaltaVel.Transport;

/// <summary>
/// Handle for one named data channel. Messages are delivered as raw byte payloads;
/// the channel is identified by its <see cref="Label"/>.
/// </summary>
public sealed class PeerChannel
{
    private readonly RTCDataChannel _dc;

    internal PeerChannel(RTCDataChannel dc)
    {
        _dc = dc;
        _dc.onmessage += (_, _, data) => MessageReceived?.Invoke(data);
        _dc.onopen += () => Opened?.Invoke();
        _dc.onclose += () => Closed?.Invoke();
        _dc.onerror += err => Error?.Invoke(err);
    }

    public string Label => _dc.label;
    public bool IsOpen => _dc.readyState == RTCDataChannelState.open;
    public ulong BufferedAmount => _dc.bufferedAmount;

    public event Action<byte[]>? MessageReceived;
    public event Action? Opened;
    public event Action? Closed;
    public event Action<string>? Error;

    public void Send(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (!IsOpen)
            throw new InvalidOperationException($"Channel {Label} is not open.");
        _dc.send(data, 0, data.Length);
    }

    public void Send(IProtocolMessage message) => Send(ProtocolCodec.Encode(message));
}
