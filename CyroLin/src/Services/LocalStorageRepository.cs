/*
 * Keeps the app's saved settings, server list, subscription, connection caches and failed-node
 * history in one encrypted JSON file, plus a separate plain-text agreement file. Every public load
 * goes through LoadStorageAsync, which reads and deserializes the file once into the instance's
 * _cache and then serves from it. Every save goes through UpdateStorageAsync, which mutates that
 * same cached object and rewrites the whole file. Both take the static Lock, as does ClearAll, so
 * file reads and writes are serialized. The _existingFileUnreadable flag links the two paths: a
 * load that finds bytes it cannot read blocks later writes until an AccessKey is present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CyroLin.Models;

namespace CyroLin.Services;

public class LocalStorageRepository : ILocalStorageRepository
{
    /// <summary>
    /// The root folder is DebugHooks.DataRoot when that is non-null, otherwise the per-user
    /// LocalApplicationData folder; the CyroLin subfolder under it holds every file this class
    /// touches.
    /// </summary>
    private static readonly string StorageDirectory = Path.Combine(
        DebugHooks.DataRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CyroLin");
    private static readonly string StorageFile = Path.Combine(StorageDirectory, "cyrolin.dat");
    // Отдельный файл принятого соглашения, хранится без шифрования рядом с cyrolin.dat.
    private static readonly string AgreementFile = Path.Combine(StorageDirectory, "agreement.ver");
    /// <summary>
    /// Case-insensitive property matching lets stored JSON deserialize even when its key casing
    /// differs from the model's property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false, PropertyNameCaseInsensitive = true };
    /// <summary>
    /// This is static, so all repository instances in the process share one lock, even though each
    /// instance has its own _cache.
    /// </summary>
    private static readonly SemaphoreSlim Lock = new(1, 1);
    /// <summary>
    /// Stays null until the first load or update fills it; after that, loads return this object and
    /// updates mutate it in place, so some load methods hand out objects taken directly from it.
    /// </summary>
    private CyroLinStorage? _cache;
    // True, когда cyrolin.dat есть и содержит байты, но ReadEncrypted вернул null.
    // В таком состоянии нельзя безопасно персистить данные поверх файла — это затрёт
    // реальные зашифрованные данные пустыми значениями.
    private bool _existingFileUnreadable;

    /// <summary>
    /// Any I/O error while probing counts as no content, which leaves the unreadable flag false
    /// instead of throwing.
    /// </summary>
    private static bool StorageFileHasContent()
    {
        try
        {
            return File.Exists(StorageFile) && new FileInfo(StorageFile).Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Makes sure the storage folder exists and removes the older per-topic files on every
    /// construction; the write paths still recreate the folder in case it was removed since.
    /// </summary>
    public LocalStorageRepository()
    {
        Directory.CreateDirectory(StorageDirectory);
        DeleteLegacyFiles();
    }

    public async Task<AppState> LoadAppStateAsync(CancellationToken ct = default)
    {
        var storage = await LoadStorageAsync(ct).ConfigureAwait(false);
        return ToAppState(storage);
    }

    public async Task SaveAppStateAsync(AppState state, CancellationToken ct = default)
    {
        // Copies every AppState field onto the cached storage. The server list, subscription
        // figures and caches are left untouched because CopyAppState does not assign them.
        await UpdateStorageAsync(s => CopyAppState(state, s), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Null lists become empty lists, and a null PartnerBootBlob or Theme becomes an empty string,
    /// so AppState never carries null in those members; the lists are the stored instances, not
    /// copies.
    /// </summary>
    internal static AppState ToAppState(CyroLinStorage storage) => new AppState
    {
        LastServerId = storage.LastServerId,
        AccessKey = storage.AccessKey,
        MasterUrl = storage.MasterUrl,
        DirectoryVersion = storage.DirectoryVersion,
        BootstrapOobUrls = storage.BootstrapOobUrls ?? new(),
        DirectoryBridges = storage.DirectoryBridges ?? new(),
        PartnerBootBlob = storage.PartnerBootBlob ?? "",
        LastSubscriptionSyncUtc = storage.LastSubscriptionSyncUtc,
        IsAutoConnect = storage.IsAutoConnect,
        ShowNotifications = storage.ShowNotifications,
        MinimizeToTrayOnClose = storage.MinimizeToTrayOnClose,
        MinimizeOnConnect = storage.MinimizeOnConnect,
        Language = storage.Language,
        Theme = storage.Theme ?? "",
        SplitTunnelEnabled = storage.SplitTunnelEnabled,
        RussianDirectEnabled = storage.RussianDirectEnabled,
        DirectDnsEnabled = storage.DirectDnsEnabled,
        KillSwitchEnabled = storage.KillSwitchEnabled,
        DnsLeakProtectionEnabled = storage.DnsLeakProtectionEnabled,
        DailyTrafficLimitBytes = storage.DailyTrafficLimitBytes,
        MonthlyTrafficLimitBytes = storage.MonthlyTrafficLimitBytes,
        TotalTrafficUsedBytes = storage.TotalTrafficUsedBytes,
        DailyTrafficUsedBytes = storage.DailyTrafficUsedBytes,
        DailyTrafficResetDate = storage.DailyTrafficResetDate,
        MonthlyTrafficUsedBytes = storage.MonthlyTrafficUsedBytes,
        MonthlyTrafficResetMonth = storage.MonthlyTrafficResetMonth,
    };

    /// <summary>
    /// Mirrors ToAppState with the same null-to-empty rules. The AccessKey written here is the same
    /// field that SaveSubscriptionAsync and SaveActivationKeyAsync write, so whichever of the three
    /// runs last wins.
    /// </summary>
    internal static void CopyAppState(AppState state, CyroLinStorage s)
    {
        s.LastServerId = state.LastServerId;
        s.AccessKey = state.AccessKey;
        s.MasterUrl = state.MasterUrl;
        s.DirectoryVersion = state.DirectoryVersion;
        s.BootstrapOobUrls = state.BootstrapOobUrls ?? new();
        s.DirectoryBridges = state.DirectoryBridges ?? new();
        s.PartnerBootBlob = state.PartnerBootBlob ?? "";
        s.LastSubscriptionSyncUtc = state.LastSubscriptionSyncUtc;
        s.IsAutoConnect = state.IsAutoConnect;
        s.ShowNotifications = state.ShowNotifications;
        s.MinimizeToTrayOnClose = state.MinimizeToTrayOnClose;
        s.MinimizeOnConnect = state.MinimizeOnConnect;
        s.Language = state.Language;
        s.Theme = state.Theme ?? "";
        s.SplitTunnelEnabled = state.SplitTunnelEnabled;
        s.RussianDirectEnabled = state.RussianDirectEnabled;
        s.DirectDnsEnabled = state.DirectDnsEnabled;
        s.KillSwitchEnabled = state.KillSwitchEnabled;
        s.DnsLeakProtectionEnabled = state.DnsLeakProtectionEnabled;
        s.DailyTrafficLimitBytes = state.DailyTrafficLimitBytes;
        s.MonthlyTrafficLimitBytes = state.MonthlyTrafficLimitBytes;
        s.TotalTrafficUsedBytes = state.TotalTrafficUsedBytes;
        s.DailyTrafficUsedBytes = state.DailyTrafficUsedBytes;
        s.DailyTrafficResetDate = state.DailyTrafficResetDate;
        s.MonthlyTrafficUsedBytes = state.MonthlyTrafficUsedBytes;
        s.MonthlyTrafficResetMonth = state.MonthlyTrafficResetMonth;
    }

    public async Task<List<ServerInfo>> LoadServersAsync(CancellationToken ct = default)
    {
        var storage = await LoadStorageAsync(ct).ConfigureAwait(false);
        return storage.Servers;
    }

    public async Task SaveServersAsync(List<ServerInfo> servers, CancellationToken ct = default)
    {
        await UpdateStorageAsync(s =>
        {
            s.Servers = servers;
            // The time is stamped here and not in SaveServerPingsAsync, so only a full list save
            // resets the age reported by GetServersCachedAtAsync.
            s.ServersCachedAt = DateTime.UtcNow;
        }, ct).ConfigureAwait(false);
    }

    public async Task SaveServerPingsAsync(List<ServerInfo> servers, CancellationToken ct = default)
    {
        await UpdateStorageAsync(s => s.Servers = servers, ct).ConfigureAwait(false);
    }

    public async Task<UserSubscription?> LoadSubscriptionAsync(CancellationToken ct = default)
    {
        var s = await LoadStorageAsync(ct).ConfigureAwait(false);
        // Null is returned only when both fields are null; an empty-string AccessKey still yields
        // a subscription object.
        if (s.AccessKey == null && s.ExpireDate == null)
            return null;
        return new UserSubscription
        {
            AccessKey = s.AccessKey,
            ExpireDate = s.ExpireDate,
            UploadBytes = s.UploadBytes,
            DownloadBytes = s.DownloadBytes,
            TotalTrafficBytes = s.TotalTrafficBytes,
            UsedTrafficBytes = s.UsedTrafficBytes,
            RemainingTrafficBytes = s.RemainingTrafficBytes,
            IsActive = s.IsSubscriptionActive
        };
    }

    public async Task SaveSubscriptionAsync(UserSubscription subscription, CancellationToken ct = default)
    {
        await UpdateStorageAsync(s =>
        {
            s.AccessKey = subscription.AccessKey;
            s.ExpireDate = subscription.ExpireDate;
            s.UploadBytes = subscription.UploadBytes;
            s.DownloadBytes = subscription.DownloadBytes;
            s.TotalTrafficBytes = subscription.TotalTrafficBytes;
            s.UsedTrafficBytes = subscription.UsedTrafficBytes;
            s.RemainingTrafficBytes = subscription.RemainingTrafficBytes;
            s.IsSubscriptionActive = subscription.IsActive;
        }, ct).ConfigureAwait(false);
    }

    public async Task<string> LoadActivationKeyAsync(CancellationToken ct = default)
    {
        var s = await LoadStorageAsync(ct).ConfigureAwait(false);
        return s.AccessKey ?? string.Empty;
    }

    public async Task SaveActivationKeyAsync(string key, CancellationToken ct = default)
    {
        // The key is trimmed before storing, so "  abc " is saved as "abc" and
        // LoadActivationKeyAsync returns the trimmed value.
        await UpdateStorageAsync(s => s.AccessKey = key.Trim(), ct).ConfigureAwait(false);
    }

    public async Task<DateTime?> GetServersCachedAtAsync(CancellationToken ct = default)
    {
        var s = await LoadStorageAsync(ct).ConfigureAwait(false);
        return s.ServersCachedAt;
    }

    public async Task ClearServersCacheAsync(CancellationToken ct = default)
    {
        await UpdateStorageAsync(s =>
        {
            s.Servers = new List<ServerInfo>();
            // Clearing the timestamp makes GetServersCachedAtAsync return null, the same as before
            // any list was saved.
            s.ServersCachedAt = null;
        }, ct).ConfigureAwait(false);
    }

    public async Task<CachedConnectionEntry?> LoadCachedConnectionAsync(CancellationToken ct = default)
    {
        var s = await LoadStorageAsync(ct).ConfigureAwait(false);
        return s.LastConnectionEntry;
    }

    public async Task SaveCachedConnectionAsync(CachedConnectionEntry entry, CancellationToken ct = default)
    {
        await UpdateStorageAsync(s => s.LastConnectionEntry = entry, ct).ConfigureAwait(false);
    }

    public async Task<string> LoadBypassListJsonAsync(CancellationToken ct = default)
    {
        var s = await LoadStorageAsync(ct).ConfigureAwait(false);
        return s.BypassListJson ?? "";
    }

    public async Task SaveBypassListJsonAsync(string json, CancellationToken ct = default)
    {
        // A null argument is stored as an empty string, matching what the load method returns when
        // nothing was stored.
        await UpdateStorageAsync(s => s.BypassListJson = json ?? "", ct).ConfigureAwait(false);
    }

    public async Task<string> LoadPartnerBypassJsonAsync(CancellationToken ct = default)
    {
        var s = await LoadStorageAsync(ct).ConfigureAwait(false);
        return s.PartnerBypassJson ?? "";
    }

    public async Task SavePartnerBypassJsonAsync(string json, CancellationToken ct = default)
    {
        await UpdateStorageAsync(s => s.PartnerBypassJson = json ?? "", ct).ConfigureAwait(false);
    }

    public async Task<LastGoodNodeEntry?> LoadLastGoodNodeAsync(CancellationToken ct = default)
    {
        var s = await LoadStorageAsync(ct).ConfigureAwait(false);
        return s.LastGoodNode;
    }

    public async Task SaveLastGoodNodeAsync(LastGoodNodeEntry entry, CancellationToken ct = default)
    {
        await UpdateStorageAsync(s => s.LastGoodNode = entry, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Together these bound the failed-node history: entries older than 30 minutes are ignored or
    /// dropped, and at most 20 are kept.
    /// </summary>
    private const double FailedNodeTtlMinutes = 30;
    private const int FailedNodeMaxEntries = 20;

    public async Task<List<FailedNodeEntry>> LoadRecentlyFailedNodesAsync(CancellationToken ct = default)
    {
        var s = await LoadStorageAsync(ct).ConfigureAwait(false);
        // Expired entries are also filtered on read, so entries still in the file but past the
        // cutoff are not returned. An entry exactly 30 minutes old is excluded because the
        // comparison is strict.
        var cutoff = DateTime.UtcNow.AddMinutes(-FailedNodeTtlMinutes);
        return (s.RecentlyFailedNodes ?? new())
            .Where(e => e.FailedAt > cutoff)
            .ToList();
    }

    public async Task RecordFailedNodesAsync(IEnumerable<string> hosts, CancellationToken ct = default)
    {
        // Blank hosts are removed and duplicates collapsed using ordinal, case-sensitive string
        // equality; if nothing is left, the method returns without touching storage.
        var fresh = hosts?.Where(h => !string.IsNullOrWhiteSpace(h)).Distinct().ToList();
        if (fresh is null || fresh.Count == 0) return;

        var now = DateTime.UtcNow;
        var cutoff = now.AddMinutes(-FailedNodeTtlMinutes);

        await UpdateStorageAsync(s =>
        {
            // Keeps only unexpired entries for hosts not in this batch, so a host that fails again
            // ends up with one entry carrying the new time, not two. Example: stored A failed 40
            // minutes ago and B 10 minutes ago, and the new batch is [B, C]. A is expired, the old
            // B is replaced, and the result is B and C, both stamped now.
            var list = (s.RecentlyFailedNodes ?? new())
                .Where(e => e.FailedAt > cutoff && !fresh.Contains(e.Host))
                .ToList();
            list.AddRange(fresh.Select(h => new FailedNodeEntry { Host = h, FailedAt = now }));
            // Entries are sorted newest first and then cut to 20, so when the list overflows, the
            // oldest failures are the ones discarded.
            s.RecentlyFailedNodes = list
                .OrderByDescending(e => e.FailedAt)
                .Take(FailedNodeMaxEntries)
                .ToList();
        }, ct).ConfigureAwait(false);
    }

    // agreement.ver — обычный файл без шифрования, его чтение и запись не зависят от ReadEncrypted.
    public async Task<string> LoadAcceptedAgreementFingerprintAsync(CancellationToken ct = default)
    {
        try
        {
            // A missing file or any read error yields an empty string. The text is trimmed, so
            // surrounding whitespace or a trailing newline is not part of the returned value.
            if (File.Exists(AgreementFile))
                return (await File.ReadAllTextAsync(AgreementFile, ct).ConfigureAwait(false)).Trim();
        }
        catch { }
        return string.Empty;
    }

    public async Task SaveAcceptedAgreementFingerprintAsync(string fingerprint, CancellationToken ct = default)
    {
        try
        {
            Directory.CreateDirectory(StorageDirectory);
            // Writing to a temporary file and then moving it over the target means a reader never
            // sees a half-written agreement file. A null fingerprint is written as empty text, and
            // any error is swallowed, so a failed save is not reported to the caller.
            var tmp = AgreementFile + ".tmp";
            await File.WriteAllTextAsync(tmp, fingerprint ?? string.Empty, ct).ConfigureAwait(false);
            File.Move(tmp, AgreementFile, overwrite: true);
        }
        catch { }
    }

    /// <summary>
    /// Uses the blocking Wait rather than WaitAsync, so the calling thread is held until any
    /// in-flight load or update releases the lock.
    /// </summary>
    public void ClearAll()
    {
        // Taken like an update, so a concurrent update or load cannot rewrite the file afterwards.
        Lock.Wait();
        try
        {
            // Resetting the flag allows the next save to create a new file.
            _cache = null;
            _existingFileUnreadable = false;
            // If a delete throws, the catch swallows it; the cache and flag are already reset, so
            // the next load rereads whatever file remains.
            if (File.Exists(StorageFile))
                File.Delete(StorageFile);
            if (File.Exists(AgreementFile))
                File.Delete(AgreementFile);
        }
        catch { }
        finally { Lock.Release(); }
    }

    private async Task<CyroLinStorage> LoadStorageAsync(CancellationToken ct)
    {
        // Takes a fast path without the lock once the cache is filled. The second check after
        // acquiring the lock covers a load or update that filled the cache while this call was
        // waiting.
        if (_cache != null)
            return _cache;

        await Lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_cache != null)
                return _cache;

            // Measured before the read, so the unreadable flag reflects the file as it was found.
            bool hadContentBefore = StorageFileHasContent();

            var readResult = StorageEncryption.ReadEncrypted(StorageFile, out bool plaintextFallback);
            if (readResult != null)
            {
                // A JSON literal null deserializes to null and is replaced by fresh defaults.
                _cache = JsonSerializer.Deserialize<CyroLinStorage>(readResult, JsonOptions) ?? new();
                _existingFileUnreadable = false;
            }
            else
            {
                _cache = new();
                // Файл был (есть байты), но ReadEncrypted вернул null. Дальнейшая запись
                // поверх него опасна: она сотрёт реальные зашифрованные данные. Помечаем
                // это состояние и блокируем запись, пока не появится AccessKey.
                _existingFileUnreadable = hadContentBefore;
            }

            // When the read succeeded only through the plaintext fallback, the same content is
            // written straight back through WriteEncrypted. A failure there is ignored and the
            // loaded data is still returned.
            if (readResult != null && plaintextFallback)
            {
                try
                {
                    Directory.CreateDirectory(StorageDirectory);
                    StorageEncryption.WriteEncrypted(StorageFile, readResult!);
                }
                catch { }
            }

            // Only this fixed set of older MasterUrl values is recognised; any other value,
            // including null, is left as it is.
            bool needMigrate = _cache.MasterUrl == "https://master.example"
                || _cache.MasterUrl == "http://master.example"
                || _cache.MasterUrl == "http://panel.master.example"
                || _cache.MasterUrl == "https://panel.master.example:443"
                || _cache.MasterUrl == "https://panel.master.example:20191"
                || _cache.MasterUrl == "http://panel.master.example:20191";
            // The rewritten URL is saved at once, so later loads find the new value already
            // stored. A write failure is ignored, and the in-memory cache still holds the new URL.
            if (needMigrate)
            {
                _cache.MasterUrl = "https://panel.master.example";
                try
                {
                    Directory.CreateDirectory(StorageDirectory);
                    var json = JsonSerializer.Serialize(_cache, JsonOptions);
                    StorageEncryption.WriteEncrypted(StorageFile, json);
                }
                catch { }
            }

            return _cache;
        }
        catch
        {
            // Any exception in the read path, such as malformed JSON, leaves an empty cache
            // instead of failing the caller. The flag is recomputed so that existing bytes stay
            // protected from being overwritten.
            _cache = new();
            _existingFileUnreadable = StorageFileHasContent();
            return _cache;
        }
        finally
        {
            Lock.Release();
        }
    }

    private async Task UpdateStorageAsync(Action<CyroLinStorage> mutate, CancellationToken ct)
    {
        await Lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Reached when an update comes before any load. LoadStorageUnsafe is used because this
            // method already holds the non-reentrant semaphore, and LoadStorageAsync would block
            // waiting for the lock this call holds.
            if (_cache == null)
                _cache = LoadStorageUnsafe();
            // The change is applied to the cache before the write check, so even when the write
            // below is skipped, the new values stay in memory and are served by later loads.
            mutate(_cache);

            // Никогда не затираем нечитаемый cyrolin.dat, пока в кэше нет AccessKey.
            if (_existingFileUnreadable && string.IsNullOrWhiteSpace(_cache.AccessKey))
                return;

            // The whole cached object is serialized and written each time, so every save persists
            // all sections, not only the one just changed.
            Directory.CreateDirectory(StorageDirectory);
            var json = JsonSerializer.Serialize(_cache, JsonOptions);
            StorageEncryption.WriteEncrypted(StorageFile, json);
            // After a successful write the file holds readable data again, so later updates no
            // longer need an AccessKey to proceed.
            _existingFileUnreadable = false;
        }
        finally
        {
            Lock.Release();
        }
    }

    private CyroLinStorage LoadStorageUnsafe()
    {
        try
        {
            bool hadContent = StorageFileHasContent();
            // Unlike LoadStorageAsync, this path does not re-encrypt a plaintext file or migrate
            // MasterUrl; it only fills the cache and sets the unreadable flag.
            var readResult = StorageEncryption.ReadEncrypted(StorageFile);
            if (readResult != null)
            {
                _existingFileUnreadable = false;
                return JsonSerializer.Deserialize<CyroLinStorage>(readResult, JsonOptions) ?? new();
            }
            _existingFileUnreadable = hadContent;
            return new();
        }
        catch
        {
            _existingFileUnreadable = StorageFileHasContent();
            return new();
        }
    }

    /// <summary>
    /// An error stops the loop at the first file that cannot be deleted and is swallowed, so the
    /// remaining legacy files stay until the next construction.
    /// </summary>
    private static void DeleteLegacyFiles()
    {
        var legacy = new[] {
            Path.Combine(StorageDirectory, "app_state.json"),
            Path.Combine(StorageDirectory, "app_state.dat"),
            Path.Combine(StorageDirectory, "servers.json"),
            Path.Combine(StorageDirectory, "servers.dat"),
            Path.Combine(StorageDirectory, "subscription.json"),
            Path.Combine(StorageDirectory, "subscription.dat"),
            Path.Combine(StorageDirectory, "servers_cache.json"),
            Path.Combine(StorageDirectory, "servers_cache.dat"),
            Path.Combine(StorageDirectory, "connection_config.txt"),
        };
        try
        {
            foreach (var f in legacy)
            {
                if (File.Exists(f))
                    File.Delete(f);
            }
        }
        catch { }
    }
}
