/*
 * Declares the contract of the connect engine and of the platform VPN tunnel beneath it.
 * IXrayService exposes connect options that callers set, plus events for status, log lines and a
 * connectivity verdict. It also exposes what the last connect produced, such as its transport,
 * throughput and unreachable hosts. IAppleVpnController is the narrower surface that applies a
 * configuration and starts and stops the system tunnel, reporting its state through
 * AppleVpnStatus.
 */
using CyroLin.Models;

namespace CyroLin.Services.Xray;

/// <summary>The connect engine the view model drives (AppleXrayService on the system VPN tunnel).</summary>
public interface IXrayService
{
    XrayTransportHint? LastTransport { get; }
    ServerConnectionInfo? LastConnectionInfo { get; }
    bool IsConnected { get; }
    bool SplitTunnelEnabled { get; set; }
    bool RussianDirectEnabled { get; set; }
    bool DirectDnsEnabled { get; set; }
    bool KillSwitchEnabled { get; set; }
    bool DnsLeakProtectionEnabled { get; set; }
    NetworkStatus NetworkState { get; set; }
    Func<CancellationToken, Task<NetworkStatus>>? NetworkStateProvider { get; set; }
    Func<IReadOnlyCollection<string>, CancellationToken, Task<ServerConnectionInfo>>? AlternateNodeProvider { get; set; }
    XrayTransportHint? PreferredTransport { get; set; }
    TransportHealthRegistry TransportHealth { get; }
    double CarrierBaselineKbps { get; set; }
    double LastThroughputKbps { get; }
    PartnerBypassServer? CurrentPartnerServer { get; }
    IReadOnlyList<string> UnreachableHosts { get; }

    event Action<ConnectionStatus>? OnStatusChanged;
    event Action<string>? OnLogReceived;
    event Action<bool>? OnConnectivityVerdict;

    Task ConnectAsync(ServerInfo server, ServerConnectionInfo connectionInfo, CancellationToken ct = default);
    /// <summary>
    /// The list overload takes several candidate nodes for one server, whereas the other overload
    /// takes exactly one.
    /// </summary>
    Task ConnectAsync(ServerInfo server, IReadOnlyList<ServerConnectionInfo> candidates, CancellationToken ct = default);
    Task DisconnectAsync();
    Task<(long Uploaded, long Downloaded)> GetConnectionStatsAsync(CancellationToken ct = default);
    void RequestHealthReconnect(string reason);
    /// <summary>The network monitor's latest verdict, used when planning the next connect.</summary>
    void NoteNetworkVerdict(NetworkStatus status);
}

/// <summary>
/// The connection states of the system tunnel, as reported by IAppleVpnController.Status and
/// StatusChanged.
/// </summary>
public enum AppleVpnStatus
{
    Invalid,
    Disconnected,
    Connecting,
    Connected,
    Reconnecting,
    Disconnecting,
}

/// <summary>The system VPN tunnel that carries the xray configuration (a Network Extension on Apple).</summary>
public interface IAppleVpnController
{
    AppleVpnStatus Status { get; }
    event Action<AppleVpnStatus>? StatusChanged;
    Task ApplyAsync(Dictionary<string, object> configuration, string serverAddress, CancellationToken ct);
    Task StartAsync(TimeSpan timeout, CancellationToken ct);
    Task StopAsync();
}
