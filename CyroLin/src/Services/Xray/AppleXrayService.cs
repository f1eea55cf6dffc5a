/*
 * Connects through Xray on Apple by handing each planned attempt to the injected VPN controller,
 * then watches the controller's status to reconnect after drops. ConnectAsync holds the connect
 * lock and runs ConnectCoreAsync, which takes the plan from XrayConnector without partner attempts
 * and tries up to MaxAttempts of them. Each attempt resolves the dial host to IPv4, builds the
 * Xray JSON and provider configuration with AppleTunnelConfig, applies and starts the tunnel, then
 * probes for traffic. Status events, health reconnect requests and ReconnectAsync coordinate
 * through _busy, _userStopped, _isConnected and _reconnecting. Connect, disconnect and reconnect
 * share one semaphore, so they never overlap.
 */
using System.Net;
using CyroLin.Models;

namespace CyroLin.Services.Xray;

/// <summary>
/// Xray connection on Apple, where there is nothing to launch — the tunnel runs
/// inside the system Network Extension.
///
/// Partner relays are not used here. A failed attempt records its host in
/// <see cref="UnreachableHosts"/> and the next planned attempt is tried.
/// </summary>
public sealed class AppleXrayService : IXrayService
{
    /// Upper bound on attempts in one connect; beyond it the list is genuinely exhausted.
    public const int MaxAttempts = 4;

    /// How long the system is given to bring the tunnel up.
    public static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(20);

    /// Backoff for automatic reconnection after the tunnel drops.
    public static readonly TimeSpan[] ReconnectDelays =
    {
        TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(10),
    };

    readonly IAppleVpnController _vpn;
    /// <summary>
    /// Returns true when traffic passes through the started tunnel; a false result fails the
    /// attempt.
    /// </summary>
    readonly Func<CancellationToken, Task<bool>> _probe;
    readonly Func<string, CancellationToken, Task<string>> _resolveIpv4;
    readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Serialises ConnectAsync, DisconnectAsync and ReconnectAsync so only one of them drives the
    /// controller at a time.
    /// </summary>
    readonly SemaphoreSlim _connectLock = new(1, 1);
    /// <summary>
    /// Also serves as its own lock object, because the connect loop adds to it while callers read
    /// UnreachableHosts.
    /// </summary>
    readonly List<string> _unreachable = new();

    ServerInfo? _lastServer;
    /// <summary>
    /// Kept so ReconnectAsync can rerun the same candidate list without the caller.
    /// </summary>
    IReadOnlyList<ServerConnectionInfo>? _lastCandidates;
    bool _isConnected;
    /// True while a connect/stop of our own is in flight, so the provider's own
    /// status changes are not mistaken for a dropped tunnel.
    volatile bool _busy;
    /// <summary>
    /// Starts true, so controller status events arriving before any connect are ignored.
    /// </summary>
    volatile bool _userStopped = true;
    /// <summary>
    /// 0 or 1, swapped with Interlocked to allow one reconnect loop at a time.
    /// </summary>
    int _reconnecting;

    public bool SplitTunnelEnabled { get; set; } = true;
    public bool RussianDirectEnabled { get; set; } = true;

    public AppleXrayService(
        IAppleVpnController vpn,
        Func<CancellationToken, Task<bool>>? probe = null,
        Func<string, CancellationToken, Task<string>>? resolveIpv4 = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _vpn = vpn ?? throw new ArgumentNullException(nameof(vpn));
        _probe = probe ?? DefaultProbeAsync;
        _resolveIpv4 = resolveIpv4 ?? DefaultResolveIpv4Async;
        _delay = delay ?? ((t, ct) => Task.Delay(t, ct));

        TransportHealth = new TransportHealthRegistry { Log = Log };
        // Subscribed once here; OnVpnStatusChanged filters out events that are not real drops.
        _vpn.StatusChanged += OnVpnStatusChanged;
    }

    // --------------------------------------------------------------- IXrayService

    public XrayTransportHint? LastTransport { get; private set; }

    public ServerConnectionInfo? LastConnectionInfo { get; private set; }

    public bool IsConnected => _isConnected;

    /// Accepted for the shared settings surface; not used here.
    public bool DirectDnsEnabled { get; set; }

    public bool KillSwitchEnabled { get; set; }

    public bool DnsLeakProtectionEnabled { get; set; }

    public NetworkStatus NetworkState { get; set; }

