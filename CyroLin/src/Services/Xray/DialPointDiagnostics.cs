using System.Net.Sockets;

namespace CyroLin.Services.Xray;

/// <summary>
/// After a race without a winner: dials every address of the plan once (plain TCP) and logs what
/// came back, so the log shows which points were reachable at all.
/// </summary>
public static class DialPointDiagnostics
{
    public static readonly TimeSpan DialTimeout = TimeSpan.FromSeconds(4);

    public static void RunInBackground(IReadOnlyList<XrayAttempt> plan, Action<string>? log)
    {
        if (log is null) return;
        var points = plan.Select(a => (Host: a.DialHost, Port: a.ViaPartner ? a.Partner!.Port : a.Port))
            .Distinct()
            .ToList();
        Task.Run(async () =>
        {
            foreach (var (host, port) in points)
                log($"[Диагностика] {host}:{port} — {await DialAsync(host, port)}");
        }).FireAndForget("DialPointDiagnostics");
    }

    private static async Task<string> DialAsync(string host, int port)
    {
        using var cts = new CancellationTokenSource(DialTimeout);
        using var client = new TcpClient();
        try
        {
            await client.ConnectAsync(host, port, cts.Token);
            return "TCP соединение есть";
        }
        catch (OperationCanceledException)
        {
            return $"нет ответа за {DialTimeout.TotalSeconds:F0} с";
        }
        catch (SocketException ex)
        {
            return ex.SocketErrorCode.ToString();
        }
    }
}
