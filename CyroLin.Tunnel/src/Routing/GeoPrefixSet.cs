using System.Net;
using System.Net.Sockets;
using CyroLin.Tunnel.Tun;

namespace CyroLin.Tunnel.Routing;

/// <summary>
/// An immutable set of IPv4 prefixes (e.g. the Russian address space), kept as sorted, merged,
/// inclusive address ranges.
/// </summary>
public sealed class GeoPrefixSet
{
    public static readonly GeoPrefixSet Empty = new(Array.Empty<(uint, uint)>());

    private readonly (uint First, uint Last)[] _ranges;

    private GeoPrefixSet((uint First, uint Last)[] ranges) => _ranges = ranges;

    /// <summary>
    /// Builds a set from CIDR lines (or bare addresses); lines that do not parse as IPv4 are skipped.
    /// </summary>
    public static GeoPrefixSet Parse(IEnumerable<string> cidrs)
    {
        var ranges = new List<(uint First, uint Last)>();
        foreach (var line in cidrs)
        {
            if (!BypassPrefix.TryParse(line, out var prefix)) continue;
            uint first = ToUInt(IPAddress.Parse(prefix.Network));
            uint hostBits = prefix.PrefixLength == 0 ? uint.MaxValue : (1u << (32 - prefix.PrefixLength)) - 1;
            ranges.Add((first, first | hostBits));
        }

        ranges.Sort();
        var merged = new List<(uint First, uint Last)>();
        foreach (var r in ranges)
        {
            // Adjacent or overlapping ranges join the previous one.
            if (merged.Count > 0 && (ulong)r.First <= (ulong)merged[^1].Last + 1)
                merged[^1] = (merged[^1].First, Math.Max(merged[^1].Last, r.Last));
            else
                merged.Add(r);
        }
        return new GeoPrefixSet(merged.ToArray());
    }

    public bool Contains(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;

        uint value = ToUInt(address);
        int lo = 0, hi = _ranges.Length - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) >>> 1;
            if (value < _ranges[mid].First) hi = mid - 1;
            else if (value > _ranges[mid].Last) lo = mid + 1;
            else return true;
        }
        return false;
    }

    /// <summary>The ranges in ascending order, merged, both ends inclusive.</summary>
    public IEnumerable<(uint First, uint Last)> EnumerateRanges() => _ranges;

    private static uint ToUInt(IPAddress address)
    {
        var b = address.GetAddressBytes();
        return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
    }
}

/// <summary>
/// The prefix set that Russian-direct routing uses; the app replaces it when it loads a newer list.
/// </summary>
public static class GeoDirectRules
{
    private static GeoPrefixSet _active = GeoPrefixSet.Empty;

    public static GeoPrefixSet Active
    {
        get => Volatile.Read(ref _active);
        set => Volatile.Write(ref _active, value ?? GeoPrefixSet.Empty);
    }
}
