using System.Buffers.Binary;
using System.Net;
using CyroLin.Tunnel.Tun;

namespace CyroLin.Tests.Tunnel;

public class PacketTests
{
    private static readonly IPAddress Src = IPAddress.Parse("10.0.0.2");
    private static readonly IPAddress Dst = IPAddress.Parse("93.184.216.34");

    // Ones'-complement sum of 16-bit words; a region whose checksum is right sums to 0xFFFF.
    private static ushort OnesSum(ReadOnlySpan<byte> data, uint start = 0)
    {
        uint sum = start;
        // Words are read big-endian, high byte first, as on the wire.
        for (int i = 0; i + 1 < data.Length; i += 2) sum += (uint)(data[i] << 8 | data[i + 1]);
        // An odd trailing byte counts as the high byte of a word whose low byte is zero.
        if (data.Length % 2 == 1) sum += (uint)data[^1] << 8;
        while (sum > 0xFFFF) sum = (sum & 0xFFFF) + (sum >> 16);
        return (ushort)sum;
    }

    /// <summary>
    /// Bytes 12 to 19 of a 20-byte IPv4 header are the source and destination addresses. The
    /// folding loop in OnesSum absorbs any carry from adding protocol and length.
    /// </summary>
    private static uint PseudoHeader(byte[] packet, byte protocol, int length) =>
        OnesSum(packet.AsSpan(12, 8)) + (uint)protocol + (uint)length;

    [Fact]
    public void TcpPacket_IsBuiltWithValidChecksums_AndReadsBack()
    {
        var payload = "hello, tunnel"u8.ToArray(); // odd length exercises the padding byte
        // Four option bytes keep the TCP header a multiple of 4, giving 20 + 4 = 24.
        var options = new byte[] { 2, 4, 0x04, 0xEC };
        var packet = IpPacketBuilder.BuildTcpPacket(Src, Dst, 40000, 443, 1000, 2000,
            IpPacketBuilder.TcpFlagPsh | IpPacketBuilder.TcpFlagAck, 65535, payload, options);

        // The IP header is assumed to be 20 bytes, with no IP options.
        Assert.Equal(0xFFFF, OnesSum(packet.AsSpan(0, 20)));
        int tcpLen = packet.Length - 20;
        // The TCP checksum covers the pseudo-header as well as the segment.
        Assert.Equal(0xFFFF, OnesSum(packet.AsSpan(20), PseudoHeader(packet, 6, tcpLen)));

        var ip = new IpPacketReader(packet);
        Assert.True(ip.IsIPv4);
        Assert.True(ip.IsTcp);
        Assert.Equal(Src, ip.SourceIp);
        Assert.Equal(Dst, ip.DestIp);
        Assert.Equal(packet.Length, ip.TotalLength);

        var tcp = new TcpHeaderReader(ip.Payload);
        Assert.Equal(40000, tcp.SourcePort);
        Assert.Equal(443, tcp.DestPort);
        Assert.Equal(1000u, tcp.SeqNumber);
        Assert.Equal(2000u, tcp.AckNumber);
        // DataOffset is reported in bytes, not 32-bit words.
        Assert.Equal(24, tcp.DataOffset);
        Assert.True(tcp.Psh && tcp.Ack);
        Assert.False(tcp.Syn || tcp.Fin || tcp.Rst);
        Assert.Equal(payload, tcp.Data.ToArray());
    }

    [Fact]
    public void UdpPacket_IsBuiltWithValidChecksums_AndReadsBack()
    {
        var payload = new byte[] { 1, 2, 3, 4, 5 };
        var packet = IpPacketBuilder.BuildUdpPacket(Src, Dst, 5353, 53, payload);

        Assert.Equal(0xFFFF, OnesSum(packet.AsSpan(0, 20)));
        Assert.Equal(0xFFFF, OnesSum(packet.AsSpan(20), PseudoHeader(packet, 17, packet.Length - 20)));

        var ip = new IpPacketReader(packet);
        Assert.True(ip.IsIPv4 && ip.IsUdp);
        var udp = new UdpHeaderReader(ip.Payload);
        Assert.Equal(5353, udp.SourcePort);
        Assert.Equal(53, udp.DestPort);
        // 8 header bytes plus 5 payload bytes gives 13.
        Assert.Equal(13, udp.Length);
        Assert.Equal(payload, udp.Data.ToArray());
    }

    [Fact]
    public void TcpOptions_NotPaddedOrTooLong_AreRefused()
    {
        // Three bytes is not a multiple of 4.
        Assert.Throws<ArgumentException>(() => IpPacketBuilder.BuildTcpPacket(Src, Dst, 1, 2, 0, 0,
            IpPacketBuilder.TcpFlagSyn, 0, ReadOnlySpan<byte>.Empty, new byte[3]));
        // 44 is a multiple of 4 but exceeds the 40 option bytes a 60-byte TCP header allows.
        Assert.Throws<ArgumentException>(() => IpPacketBuilder.BuildTcpPacket(Src, Dst, 1, 2, 0, 0,
            IpPacketBuilder.TcpFlagSyn, 0, ReadOnlySpan<byte>.Empty, new byte[44]));
    }

    [Fact]
    public void TruncatedOrNonIpv4Packets_AreRefused()
    {
        var packet = IpPacketBuilder.BuildTcpPacket(Src, Dst, 1, 2, 0, 0, IpPacketBuilder.TcpFlagSyn, 0,
            "data"u8);

        // 19 bytes is shorter than the minimum IPv4 header.
        Assert.False(new IpPacketReader(packet.AsSpan(0, 19)).IsIPv4);
        Assert.False(new IpPacketReader(ReadOnlySpan<byte>.Empty).IsIPv4);
        // A refused packet yields an empty payload.
        Assert.True(new IpPacketReader(new IpPacketReader(packet.AsSpan(0, 19)).Payload).Raw.IsEmpty);

        var v6 = (byte[])packet.Clone();
        // 0x60 sets the version nibble to 6.
        v6[0] = 0x60;
        Assert.False(new IpPacketReader(v6).IsIPv4);

        // A TCP header cut short gives no data; the IP payload stops at the bytes present.
        var cut = new IpPacketReader(packet.AsSpan(0, 30));
        // 30 - 20 = 10 bytes, fewer than a 20-byte TCP header.
        Assert.Equal(10, cut.Payload.Length);
        Assert.True(new TcpHeaderReader(cut.Payload).Data.IsEmpty);

        // A UDP length field past the buffer is clamped to what is there.
        var udp = IpPacketBuilder.BuildUdpPacket(Src, Dst, 1, 2, new byte[] { 9, 9 });
        // Offset 24 is the UDP length field (20 + 4). 100 exceeds the 10 bytes present.
        BinaryPrimitives.WriteUInt16BigEndian(udp.AsSpan(24), 100);
        Assert.Equal(new byte[] { 9, 9 }, new UdpHeaderReader(udp.AsSpan(20)).Data.ToArray());
    }
}
