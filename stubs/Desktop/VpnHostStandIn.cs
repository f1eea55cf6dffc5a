// STAND-IN for the system VPN tunnel (the Network Extension host) that AppleXrayService drives.
// It keeps the configuration it is given, reports Connecting then Connected on start and
// Disconnected on stop; it creates no tunnel and moves no traffic.
using CyroLin.Services.Xray;

namespace CyroLin.Desktop;

public sealed class VpnHostStandIn : IAppleVpnController
{
    public AppleVpnStatus Status { get; private set; } = AppleVpnStatus.Disconnected;
    public event Action<AppleVpnStatus>? StatusChanged;

    /// <summary>The configuration of the last ApplyAsync.</summary>
    public Dictionary<string, object>? Configuration { get; private set; }
    public string? ServerAddress { get; private set; }

    public Task ApplyAsync(Dictionary<string, object> configuration, string serverAddress, CancellationToken ct)
    {
        Configuration = configuration;
        ServerAddress = serverAddress;
        return Task.CompletedTask;
    }

    public Task StartAsync(TimeSpan timeout, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        SetStatus(AppleVpnStatus.Connecting);
        SetStatus(AppleVpnStatus.Connected);
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        SetStatus(AppleVpnStatus.Disconnected);
        return Task.CompletedTask;
    }

    /// <summary>Sets the status and reports it, as the system does when the tunnel changes on its own.</summary>
    public void SetStatus(AppleVpnStatus status)
    {
        Status = status;
        StatusChanged?.Invoke(status);
    }
}
