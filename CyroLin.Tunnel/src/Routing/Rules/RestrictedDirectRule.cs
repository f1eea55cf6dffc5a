using System.Net;
using System.Net.Sockets;

namespace CyroLin.Tunnel.Routing.Rules;

/// <summary>
/// Wraps another rule and narrows its Direct decisions.
///
/// A Direct decision from the inner rule is kept only when the peer address is
/// local or lies in the Russian prefix set. Any other Direct decision, and any
/// request without a parseable address, gets no decision at all. Decisions
/// other than Direct pass through unchanged.
/// </summary>
public sealed class RestrictedDirectRule : IRoutingRule
{
    private readonly IRoutingRule _inner;
    private readonly Func<GeoPrefixSet> _russian;

    public string Name => _inner.Name;
    public IRoutingRule Inner => _inner;

    public RestrictedDirectRule(IRoutingRule inner, Func<GeoPrefixSet> russian)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _russian = russian ?? throw new ArgumentNullException(nameof(russian));
    }

    public RoutingDecision? Evaluate(ConnectionRequest request)
    {
        // A null decision and every non-Direct action return as they came; only Direct is
        // narrowed.
        var d = _inner.Evaluate(request);
        if (d is null || d.Action != RoutingAction.Direct) return d;

        // The resolved address is preferred; a request carrying only a name with no resolved
        // address cannot be checked and gets no decision.
        if (!IPAddress.TryParse(request.ResolvedIp ?? request.Host, out var ip)) return null;

        // The prefix set is fetched on every call, so a replaced set takes effect without
        // rebuilding the rule.
        if (!IsLocal(ip) && !_russian().Contains(ip)) return null;

        return d;
    }

    /// <summary>
    /// Private, link-local, loopback, shared, multicast and reserved space.
    /// </summary>
    public static bool IsLocal(IPAddress address)
    {
        // An IPv4-mapped IPv6 address is unwrapped first so the IPv4 byte checks below still apply
        // to it.
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address)) return true;

        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = address.GetAddressBytes();
            // Covers 10/8, 172.16/12, 192.168/16, 169.254/16, the shared 100.64/10 range, and
            // everything from 224 up.
            return b[0] == 10
                || b[0] == 172 && b[1] >= 16 && b[1] <= 31
                || b[0] == 192 && b[1] == 168
                || b[0] == 169 && b[1] == 254
                || b[0] == 100 && b[1] >= 64 && b[1] <= 127
                || b[0] >= 224;                                          // multicast & reserved
        }

        // The last test matches fc00::/7 by its top seven bits, for example 0xFD & 0xFE gives
        // 0xFC.
        return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal
            || address.IsIPv6Multicast || (address.GetAddressBytes()[0] & 0xFE) == 0xFC;
    }
}
