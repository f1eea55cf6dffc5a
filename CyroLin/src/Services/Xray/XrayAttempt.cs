using CyroLin.Models;

namespace CyroLin.Services.Xray;

/// <summary>
/// One planned way to reach a node: Reality on a VLESS port, WebSocket over TLS, through a bridge
/// (optionally with another SNI) or through a partner relay.
/// </summary>
public sealed record XrayAttempt
{
    public XrayAttempt(ServerConnectionInfo node, int port, bool ws, bool bridge,
        string? sniOverride = null, string? bridgeHost = null, PartnerBypassServer? partner = null)
    {
        Node = node;
        Port = port;
        Ws = ws;
        Bridge = bridge;
        SniOverride = sniOverride;
        BridgeHost = bridgeHost;
        Partner = partner;
    }

    public ServerConnectionInfo Node { get; init; }
    public int Port { get; init; }
    public bool Ws { get; init; }
    public bool Bridge { get; init; }
    public string? SniOverride { get; init; }
    public string? BridgeHost { get; init; }
    public PartnerBypassServer? Partner { get; init; }
    /// <summary>How long the race waits before starting this attempt.</summary>
    public TimeSpan Holdback { get; init; }

    public bool ViaPartner => Partner is not null;

    /// <summary>Bridges and partners go around a blocking network; direct transports do not.</summary>
    public bool IsBypass => Bridge || ViaPartner;

    public string Transport => Bridge ? "bridge" : ViaPartner ? "partner" : Ws ? "ws" : "reality";

    /// <summary>The host actually dialled.</summary>
    public string DialHost =>
        Bridge ? BridgeHost ?? Node.BridgeHost ?? Node.Host
        : ViaPartner ? Partner!.Host
        : Ws && !string.IsNullOrEmpty(Node.WsTlsHost) ? Node.WsTlsHost!
        : Node.Host;

    public bool Matches(XrayTransportHint? hint) =>
        hint is not null
        && string.Equals(hint.Host, Node.Host, StringComparison.OrdinalIgnoreCase)
        && hint.Port == Port
        && hint.Transport == Transport;

    public string Describe() =>
        $"{Node.Host} {Transport} {DialHost}:{Port}"
        + (SniOverride is null ? "" : $" sni={SniOverride}")
        + (ViaPartner ? $" via {Partner}" : "");
}

/// <summary>The transport that last worked, preferred by the next plan.</summary>
public sealed record XrayTransportHint(string Host, int Port, string Transport);

public readonly record struct TransportKey(string Host, int Port, string Transport);

/// <summary>The winner of a race: its running tunnel and the attempt that made it.</summary>
public sealed record XrayRaceResult(XrayTunnel Tunnel, XrayAttempt Attempt);
