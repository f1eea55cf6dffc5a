/*
 * Finds the host name a client asks for in the first bytes of a connection, parsing either a TLS
 * handshake record or an HTTP request head. The result is a SniffVerdict: NeedMore means wait for
 * more bytes, NotApplicable means the bytes are not this format, and NotFound means no usable name
 * will come. Nothing is kept between calls, so each retry must pass every byte from offset 0
 * again. The TLS path walks the ClientHello with the bounds-checked Reader, and the HTTP path
 * scans header lines. Both accept a name only through IsHostName and return it lower-cased.
 */
using System.Text;

namespace CyroLin.Tunnel.Proxy;

/// <summary>
/// Reads the host name a client names in the first bytes of a connection:
/// the server_name of a TLS ClientHello or the Host header of an HTTP request.
/// </summary>
public static class ClientHelloSniffer
{
    /// <summary>
    /// In the code shown, only TryReadHttpHost uses this limit: once this many bytes have arrived
    /// without a blank line, it stops asking for more and reports NotFound.
    /// </summary>
    public const int MaxBytes = 4096;

    /// <param name="data">Complete, contiguous bytes from offset 0.</param>
    public static SniffVerdict TryReadServerName(ReadOnlySpan<byte> data, out string? name)
    {
        name = null;

        // A record header takes five bytes. A shorter input that could still start a handshake
        // (empty, 0x16, or 0x16 0x03) asks for more data instead of being rejected.
        if (data.Length < 5)
            return IsTlsPrefix(data) ? SniffVerdict.NeedMore : SniffVerdict.NotApplicable;

        if (data[0] != 0x16 || data[1] != 0x03)
            return SniffVerdict.NotApplicable;

        // The record length is big-endian in bytes 3 and 4, so 0x02 0x00 gives 512. A length below
        // 4 cannot hold the handshake type plus its 3-byte length.
        int recLen = (data[3] << 8) | data[4];
        if (recLen < 4) return SniffVerdict.NotApplicable;

        var body = data.Slice(5);
        // When the whole record is present, the body is trimmed so that bytes of a following
        // record are never parsed. When it is not, ParseHandshake turns any short read into
        // NeedMore.
        bool complete = body.Length >= recLen;
        if (complete) body = body.Slice(0, recLen);

        return ParseHandshake(body, complete, out name);
    }

    public static SniffVerdict TryReadHttpHost(ReadOnlySpan<byte> data, out string? host)
    {
        host = null;
        // The method check compares four-byte prefixes.
        if (data.Length < 4) return SniffVerdict.NeedMore;
        if (!StartsWithHttpMethod(data)) return SniffVerdict.NotApplicable;

        int end = data.IndexOf("\r\n\r\n"u8);
        var head = end >= 0 ? data.Slice(0, end) : data;

        int pos = 0;
        while (pos < head.Length)
        {
            int nl = head.Slice(pos).IndexOf("\r\n"u8);
            // A final segment with no CRLF counts as a line only when the blank line was found.
            // Otherwise it may be cut off mid-value, so it is not read yet.
            bool haveLine = nl >= 0 || end >= 0;
            var line = nl >= 0 ? head.Slice(pos, nl) : head.Slice(pos);
            if (!haveLine) break;

            // A length above 5 keeps IsHostHeader's indexes 0 to 4 in range. A bare "Host:" is
            // skipped.
            if (line.Length > 5 && IsHostHeader(line))
            {
                string h = Encoding.ASCII.GetString(line.Slice(5)).Trim();
                // A numeric port is dropped: "Example.com:8080" becomes "Example.com", which is
                // then returned as "example.com".
                int colon = h.LastIndexOf(':');
                if (colon > 0 && int.TryParse(h.AsSpan(colon + 1), out _))
                    h = h.Substring(0, colon);
                if (IsHostName(h)) { host = h.ToLowerInvariant(); return SniffVerdict.Found; }
                // Only the first Host header is used; an invalid value ends the search with
                // NotFound.
                return SniffVerdict.NotFound;
            }

            if (nl < 0) break;
            pos += nl + 2;
        }

        if (end >= 0) return SniffVerdict.NotFound;            // whole head here, no Host
        // The blank line is still missing, so the method keeps waiting until MaxBytes have
        // arrived.
        if (data.Length < MaxBytes) return SniffVerdict.NeedMore;
        return SniffVerdict.NotFound;
    }

    private static bool IsTlsPrefix(ReadOnlySpan<byte> d)
    {
        if (d.Length == 0) return true;
        if (d[0] != 0x16) return false;
        return d.Length < 2 || d[1] == 0x03;
    }

