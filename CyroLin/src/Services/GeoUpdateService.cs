using CyroLin.Tunnel.Routing;

namespace CyroLin.Services;

/// <summary>
/// The Russian address space for Russian-direct routing: CIDR lines from the master's
/// <c>GET /api/client/geo-list</c>, cached in <c>geo-ru.txt</c> beside the settings and applied to
/// <see cref="GeoDirectRules.Active"/>.
/// </summary>
public static class GeoUpdateService
{
    public static string CacheFile => Path.Combine(DebugHooks.AppFolder, "geo-ru.txt");

    public static void SeedFromCache()
    {
        try
        {
            if (File.Exists(CacheFile)) Apply(File.ReadAllLines(CacheFile));
        }
        catch (IOException)
        {
        }
    }

    public static async Task RefreshAsync(string masterUrl, CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        using var response = await http.GetAsync(masterUrl.TrimEnd('/') + "/api/client/geo-list", ct);
        if (!response.IsSuccessStatusCode) return;
        var lines = (await response.Content.ReadAsStringAsync(ct)).Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // A reply without a single usable prefix keeps the current set.
        if (!Apply(lines)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(CacheFile)!);
        await File.WriteAllLinesAsync(CacheFile, lines, ct);
    }

    private static bool Apply(IEnumerable<string> lines)
    {
        var set = GeoPrefixSet.Parse(lines);
        if (!set.EnumerateRanges().Any()) return false;
        GeoDirectRules.Active = set;
        return true;
    }
}
