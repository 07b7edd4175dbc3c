using TaltaVel.Core.Signaling;

namespace TaltaVel.Transport;

public sealed class WebRtcPeerOptions
{
    public PeerRole Role { get; init; }
    public IReadOnlyList<IceServerDto> IceServers { get; init; } = Array.Empty<IceServerDto>();

    /// <summary>Offer video flow in each direction.</summary>
    public bool SendVideo { get; init; }
    public bool ReceiveVideo { get; init; }

    /// <summary>
    /// Include every usable network interface as an ICE candidate.
    /// </summary>
    public bool IncludeAllInterfaces { get; init; } = true;

    /// <summary>
    /// Force ICE to consider relayed (TURN) candidates only.
    /// </summary>
    public bool RelayOnly { get; init; }
}
