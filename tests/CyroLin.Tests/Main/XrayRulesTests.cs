/*
 * Checks the static helpers behind a connection without any network or UI. XrayConnector.BuildPlan
 * orders attempts by node, transport, network status, hint and transport health.
 * PartnerBypassServer parses and orders partner lists. AppleTunnelConfig writes routing rules,
 * CIDRs, ports and TLS names into the xray JSON. ConnectFailureClassifier maps exceptions and
 * progress flags to reasons. TrafficStats formats byte counts.
 */
using System.Net.Sockets;
using System.Text.Json;
using CyroLin.Models;
using CyroLin.Services;
using CyroLin.Services.Xray;
using CyroLin.Tunnel.Routing;

namespace CyroLin.Tests.Main;

public class XrayPlanTests
{
    /// <summary>
    /// Each flag adds or removes one transport. reality false drops the key and port 443, ws adds a
    /// "cdn."-prefixed host on 8443, and a bridge host gets port 9443.
    /// </summary>
    private static ServerConnectionInfo Node(string host, bool reality = true, bool ws = false, string? bridge = null,
        params PartnerBypassServer[] partners) => new()
    {
        Host = host, VlessUuid = "id", RealityPublicKey = reality ? "pk" : null, VlessPort = reality ? 443 : 0,
        WsTlsHost = ws ? "cdn." + host : null, WsTlsPort = ws ? 8443 : 0,
        BridgeHost = bridge, BridgePort = bridge is null ? 0 : 9443, PartnerServers = partners,
    };

    [Fact]
    public void Plan_InterleavesServers_AndPromotesTheHintedTransport()
    {
        // The plan alternates servers: a's ws, then b's only attempt, reality, then a's reality. A
        // hint naming a, 443 and reality moves that attempt to the front.
        var plan = XrayConnector.BuildPlan(new[] { Node("a", ws: true), Node("b") }, NetworkStatus.Online, 2, null);
        Assert.Equal(new[] { "a/ws", "b/reality", "a/reality" }, plan.Select(p => $"{p.Node.Host}/{p.Transport}"));

        var hinted = XrayConnector.BuildPlan(new[] { Node("a", ws: true), Node("b") }, NetworkStatus.Online, 2,
            new XrayTransportHint("a", 443, "reality"));
        Assert.Equal("a/reality", $"{hinted[0].Node.Host}/{hinted[0].Transport}");
    }

    [Fact]
    public void Restricted_PutsBridgesAndPartnersFirst_OpenNetworksHoldPartnersBack()
    {
        var partner = new PartnerBypassServer { Host = "p1", Port = 1080 };
        var node = Node("a", ws: true, bridge: "br", partners: partner);

        // On a Restricted network the plan starts with three bridge attempts, then the partner,
        // then ws and reality. The second bridge attempt carries the SNI override vk.com.
        var restricted = XrayConnector.BuildPlan(new[] { node }, NetworkStatus.Restricted, 1, null);
        Assert.Equal(new[] { "bridge", "bridge", "bridge", "partner", "ws", "reality" }, restricted.Select(p => p.Transport));
        Assert.Equal("vk.com", restricted[1].SniOverride);
        Assert.Equal(TunnelPolicy.PartnerHoldback, restricted.Single(p => p.ViaPartner).Holdback);

        // On an open network the partner attempt moves to the end and uses
        // PartnerLastResortHoldback.
        var open = XrayConnector.BuildPlan(new[] { node }, NetworkStatus.Online, 1, null);
        Assert.Equal("partner", open[^1].Transport);
        Assert.Equal(TunnelPolicy.PartnerLastResortHoldback, open[^1].Holdback);
    }

