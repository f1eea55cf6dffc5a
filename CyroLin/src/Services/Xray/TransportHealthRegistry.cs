/*
 * Counts consecutive failures per host, port and transport. A key counts as degraded once it has
 * two failures and its thirty-minute window has not yet run out, and one success removes the key
 * entirely.
 */
using System.Collections.Concurrent;

namespace CyroLin.Services.Xray;

/// <summary>
/// Transports that recently failed in a row are marked degraded for a while, so plans try them last.
/// </summary>
public sealed class TransportHealthRegistry
{
    public const int FailuresToDegrade = 2;
    public static readonly TimeSpan DegradedFor = TimeSpan.FromMinutes(30);

    private readonly ConcurrentDictionary<TransportKey, (int Failures, long Until)> _entries = new();

    public Action<string>? Log { get; init; }

    public bool IsDegraded(TransportKey key) =>
        _entries.TryGetValue(key, out var e) && e.Failures >= FailuresToDegrade && Environment.TickCount64 < e.Until;

    public void NoteFailure(TransportKey key)
    {
        // Every failure pushes the expiry thirty minutes past now, but an expired entry keeps its
        // count, so a lapsed key is degraded again on its next failure. TickCount64 is monotonic,
        // so wall-clock changes do not affect the window.
        var entry = _entries.AddOrUpdate(key,
            _ => (1, Environment.TickCount64 + (long)DegradedFor.TotalMilliseconds),
            (_, old) => (old.Failures + 1, Environment.TickCount64 + (long)DegradedFor.TotalMilliseconds));
        // Logs only at the moment the count reaches two, not on later failures.
        if (entry.Failures == FailuresToDegrade)
            Log?.Invoke($"[Health] {key.Host}:{key.Port}/{key.Transport} деградировал — в конец очереди.");
    }

    public void NoteSuccess(TransportKey key) => _entries.TryRemove(key, out _);
}
