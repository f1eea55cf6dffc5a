/*
 * Tests two parts of the tunnel: a sniffer that reads a host name from the first bytes of a
 * connection, and a rule wrapper that keeps a Direct decision only for local or geo-listed
 * addresses. The sniffer answers with a verdict: Found, NeedMore when the bytes end too early,
 * NotFound, or NotApplicable for other protocols. The TLS test captures real handshake bytes over
 * loopback, then feeds the sniffer both the whole hello and truncated slices. The routing tests
 * pair a fixed inner rule with a parsed prefix set. They swap the static GeoDirectRules.Active and
 * restore it in a finally block.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using CyroLin.Tunnel.Proxy;
using CyroLin.Tunnel.Routing;
using CyroLin.Tunnel.Routing.Rules;

namespace CyroLin.Tests.Tunnel;

public class SnifferTests
{
    // The first bytes a real TLS client sends, captured from SslStream against a loopback listener.
    private static async Task<byte[]> CaptureClientHelloAsync(string host)
    {
        // Port 0 lets the OS pick a free port, read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            using var server = await listener.AcceptTcpClientAsync();
            var ssl = new SslStream(client.GetStream());
            var handshake = ssl.AuthenticateAsClientAsync(host);

            var buffer = new byte[ClientHelloSniffer.MaxBytes];
            int got = 0;
            var stream = server.GetStream();
            // Reads until the sniffer stops asking for more, so the buffer holds at least one
            // complete record, capped at MaxBytes.
            while (ClientHelloSniffer.TryReadServerName(buffer.AsSpan(0, got), out _) == SniffVerdict.NeedMore)
                got += await stream.ReadAsync(buffer.AsMemory(got));
            server.Close();
            // Closing the server side makes the client handshake fail; awaiting that failure
            // observes the task instead of leaving it faulted.
            await Assert.ThrowsAnyAsync<Exception>(() => handshake);
            return buffer[..got];
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public async Task Sni_IsReadFromARealClientHello_AndACutRecordAsksForMore()
    {
        // The mixed-case name is requested so the lowercase assertion below shows the sniffer
        // normalises case.
        var hello = await CaptureClientHelloAsync("Video.Example.COM");

        Assert.Equal(SniffVerdict.Found, ClientHelloSniffer.TryReadServerName(hello, out var name));
        Assert.Equal("video.example.com", name);

        // Three bytes stop inside the five-byte record header, and sixty stop inside the hello
        // body; both must ask for more rather than give up.
        Assert.Equal(SniffVerdict.NeedMore, ClientHelloSniffer.TryReadServerName(hello.AsSpan(0, 3), out _));
        Assert.Equal(SniffVerdict.NeedMore, ClientHelloSniffer.TryReadServerName(hello.AsSpan(0, 60), out _));
    }

    [Fact]
    public void Sni_OtherBytes_AreNotApplicable()
    {
        Assert.Equal(SniffVerdict.NotApplicable, ClientHelloSniffer.TryReadServerName("GET / HTTP/1.1\r\n"u8, out _));
        // 0x17 is the TLS application-data record type; the next case is a handshake record (0x16)
        // whose message type 0x02 is ServerHello.
        Assert.Equal(SniffVerdict.NotApplicable, ClientHelloSniffer.TryReadServerName(new byte[] { 0x17, 0x03 }, out _));
        // A handshake record that is not a ClientHello.
        Assert.Equal(SniffVerdict.NotApplicable,
            ClientHelloSniffer.TryReadServerName(new byte[] { 0x16, 0x03, 0x01, 0x00, 0x04, 0x02, 0, 0, 0 }, out _));
    }

    [Fact]
    public void HttpHost_IsReadWithoutPort_AndIncompleteHeadsAskForMore()
    {
        // The header name is matched regardless of case; the port is dropped and the value
        // lowercased.
        var request = Encoding.ASCII.GetBytes("GET /a HTTP/1.1\r\nUser-Agent: x\r\nhOsT: Example.org:8080\r\n\r\n");
        Assert.Equal(SniffVerdict.Found, ClientHelloSniffer.TryReadHttpHost(request, out var host));
        Assert.Equal("example.org", host);

        Assert.Equal(SniffVerdict.NeedMore, ClientHelloSniffer.TryReadHttpHost("GET / HTTP/1.1\r\nHost: exa"u8, out _));
        Assert.Equal(SniffVerdict.NeedMore, ClientHelloSniffer.TryReadHttpHost("GE"u8, out _));
        Assert.Equal(SniffVerdict.NotFound, ClientHelloSniffer.TryReadHttpHost("GET / HTTP/1.1\r\nAccept: */*\r\n\r\n"u8, out _));
        // An IP literal in Host counts as no name.
        Assert.Equal(SniffVerdict.NotFound, ClientHelloSniffer.TryReadHttpHost("GET / HTTP/1.1\r\nHost: 10.0.0.1\r\n\r\n"u8, out _));
        Assert.Equal(SniffVerdict.NotApplicable, ClientHelloSniffer.TryReadHttpHost("SSH-2.0-x\r\n"u8, out _));
    }
}

