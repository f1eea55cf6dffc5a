using System.Net;
using System.Text.Json;

namespace CyroLin.Services;

/// <summary>
/// The split-tunnel list (sites and networks that go around the tunnel), from the master's
/// <c>GET /api/client/bypass-list</c> (<c>{ "domains": [], "cidrs": [] }</c>). The raw reply is
/// kept through <see cref="PersistList"/> and seeds the next start.
/// </summary>
public static class BypassDomainsProvider
{
    private static volatile IReadOnlyCollection<string> _domains = Array.Empty<string>();
    private static volatile IReadOnlyCollection<string> _cidrs = Array.Empty<string>();

    public static IReadOnlyCollection<string> Domains => _domains;
    public static IReadOnlyCollection<string> Cidrs => _cidrs;

    /// <summary>Known bridges ("host:port"), tried when the master cannot be reached directly.</summary>
    public static IReadOnlyList<string> Bridges { get; set; } = Array.Empty<string>();

    /// <summary>Stores a newly fetched list.</summary>
    public static Action<string>? PersistList { get; set; }

    /// <summary>Raised after the list changed.</summary>
    public static event Action? Changed;

    /// <summary>Applies a stored list; an empty text changes nothing.</summary>
    public static void Seed(string json)
    {
        if (!string.IsNullOrWhiteSpace(json)) Apply(json);
    }

    public static async Task RefreshAsync(string masterUrl, CancellationToken ct)
    {
        var url = masterUrl.TrimEnd('/') + "/api/client/bypass-list";
        var json = await TryFetchAsync(new HttpClient { Timeout = TimeSpan.FromSeconds(15) }, url, ct);
        foreach (var bridge in Bridges)
        {
            if (json is not null) break;
            var i = bridge.LastIndexOf(':');
            if (i <= 0 || !int.TryParse(bridge[(i + 1)..], out var port)) continue;
            var handler = new SocketsHttpHandler
            {
                UseProxy = false,
                ConnectCallback = (_, token) => MasterDirectSocket.ConnectAsync(new DnsEndPoint(bridge[..i], port), token),
            };
            json = await TryFetchAsync(new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) }, url, ct);
        }
        if (json is null || !Apply(json)) return;
        PersistList?.Invoke(json);
    }

    private static async Task<string?> TryFetchAsync(HttpClient client, string url, CancellationToken ct)
    {
        using (client)
        {
            try
            {
                using var response = await client.GetAsync(url, ct);
                return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync(ct) : null;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                return null;
            }
        }
    }

    private static bool Apply(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            static string[] Read(JsonElement root, string name) =>
                root.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array
                    ? a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToArray()
                    : Array.Empty<string>();
            _domains = Read(doc.RootElement, "domains");
            _cidrs = Read(doc.RootElement, "cidrs");
        }
        catch (JsonException)
        {
            return false;
        }
        Changed?.Invoke();
        return true;
    }
}
