/*
 * Serves a stored activation key to devices on the local network through three loops started
 * together: a UDP listener that answers one fixed discovery text with one fixed presence text, a
 * TCP listener that hands each connection to a handler parsing one raw HTTP request, and a timer
 * that replaces the six-digit session PIN. The PIN and its timestamp are shared by Start, the
 * rotation loop and the handler under one lock. Start must run before any license request can
 * succeed, since validation refuses an empty PIN, and Stop cancels the token that ends the three
 * loops.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CyroLin.Services;

namespace CyroLin.Services;

/// <summary>
/// Listens on the local network for CyroLin TV devices searching for their
/// assigned license (UDP discovery + TCP HTTP license endpoint).
///
/// Security:
/// - HTTP requests are only answered for local addresses (loopback, 192.168.x.x,
///   10.x.x.x, 172.16-31.x.x, 169.254.x.x); all others get 403
/// - The license request requires a valid 6-digit PIN header (rotated every 10 min)
/// - UDP discovery only answers with a presence message.
///
/// Windows Firewall:
/// - Punches inbound UDP 19876 and TCP 19877 so TV clients can reach this PC
///   from the local network.
/// </summary>
public class LicenseSharingServer : IDisposable
{
    /// <summary>
    /// Discovery datagrams arrive here, and the firewall rule opens this port on private networks.
    /// </summary>
    private const int DiscoveryPort = 19876;
    private const int HttpPort = 19877;
    /// <summary>
    /// A datagram must hold exactly this text, after NULs, CR, LF and spaces are trimmed, to get
    /// DiscoveryResponse back.
    /// </summary>
    private const string DiscoveryMessage = "CYROLIN_TV_DISCOVER";
    private const string DiscoveryResponse = "CYROLIN_CLIENT_HERE";
    /// <summary>
    /// Serves both as the rotation delay and as the oldest PIN age ValidatePin accepts, so the two
    /// stay aligned.
    /// </summary>
    private const int PinTtlMinutes = 10;

    private readonly ILocalStorageRepository _storage;
    /// <summary>
    /// Replaced on each Start; the loops of that start observe its token, so cancelling it ends
    /// them.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Raised after each regeneration, from a background thread when triggered by rotation or the
    /// refresh route.
    /// </summary>
    public event Action<string>? OnPinChanged;

    // Session PIN — rotates every 10 min.
    private string _currentPin = string.Empty;
    /// <summary>
    /// Guards _currentPin and _pinGeneratedAt together, so validation never pairs one PIN with
    /// another PIN's timestamp.
    /// </summary>
    private readonly object _pinLock = new();
    /// <summary>
    /// MinValue makes any check before the first regeneration fail the age test.
    /// </summary>
    private DateTime _pinGeneratedAt = DateTime.MinValue;

    public LicenseSharingServer(ILocalStorageRepository storage)
    {
        _storage = storage;
    }

    public void Start()
    {
        // Cancels the token of any earlier run so its loops wind down before new ones bind the
        // same ports.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        // A PIN exists before the HTTP loop can accept, so the first request is checked against a
        // real value.
        RegeneratePin();
        // Each netsh call may wait up to five seconds, so the rules are set on a pool thread
        // instead of delaying Start.
        TaskExtensions.FireAndForget(Task.Run(EnsureWindowsFirewallRules), "EnsureWindowsFirewallRules");
        TaskExtensions.FireAndForget(RunUdpListenerAsync(_cts.Token), "RunUdpListenerAsync");
        TaskExtensions.FireAndForget(RunHttpServerAsync(_cts.Token), "RunHttpServerAsync");
        TaskExtensions.FireAndForget(RunPinRotationAsync(_cts.Token), "RunPinRotationAsync");
    }

    /// <summary>A new PIN every <see cref="PinTtlMinutes"/>, so the shown PIN never goes stale.</summary>
    private async Task RunPinRotationAsync(CancellationToken ct)
    {
        // Start already made the first PIN, so each pass waits a full period before generating the
        // next.
        while (!ct.IsCancellationRequested)
        {
            // Cancellation during the wait exits quietly instead of surfacing an exception.
            try { await Task.Delay(TimeSpan.FromMinutes(PinTtlMinutes), ct); }
            catch (OperationCanceledException) { return; }
            RegeneratePin();
        }
    }

    public void Stop()
    {
        _cts?.Cancel();
        // Nulling the source lets a later Start create a fresh one.
        _cts = null;
    }

    public void Dispose() => Stop();

    // ── Session PIN ──────────────────────────────────────────────────────

    private void RegeneratePin()
    {
        lock (_pinLock)
        {
            // Four random bytes give up to 4,294,967,295; modulo 1,000,000 keeps the last six
            // digits and D6 pads with zeros, e.g. 4,200,000,042 gives 42, then "000042".
            var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(4);
            var pinInt = BitConverter.ToUInt32(bytes) % 1000000;
            _currentPin = pinInt.ToString("D6");
            // UTC keeps the age check unaffected by daylight-saving shifts of the local clock.
            _pinGeneratedAt = DateTime.UtcNow;
        }
        // Subscriber exceptions are swallowed so a failing handler can't break rotation or the
        // request that triggered it.
        try { OnPinChanged?.Invoke(_currentPin); } catch { }
    }

    /// <summary>
    /// True only when a PIN exists, is within the TTL and matches byte for byte; a null header
    /// compares as an empty array, which can't equal the six-byte PIN.
    /// </summary>
    private bool ValidatePin(string? pin)
    {
        lock (_pinLock)
        {
            if (string.IsNullOrEmpty(_currentPin)) return false;
            // The age check stands apart from the rotation loop: a PIN generated 10.5 minutes ago
            // fails even if no new one has been made yet.
            if ((DateTime.UtcNow - _pinGeneratedAt).TotalMinutes > PinTtlMinutes) return false;
            // Constant-time comparison prevents timing oracle on PIN match.
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(pin ?? string.Empty),
                Encoding.UTF8.GetBytes(_currentPin));
        }
    }

    private static void EnsureWindowsFirewallRules()
    {
        // netsh exists only on Windows, so other platforms skip the rules.
        if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)) return;
        try
        {
            // Deleting before adding keeps a single rule per name across repeated starts.
            RunNetsh($"advfirewall firewall delete rule name=\"CyroLin TV Discovery\"");
            RunNetsh($"advfirewall firewall add rule name=\"CyroLin TV Discovery\" dir=in action=allow protocol=UDP localport={DiscoveryPort} profile=private");

            RunNetsh($"advfirewall firewall delete rule name=\"CyroLin TV License\"");
            RunNetsh($"advfirewall firewall add rule name=\"CyroLin TV License\" dir=in action=allow protocol=TCP localport={HttpPort} profile=private");
        }
        catch { /* ignored — non-admin users just won't have the rule */ }
    }

    /// <summary>
    /// Runs netsh without a window and waits at most five seconds; failures are swallowed so one
    /// rule can't stop the next.
    /// </summary>
    private static void RunNetsh(string args)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("netsh", args)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var p = System.Diagnostics.Process.Start(psi);
            p?.WaitForExit(5000);
        }
        catch { }
    }

    private static void LogSharing(string message)
    {
        try
        {
        }
        catch { }
    }

    /// <summary>
    /// Decides, per TCP connection, whether its request is read at all.
    /// </summary>
    private static bool IsLocalAddress(IPAddress? address)
    {
        if (address == null) return false;
        if (IPAddress.IsLoopback(address)) return true;
        var bytes = address.GetAddressBytes();
        // Only four-byte IPv4 addresses reach the range checks, so any IPv6 address other than
        // loopback is refused.
        if (bytes.Length != 4) return false;
        // 192.168.x.x, 10.x.x.x, 172.16.x.x
        if (bytes[0] == 10) return true;
        if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) return true;
        if (bytes[0] == 192 && bytes[1] == 168) return true;
        if (bytes[0] == 169 && bytes[1] == 254) return true; // Link-local
        return false;
    }

    // --- UDP Discovery ---
    private async Task RunUdpListenerAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Each outer pass builds a new socket, so after an error the listener rebinds from
                // scratch.
                using var udp = new UdpClient();
                udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                udp.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
                udp.EnableBroadcast = true;

                while (!ct.IsCancellationRequested)
                {
                    var result = await udp.ReceiveAsync(ct);
                    // Trimming tolerates senders that pad with NULs or end with a newline; any
                    // other text gets no reply.
                    var message = Encoding.UTF8.GetString(result.Buffer).Trim('\0', '\r', '\n', ' ');
                    if (message == DiscoveryMessage)
                    {
                        LogSharing($"UDP discovery from {result.RemoteEndPoint.Address} — responding with presence only");
                        var reply = Encoding.UTF8.GetBytes(DiscoveryResponse);
                        // The reply goes back to the sender's own endpoint.
                        await udp.SendAsync(reply, reply.Length, result.RemoteEndPoint);
                    }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                LogSharing("UDP listener error: " + ex.Message);
                // Waits five seconds before rebinding so a persistent fault such as a busy port
                // doesn't spin; cancellation during the wait ends the loop.
                try { await Task.Delay(5000, ct); } catch { break; }
            }
        }
    }

    // --- HTTP License Server ---
    private async Task RunHttpServerAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpListener? listener = null;
            try
            {
                // Listens on all IPv4 interfaces; locality is enforced per connection in the
                // handler.
                listener = new TcpListener(IPAddress.Any, HttpPort);
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                try
                {
                    listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.AddSourceMembership, true);
                }
                catch { }
                listener.Start();
                LogSharing($"HTTP license server listening on port {HttpPort}");

                while (!ct.IsCancellationRequested)
                {
                    var client = await listener.AcceptTcpClientAsync(ct);
                    // Not awaited, so a slow client doesn't block the next accept; the handler
                    // catches its own exceptions.
                    _ = HandleHttpClientAsync(client);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                LogSharing("HTTP listener error: " + ex.Message);
                try { await Task.Delay(5000, ct); } catch { break; }
            }
            finally
            {
                // Frees the port on every exit path, including before a retry builds a new
                // listener.
                try { listener?.Stop(); } catch { }
            }
        }
    }

    private async Task HandleHttpClientAsync(TcpClient client)
    {
        try
        {
            using var _ = client;
            client.ReceiveTimeout = 3000;
            client.SendTimeout = 3000;

            var remoteEndPoint = client.Client.RemoteEndPoint as IPEndPoint;
            // The locality check runs before anything is read from the socket.
            if (!IsLocalAddress(remoteEndPoint?.Address))
            {
                LogSharing($"HTTP request from non-local address {remoteEndPoint?.Address} — rejected");
                await SendHttpResponseAsync(client, 403, "Forbidden: local network only", "text/plain");
                return;
            }

            using var stream = client.GetStream();
            var buffer = new byte[1024];
            // This one read of at most 1024 bytes is all the parser sees; header lines beyond what
            // arrived in it are not examined.
            var bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length);
            var request = Encoding.UTF8.GetString(buffer, 0, bytesRead);

            // Prefix match, so a query string or longer path after /cyrolin/license also reaches
            // this branch.
            if (request.StartsWith("GET /cyrolin/license", StringComparison.OrdinalIgnoreCase))
            {
                // Require the 6-digit session PIN.
                var pin = ParsePinHeader(request);
                if (!ValidatePin(pin))
                {
                    LogSharing($"HTTP /cyrolin/license from {remoteEndPoint?.Address}: invalid or missing PIN");
                    await SendHttpResponseAsync(client, 401, "Authorization required: provide X-CyroLin-Pin header", "text/plain");
                    return;
                }
                var key = await _storage.LoadActivationKeyAsync();
                key = key?.Trim() ?? string.Empty;
                // Sent as {"key":"..."} after trimming and stripping leading control characters; a
                // missing key becomes an empty string.
                var json = JsonSerializer.Serialize(new { key = NormalizeKey(key) ?? "" });
                var body = Encoding.UTF8.GetBytes(json);
                // Only the key's length is logged, keeping the key itself out of the log.
                LogSharing($"HTTP /cyrolin/license from {remoteEndPoint?.Address}: served key (length {key.Length})");
                await SendHttpResponseAsync(client, 200, body, "application/json");
            }
            else if (request.StartsWith("POST /cyrolin/refresh-pin", StringComparison.OrdinalIgnoreCase))
            {
                // Triggers an immediate PIN rotation.
                RegeneratePin();
                // The new PIN is not put in the response; it surfaces only through OnPinChanged.
                await SendHttpResponseAsync(client, 200, "PIN refreshed", "text/plain");
            }
            else
            {
                await SendHttpResponseAsync(client, 404, "Not Found", "text/plain");
            }
        }
        catch (Exception ex)
        {
            LogSharing("HTTP handler error: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the text after the first line whose name matches case-insensitively, trimmed, e.g.
    /// "x-cyrolin-pin: 012345" gives "012345"; null means no such line.
    /// </summary>
    private static string? ParsePinHeader(string request)
    {
        foreach (var line in request.Split('\n'))
        {
            var trimmed = line.Trim('\r', '\n', ' ');
            if (trimmed.StartsWith("X-CyroLin-Pin:", StringComparison.OrdinalIgnoreCase))
                return trimmed.Substring("X-CyroLin-Pin:".Length).Trim();
        }
        return null;
    }

    private static async Task SendHttpResponseAsync(TcpClient client, int statusCode, string body, string contentType = "text/plain")
    {
        var bodyBytes = Encoding.UTF8.GetBytes(body);
        await SendHttpResponseAsync(client, statusCode, bodyBytes, contentType);
    }

    private static async Task SendHttpResponseAsync(TcpClient client, int statusCode, byte[] body, string contentType)
    {
        // Any status other than 200, 401 and 403 gets the text Not Found.
        var statusText = statusCode switch { 200 => "OK", 401 => "Unauthorized", 403 => "Forbidden", _ => "Not Found" };
        // Content-Length is the byte count of the encoded body, and Connection: close matches the
        // handler disposing the client after one response.
        var headers = $"HTTP/1.1 {statusCode} {statusText}\r\n" +
                      $"Content-Type: {contentType}\r\n" +
                      $"Content-Length: {body.Length}\r\n" +
                      $"Connection: close\r\n\r\n";
        var headerBytes = Encoding.UTF8.GetBytes(headers);
        var stream = client.GetStream();
        await stream.WriteAsync(headerBytes, CancellationToken.None);
        await stream.WriteAsync(body, CancellationToken.None);
    }

    private static string NormalizeKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return key as string;
        var normalized = key.Trim();
        while (normalized.Length > 0 && normalized[0] < ' ')
            normalized = normalized.Substring(1);
        return normalized;
    }
}
