using System.Net;
using System.Net.Sockets;
using CyroLin.Services.Xray;

namespace CyroLin.Services;

/// <summary>
/// The last way to reach the master: an HttpClient routed through a partner's SOCKS5 relay. The
/// partners come from the last /connect reply (stored) and from the directory's partner boot blob.
/// </summary>
public static class PartnerBootstrap
{
    public static readonly TimeSpan DialTimeout = TimeSpan.FromSeconds(5);

    private static volatile PartnerBypassServer? _live;

    /// <summary>A partner route answered recently and is used again even without a fresh list.</summary>
    public static bool IsLive => _live is not null;

    public static async Task<List<PartnerBypassServer>> CollectServersAsync(
        ILocalStorageRepository storage, MasterDirectoryResolver resolver, Action<string> log, CancellationToken ct)
    {
        var servers = new List<PartnerBypassServer>();
        void Add(IEnumerable<PartnerBypassServer> more)
        {
            foreach (var s in more)
                if (!servers.Any(s.SameEndpoint)) servers.Add(s);
        }

        try { Add(PartnerBypassServer.ParseJson(await storage.LoadPartnerBypassJsonAsync(ct))); }
        catch (Exception ex) when (ex is not OperationCanceledException) { log("свой конфиг не прочитан: " + ex.Message); }

        var state = await storage.LoadAppStateAsync(ct);
        if (string.IsNullOrWhiteSpace(state.PartnerBootBlob))
        {
            await resolver.ResolveAndApplyAsync(ct);
            state = await storage.LoadAppStateAsync(ct);
        }
        try { Add(PartnerBypassServer.ParseJson(state.PartnerBootBlob)); }
        catch (Exception ex) when (ex is not OperationCanceledException) { log("служебный конфиг не прочитан: " + ex.Message); }
        return servers;
    }

    /// <summary>A client through the first partner that accepts a TCP connection; null when none does.</summary>
    public static async Task<HttpClient?> CreateClientAsync(
        string masterAuthority, IReadOnlyList<PartnerBypassServer> servers, TimeSpan timeout, Action<string> log, CancellationToken ct)
    {
        var order = _live is { } live ? servers.Prepend(live).DistinctBy(s => s.EndpointKey) : servers;
        foreach (var server in order.Where(s => s.IsUsable))
        {
            using var dial = CancellationTokenSource.CreateLinkedTokenSource(ct);
            dial.CancelAfter(DialTimeout);
            try
            {
                using var probe = new TcpClient();
                await probe.ConnectAsync(server.Host, server.Port, dial.Token);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                log($"{server} не отвечает ({ex.GetType().Name}).");
                if (server.SameEndpoint(_live)) _live = null;
                continue;
            }

            _live = server;
            log($"{server} отвечает — {masterAuthority} через него.");
            var proxy = new WebProxy($"socks5://{server.Host}:{server.Port}");
            if (server.User is not null) proxy.Credentials = new NetworkCredential(server.User, server.Pass);
            return new HttpClient(new SocketsHttpHandler { Proxy = proxy, UseProxy = true }) { Timeout = timeout };
        }
        return null;
    }
}
