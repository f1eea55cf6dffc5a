using System.Net;
using System.Net.Sockets;

namespace CyroLin.Services;

/// <summary>
/// A plain TCP connection for SocketsHttpHandler.ConnectCallback, so a request can be sent to one
/// endpoint (a bridge) while its URL still names the master.
/// </summary>
public static class MasterDirectSocket
{
    public static async ValueTask<Stream> ConnectAsync(DnsEndPoint endPoint, CancellationToken ct)
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(endPoint, ct).ConfigureAwait(false);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }
}
