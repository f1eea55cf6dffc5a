using System.Text.Json;

namespace CyroLin.Services;

public interface ISubscriptionMonitorService
{
    /// <summary>The master no longer accepts the key; the text says why.</summary>
    event Action<string>? OnSubscriptionInvalid;
    /// <summary>The subscription ends within a few days; the argument is the days left.</summary>
    event Action<int>? OnSubscriptionWarning;
    /// <summary>Too many devices: devices online, device limit.</summary>
    event Action<int, int>? OnDeviceLimitExceeded;
    void Start();
}

/// <summary>Checks the stored subscription at the master at start and every 15 minutes, and raises what it finds.</summary>
public sealed class SubscriptionMonitorService : ISubscriptionMonitorService, IDisposable
{
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);
    public const int WarningDays = 3;

    private readonly IAccountService _account;
    private Timer? _timer;

    public event Action<string>? OnSubscriptionInvalid;
    public event Action<int>? OnSubscriptionWarning;
    public event Action<int, int>? OnDeviceLimitExceeded;

    public SubscriptionMonitorService(IAccountService account) => _account = account;

    /// <summary>The first check runs at once, so a refused key is known right after start-up.</summary>
    public void Start() =>
        _timer ??= new Timer(_ => CheckAsync().FireAndForget("SubscriptionMonitor.Check"), null, TimeSpan.Zero, Interval);

    public void Dispose() => _timer?.Dispose();

    public async Task CheckAsync(CancellationToken ct = default)
    {
        try
        {
            var sub = await _account.RefreshSubscriptionAsync(ct);
            if (sub?.ExpireDate is { } expires && !sub.IsExpired)
            {
                var days = (int)Math.Ceiling((expires - DateTime.UtcNow).TotalDays);
                if (days <= WarningDays) OnSubscriptionWarning?.Invoke(days);
            }
        }
        catch (MasterApiException ex) when (ex.MasterStatusCode is 401 or 403)
        {
            using var doc = TryParse(ex.Body);
            var root = doc?.RootElement;
            var reason = root?.TryGetProperty("reason", out var r) == true ? r.GetString() : null;
            if (reason == "device_limit")
                OnDeviceLimitExceeded?.Invoke(Int(root, "devices_online"), Int(root, "device_limit"));
            else
                OnSubscriptionInvalid?.Invoke(ex.Message);
        }
    }

    private static int Int(JsonElement? e, string name) =>
        e?.TryGetProperty(name, out var v) == true && v.TryGetInt32(out var n) ? n : 0;

    private static JsonDocument? TryParse(string body)
    {
        try { return JsonDocument.Parse(body); }
        catch (JsonException) { return null; }
    }
}
