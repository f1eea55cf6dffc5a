/*
 * Builds complete IPv4 packets carrying a TCP segment or a UDP datagram, each as a new byte array
 * ready to write to a TUN device. Each builder lays out a fixed 20-byte IPv4 header with no IP
 * options, fills in the transport header and copies in the payload. It then computes two
 * checksums: the IPv4 header checksum over the first 20 bytes, and the transport checksum over a
 * pseudo-header built from the addresses already written plus the whole segment. The transport
 * checksum must be computed last, because it covers every byte after the IP header.
 */
using System.Buffers.Binary;
using System.Net;

namespace CyroLin.Tunnel.Tun;

public static class IpPacketBuilder
{
    // TCP flags
    public const byte TcpFlagFin = 0x01;
    /// <summary>
    /// These are bit values for byte 13 of the TCP header, and TcpHeaderReader tests the same
    /// constants; they combine with OR, e.g. SYN|ACK = 0x12.
    /// </summary>
    public const byte TcpFlagSyn = 0x02;
    public const byte TcpFlagRst = 0x04;
    public const byte TcpFlagPsh = 0x08;
    public const byte TcpFlagAck = 0x10;

    // Build IPv4 + TCP packet
    public static byte[] BuildTcpPacket(
        IPAddress srcIp, IPAddress dstIp,
        ushort srcPort, ushort dstPort,
        uint seqNum, uint ackNum,
        byte flags, ushort windowSize,
        ReadOnlySpan<byte> payload,
        ReadOnlySpan<byte> options = default)
    {
        // Options follow the fixed 20-byte TCP header, and the data offset field counts 32-bit
        // words up to a maximum of 15. So options must be a multiple of 4 and at most 40 bytes
        // long (20 + 40 = 60 = 15 × 4).
        if ((options.Length & 3) != 0 || options.Length > 40)
            throw new ArgumentException("TCP options must be padded to 4 bytes and fit in 40", nameof(options));

        var tcpHeaderLen = 20 + options.Length;
        var totalLen = 20 + tcpHeaderLen + payload.Length;
        var packet = new byte[totalLen];

        // === IPv4 Header (20 bytes) ===
        packet[0] = 0x45; // Version=4, IHL=5
        // TOS, identification and flags/fragment offset are not set here, so they stay zero from
        // the new array.
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)totalLen);
        packet[8] = 64; // TTL
        packet[9] = 6;  // Protocol = TCP

        // The checksum routines read these bytes back at offsets 12–19 for the pseudo-header, so
        // the addresses must be written before any checksum is computed.
        srcIp.TryWriteBytes(packet.AsSpan(12), out _);
        dstIp.TryWriteBytes(packet.AsSpan(16), out _);

        WriteChecksum(packet.AsSpan(0, 20), 10);

        // === TCP Header (20 bytes) ===
        var tcp = packet.AsSpan(20);
        BinaryPrimitives.WriteUInt16BigEndian(tcp, srcPort);
        BinaryPrimitives.WriteUInt16BigEndian(tcp.Slice(2), dstPort);
        BinaryPrimitives.WriteUInt32BigEndian(tcp.Slice(4), seqNum);
        BinaryPrimitives.WriteUInt32BigEndian(tcp.Slice(8), ackNum);
        // The header length in 32-bit words goes in the high nibble. With 12 option bytes the
        // header is 32 bytes, 32 / 4 = 8, giving 0x80; the reserved bits stay zero.
        tcp[12] = (byte)((tcpHeaderLen / 4) << 4); // Data Offset
        tcp[13] = flags;
        BinaryPrimitives.WriteUInt16BigEndian(tcp.Slice(14), windowSize);
        if (options.Length > 0)
            options.CopyTo(tcp.Slice(20));
        if (payload.Length > 0)
            payload.CopyTo(tcp.Slice(tcpHeaderLen));

        WriteTcpChecksum(packet, 20, totalLen - 20);
        return packet;
    }

    // Build IPv4 + UDP packet
    public static byte[] BuildUdpPacket(
        IPAddress srcIp, IPAddress dstIp,
        ushort srcPort, ushort dstPort,
        ReadOnlySpan<byte> payload)
    {
        var udpLen = 8 + payload.Length;
        var totalLen = 20 + udpLen;
        var packet = new byte[totalLen];

        packet[0] = 0x45;
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)totalLen);
        packet[8] = 64;
        packet[9] = 17; // Protocol = UDP

        srcIp.TryWriteBytes(packet.AsSpan(12), out _);
        dstIp.TryWriteBytes(packet.AsSpan(16), out _);
        WriteChecksum(packet.AsSpan(0, 20), 10);

        var udp = packet.AsSpan(20);
        BinaryPrimitives.WriteUInt16BigEndian(udp, srcPort);
        BinaryPrimitives.WriteUInt16BigEndian(udp.Slice(2), dstPort);
        // The UDP length field counts header plus payload, e.g. 8 + 100 = 108, and the same value
        // is added into the pseudo-header by WriteUdpChecksum.
        BinaryPrimitives.WriteUInt16BigEndian(udp.Slice(4), (ushort)udpLen);
        if (payload.Length > 0)
            payload.CopyTo(udp.Slice(8));

        WriteUdpChecksum(packet, 20, udpLen);
        return packet;
    }

    /// <summary>
    /// Computes the RFC 1071 Internet checksum. It zeroes the field, sums 16-bit big-endian words,
    /// adds a trailing odd byte as the high half of a word, folds carries back into 16 bits and
    /// stores the one's complement. Example: a sum of 0x23456 folds to 0x3456 + 0x2 = 0x3458, whose
    /// complement 0xCBA7 is written.
    /// </summary>
    private static void WriteChecksum(Span<byte> header, int checksumOffset)
    {
        header[checksumOffset] = 0;
        header[checksumOffset + 1] = 0;

        uint sum = 0;
        for (int i = 0; i < header.Length - 1; i += 2)
            sum += BinaryPrimitives.ReadUInt16BigEndian(header.Slice(i));
        if (header.Length % 2 == 1)
            sum += (uint)header[header.Length - 1] << 8;
        // The fold repeats because adding a carry can produce another carry: 0x1FFFF → 0xFFFF + 1
        // = 0x10000 → 0x0001.
        while (sum > 0xFFFF)
            sum = (sum & 0xFFFF) + (sum >> 16);

        var checksum = (ushort)~sum;
        BinaryPrimitives.WriteUInt16BigEndian(header.Slice(checksumOffset), checksum);
    }

    /// <summary>
    /// Uses the same sum as WriteChecksum, but starts with the pseudo-header: both address words, a
    /// zero byte plus protocol 6, and the TCP length. It then covers the TCP header, options and
    /// data. tcpLength is header plus payload, i.e. totalLen − 20.
    /// </summary>
    private static void WriteTcpChecksum(byte[] packet, int tcpOffset, int tcpLength)
    {
        // Zero the checksum field inside TCP header
        packet[tcpOffset + 16] = 0;
        packet[tcpOffset + 17] = 0;

        uint sum = 0;

        // Pseudo-header: src/dst IP
        sum += BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(12));
        sum += BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(14));
        sum += BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(16));
        sum += BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(18));
        sum += 6; // Protocol
        sum += (uint)tcpLength;

        // TCP header + data
        for (int i = tcpOffset; i < tcpOffset + tcpLength - 1; i += 2)
            sum += BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(i));
        if (tcpLength % 2 == 1)
            sum += (uint)packet[tcpOffset + tcpLength - 1] << 8;

        while (sum > 0xFFFF)
            sum = (sum & 0xFFFF) + (sum >> 16);

        var checksum = (ushort)~sum;
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(tcpOffset + 16), checksum);
    }

    /// <summary>
    /// Uses the same pseudo-header sum with protocol 17 and the UDP length, covering the 8-byte UDP
    /// header and the payload.
    /// </summary>
    private static void WriteUdpChecksum(byte[] packet, int udpOffset, int udpLength)
    {
        packet[udpOffset + 6] = 0;
        packet[udpOffset + 7] = 0;

        uint sum = 0;
        sum += BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(12));
        sum += BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(14));
        sum += BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(16));
        sum += BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(18));
        sum += 17; // Protocol
        sum += (uint)udpLength;

        for (int i = udpOffset; i < udpOffset + udpLength - 1; i += 2)
            sum += BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(i));
        if (udpLength % 2 == 1)
            sum += (uint)packet[udpOffset + udpLength - 1] << 8;

        while (sum > 0xFFFF)
            sum = (sum & 0xFFFF) + (sum >> 16);

        var checksum = (ushort)~sum;
        // In UDP a transmitted checksum of zero means none was computed, so a computed zero is
        // sent as its one's-complement equivalent 0xFFFF.
        if (checksum == 0) checksum = 0xFFFF;
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(udpOffset + 6), checksum);
    }
}
