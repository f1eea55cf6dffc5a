namespace CyroLin.Tunnel.Routing;

/// <summary>
/// One routing rule. <see cref="Evaluate"/> returns null when the rule has no opinion on the request.
/// </summary>
public interface IRoutingRule
{
    string Name { get; }
    RoutingDecision? Evaluate(ConnectionRequest request);
}

/// <summary>Where a connection goes; the names follow the xray outbound tags.</summary>
public enum RoutingAction
{
    Proxy,
    Direct,
    Block,
}

public sealed class RoutingDecision
{
    public RoutingAction Action { get; }

    public RoutingDecision(RoutingAction action) => Action = action;
}

/// <summary>A connection to route: the host the client named and, when known, its resolved address.</summary>
public sealed class ConnectionRequest
{
    public string Host { get; init; } = "";
    public string? ResolvedIp { get; init; }
}
