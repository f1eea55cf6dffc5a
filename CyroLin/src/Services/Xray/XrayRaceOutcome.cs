/*
 * Records a race result (an optional winner, the dead hosts and per-attempt failures) and reduces
 * the failures to a single most frequent reason or a semicolon-joined text, treating null failures
 * as none.
 */
using CyroLin.Models;

namespace CyroLin.Services.Xray;

public sealed record XrayAttemptFailure(
    string Host,
    int Port,
    string Transport,
    ConnectFailureReason Reason,
    string Message)
{
    public override string ToString() =>
        $"{Host}:{Port}/{Transport} → {ConnectFailureCodes.For(Reason)} ({Message})";
}

public sealed record XrayRaceOutcome(
    XrayRaceResult? Winner,
    IReadOnlyCollection<string> DeadHosts,
    IReadOnlyList<XrayAttemptFailure>? Failures = null)
{
    public IReadOnlyList<XrayAttemptFailure> AllFailures => Failures ?? [];

    public ConnectFailureReason DominantReason()
    {
        var all = AllFailures;
        if (all.Count == 0) return ConnectFailureReason.NoCandidates;
        // Ties in count go to the reason that appears earliest, so reasons A,B,B,A yield A,
        // because A's first index 0 precedes B's 1.
        return all
            .Select((f, i) => (f.Reason, i))
            .GroupBy(x => x.Reason)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Min(x => x.i))
            .First()
            .Key;
    }

    public string DescribeFailures() => AllFailures.Count == 0
        ? string.Empty
        : string.Join("; ", AllFailures);
}
