using TaltaVel.Core.Signaling;

namespace TaltaVel.Transport;

/// <summary>Options for creating a WebRTC peer connection.</summary>
public sealed class WebRtcPeerOptions
{
    public PeerRole Role { get; init; }
    public IReadOnlyList<IceServerDto> IceServers { get; init; } = Array.Empty<IceServerDto>();
    public bool IncludeAllInterfaces { get; init; } = true;
    public bool SendVideo { get; init; }
    public bool ReceiveVideo { get; init; }
    public bool RelayOnly { get; init; }
}