    [Fact]
    public void DegradedTransports_GoLast_AndNodesWithoutUsablePartnersAddNone()
    {
        var health = new TransportHealthRegistry();
        // Recording FailuresToDegrade failures on a's ws key (port 8443) marks ws degraded, so it
        // falls behind reality.
        for (int i = 0; i < TransportHealthRegistry.FailuresToDegrade; i++) health.NoteFailure(new TransportKey("a", 8443, "ws"));
        var plan = XrayConnector.BuildPlan(new[] { Node("a", ws: true) }, NetworkStatus.Online, 1, null, health);
        Assert.Equal(new[] { "reality", "ws" }, plan.Select(p => p.Transport));

        // A partner with no host and port 0 is unusable, so even a restricted plan gives no
        // attempt through a partner.
        var unusable = Node("b", ws: true, partners: new PartnerBypassServer { Host = "", Port = 0 });
        Assert.DoesNotContain(XrayConnector.BuildPlan(new[] { unusable }, NetworkStatus.Restricted, 1, null), p => p.ViaPartner);
    }

    [Fact]
    public void PartnerList_KeepsUsableUniqueEntries_AndTheWinnerGoesFirst()
    {
        // p1 is kept; P1:1080 is dropped as a duplicate that differs only in case; p2 is dropped
        // for port 0; p3 is kept; and the non-object "junk" is skipped.
        using var doc = JsonDocument.Parse("""[{"host":"p1","port":1080},{"host":"P1","port":1080},{"host":"p2","port":0},{"host":"p3","port":1081,"user":"u","pass":"s"},"junk"]""");
        var list = PartnerBypassServer.ParseList(doc.RootElement);
        Assert.Equal(new[] { "p1:1080", "p3:1081" }, list.Select(p => p.ToString()));
        // A given winner goes first. With no winner, p1, which matches the predicate, does not
        // lead, so p3 does.
        Assert.Equal("p3", PartnerBypassServer.Prioritize(list, list[1], _ => false)[0].Host);
        Assert.Equal("p3", PartnerBypassServer.Prioritize(list, null, p => p.Host == "p1")[0].Host);
    }
}

public class TunnelConfigTests
{
    private static readonly ServerConnectionInfo Node = new()
    {
        Host = "node.example", VlessUuid = "id", RealityPublicKey = "pk", RealitySni = "sni.example", VlessPort = 443,
        WsTlsHost = "cdn.example", WsTlsPort = 8443,
    };

    /// <summary>
    /// Builds the full xray JSON for a 443 attempt and returns only its routing.rules array.
    /// </summary>
    private static JsonElement Rules(AppleRoutingOptions routing) =>
        JsonDocument.Parse(AppleTunnelConfig.BuildXrayJson(new XrayAttempt(Node, 443, false, false), "10.9.8.7", routing))
            .RootElement.GetProperty("routing").GetProperty("rules");

    [Fact]
    public void Routing_KeepsLocalAndRussianNetworksDirect_AndSplitTunnelListsWhenGiven()
    {
        // " .Bank.RU ", "bank.ru" and "" collapse to the single rule domain:bank.ru: entries are
        // trimmed, lower-cased, stripped of the leading dot and deduplicated, and empty ones
        // dropped. "bad" is dropped, and the given CIDR comes before the geo prefixes in one list.
        var geo = GeoPrefixSet.Parse(new[] { "5.8.0.0/19", "5.8.32.0/20" });
        var rules = Rules(new AppleRoutingOptions
        {
            GeoSet = geo, DirectDomains = new[] { " .Bank.RU ", "bank.ru", "" }, DirectCidrs = new[] { "1.2.3.0/24", "bad" },
        });
        var text = rules.GetRawText();
        Assert.Contains("\"10.0.0.0/8\"", text);
        Assert.Contains("[\"domain:bank.ru\"]", text);
        Assert.Contains("[\"1.2.3.0/24\",\"5.8.0.0/19\",\"5.8.32.0/20\"]", text);
        // The last rule sends everything left to proxy.
        Assert.Equal("proxy", rules[rules.GetArrayLength() - 1].GetProperty("outboundTag").GetString());

        // With RussianDirect off, neither the geo ranges nor domain rules appear.
        var plain = Rules(new AppleRoutingOptions { RussianDirect = false }).GetRawText();
        Assert.DoesNotContain("5.8.", plain);
        Assert.DoesNotContain("domain:", plain);
    }

