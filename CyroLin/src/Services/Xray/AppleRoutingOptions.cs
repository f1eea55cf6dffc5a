using CyroLin.Tunnel.Routing;

namespace CyroLin.Services.Xray;

/// <summary>
/// What to keep off the tunnel on Apple: Russian direct and the caller's own
/// domain/CIDR exceptions.
/// </summary>
public sealed class AppleRoutingOptions
{
    public bool RussianDirect { get; init; } = true;
    /// <summary>
    /// When null, BuildRules uses GeoDirectRules.Active. It is read only when RussianDirect is
    /// true.
    /// </summary>
    public GeoPrefixSet? GeoSet { get; init; }
    public IReadOnlyCollection<string> DirectDomains { get; init; } = Array.Empty<string>();
    public IReadOnlyCollection<string> DirectCidrs { get; init; } = Array.Empty<string>();
}
