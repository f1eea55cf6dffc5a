using System.Linq;
using System.Net;
using System.Text.Json;
using CyroLin.Models;
using CyroLin.Tunnel.Routing;

namespace CyroLin.Services.Xray;

/// <summary>
/// VLESS client configuration for the Network Extension.
///
/// Kept as a pure builder: transport choice, sniffing, routing and the
/// exclusion list are produced as data.
/// </summary>
public static class AppleTunnelConfig
{
    /// 1300, not the 1500 Ethernet gives. VLESS frames add a session header and
    /// Reality/WS adds TLS records on top, so a full-size segment leaves nothing
    /// spare once it goes inside the tunnel.
    public const int Mtu = 1300;

    // Keys the extension reads out of providerConfiguration.
    public const string KeyXrayConfig = "xrayConfig";
    public const string KeyDns = "dns";
    public const string KeyMtu = "mtu";
    public const string KeyIpv6 = "ipv6";
    public const string KeyExcludedRoutes = "excludedRoutes";
    public const string KeyRemoteAddress = "remoteAddress";

    /// <summary>
    /// Bridge is checked before Ws, so an attempt flagged as both takes the bridge port. A WS
    /// attempt always uses WsTlsPort and ignores attempt.Port. Otherwise a positive attempt port
    /// wins, then VlessPort, then Port.
    /// </summary>
    public static int DialPort(XrayAttempt attempt)
    {
        var node = attempt.Node;
        if (attempt.Bridge) return attempt.Port > 0 ? attempt.Port : node.BridgePort;
        if (attempt.Ws) return node.WsTlsPort;
        return attempt.Port > 0 ? attempt.Port : (node.VlessPort > 0 ? node.VlessPort : node.Port);
    }

    /// <summary>Full Xray config: tun inbound in, one outbound, split routing.</summary>
    public static string BuildXrayJson(XrayAttempt attempt, string dialAddress, AppleRoutingOptions routing)
    {
        var node = attempt.Node;
        // Bridge attempts share the WebSocket-over-TLS stream. Only plain attempts get Reality.
        var ws = attempt.Ws || attempt.Bridge;

        var root = new Dictionary<string, object>
        {
            ["log"] = new Dictionary<string, object> { ["loglevel"] = "warning" },
            ["inbounds"] = new object[]
            {
                new Dictionary<string, object>
                {
                    ["tag"] = "tun",
                    ["port"] = 0,
                    ["protocol"] = "tun",
                    ["settings"] = new Dictionary<string, object> { ["name"] = "utun", ["MTU"] = Mtu },
                    // Sniffing is what lets the domain rules match at all.
                    ["sniffing"] = new Dictionary<string, object>
                    {
                        ["enabled"] = true,
                        ["destOverride"] = new object[] { "http", "tls", "quic" },
                        ["routeOnly"] = true,
                    },
                },
            },
            ["outbounds"] = new object[]
            {
                new Dictionary<string, object>
                {
                    // The tags "proxy", "direct" and "block" must match the outboundTag strings in
                    // BuildRules, or the rules point nowhere.
                    ["tag"] = "proxy",
                    ["protocol"] = "vless",
                    ["settings"] = new Dictionary<string, object>
                    {
                        ["vnext"] = new object[]
                        {
                            new Dictionary<string, object>
                            {
                                // dialAddress is the IPv4 address the caller already resolved. SNI
                                // and the Host header still come from the node's names.
                                ["address"] = dialAddress,
                                ["port"] = DialPort(attempt),
                                ["users"] = new object[]
                                {
                                    new Dictionary<string, object>
                                    {
                                        ["id"] = node.VlessUuid,
                                        ["encryption"] = "none",
                                        ["flow"] = "",
                                    },
                                },
                            },
                        },
                    },
                    ["streamSettings"] = ws ? WsTlsStream(node, attempt.SniOverride) : RealityStream(node),
                    ["mux"] = new Dictionary<string, object>
                    {
                        ["enabled"] = true,
                        ["concurrency"] = 128,
                        ["xudpProxyUDP443"] = "skip",
                    },
                },
                new Dictionary<string, object> { ["tag"] = "direct", ["protocol"] = "freedom" },
                new Dictionary<string, object> { ["tag"] = "block", ["protocol"] = "blackhole" },
            },
            ["routing"] = new Dictionary<string, object>
            {
                ["domainStrategy"] = "AsIs",
                ["rules"] = BuildRules(routing),
            },
        };

        // The values are typed object, so System.Text.Json writes each one by its runtime type.
        // Nested dictionaries become JSON objects and arrays become JSON arrays.
        return JsonSerializer.Serialize(root);
    }

    /// <summary>
    /// What the Swift provider is handed: the Xray config, tunnel DNS servers,
    /// MTU, the IPv6 capture flag, excluded routes and the remote address.
    /// </summary>
    public static Dictionary<string, object> BuildProviderConfiguration(
        string xrayJson, string remoteAddress, bool captureIpv6 = true) =>
        new()
        {
            [KeyXrayConfig] = xrayJson,
            [KeyDns] = TunnelPolicy.TunDnsServers.ToArray(),
            [KeyMtu] = Mtu,
            [KeyIpv6] = captureIpv6,
            [KeyExcludedRoutes] = ExcludedRoutes.ToArray(),
            [KeyRemoteAddress] = remoteAddress,
        };

    /// <summary>Routes kept off the tunnel in every case — loopback, private, link-local and multicast networks.</summary>
    public static readonly string[] PrivateCidrs =
    {
        "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "127.0.0.0/8", "169.254.0.0/16",
        "224.0.0.0/4", "255.255.255.255/32",
        "fc00::/7", "fe80::/10", "ff00::/8",
    };