    public Func<CancellationToken, Task<NetworkStatus>>? NetworkStateProvider { get; set; }

    public Func<IReadOnlyCollection<string>, CancellationToken, Task<ServerConnectionInfo>>? AlternateNodeProvider { get; set; }

    public XrayTransportHint? PreferredTransport { get; set; }

    public TransportHealthRegistry TransportHealth { get; }

    public double CarrierBaselineKbps { get; set; }

    /// Zero: the provider runs as its own process with no PID or pipe from here.
    public double LastThroughputKbps => 0;

    public PartnerBypassServer? CurrentPartnerServer => null;

    public IReadOnlyList<string> UnreachableHosts
    {
        // Returns a snapshot copy, so enumerating it cannot clash with the connect loop adding
        // hosts.
        get { lock (_unreachable) return _unreachable.ToArray(); }
    }

    public void NoteNetworkVerdict(NetworkStatus status) => NetworkState = status;

    public event Action<ConnectionStatus>? OnStatusChanged;
    public event Action<string>? OnLogReceived;
    public event Action<bool>? OnConnectivityVerdict;

    // ------------------------------------------------------------------ connect

    public Task ConnectAsync(ServerInfo server, ServerConnectionInfo connectionInfo, CancellationToken ct = default)
        => ConnectAsync(server, new[] { connectionInfo }, ct);

