using CyroLin.Models;

namespace CyroLin.Services.Xray;

/// <summary>Timings and fixed settings of the connect race and the tunnel.</summary>
public static class TunnelPolicy
{
    /// <summary>Partners wait this long when bridges are in the plan, so bridges get the first chance.</summary>
    public static readonly TimeSpan PartnerHoldback = TimeSpan.FromSeconds(3);
    /// <summary>On an open network partners are the last resort and start after this delay.</summary>
    public static readonly TimeSpan PartnerLastResortHoldback = TimeSpan.FromSeconds(6);
    /// <summary>Time a race attempt has to prove that traffic passes.</summary>
    public static readonly TimeSpan RaceFirstProbeBudget = TimeSpan.FromSeconds(5);
    public static readonly IReadOnlyList<string> TunDnsServers = new[] { "1.1.1.1", "8.8.8.8" };
}

/// <summary>
/// On whitelisting networks a bridge is tried once more under the SNI of a site such networks let
/// through; the certificate is still checked against the node's own name.
/// </summary>
public static class BridgeSniPolicy
{
    public static readonly IReadOnlyList<string> WhiteSnis = new[] { "vk.com", "yandex.ru" };

    public static bool AppliesTo(ServerConnectionInfo node) => node.HasWsTls;
}

/// <summary>Debug switch (CYROLIN_PARTNER_ONLY=1): plans hold only partner attempts, to test the partners alone.</summary>
public static class PartnerOnlyTest
{
    public static bool Enabled { get; set; } = Environment.GetEnvironmentVariable("CYROLIN_PARTNER_ONLY") == "1";
}
