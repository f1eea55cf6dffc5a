using System.Text.Json;

namespace CyroLin.Services.Xray;

/// <summary>
/// A partner relay (a SOCKS5 proxy run by a partner) that carries the WebSocket transport when
/// neither direct transports nor bridges get through. The master sends the list as
/// <c>partner_bypass: [{ "host", "port", "user", "pass" }]</c>.
/// </summary>
public sealed class PartnerBypassServer
{
    public string Host { get; init; } = "";
    public int Port { get; init; }
    public string? User { get; init; }
    public string? Pass { get; init; }

    public bool IsUsable => !string.IsNullOrWhiteSpace(Host) && Port is > 0 and <= 65535;

    public string EndpointKey => $"{Host.ToLowerInvariant()}:{Port}";

    public bool SameEndpoint(PartnerBypassServer? other) => other is not null && other.EndpointKey == EndpointKey;

    public override string ToString() => $"{Host}:{Port}";

    /// <summary>Usable entries of a partner_bypass array; anything else is skipped.</summary>
    public static IReadOnlyList<PartnerBypassServer> ParseList(JsonElement array)
    {
        var list = new List<PartnerBypassServer>();
        if (array.ValueKind != JsonValueKind.Array) return list;
        foreach (var e in array.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.Object) continue;
            string? Str(string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            var server = new PartnerBypassServer
            {
                Host = Str("host") ?? "",
                Port = e.TryGetProperty("port", out var p) && p.TryGetInt32(out var port) ? port : 0,
                User = Str("user"),
                Pass = Str("pass"),
            };
            if (server.IsUsable && !list.Any(server.SameEndpoint)) list.Add(server);
        }
        return list;
    }

    /// <summary>The stored raw array; an empty or unreadable text gives no servers.</summary>
    public static IReadOnlyList<PartnerBypassServer> ParseJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<PartnerBypassServer>();
        using var doc = JsonDocument.Parse(json);
        return ParseList(doc.RootElement);
    }

    /// <summary>The last winner first, slow or failed partners last, otherwise the given order.</summary>
    public static IReadOnlyList<PartnerBypassServer> Prioritize(
        IEnumerable<PartnerBypassServer> servers, PartnerBypassServer? lastWinner, Func<PartnerBypassServer, bool> isSlow) =>
        servers
            .Select((s, i) => (s, i))
            .OrderBy(t => t.s.SameEndpoint(lastWinner) ? 0 : isSlow(t.s) ? 2 : 1)
            .ThenBy(t => t.i)
            .Select(t => t.s)
            .ToList();

    /// <summary>The usable partners in the order one connect attempt should try them, without those in <paramref name="skip"/>.</summary>
    public static IReadOnlyList<PartnerBypassServer> OrderForAttempt(
        IEnumerable<PartnerBypassServer> servers, PartnerBypassServer? lastWinner, IReadOnlyCollection<string>? skip) =>
        Prioritize(servers.Where(s => s.IsUsable && (skip is null || !skip.Contains(s.EndpointKey))),
            lastWinner, XrayConnector.IsPartnerSlow);
}
