using System.Net;
using System.Net.Sockets;
using CyroLin.Tunnel.Upstream;

namespace CyroLin.Tests.Tunnel;

public class DirectUpstreamTests
{
    // Echoes every byte back until the peer closes.
    private static async Task EchoAsync(TcpListener listener)
    {
        using var peer = await listener.AcceptTcpClientAsync();
        var s = peer.GetStream();
        var buf = new byte[1024];
        int n;
        while ((n = await s.ReadAsync(buf)) > 0) await s.WriteAsync(buf.AsMemory(0, n));
    }

    private static async Task ReadExactlyAsync(Stream s, byte[] into)
    {
        int got = 0;
        while (got < into.Length) got += await s.ReadAsync(into.AsMemory(got));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Relay_CarriesBothWays_AndCountsBytes(bool withInitialData)
    {
        var echo = new TcpListener(IPAddress.Loopback, 0);
        var front = new TcpListener(IPAddress.Loopback, 0);
        echo.Start();
        front.Start();
        try
        {
            var echoTask = EchoAsync(echo);
            using var app = new TcpClient();
            await app.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)front.LocalEndpoint).Port);
            using var accepted = await front.AcceptTcpClientAsync();

            await using IUpstream upstream = new DirectUpstream();
            await upstream.ConnectAsync(CancellationToken.None);
            int port = ((IPEndPoint)echo.LocalEndpoint).Port;
            var initial = "first"u8.ToArray();
            var relay = withInitialData
                ? upstream.RelayWithInitialDataAsync(accepted.GetStream(), "127.0.0.1", port, initial, CancellationToken.None)
                : upstream.RelayAsync(accepted.GetStream(), "127.0.0.1", port, CancellationToken.None);

            var appStream = app.GetStream();
            await appStream.WriteAsync("ping!"u8.ToArray());
            var expected = withInitialData ? "firstping!"u8.ToArray() : "ping!"u8.ToArray();
            var back = new byte[expected.Length];
            await ReadExactlyAsync(appStream, back);
            Assert.Equal(expected, back);

            app.Client.Shutdown(SocketShutdown.Send);
            await relay.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(expected.Length, upstream.TotalBytesSent);
            // The relay may return before the down copy has counted the bytes it wrote back.
            Assert.True(SpinWait.SpinUntil(() => upstream.TotalBytesReceived >= expected.Length, TimeSpan.FromSeconds(10)));
            Assert.Equal(expected.Length, upstream.TotalBytesReceived);
            Assert.Equal("DIRECT", upstream.Name);
        }
        finally
        {
            echo.Stop();
            front.Stop();
        }
    }

    [Fact]
    public async Task Relay_ToAClosedPort_Throws()
    {
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        int port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();

        var upstream = new DirectUpstream();
        await Assert.ThrowsAnyAsync<SocketException>(
            () => upstream.RelayAsync(new MemoryStream(), "127.0.0.1", port, CancellationToken.None));
        Assert.Equal(0, upstream.TotalBytesSent);
    }
}
