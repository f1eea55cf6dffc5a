/*
 * Declares the app's local persistence: app state, the server list with its cache time and pings,
 * the subscription, the activation key, the last connection, bypass lists, node health records and
 * the accepted agreement fingerprint. Nearly every member is an async load or save pair taking a
 * cancellation token.
 */
using CyroLin.Models;

namespace CyroLin.Services;

public interface ILocalStorageRepository
{
    /// <summary>
    /// AppState is read and written whole: callers such as MasterDirectoryResolver and
    /// PartnerBootstrap load it, change or read fields, and save the whole object back.
    /// </summary>
    Task<AppState> LoadAppStateAsync(CancellationToken ct = default);
    Task SaveAppStateAsync(AppState state, CancellationToken ct = default);
    Task<List<ServerInfo>> LoadServersAsync(CancellationToken ct = default);
    Task SaveServersAsync(List<ServerInfo> servers, CancellationToken ct = default);
    Task SaveServerPingsAsync(List<ServerInfo> servers, CancellationToken ct = default);
    Task<UserSubscription?> LoadSubscriptionAsync(CancellationToken ct = default);
    Task SaveSubscriptionAsync(UserSubscription subscription, CancellationToken ct = default);
    Task<string> LoadActivationKeyAsync(CancellationToken ct = default);
    Task SaveActivationKeyAsync(string key, CancellationToken ct = default);
    Task<DateTime?> GetServersCachedAtAsync(CancellationToken ct = default);
    Task ClearServersCacheAsync(CancellationToken ct = default);
    Task<CachedConnectionEntry?> LoadCachedConnectionAsync(CancellationToken ct = default);
    Task SaveCachedConnectionAsync(CachedConnectionEntry entry, CancellationToken ct = default);
    /// <summary>
    /// Bypass lists travel as raw JSON text; callers parse them, as PartnerBootstrap does with
    /// PartnerBypassServer.ParseJson on the partner list.
    /// </summary>
    Task<string> LoadBypassListJsonAsync(CancellationToken ct = default);
    Task SaveBypassListJsonAsync(string json, CancellationToken ct = default);
    Task<string> LoadPartnerBypassJsonAsync(CancellationToken ct = default);
    Task SavePartnerBypassJsonAsync(string json, CancellationToken ct = default);
    Task<LastGoodNodeEntry?> LoadLastGoodNodeAsync(CancellationToken ct = default);
    Task SaveLastGoodNodeAsync(LastGoodNodeEntry entry, CancellationToken ct = default);
    Task<List<FailedNodeEntry>> LoadRecentlyFailedNodesAsync(CancellationToken ct = default);
    Task RecordFailedNodesAsync(IEnumerable<string> hosts, CancellationToken ct = default);
    Task<string> LoadAcceptedAgreementFingerprintAsync(CancellationToken ct = default);
    Task SaveAcceptedAgreementFingerprintAsync(string fingerprint, CancellationToken ct = default);
    /// <summary>
    /// The only synchronous member; every other one returns a Task.
    /// </summary>
    void ClearAll();
}
