/*
 * Classifies connectivity with HTTP probes. No interface up, or nothing answering, is Offline; a
 * general probe answering is Online; and only the whitelist probes answering is Restricted.
 * CheckNowAsync runs one round and raises StatusChanged only when the class changes. Start repeats
 * that round on a timer, the first time at once, and Stop ends the timer.
 */
using System.Net.NetworkInformation;
using CyroLin.Models;

namespace CyroLin.Services;

public interface INetworkStatusService
{
    NetworkStatus Current { get; }
    event Action<NetworkStatus>? StatusChanged;
    Task<NetworkStatus> CheckNowAsync(CancellationToken ct = default);
    void Start();
    void Stop();
}

/// <summary>
/// Tells an open network (the general probes answer) from a whitelisting one (only sites such
/// networks let through answer) and from no network at all; checks every 30 seconds once started.
/// </summary>
public sealed class NetworkStatusService : INetworkStatusService, IDisposable
{
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(5);
    private static readonly string[] OpenProbes = { "http://cp.cloudflare.com/generate_204", "http://www.gstatic.com/generate_204" };
    private static readonly string[] WhitelistedProbes = { "https://ya.ru/", "https://vk.com/" };

    private readonly HttpClient _http = new() { Timeout = ProbeTimeout };
    private Timer? _timer;
    /// <summary>
    /// Kept as an int so Volatile and Interlocked can read and swap it from timer threads.
    /// </summary>
    private int _current = (int)NetworkStatus.Unknown;

    public NetworkStatus Current => (NetworkStatus)Volatile.Read(ref _current);
    public event Action<NetworkStatus>? StatusChanged;

    public async Task<NetworkStatus> CheckNowAsync(CancellationToken ct = default)
    {
        // Probes run in order and stop at the first answer, and the whitelist set is tried only
        // when both open probes fail. With a live interface and no answers, reaching Offline can
        // therefore take four 5-second timeouts, 20 seconds.
        var status = !IsAnyInterfaceUp() ? NetworkStatus.Offline
            : await AnyAnswersAsync(OpenProbes, ct) ? NetworkStatus.Online
            : await AnyAnswersAsync(WhitelistedProbes, ct) ? NetworkStatus.Restricted
            : NetworkStatus.Offline;
        // Exchange returns the old value, so when checks overlap only the one that actually
        // changes the stored status raises the event.
        if (Interlocked.Exchange(ref _current, (int)status) != (int)status)
            StatusChanged?.Invoke(status);
        return status;
    }

    public void Start() =>
        _timer ??= new Timer(_ => CheckNowAsync().FireAndForget("NetworkStatus.Check"), null, TimeSpan.Zero, Interval);

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    public void Dispose()
    {
        Stop();
        _http.Dispose();
    }

    private static bool IsAnyInterfaceUp()
    {
        // If the interface query throws, the probes decide.
        try { return NetworkInterface.GetIsNetworkAvailable(); }
        catch { return true; }
    }

    private async Task<bool> AnyAnswersAsync(IEnumerable<string> urls, CancellationToken ct)
    {
        foreach (var url in urls)
        {
            try
            {
                using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                // Any status below 500 counts, so a redirect or a 403 still proves the site is
                // reachable. Only the headers are awaited.
                if ((int)response.StatusCode < 500) return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { /* next probe */ }
        }
        return false;
    }
}
