using System.Net;
using System.Net.Http;

namespace CyroLin.Services;

/// <summary>
/// Through-the-tunnel HTTP.
///
/// The callers are written against plain HttpClient and stay that way. The node, when one
/// is running, is a local SOCKS5 proxy — HttpClient speaks SOCKS5 fine, so the question is
/// "which HttpClient, with which proxy", not a new protocol.
/// <see cref="MasterTunnelRoute.Provider"/> supplies the port; callers use the routed client
/// as an ALTERNATIVE SOURCE with direct as the floor.
///
/// A routed send that fails for ANY reason returns null here and the caller takes its
/// existing direct route. Never a system proxy.
/// </summary>
public static class MasterTunnelRoute
{
    /// <summary>(port of the SOCKS inbound, master responded). 0 = not running.</summary>
    public static volatile Func<(int Port, bool MasterResponded)>? Provider;

    private static (int Port, bool MasterResponded) Current()
    {
        // A null Provider or one that throws both read as (0, false), so a faulty provider looks
        // like "no node" and never leaks an exception to callers.
        try { return Provider?.Invoke() ?? (0, false); }
        catch { return (0, false); }
    }

    public static bool Available => Current().Port > 0;

    public static bool PreferTunnel
    {
        // Available only needs a port; preferring the tunnel also needs the master to have
        // answered.
        get { var c = Current(); return c.Port > 0 && c.MasterResponded; }
    }

    /// <summary>
    /// Client routed through the running node. Null when no node is running.
    /// </summary>
    public static HttpClient? CreateClient(TimeSpan timeout)
    {
        int port = Current().Port;
        // Any port of zero or below, including negative values, is treated as "not running".
        return port > 0 ? CreateSocksClient(port, timeout) : null;
    }

    /// <summary>
    /// Fire one request through the tunnel and hand back the raw reply. Null on any trouble
    /// other than the caller's own cancellation, which is rethrown.
    /// </summary>
    public static async Task<Reply?> TrySendAsync(
        HttpMethod method, string url, Func<HttpContent>? makeContent,
        Action<HttpRequestMessage>? configure, Action<string>? log, CancellationToken ct)
    {
        // A fresh client per call, disposed on exit. The 20 s covers the whole exchange, while the
        // handler's 10 s caps only the connect.
        using var client = CreateClient(TimeSpan.FromSeconds(20));
        if (client is null) return null;
        try
        {
            using var req = new HttpRequestMessage(method, url);
            // A FACTORY, not a shared instance: an HttpContent is single-use — HttpClient
            // disposes it, and a second SendAsync then fails BEFORE reaching the handler.
            if (makeContent is not null) req.Content = makeContent();
            configure?.Invoke(req);
            // If the 20 s client timeout fires while ct is not cancelled, the
            // OperationCanceledException skips the rethrow filter and ends in the null branch.
            using var response = await client.SendAsync(req, ct).ConfigureAwait(false);
            // The body is read for every status, non-2xx included, so the caller can judge it
            // through Reply.
            string body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            log?.Invoke($"через туннель: HTTP {(int)response.StatusCode}");
            return new Reply((int)response.StatusCode, body, response.Content.Headers.ContentType?.MediaType);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // Failures are only logged. Returning null sends the caller to its direct route.
            log?.Invoke($"через туннель не дошло ({ex.GetType().Name}: {ex.Message})");
            return null;
        }
    }

    /// <summary>Acceptance is a JSON 2xx.</summary>
    public sealed record Reply(int StatusCode, string Body, string? MediaType)
    {
        public bool IsSuccess => StatusCode is >= 200 and < 300;
        /// <summary>
        /// Any media type containing "json" counts, such as application/problem+json. A missing
        /// Content-Type is never usable.
        /// </summary>
        public bool IsJson => MediaType is not null && MediaType.Contains("json", StringComparison.OrdinalIgnoreCase);
        public bool IsUsable => IsSuccess && IsJson;
    }

    /// <summary>
    /// SOCKS5 client without a node-presence gate — for a specific port.
    /// NOT a system proxy.
    /// </summary>
    public static HttpClient? CreateSocksClient(int port, TimeSpan timeout)
    {
        // AllowAutoRedirect false: the caller gets the 3xx back over the tunnel
        // and must decide whether to follow.
        return new HttpClient(new SocketsHttpHandler
        {
            Proxy = new WebProxy($"socks5://127.0.0.1:{port}"),
            UseProxy = true,
            // SHORT on purpose: the default is infinite, so a SOCKS port that speaks
            // nothing would block in Connect.
            ConnectTimeout = TimeSpan.FromSeconds(10),
            AllowAutoRedirect = false,
        })
        {
            Timeout = timeout,
        };
    }
}
