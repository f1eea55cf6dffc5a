/*
 * Provides read-only views over a raw IPv4 packet and the TCP or UDP header that follows it,
 * decoding big-endian fields on each property access. IpPacketReader.Payload yields the transport
 * bytes, which are then wrapped in TcpHeaderReader or UdpHeaderReader. Field getters index fixed
 * offsets without length checks; only the Payload and Data getters guard against short buffers. As
 * ref structs these types cannot be stored in class fields or held across an await.
 */
using System.Buffers.Binary;
using System.Net;

namespace CyroLin.Tunnel.Tun;

/// <summary>
/// IPv4/TCP packet helpers for TUN mode.
/// All reading is zero-copy via Span&lt;byte&gt;.
/// </summary>
public ref struct IpPacketReader
{
    public readonly ReadOnlySpan<byte> Raw;

    public byte Version => (byte)(Raw[0] >> 4 & 0x0F);
    public int HeaderLength => (Raw[0] & 0x0F) * 4;
    public int TotalLength => BinaryPrimitives.ReadUInt16BigEndian(Raw.Slice(2));
    public byte Protocol => Raw[9];
    /// <summary>
    /// Allocates a new IPAddress on every access.
    /// </summary>
    public IPAddress SourceIp => new(Raw.Slice(12, 4));
    public IPAddress DestIp => new(Raw.Slice(16, 4));

    // Payload after IP header, bounded by both the declared total length
    // and the bytes actually present in the buffer.
    public ReadOnlySpan<byte> Payload
    {
        get
        {
            if (Raw.Length < 20) return ReadOnlySpan<byte>.Empty;
            var header = HeaderLength;
            // Bytes beyond the declared total length, such as link padding, are excluded. With a
            // 60-byte buffer, TotalLength 52 and a 20-byte header, the payload is bytes 20–51 (32
            // bytes).
            var total = Math.Min(TotalLength, Raw.Length);
            if (header < 20 || header > total) return ReadOnlySpan<byte>.Empty;
            return Raw.Slice(header, total - header);
        }
    }

    public IpPacketReader(ReadOnlySpan<byte> raw) => Raw = raw;

    /// <summary>
    /// Version is read only after the 20-byte length check passes, so test this before reading
    /// Protocol or the address getters.
    /// </summary>
    public bool IsIPv4 => Raw.Length >= 20 && Version == 4;
    public bool IsTcp => Protocol == 6;
    public bool IsUdp => Protocol == 17;
}

public ref struct TcpHeaderReader
{
    public readonly ReadOnlySpan<byte> Raw;

    public ushort SourcePort => BinaryPrimitives.ReadUInt16BigEndian(Raw);
    public ushort DestPort => BinaryPrimitives.ReadUInt16BigEndian(Raw.Slice(2));
    public uint SeqNumber => BinaryPrimitives.ReadUInt32BigEndian(Raw.Slice(4));
    public uint AckNumber => BinaryPrimitives.ReadUInt32BigEndian(Raw.Slice(8));
    public int DataOffset => (Raw[12] >> 4 & 0x0F) * 4; // Header length in bytes
    public bool Syn => (Raw[13] & IpPacketBuilder.TcpFlagSyn) != 0;
    public bool Ack => (Raw[13] & IpPacketBuilder.TcpFlagAck) != 0;
    public bool Fin => (Raw[13] & IpPacketBuilder.TcpFlagFin) != 0;
    public bool Rst => (Raw[13] & IpPacketBuilder.TcpFlagRst) != 0;
    public bool Psh => (Raw[13] & IpPacketBuilder.TcpFlagPsh) != 0;
    public ushort WindowSize => BinaryPrimitives.ReadUInt16BigEndian(Raw.Slice(14));

    // TCP payload (after TCP header)
    public ReadOnlySpan<byte> Data
    {
        get
        {
            if (Raw.Length < 20) return ReadOnlySpan<byte>.Empty;
            var offset = DataOffset;
            if (offset < 20 || offset > Raw.Length) return ReadOnlySpan<byte>.Empty;
            // Data runs to the end of Raw, so Raw should already be limited to the IP payload, as
            // Payload returns it.
            return Raw.Slice(offset);
        }
    }

    public TcpHeaderReader(ReadOnlySpan<byte> raw) => Raw = raw;
}

public ref struct UdpHeaderReader
{
    public readonly ReadOnlySpan<byte> Raw;

    public ushort SourcePort => BinaryPrimitives.ReadUInt16BigEndian(Raw);
    public ushort DestPort => BinaryPrimitives.ReadUInt16BigEndian(Raw.Slice(2));
    public ushort Length => BinaryPrimitives.ReadUInt16BigEndian(Raw.Slice(4));

    // Data after UDP header (8 bytes)
    public ReadOnlySpan<byte> Data
    {
        get
        {
            if (Raw.Length < 8) return ReadOnlySpan<byte>.Empty;
            // The UDP length field includes the 8-byte header. Length 20 over a 30-byte span
            // yields 12 data bytes, and a length below 8 yields an empty span.
            var length = Math.Min((int)Length, Raw.Length);
            if (length < 8) return ReadOnlySpan<byte>.Empty;
            return Raw.Slice(8, length - 8);
        }
    }

    public UdpHeaderReader(ReadOnlySpan<byte> raw) => Raw = raw;
}
