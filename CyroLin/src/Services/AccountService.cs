using System.Text.Json;
using CyroLin.Models;

namespace CyroLin.Services;

public interface IAccountService
{
    /// <summary>Raised when a refresh finds the stored subscription expired.</summary>
    event Action? OnSubscriptionExpired;

    /// <summary>Checks the key, activates it at the master and stores key and subscription.</summary>
    Task<UserSubscription> ActivateSubscriptionAsync(string accessKey, CancellationToken ct = default);

    /// <summary>Reads the stored key's subscription from the master and stores it; null without a key.</summary>
    Task<UserSubscription?> RefreshSubscriptionAsync(CancellationToken ct = default);

    void StartBackgroundRefresh();
}

public sealed class AccountService : IAccountService, IDisposable
{
    /// <summary>
    /// The first refresh happens one interval (30 min) after start, not immediately.
    /// </summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(30);

    private readonly MasterApiClient _master;
    private readonly ILocalStorageRepository _storage;
    private Timer? _refreshTimer;

    public event Action? OnSubscriptionExpired;

    public AccountService(MasterApiClient master, ILocalStorageRepository storage)
    {
        _master = master;
        _storage = storage;
    }

    public async Task<UserSubscription> ActivateSubscriptionAsync(string accessKey, CancellationToken ct = default)
    {
        // The validator's error text becomes the ArgumentException message.
        var (valid, _, error) = AccessKeyValidator.Validate(accessKey);
        if (!valid) throw new ArgumentException(error);

        var key = AccessKeyValidator.Normalize(accessKey);
        var reply = await _master.SendAsync(HttpMethod.Post, "/api/client/activate",
            new { device_id = DeviceIdService.GetDeviceId(), device_name = Environment.MachineName }, key, ct);
        var subscription = ReadSubscription(reply, key);

        // Key and subscription are stored only after the master replied. The key is saved first.
        await _storage.SaveActivationKeyAsync(key, ct);
        await _storage.SaveSubscriptionAsync(subscription, ct);
        return subscription;
    }

    public async Task<UserSubscription?> RefreshSubscriptionAsync(CancellationToken ct = default)
    {
        var key = await _storage.LoadActivationKeyAsync(ct);
        if (string.IsNullOrWhiteSpace(key)) return null;

        var reply = await _master.SendAsync(HttpMethod.Get, "/api/client/subscription", null, key, ct);
        var subscription = ReadSubscription(reply, key);
        await _storage.SaveSubscriptionAsync(subscription, ct);
        // Raised after storing, on every refresh that finds it expired, not only on the change.
        if (subscription.IsExpired) OnSubscriptionExpired?.Invoke();
        return subscription;
    }

    public void StartBackgroundRefresh()
    {
        // ??= makes repeated calls a no-op. Faults of the timer callback go to FireAndForget.
        _refreshTimer ??= new Timer(_ => RefreshSubscriptionAsync().FireAndForget("AccountService.Refresh"),
            null, RefreshInterval, RefreshInterval);
    }

    public void Dispose() => _refreshTimer?.Dispose();

    private static UserSubscription ReadSubscription(JsonElement root, string key)
    {
        // Missing or non-integer fields read as 0.
        long Long(string name) => root.TryGetProperty(name, out var v) && v.TryGetInt64(out var n) ? n : 0;
        return new UserSubscription
        {
            AccessKey = key,
            ExpireDate = root.TryGetProperty("expire_date", out var e) && e.TryGetDateTime(out var d)
                ? d.ToUniversalTime() : null,
            UploadBytes = Long("upload_bytes"),
            DownloadBytes = Long("download_bytes"),
            TotalTrafficBytes = Long("total_traffic_bytes"),
            UsedTrafficBytes = Long("used_traffic_bytes"),
            RemainingTrafficBytes = Long("remaining_traffic_bytes"),
            IsActive = root.TryGetProperty("active", out var a) && a.ValueKind == JsonValueKind.True,
        };
    }
}
