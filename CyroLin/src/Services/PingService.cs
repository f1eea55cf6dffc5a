/*
 * Measures server latency as the time a TCP connect takes, at most eight servers at a time, and
 * picks the fastest. Each server is tried on its ping targets, or on its own host and port when it
 * lists none, and keeps its lowest time.
 */
using System.Diagnostics;
using System.Net.Sockets;
using CyroLin.Models;

namespace CyroLin.Services;

public interface IPingService
{
    /// <summary>Sets each server's Ping (ms) from the TCP connect time to its targets; null when none answers.</summary>
    Task MeasureAllServersAsync(List<ServerInfo> servers, CancellationToken ct = default);

    /// <summary>The server with the lowest measured ping, or null when none has one.</summary>
    ServerInfo? GetBestServer(List<ServerInfo> servers);
}

public sealed class PingService : IPingService
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);
    private const int Parallel = 8;

    public async Task MeasureAllServersAsync(List<ServerInfo> servers, CancellationToken ct = default)
    {
        using var gate = new SemaphoreSlim(Parallel);
        await Task.WhenAll(servers.Select(async server =>
        {
            // The wait sits outside the try, so a cancelled wait never releases a slot it did not
            // take.
            await gate.WaitAsync(ct);
            try
            {
                var targets = server.PingTargets.Count > 0
                    ? server.PingTargets
                    : new List<PingTarget> { new() { Host = server.Host, Port = server.Port } };
                int? best = null;
                foreach (var target in targets)
                {
                    var ms = await MeasureAsync(target, ct);
                    // Example: targets answering in 40 ms and 25 ms, plus one timing out, give
                    // Ping 25.
                    if (ms is { } v && (best is null || v < best)) best = v;
                }
                server.Ping = best;
            }
            finally
            {
                gate.Release();
            }
        }));
    }

    /// <summary>
    /// The pattern "is &gt; 0" drops null. The 1 ms floor in MeasureAsync keeps a real result from
    /// looking like zero.
    /// </summary>
    public ServerInfo? GetBestServer(List<ServerInfo> servers) =>
        servers.Where(s => s.Ping is > 0).OrderBy(s => s.Ping).FirstOrDefault();

    private static async Task<int?> MeasureAsync(PingTarget target, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(target.Host) || target.Port <= 0) return null;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Timeout);
        using var client = new TcpClient();
        var watch = Stopwatch.StartNew();
        try
        {
            // A connect that runs past the 3-second Timeout counts as no answer; only the caller's
            // own cancellation is rethrown.
            await client.ConnectAsync(target.Host, target.Port, cts.Token);
            // A connect on loopback can take under a millisecond; 1 ms keeps it a measured value.
            return Math.Max(1, (int)watch.ElapsedMilliseconds);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }
}
