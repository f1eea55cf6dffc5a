/*
 * Holds init-only settings, with defaults, for a race of attempts: SOCKS port, parallelism,
 * stagger, per-attempt timeout, overall deadline and node count.
 */
namespace CyroLin.Services.Xray;

public sealed class XrayRaceOptions
{
    public int SocksPort { get; init; }
    public int MaxParallel { get; init; } = 3;
    public TimeSpan Stagger { get; init; } = TimeSpan.FromMilliseconds(800);
    public TimeSpan AttemptTimeout { get; init; } = TimeSpan.FromSeconds(8);
    public TimeSpan Deadline { get; init; } = TimeSpan.FromSeconds(14);
    public int MaxNodes { get; init; } = 2;
}