    /// Private and link-local IPv4 ranges handed to the extension as excluded routes.
    public static readonly string[] ExcludedRoutes = { "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "169.254.0.0/16" };

    /// <summary>
    /// Xray applies the first rule that matches, so order matters. Private ranges go first so that
    /// local IPv6 (fc00::/7, fe80::/10) is not caught by the ::/0 block. Every direct rule must
    /// come before that block and before the proxy catch-all.
    /// </summary>
    static object[] BuildRules(AppleRoutingOptions routing)
    {
        var rules = new List<object>
        {
            // Local networks must never enter the tunnel.
            Rule("direct", ip: PrivateCidrs),
        };

        // " .Example.COM " becomes "domain:example.com". Distinct runs after normalisation, so
        // variants that differ only in case or a leading dot collapse. Blank entries are dropped.
        var domains = routing.DirectDomains
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Select(d => "domain:" + d.Trim().TrimStart('.').ToLowerInvariant())
            .Distinct()
            .ToArray();
        // No rule is emitted for an empty list.
        if (domains.Length > 0) rules.Add(Rule("direct", domain: domains));

        // Malformed entries are filtered out. Geo-derived blocks are appended after Distinct, so
        // they are not deduplicated against the caller's list.
        var cidrs = routing.DirectCidrs.Where(IsCidr).Distinct().ToList();
        if (routing.RussianDirect) cidrs.AddRange(ToCidrs(routing.GeoSet ?? GeoDirectRules.Active));
        if (cidrs.Count > 0) rules.Add(Rule("direct", ip: cidrs.ToArray()));

        // Remaining IPv6 destinations are dropped; everything else goes through the proxy.
        rules.Add(Rule("block", ip: new[] { "::/0" }));
        // This is the last rule. With only a network matcher it catches all remaining TCP and UDP
        // traffic.
        rules.Add(Rule("proxy", network: "tcp,udp"));

        return rules.ToArray();
    }

    /// <summary>
    /// Only non-null matchers are written. A rule that has only network therefore matches on
    /// network alone.
    /// </summary>
    static Dictionary<string, object> Rule(string outbound, string[]? ip = null, string[]? domain = null, string? network = null)
    {
        var rule = new Dictionary<string, object>
        {
            ["type"] = "field",
            ["outboundTag"] = outbound,
        };
        if (ip != null) rule["ip"] = ip;
        if (domain != null) rule["domain"] = domain;
        if (network != null) rule["network"] = network;
        return rule;
    }

    /// <summary>VLESS + Reality over TCP.</summary>
    static Dictionary<string, object> RealityStream(ServerConnectionInfo node) => new()
    {
        ["network"] = "tcp",
        ["security"] = "reality",
        ["realitySettings"] = new Dictionary<string, object>
        {
            ["serverName"] = node.RealitySni,
            // Browser-grade fingerprint.
            ["fingerprint"] = "chrome",
            ["publicKey"] = node.RealityPublicKey,
            ["shortId"] = node.RealityShortId ?? "",
        },
    };

    /// <summary>VLESS over WebSocket over TLS.</summary>
    static Dictionary<string, object> WsTlsStream(ServerConnectionInfo node, string? sniOverride)
    {
        // The override changes only the SNI. The WebSocket Host header below always uses
        // WsTlsHost.
        var sni = sniOverride ?? node.WsTlsHost;
        var tls = new Dictionary<string, object>
        {
            ["serverName"] = sni,
            ["alpn"] = new object[] { "http/1.1" },
            ["fingerprint"] = "chrome",
        };
        // With an overridden SNI, the certificate is still checked against the real node host.
        if (sniOverride != null && !string.IsNullOrWhiteSpace(node.WsTlsHost))
            tls["verifyPeerCertByName"] = node.WsTlsHost;

        // A blank WsTlsPath falls back to "/ws".
        return new Dictionary<string, object>
        {
            ["network"] = "ws",
            ["security"] = "tls",
            ["wsSettings"] = new Dictionary<string, object>
            {
                ["path"] = string.IsNullOrWhiteSpace(node.WsTlsPath) ? "/ws" : node.WsTlsPath!,
                ["headers"] = new Dictionary<string, object> { ["Host"] = node.WsTlsHost },
            },
            ["tlsSettings"] = tls,
        };
    }

    /// <summary>Greedy minimal-CIDR decomposition of every range in the set.</summary>
    public static IEnumerable<string> ToCidrs(GeoPrefixSet set)
    {
        foreach (var (first, last) in set.EnumerateRanges())
        {
            ulong cur = first;
            ulong end = last;
            while (cur <= end)
            {
                // Largest block that is both aligned at cur and fits before end.
                int bits = cur == 0 ? 32 : System.Numerics.BitOperations.TrailingZeroCount((uint)cur);
                while (bits > 0 && cur + (1UL << bits) - 1 > end) bits--;
                // Big-endian bytes, so 0x0A000001 becomes 10.0.0.1.
                var ip = new IPAddress(ToNetworkBytes((uint)cur));
                yield return $"{ip}/{32 - bits}";
                cur += 1UL << bits;
            }
        }
    }

    static byte[] ToNetworkBytes(uint v) => new[]
    {
        (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v,
    };

    /// <summary>
    /// Only the shape is checked: exactly one slash, a parseable IPv4 or IPv6 address, and a prefix
    /// from 0 to 32 for IPv4 or to 128 for IPv6.
    /// </summary>
    static bool IsCidr(string s)
    {
        // A null input gives no parts and is rejected.
        var parts = s?.Split('/') ?? Array.Empty<string>();
        return parts.Length == 2 && IPAddress.TryParse(parts[0], out var address)
            && int.TryParse(parts[1], out var bits)
            && bits >= 0 && bits <= (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128);
    }
}
