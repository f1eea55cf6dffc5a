/*
 * Fetches the subscription's server list from the master and maps each JSON entry to a ServerInfo.
 * Missing or mistyped string fields become empty strings and missing ports become 0, rather than
 * raising errors. A reply without a servers array gives an empty list, while failures of the
 * request itself propagate uncaught.
 */
using System.Text.Json;
using CyroLin.Models;

namespace CyroLin.Services;

public interface ISubscriptionService
{
    /// <summary>The subscription's server list from the master.</summary>
    Task<List<ServerInfo>> FetchServersOnlineAsync(string accessKey, CancellationToken ct = default);
}

/// <summary>
/// Server list from <c>GET /api/client/servers</c>:
/// <c>{ "servers": [{ "id", "name", "country", "country_code", "host", "port", "protocol", "region", "ping_targets": [{ "host", "port" }] }] }</c>.
/// </summary>
public sealed class SubscriptionService : ISubscriptionService
{
    private readonly MasterApiClient _master;

    public SubscriptionService(MasterApiClient master) => _master = master;

    public async Task<List<ServerInfo>> FetchServersOnlineAsync(string accessKey, CancellationToken ct = default)
    {
        var root = await _master.SendAsync(HttpMethod.Get, "/api/client/servers", null, AccessKeyValidator.Normalize(accessKey), ct);
        var servers = new List<ServerInfo>();
        if (!root.TryGetProperty("servers", out var list) || list.ValueKind != JsonValueKind.Array) return servers;

        foreach (var s in list.EnumerateArray())
        {
            // A field that is absent or not a JSON string, for example "name": null, gives "".
            string Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
            // A missing field, or a number that is not a 32-bit integer such as 443.5, gives 0.
            int Int(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.TryGetInt32(out var n) ? n : 0;
            var server = new ServerInfo
            {
                Id = Str(s, "id"),
                Name = Str(s, "name"),
                Country = Str(s, "country"),
                CountryCode = Str(s, "country_code"),
                Host = Str(s, "host"),
                Port = Int(s, "port"),
                Protocol = Str(s, "protocol"),
                Region = Str(s, "region"),
            };
            // Targets are appended to the server's own PingTargets list. When none arrive,
            // PingService measures the server's host and port instead.
            if (s.TryGetProperty("ping_targets", out var targets) && targets.ValueKind == JsonValueKind.Array)
                foreach (var t in targets.EnumerateArray())
                    server.PingTargets.Add(new PingTarget { Host = Str(t, "host"), Port = Int(t, "port") });
            servers.Add(server);
        }
        return servers;
    }
}
