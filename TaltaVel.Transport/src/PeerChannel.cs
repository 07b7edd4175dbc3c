/*
 * Presents one message channel through three delegates: an open check, a buffered-byte count and a
 * send action. The RTCDataChannel constructor binds these to the SIPSorcery channel and forwards
 * its events. The other constructor takes the delegates from a carrier, which raises messages and
 * closure itself through RaiseMessage and RaiseClosed.
 */
using TaltaVel.Core.Protocol;
using SIPSorcery.Net;

namespace TaltaVel.Transport;

/// <summary>
/// One data channel, abstracted over how it is carried. <see cref="WebRtcPeer"/>'s channels
/// wrap SIPSorcery's <see cref="RTCDataChannel"/>; <see cref="RelayPeer"/>'s wrap the hub.
/// </summary>
public sealed class PeerChannel
{
    private readonly Func<bool> _isOpen;
    private readonly Func<ulong> _bufferedAmount;
    private readonly Action<byte[]> _send;

    /// <summary>
    /// Events from dc are forwarded to this object's own events, so subscribers need not know the
    /// carrier.
    /// </summary>
    internal PeerChannel(RTCDataChannel dc)
    {
        Label = dc.label;
        _isOpen = () => dc.readyState == RTCDataChannelState.open;
        _bufferedAmount = () => dc.bufferedAmount;
        _send = data => dc.send(data, 0, data.Length);

        dc.onmessage += (_, _, data) => MessageReceived?.Invoke(data);
        dc.onopen += () => Opened?.Invoke();
        dc.onclose += () => Closed?.Invoke();
        dc.onerror += err => Error?.Invoke(err);
    }

    /// <summary>
    /// Opened and Error are never raised for a channel built here; only MessageReceived and Closed
    /// are, through the internal raisers.
    /// </summary>
    internal PeerChannel(string label, Func<bool> isOpen, Func<ulong> bufferedAmount, Action<byte[]> send)
    {
        Label = label;
        _isOpen = isOpen;
        _bufferedAmount = bufferedAmount;
        _send = send;
    }

    public string Label { get; }
    public bool IsOpen => _isOpen();
    public ulong BufferedAmount => _bufferedAmount();

    public event Action<byte[]>? MessageReceived;
    public event Action? Opened;
    public event Action? Closed;
    public event Action<string>? Error;

    public void Send(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (!IsOpen) throw new InvalidOperationException($"Channel {Label} is not open.");
        _send(data);
    }

    /// <summary>
    /// Encodes with ProtocolCodec and then goes through the byte overload, so the same null and
    /// open checks apply.
    /// </summary>
    public void Send(IProtocolMessage message) => Send(ProtocolCodec.Encode(message));

    internal void RaiseMessage(byte[] data) => MessageReceived?.Invoke(data);
    internal void RaiseClosed() => Closed?.Invoke();
}