    public async Task ConnectAsync(
        ServerInfo server, IReadOnlyList<ServerConnectionInfo> candidates, CancellationToken ct = default)
    {
        // If ct is cancelled while waiting for the lock, nothing below runs and no state changes.
        await _connectLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _userStopped = false;
            _lastServer = server;
            _lastCandidates = candidates;
            // A switch away from a live tunnel starts as not connected: success raises Connected
            // again, and a failure leaves IsConnected false.
            _isConnected = false;
            OnStatusChanged?.Invoke(ConnectionStatus.Connecting);

            try
            {
                await ConnectCoreAsync(candidates, ct).ConfigureAwait(false);
            }
            catch
            {
                // Marks the service as stopped so later controller status changes do not start an
                // automatic reconnect after a failed connect.
                _userStopped = true;
                OnStatusChanged?.Invoke(ConnectionStatus.Error);
                throw;
            }
        }
        finally
        {
            _connectLock.Release();
        }
    }

    async Task ConnectCoreAsync(IReadOnlyList<ServerConnectionInfo> candidates, CancellationToken ct)
    {
        // A failing provider leaves the previous NetworkState in place; only cancellation
        // propagates.
        if (NetworkStateProvider != null)
        {
            try { NetworkState = await NetworkStateProvider(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { Log("Состояние сети не определено: " + ex.Message); }
        }

        // Partner relays are not used on Apple.
        var attempts = XrayConnector.BuildPlan(candidates, NetworkState, 2, PreferredTransport, TransportHealth)
            .Where(a => !a.ViaPartner)
            .ToList();
        // Reached when every planned attempt went through a partner relay, or the plan was empty.
        if (attempts.Count == 0)
            throw new InvalidOperationException("Нет доступного транспорта для подключения");

        Exception? lastError = null;
        // With six non-partner attempts in the plan, only the first four are tried before the
        // final exception.
        foreach (var attempt in attempts.Take(MaxAttempts))
        {
            ct.ThrowIfCancellationRequested();
            // Raised before apply and start, so the controller's Connecting and Disconnected
            // transitions during this attempt are not read as a drop.
            _busy = true;
            try
            {
                Log($"[Apple] пробую {attempt.Describe()}");

                // The outbound dials this IPv4 literal, while the provider configuration still
                // receives the node host as the remote address.
                var dialAddress = await _resolveIpv4(attempt.DialHost, ct).ConfigureAwait(false);
                var json = AppleTunnelConfig.BuildXrayJson(attempt, dialAddress, CurrentRouting());
                var config = AppleTunnelConfig.BuildProviderConfiguration(json, attempt.Node.Host);

                await _vpn.ApplyAsync(config, attempt.Node.Host, ct).ConfigureAwait(false);
                await _vpn.StartAsync(StartTimeout, ct).ConfigureAwait(false);

                // A false probe throws into the general catch below, so it counts as a failed
                // attempt like any other error.
                if (!await _probe(ct).ConfigureAwait(false))
                    throw new ConnectFailureException(ConnectFailureReason.TunnelUpButNoTraffic, "туннель поднят, но трафик не идёт");

                LastConnectionInfo = attempt.Node;
                LastTransport = new XrayTransportHint(attempt.Node.Host, attempt.Port, attempt.Transport);
                TransportHealth.NoteSuccess(new TransportKey(attempt.Node.Host, attempt.Port, attempt.Transport));
                Log("[Apple] подключено: " + attempt.Describe());
                // Cleared before SetConnected, so from here on a Disconnected status from the
                // controller triggers a reconnect.
                _busy = false;
                SetConnected(true);
                OnConnectivityVerdict?.Invoke(true);
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Caller cancellation stops the tunnel and propagates without marking the
                // transport failed or the host unreachable.
                _busy = false;
                await StopTunnelAsync().ConfigureAwait(false);
                throw;
            }
            catch (Exception ex)
            {
                // Covers DNS failure, controller errors, start timeout and the failed probe alike.
                lastError = ex;
                Log($"[Apple] не вышло ({attempt.Describe()}): {ex.Message}");
                TransportHealth.NoteFailure(new TransportKey(attempt.Node.Host, attempt.Port, attempt.Transport));
                lock (_unreachable)
                {
                    // Hosts are stored once, compared case-insensitively.
                    if (!_unreachable.Contains(attempt.DialHost, StringComparer.OrdinalIgnoreCase))
                        _unreachable.Add(attempt.DialHost);
                }
                // The tunnel is stopped before _busy is cleared, so this teardown's status changes
                // are ignored.
                await StopTunnelAsync().ConfigureAwait(false);
                _busy = false;
            }
        }

        // Reached only after every tried attempt failed; the last error is kept as the inner
        // exception.
        throw new InvalidOperationException("Не удалось подключиться: " + (lastError?.Message ?? "нет ответа"), lastError);
    }

    /// <summary>
    /// Built fresh per attempt, so toggling SplitTunnelEnabled or RussianDirectEnabled affects the
    /// next attempt; GeoSet stays null, so the builder uses GeoDirectRules.Active.
    /// </summary>
    AppleRoutingOptions CurrentRouting() => new()
    {
        RussianDirect = RussianDirectEnabled,
        DirectDomains = SplitTunnelEnabled ? BypassDomainsProvider.Domains : Array.Empty<string>(),
        DirectCidrs = SplitTunnelEnabled ? BypassDomainsProvider.Cidrs : Array.Empty<string>(),
    };

    // ----------------------------------------------------------------- disconnect

    public async Task DisconnectAsync()
    {
        // Set before waiting for the lock, so a reconnect loop holding it sees the stop at its
        // next check.
        _userStopped = true;
        await _connectLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopTunnelAsync().ConfigureAwait(false);
            // Raises Disconnected only if the service still counted as connected.
            SetConnected(false);
        }
        finally { _connectLock.Release(); }
    }

    /// <summary>
    /// Zeros: the provider reports no byte counts the app can poll.
    /// </summary>
    public Task<(long Uploaded, long Downloaded)> GetConnectionStatsAsync(CancellationToken ct = default)
        => Task.FromResult((0L, 0L));

    // ----------------------------------------------------- unbridged transitions

    public void RequestHealthReconnect(string reason)
    {
        // Ignored unless a connection is up and the user has not stopped it.
        if (!_isConnected || _userStopped) return;
        Log("Переподключение по запросу: " + reason);
        // Started without awaiting; the _reconnecting guard drops overlapping requests.
        _ = ReconnectAsync(restartTunnel: true);
    }

    void OnVpnStatusChanged(AppleVpnStatus status)
    {
        // Our own teardown and reconfiguration also pass through the middle, and
        // reconnecting on top of them would race the very next attempt.
        if (_busy || _userStopped || !_isConnected) return;

        // Only Disconnected and Invalid count as a drop; every other status is ignored.
        if (status is AppleVpnStatus.Disconnected or AppleVpnStatus.Invalid)
            Log($"[Apple] туннель упал (статус {status}) — переподключаемся");
        else
            return;

        // No restart here because the tunnel is already down.
        _ = ReconnectAsync(restartTunnel: false);
    }

    async Task ReconnectAsync(bool restartTunnel)
    {
        // A second reconnect request while one is running returns immediately.
        if (Interlocked.Exchange(ref _reconnecting, 1) == 1) return;
        try
        {
            // Set before waiting for the lock, so callers see Reconnecting at once.
            _isConnected = false;
            OnStatusChanged?.Invoke(ConnectionStatus.Reconnecting);
            OnConnectivityVerdict?.Invoke(false);

            await _connectLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // A health reconnect finds the tunnel still running, so it is stopped first.
                if (restartTunnel) await StopTunnelAsync().ConfigureAwait(false);

                foreach (var wait in ReconnectDelays)
                {
                    // _userStopped is checked both before and after the wait, so a disconnect
                    // during a wait ends the loop. _isConnected is already false, so Disconnected
                    // is raised here; the disconnect's own SetConnected(false) raises nothing.
                    if (_userStopped || _lastCandidates == null) { OnStatusChanged?.Invoke(ConnectionStatus.Disconnected); return; }
                    // Waits of 1, 4 and 10 seconds give at most three reruns of ConnectCoreAsync,
                    // each trying up to four attempts.
                    await _delay(wait, CancellationToken.None).ConfigureAwait(false);
                    if (_userStopped) { OnStatusChanged?.Invoke(ConnectionStatus.Disconnected); return; }
                    try
                    {
                        // Runs with no cancellation; only the _userStopped checks or running out
                        // of delays end the loop. Success raises Connected through SetConnected,
                        // as _isConnected is false.
                        await ConnectCoreAsync(_lastCandidates, CancellationToken.None).ConfigureAwait(false);
                        return;
                    }
                    catch (Exception ex) { Log("[Apple] переподключение не удалось: " + ex.Message); }
                }

                Log("[Apple] переподключиться не удалось — отключено");
                // Marks the service stopped so further controller status changes do not restart
                // the loop.
                _userStopped = true;
                OnStatusChanged?.Invoke(ConnectionStatus.Disconnected);
            }
            finally { _connectLock.Release(); }
        }
        finally { Interlocked.Exchange(ref _reconnecting, 0); }
    }

    async Task StopTunnelAsync()
    {
        // Saves and restores the flag, so a stop inside the connect loop leaves _busy set for the
        // rest of the attempt.
        var wasBusy = _busy;
        _busy = true;
        try
        {
            // StopAsync is called only when the tunnel is not already down; its errors are logged,
            // never thrown.
            if (_vpn.Status is not (AppleVpnStatus.Disconnected or AppleVpnStatus.Invalid))
                await _vpn.StopAsync().ConfigureAwait(false);
        }
        catch (Exception ex) { Log("[Apple] остановка туннеля: " + ex.Message); }
        finally { _busy = wasBusy; }
    }

    void SetConnected(bool value)
    {
        // Raises an event only on a real change, so repeated calls with the same value stay
        // silent.
        if (_isConnected == value) return;
        _isConnected = value;
        OnStatusChanged?.Invoke(value ? ConnectionStatus.Connected : ConnectionStatus.Disconnected);
    }

    void Log(string message)
    {
        // A subscriber's exception is swallowed, and the message still reaches DiagnosticSink.
        try { OnLogReceived?.Invoke(message); }
        catch { /* a faulty UI subscriber must not break the connect loop */ }
        DiagnosticSink.Log(message);
    }

    // ------------------------------------------------------------------ helpers

    static async Task<bool> DefaultProbeAsync(CancellationToken ct)
    {
        // One client serves both endpoints, each request limited to six seconds.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
        foreach (var url in new[] { "http://cp.cloudflare.com/generate_204", "http://www.gstatic.com/generate_204" })
        {
            try
            {
                using var response = await http.GetAsync(url, ct).ConfigureAwait(false);
                var code = (int)response.StatusCode;
                // Either 200 or 204 counts as traffic; any other code moves on to the next
                // endpoint.
                if (code is 200 or 204) return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { /* try the next endpoint */ }
        }
        // Both endpoints failed or answered with other codes.
        return false;
    }

    static async Task<string> DefaultResolveIpv4Async(string host, CancellationToken ct)
    {
        // An address literal is returned as is, without a DNS lookup.
        if (IPAddress.TryParse(host, out var literal)) return literal.ToString();
        var address = (await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false))
            .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
        // A host with no IPv4 address throws HostNotFound, which the connect loop records as an
        // unreachable host.
        return address?.ToString() ?? throw new System.Net.Sockets.SocketException((int)System.Net.Sockets.SocketError.HostNotFound);
    }
}