    private static SniffVerdict ParseHandshake(ReadOnlySpan<byte> h, bool complete, out string? name)
    {
        name = null;
        var r = new Reader(h);

        if (!r.TryByte(out byte type)) return Short(complete);
        if (type != 0x01) return SniffVerdict.NotApplicable;   // not a ClientHello

        // The 3-byte handshake length is skipped and not checked against the record length.
        if (!r.Skip(3)) return Short(complete);                // length
        if (!r.Skip(2 + 32)) return Short(complete);           // version, random
        // The session id, cipher suites and compression methods each have a length prefix (1, 2
        // and 1 bytes) and are skipped whole.
        if (!r.TryByte(out byte sidLen) || !r.Skip(sidLen)) return Short(complete);
        if (!r.TryU16(out int cipherBytes) || !r.Skip(cipherBytes)) return Short(complete);
        if (!r.TryByte(out byte compLen) || !r.Skip(compLen)) return Short(complete);
        if (!r.TryU16(out int extBytes)) return Short(complete);

        int end = r.Pos + extBytes;
        // Each extension needs four bytes for its type and length. If the declared total runs past
        // the available data, a later short read decides the verdict.
        while (r.Pos + 4 <= end)
        {
            if (!r.TryU16(out int extensionType) || !r.TryU16(out int len))
                return Short(complete);

            // The whole extension body must be present before it is parsed.
            if (r.Pos + len > h.Length)
                return Short(complete);

            if (extensionType == 0x0000)
            {
                // A malformed server_name extension gives NotFound even when the record is still
                // incomplete.
                if (!ParseServerNameList(h.Slice(r.Pos, len), out string? sni))
                    return SniffVerdict.NotFound;
                name = sni;
                return SniffVerdict.Found;
            }

            r.Skip(len);
        }

        return complete ? SniffVerdict.NotFound : SniffVerdict.NeedMore;
    }

    private static SniffVerdict Short(bool complete) =>
        complete ? SniffVerdict.NotFound : SniffVerdict.NeedMore;

    private static bool ParseServerNameList(ReadOnlySpan<byte> ext, out string? name)
    {
        name = null;
        var r = new Reader(ext);
        if (!r.TryU16(out int listLen)) return false;
        // Clamping to the extension length stops an overstated list length from reading past the
        // extension.
        int end = Math.Min(ext.Length, r.Pos + listLen);

        while (r.Pos + 3 <= end)
        {
            if (!r.TryByte(out byte nameType) || !r.TryU16(out int len)) return false;
            if (r.Pos + len > end) return false;

            // Only the first entry of type 0 (host_name) is used; other entry types are skipped.
            if (nameType == 0x00)
            {
                string h = Encoding.ASCII.GetString(ext.Slice(r.Pos, len));
                if (!IsHostName(h)) return false;
                name = h.ToLowerInvariant();
                return true;
            }

            r.Skip(len);
        }

        return false;
    }

    private static bool StartsWithHttpMethod(ReadOnlySpan<byte> d) =>
        d.StartsWith("GET "u8) || d.StartsWith("POST"u8) || d.StartsWith("HEAD"u8) ||
        d.StartsWith("PUT "u8) || d.StartsWith("DELE"u8) || d.StartsWith("OPTI"u8) ||
        d.StartsWith("PATC"u8);

    private static bool IsHostHeader(ReadOnlySpan<byte> line) =>
        (line[0] == 'H' || line[0] == 'h') &&
        (line[1] == 'o' || line[1] == 'O') &&
        (line[2] == 's' || line[2] == 'S') &&
        (line[3] == 't' || line[3] == 'T') &&
        line[4] == ':';

    // A dotted host name with at least one letter, so an IP literal or a path
    // fragment cannot read as one.
    internal static bool IsHostName(string? value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 253) return false;
        if (!value.Contains('.')) return false;
        // Empty labels are rejected, such as ".a.com", "a.com." and "a..com".
        if (value[0] == '.' || value[^1] == '.' || value.Contains("..")) return false;

        bool hasLetter = false;
        foreach (char c in value)
        {
            if (c is >= 'a' and <= 'z' or >= 'A' and <= 'Z') hasLetter = true;
            else if (c is not (>= '0' and <= '9' or '-' or '.')) return false;
        }

        return hasLetter;
    }

    /// <summary>
    /// A cursor over the span: each method either advances Pos and returns true, or leaves Pos
    /// unchanged and returns false.
    /// </summary>
    private ref struct Reader
    {
        private readonly ReadOnlySpan<byte> _d;
        public int Pos;

        public Reader(ReadOnlySpan<byte> d) { _d = d; Pos = 0; }

        public bool TryByte(out byte v)
        {
            if (Pos + 1 > _d.Length) { v = 0; return false; }
            v = _d[Pos++];
            return true;
        }

        public bool TryU16(out int v)
        {
            if (Pos + 2 > _d.Length) { v = 0; return false; }
            v = (_d[Pos] << 8) | _d[Pos + 1];
            Pos += 2;
            return true;
        }

        public bool Skip(int n)
        {
            // A negative count is refused, so Pos can never move backwards.
            if (n < 0 || Pos + n > _d.Length) return false;
            Pos += n;
            return true;
        }
    }
}
