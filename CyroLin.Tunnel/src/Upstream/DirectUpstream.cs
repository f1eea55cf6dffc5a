/*
 * Connects straight to the destination with a new TCP socket for each relay, with no intermediate
 * hop. Each relay parses or resolves the host, connects with IPv4 addresses tried first,
 * optionally writes initial bytes, then pumps data both ways in two concurrent copy loops. Those
 * loops add to shared byte counters through Interlocked operations. When either direction ends,
 * the relay returns and disposes the remote stream and socket; the client stream is not disposed
 * here.
 */
using System.Net;
using System.Net.Sockets;

namespace CyroLin.Tunnel.Upstream;

public sealed class DirectUpstream : IUpstream
{
    private long _sent;
    private long _received;

    public string Name => "DIRECT";
    public bool IsConnected => true;
    public long TotalBytesSent => Interlocked.Read(ref _sent);
    public long TotalBytesReceived => Interlocked.Read(ref _received);
    public Action<Socket>? SocketConfigurator { get; set; }

    /// <summary>
    /// There is no shared session, since each relay opens its own connection, so nothing needs
    /// connecting in advance.
    /// </summary>
    public Task ConnectAsync(CancellationToken ct) => Task.CompletedTask;

    public async Task RelayAsync(Stream clientStream, string host, int port, CancellationToken ct)
    {
        using var tcp = await ConnectDirectAsync(host, port, ct);
        await using var remote = tcp.GetStream();

        var up = CopyAsync(clientStream, remote, isSend: true, ct);
        var down = CopyAsync(remote, clientStream, isSend: false, ct);
        // Returns as soon as the first direction finishes, e.g. the client closing its side. The
        // using declarations then dispose the remote stream and TcpClient.
        await Task.WhenAny(up, down);
    }

    public async Task RelayWithInitialDataAsync(Stream clientStream, string host, int port, byte[] initialData, CancellationToken ct)
    {
        using var tcp = await ConnectDirectAsync(host, port, ct);
        await using var remote = tcp.GetStream();

        // Send the initial data first
        await remote.WriteAsync(initialData, ct);
        Interlocked.Add(ref _sent, initialData.Length);

        var up = CopyAsync(clientStream, remote, isSend: true, ct);
        var down = CopyAsync(remote, clientStream, isSend: false, ct);
        await Task.WhenAny(up, down);
    }

    private async Task<TcpClient> ConnectDirectAsync(string host, int port, CancellationToken ct)
    {
        // An IP literal skips DNS and gets exactly one connect attempt; on failure the client is
        // disposed and the error propagates.
        if (IPAddress.TryParse(host, out var literal))
        {
            var direct = CreateConfiguredClient(literal.AddressFamily);
            try
            {
                await direct.Client
                    .ConnectAsync(new IPEndPoint(literal, port), ct)
                    .ConfigureAwait(false);
                return direct;
            }
            catch
            {
                direct.Dispose();
                throw;
            }
        }

        var addresses = await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
        if (addresses.Length == 0)
            throw new SocketException((int)SocketError.HostNotFound);

        Exception? lastError = null;
        for (var pass = 0; pass < 2; pass++)
        {
            foreach (var address in addresses)
            {
                var isIpv4 = address.AddressFamily == AddressFamily.InterNetwork;
                if ((pass == 0) != isIpv4) continue; // Prefer IPv4

                ct.ThrowIfCancellationRequested();
                var direct = CreateConfiguredClient(address.AddressFamily);
                try
                {
                    await direct.Client
                        .ConnectAsync(new IPEndPoint(address, port), ct)
                        .ConfigureAwait(false);
                    return direct;
                }
                catch (OperationCanceledException)
                {
                    direct.Dispose();
                    throw;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    direct.Dispose();
                }
            }
        }

        throw lastError ?? new SocketException((int)SocketError.HostUnreachable);
    }

    private TcpClient CreateConfiguredClient(AddressFamily family)
    {
        var tcp = new TcpClient(family);
        tcp.NoDelay = true;
        tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
        // The configurator runs before the connect, so any socket options it sets already apply to
        // the connection attempt.
        SocketConfigurator?.Invoke(tcp.Client);
        return tcp;
    }

    private async Task CopyAsync(Stream from, Stream to, bool isSend, CancellationToken ct)
    {
        // Each direction allocates its own 64 KiB buffer. Bytes are counted only after a write
        // completes, and end of stream, I/O errors, cancellation or disposal all end the loop
        // without throwing.
        var buf = new byte[65536];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var n = await from.ReadAsync(buf, ct);
                if (n == 0) break;
                await to.WriteAsync(buf.AsMemory(0, n), ct);
                if (isSend)
                    Interlocked.Add(ref _sent, n);
                else
                    Interlocked.Add(ref _received, n);
            }
        }
        catch (IOException)
        {
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
