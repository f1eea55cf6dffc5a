namespace CyroLin.Tunnel.Upstream;

/// <summary>An outbound path that relays a client's connection to its destination.</summary>
public interface IUpstream : IAsyncDisposable
{
    string Name { get; }
    bool IsConnected { get; }
    long TotalBytesSent { get; }
    long TotalBytesReceived { get; }

    Task ConnectAsync(CancellationToken ct);
    Task RelayAsync(Stream clientStream, string host, int port, CancellationToken ct);
    Task RelayWithInitialDataAsync(Stream clientStream, string host, int port, byte[] initialData, CancellationToken ct);
}
