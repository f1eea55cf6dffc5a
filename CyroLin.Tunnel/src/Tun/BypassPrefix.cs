using System.Net;
using System.Net.Sockets;

namespace CyroLin.Tunnel.Tun;

/// <summary>
/// Immutable IPv4 network prefix used to build a bypass route. The wire
/// format of the bypass file is a CIDR string ("203.0.113.59/32"); the
/// route helpers want a dotted-mask network pair. Canonicalising here keeps
/// the routing code free of parsing details.
/// </summary>
public readonly struct BypassPrefix : IEquatable<BypassPrefix>
{
    /// <summary>Canonical network address — host bits always zero.</summary>
    public string Network { get; }
    /// <summary>CIDR prefix length, 0–32. 32 for a single host.</summary>
    public int PrefixLength { get; }

    private BypassPrefix(string network, int prefixLength)
    {
        Network = network;
        PrefixLength = prefixLength;
    }

    /// <summary>Network in <c>route add</c> mask form, e.g. /24 → 255.255.255.0.</summary>
    public string Mask
    {
        get
        {
            // /0 is all host bits; a 32-bit shift would wrap, so it is
            // handled separately.
            var bits = PrefixLength == 0 ? 0u : 0xFFFFFFFFu << (32 - PrefixLength);
            // Example: /20 gives 0xFFFFF000, which prints as 255.255.240.0.
            return $"{bits >> 24 & 0xFF}.{bits >> 16 & 0xFF}.{bits >> 8 & 0xFF}.{bits & 0xFF}";
        }
    }

    /// <summary>CIDR string form — the inverse of <see cref="TryParse"/>.</summary>
    public string Cidr => $"{Network}/{PrefixLength}";

    /// <summary>True for a /32 (a single destination host).</summary>
    public bool IsSingleHost => PrefixLength == 32;

    /// <summary>
    /// Parses IPv4 CIDR (<c>a.b.c.d/n</c>) or a bare IPv4 address (taken as
    /// /32) and canonicalises it by masking off host bits. Returns false for
    /// IPv6 — the TUN is IPv4-only — or anything unparseable.
    /// </summary>
    public static bool TryParse(string? value, out BypassPrefix prefix)
    {
        prefix = default;
        if (string.IsNullOrWhiteSpace(value)) return false;

        var text = value.Trim();
        var slash = text.IndexOf('/');
        // For a bare address the whole trimmed text is parsed; otherwise only the part before the
        // first slash.
        if (!IPAddress.TryParse(slash < 0 ? text : text[..slash], out var address) ||
            address.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }

        var length = 32;
        // The length must be an integer from 0 to 32; text such as "/abc" or "/33" rejects the
        // entire value.
        if (slash >= 0 &&
            (!int.TryParse(text[(slash + 1)..], out length) || length is < 0 or > 32))
        {
            return false;
        }

        var b = address.GetAddressBytes();
        uint value32 = (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
        // /0 is all host bits; the ternary guards the shift count.
        uint keep = length == 0 ? 0u : 0xFFFFFFFFu << (32 - length);
        value32 &= keep;
        prefix = new BypassPrefix(
            $"{value32 >> 24 & 0xFF}.{value32 >> 16 & 0xFF}.{value32 >> 8 & 0xFF}.{value32 & 0xFF}",
            length);
        return true;
    }

    /// <summary>
    /// Parses <paramref name="hosts"/>, keeps the single-destination
    /// prefixes, drops any equal to <paramref name="exclude"/> and anything
    /// already in <paramref name="known"/> (which it updates), and returns
    /// the surviving canonical network addresses.
    /// </summary>
    internal static List<string> TakeNewHosts(
        IEnumerable<string> hosts, string? exclude, ISet<string> known)
    {
        var added = new List<string>();
        foreach (var host in hosts)
        {
            if (TryParse(host, out var prefix))
            {
                // known.Add is evaluated last, so a rejected or excluded host never enters the
                // set, and a repeated host yields false and is not added again.
                if (prefix.IsSingleHost
                    && prefix.Network != exclude
                    && known.Add(prefix.Network))
                {
                    added.Add(prefix.Network);
                }
            }
        }
        return added;
    }

    /// <summary>
    /// Network text is always in canonical dotted form, so an ordinal comparison is enough.
    /// </summary>
    public bool Equals(BypassPrefix other) =>
        PrefixLength == other.PrefixLength && string.Equals(Network, other.Network, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is BypassPrefix other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Network, PrefixLength);
    public override string ToString() => Cidr;
}