public class RestrictedDirectRuleTests
{
    /// <summary>
    /// Returns its given action, or null when constructed with none, to stand in for any inner
    /// rule.
    /// </summary>
    private sealed class FixedRule(RoutingAction? action) : IRoutingRule
    {
        public string Name => "fixed";
        public RoutingDecision? Evaluate(ConnectionRequest request) =>
            action is { } a ? new RoutingDecision(a) : null;
    }

    /// <summary>
    /// The unparseable entry sits in the list, so Parse must skip it for this class to load.
    /// </summary>
    private static readonly GeoPrefixSet Russian = GeoPrefixSet.Parse(new[] { "5.8.0.0/19", "95.24.0.0/13", "bad" });

    [Fact]
    public void Direct_IsKeptOnlyForLocalAndListedAddresses()
    {
        var rule = new RestrictedDirectRule(new FixedRule(RoutingAction.Direct), () => Russian);

        Assert.Equal(RoutingAction.Direct, rule.Evaluate(new() { Host = "192.168.1.10" })?.Action);
        Assert.Equal(RoutingAction.Direct, rule.Evaluate(new() { Host = "ya.ru", ResolvedIp = "95.31.255.255" })?.Action);
        Assert.Equal(RoutingAction.Direct, rule.Evaluate(new() { Host = "::ffff:5.8.1.1" })?.Action);
        Assert.Null(rule.Evaluate(new() { Host = "8.8.8.8" }));
        // A name with no resolved address cannot be checked, so Direct is dropped.
        Assert.Null(rule.Evaluate(new() { Host = "example.com" }));
        Assert.Equal("fixed", rule.Name);
    }

    [Fact]
    public void OtherDecisions_PassThrough()
    {
        Assert.Equal(RoutingAction.Proxy,
            new RestrictedDirectRule(new FixedRule(RoutingAction.Proxy), () => Russian).Evaluate(new() { Host = "8.8.8.8" })?.Action);
        Assert.Null(new RestrictedDirectRule(new FixedRule(null), () => Russian).Evaluate(new() { Host = "5.8.0.1" }));
    }

    [Fact]
    public void GeoSet_MergesRanges_AndActiveIsReplaceable()
    {
        var set = GeoPrefixSet.Parse(new[] { "10.0.1.0/24", "10.0.0.0/24", "10.0.0.128/25", "1.0.0.0/8" });
        Assert.Equal(new[] { (0x01000000u, 0x01FFFFFFu), (0x0A000000u, 0x0A0001FFu) }, set.EnumerateRanges());
        Assert.True(set.Contains(IPAddress.Parse("10.0.1.255")));
        Assert.False(set.Contains(IPAddress.Parse("10.0.2.0")));
        Assert.False(set.Contains(IPAddress.IPv6Loopback));

        var before = GeoDirectRules.Active;
        try
        {
            GeoDirectRules.Active = set;
            Assert.Same(set, GeoDirectRules.Active);
            // Assigning null leaves an empty set in place.
            GeoDirectRules.Active = null!;
            Assert.Empty(GeoDirectRules.Active.EnumerateRanges());
        }
        finally { GeoDirectRules.Active = before; }
    }
}