    [Fact]
    public void Cidrs_AreTheMinimalCover_OfEachRange()
    {
        var set = GeoPrefixSet.Parse(new[] { "10.0.0.1", "10.0.0.2/31", "10.0.0.4/30" });
        Assert.Equal(new[] { "10.0.0.1/32", "10.0.0.2/31", "10.0.0.4/30" }, AppleTunnelConfig.ToCidrs(set));
        Assert.Equal(new[] { "0.0.0.0/0" }, AppleTunnelConfig.ToCidrs(GeoPrefixSet.Parse(new[] { "0.0.0.0/0" })));
    }

    [Fact]
    public void BridgeAndWsAttempts_DialTheirOwnPorts_WithTheirOwnSni()
    {
        var node = new ServerConnectionInfo { Host = "n", VlessUuid = "id", WsTlsHost = "cdn.example", WsTlsPort = 8443, BridgePort = 9000 };
        // Bridge attempts dial BridgePort and ws attempts dial WsTlsPort, ignoring the port in the
        // attempt (0 and 1 here).
        Assert.Equal(9000, AppleTunnelConfig.DialPort(new XrayAttempt(node, 0, false, true)));
        Assert.Equal(8443, AppleTunnelConfig.DialPort(new XrayAttempt(node, 1, true, false)));

        // A bridge attempt with an SNI override sends vk.com as serverName but verifies the
        // certificate against the node's WsTlsHost.
        var json = AppleTunnelConfig.BuildXrayJson(new XrayAttempt(node, 9000, false, true, "vk.com", "br.example"), "1.1.1.1", new AppleRoutingOptions());
        var tls = JsonDocument.Parse(json).RootElement.GetProperty("outbounds")[0].GetProperty("streamSettings").GetProperty("tlsSettings");
        Assert.Equal("vk.com", tls.GetProperty("serverName").GetString());
        Assert.Equal("cdn.example", tls.GetProperty("verifyPeerCertByName").GetString());
    }
}

public class ConnectFailureTests
{
    /// <summary>
    /// Each SocketException is wrapped in an HttpRequestException, so the classifier has to look at
    /// inner exceptions.
    /// </summary>
    [Theory]
    [InlineData(SocketError.HostNotFound, ConnectFailureReason.DnsFailed)]
    [InlineData(SocketError.ConnectionRefused, ConnectFailureReason.ConnectionRefused)]
    [InlineData(SocketError.NetworkUnreachable, ConnectFailureReason.NetworkUnreachable)]
    [InlineData(SocketError.ConnectionReset, ConnectFailureReason.TlsIntercepted)]
    public void SocketErrors_MapToTheirReason_ThroughWrappers(SocketError error, ConnectFailureReason reason) =>
        Assert.Equal(reason, ConnectFailureClassifier.Classify(
            new HttpRequestException("x", new SocketException((int)error)), false, false, false));

    [Fact]
    public void OtherFailures_FallBackByWhatWasReached()
    {
        // With no socket error, a cancellation counts as Timeout. Otherwise the flags decide: all
        // true gives TunnelUpButNoTraffic, the third false gives HandshakeRejected, and all false
        // gives Unknown.
        Assert.Equal(ConnectFailureReason.Timeout, ConnectFailureClassifier.Classify(new TaskCanceledException(), false, false, false));
        Assert.Equal(ConnectFailureReason.TunnelUpButNoTraffic, ConnectFailureClassifier.Classify(new Exception(), true, true, true));
        Assert.Equal(ConnectFailureReason.HandshakeRejected, ConnectFailureClassifier.Classify(new Exception(), true, true, false));
        Assert.Equal(ConnectFailureReason.Unknown, ConnectFailureClassifier.Classify(new Exception(), false, false, false));
        // 1536 bytes is 1.5 × 1024, so it shows as "1.5 KB". A negative count shows as "0 B".
        Assert.Equal("1.5 KB", TrafficStats.FormatBytes(1536));
        Assert.Equal("0 B", TrafficStats.FormatBytes(-5));
    }
}
