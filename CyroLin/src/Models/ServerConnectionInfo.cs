/*
 * Holds the settings for one server node and works out from them which transports the node can
 * serve. Xray needs a VLESS UUID, a Reality public key and at least one of its two ports.
 * WebSocket-over-TLS needs the UUID plus a TLS host and port. Bridge and partner routes are only
 * offered on top of WebSocket-over-TLS, and they also need at least one valid bridge endpoint or
 * one usable partner. BridgeEndpoints builds the endpoint list lazily and uses a shared
 * de-duplication set.
 */
using CyroLin.Services.Xray;

namespace CyroLin.Models
{
    /// <summary>
    /// One node of a /connect reply: its transports (VLESS Reality, WebSocket over TLS, bridges) and
    /// the partner relays that may carry it.
    /// </summary>
    public class ServerConnectionInfo
    {
        public string Host { get; set; } = "";
        public int Port { get; set; } = 443;
        public string PublicKey { get; set; } = "";
        public string PSK { get; set; } = "";
        public string? CoverDomain { get; set; }
        public bool PortHoppingEnabled { get; set; }
        public int PortHopInterval { get; set; } = 300;
        public int? WsPort { get; set; }
        public string? WsPath { get; set; }
        public string? CdnHost { get; set; }
        public string? RelayEndpoint { get; set; }
        public string? Region { get; set; }
        public string? RealityPublicKey { get; set; }
        public string? RealityShortId { get; set; }
        public string? RealitySni { get; set; }
        public string? VlessUuid { get; set; }
        public int VlessPort { get; set; }
        public int VlessPortAlt { get; set; }
        public string? WsTlsHost { get; set; }
        public int WsTlsPort { get; set; }
        public string? WsTlsPath { get; set; }
        public string? BridgeHost { get; set; }
        public int BridgePort { get; set; }

        /// <summary>Spare bridges ("host:port") besides the node's own.</summary>
        public List<string> Bridges { get; set; } = new();

        public IReadOnlyList<PartnerBypassServer> PartnerServers { get; set; } = Array.Empty<PartnerBypassServer>();

        /// <summary>
        /// Either port is enough, so a node with only VlessPortAlt set still counts as
        /// Xray-capable.
        /// </summary>
        public bool HasXray => !string.IsNullOrEmpty(VlessUuid) && !string.IsNullOrEmpty(RealityPublicKey)
            && (VlessPort > 0 || VlessPortAlt > 0);

        public bool HasWsTls => !string.IsNullOrEmpty(VlessUuid) && !string.IsNullOrEmpty(WsTlsHost) && WsTlsPort > 0;

        /// <summary>
        /// Any() stops the lazy BridgeEndpoints enumeration at the first valid endpoint, so the
        /// spare list is only parsed as far as needed.
        /// </summary>
        public bool HasBridge => HasWsTls && BridgeEndpoints().Any();

        public bool HasPartner => HasWsTls && PartnerServers.Any(p => p.IsUsable);

        /// <summary>The node's own bridge first, then the spare ones; malformed and repeated entries are skipped.</summary>
        public IEnumerable<(string Host, int Port)> BridgeEndpoints()
        {
            // Keys are compared case-insensitively, so a spare "EXAMPLE:443" counts as a repeat of
            // an own bridge "example:443". The own bridge's key is built from its fields, while
            // each spare is keyed by its raw string.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(BridgeHost) && BridgePort > 0 && seen.Add($"{BridgeHost}:{BridgePort}"))
                yield return (BridgeHost!, BridgePort);
            foreach (var bridge in Bridges)
            {
                var i = bridge.LastIndexOf(':');
                if (i > 0 && int.TryParse(bridge[(i + 1)..], out var port) && port > 0 && seen.Add(bridge))
                    yield return (bridge[..i], port);
            }
        }
    }
}
