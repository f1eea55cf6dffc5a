using CyroLin.Services.Xray;

namespace CyroLin.Services;

public interface ITrafficMonitorService
{
    /// <summary>Bytes uploaded and downloaded since the previous report.</summary>
    event Action<long, long>? OnTrafficUpdated;
    void Start();
    void Stop();
}

/// <summary>Polls the xray service's byte counters once a second while a session runs.</summary>
public sealed class TrafficMonitorService : ITrafficMonitorService
{
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);

    private readonly IXrayService _xray;
    private CancellationTokenSource? _cts;

    public event Action<long, long>? OnTrafficUpdated;

    public TrafficMonitorService(IXrayService xray) => _xray = xray;

    public void Start()
    {
        Stop();
        _cts = new CancellationTokenSource();
        PollAsync(_cts.Token).FireAndForget("TrafficMonitor.Poll");
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
    }

    private async Task PollAsync(CancellationToken ct)
    {
        var (lastUp, lastDown) = await _xray.GetConnectionStatsAsync(ct);
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(Interval, ct); }
            catch (OperationCanceledException) { return; }
            var (up, down) = await _xray.GetConnectionStatsAsync(ct);
            // Counters that went back (a new tunnel) count from zero.
            long du = up >= lastUp ? up - lastUp : up, dd = down >= lastDown ? down - lastDown : down;
            (lastUp, lastDown) = (up, down);
            OnTrafficUpdated?.Invoke(du, dd);
        }
    }
}
