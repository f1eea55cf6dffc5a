using System.Text.Json;

namespace CyroLin.Services;

/// <summary>
/// The master's directory (<c>GET /api/client/directory</c>): a versioned list of bridge addresses,
/// out-of-band bootstrap URLs and the partner boot blob. A newer version is stored in AppState;
/// an unreachable master leaves the stored copy as it is.
/// </summary>
public sealed class MasterDirectoryResolver
{
    private readonly MasterApiClient _master;
    private readonly ILocalStorageRepository _storage;

    public MasterDirectoryResolver(MasterApiClient master, ILocalStorageRepository storage)
    {
        _master = master;
        _storage = storage;
    }

    public async Task ResolveAndApplyAsync(CancellationToken ct = default)
    {
        JsonElement dir;
        try
        {
            dir = await _master.SendAsync(HttpMethod.Get, "/api/client/directory", null, null, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            DesktopDebugLog.Write("Directory", "не получен: " + ex.Message);
            return;
        }

        var version = dir.TryGetProperty("version", out var v) && v.TryGetInt32(out var n) ? n : 0;
        var state = await _storage.LoadAppStateAsync(ct);
        if (version <= state.DirectoryVersion) return;

        static List<string> Strings(JsonElement e, string name) =>
            e.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array
                ? a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList()
                : new List<string>();

        state.DirectoryVersion = version;
        state.DirectoryBridges = Strings(dir, "bridges");
        state.BootstrapOobUrls = Strings(dir, "oob_urls");
        if (dir.TryGetProperty("partner_boot", out var boot))
            state.PartnerBootBlob = boot.GetRawText();
        await _storage.SaveAppStateAsync(state, ct);
    }
}
