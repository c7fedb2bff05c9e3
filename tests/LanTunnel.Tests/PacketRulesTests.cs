using System.Net;
using LanTunnel.Tunnel;
using Xunit;

namespace LanTunnel.Tests;

public class PacketRulesTests
{
    internal static byte[] Ipv4(string dst)
    {
        var pkt = new byte[20];
        pkt[0] = 0x45;
        IPAddress.Parse(dst).GetAddressBytes().CopyTo(pkt, 16);
        return pkt;
    }

    [Fact]
    public void IpPacket_ReadsIpv4AndIpv6DestinationsAndRejectsTheRest()
    {
        Assert.True(IpPacket.TryGetDstIp(Ipv4("10.7.0.2"), out var v4));
        Assert.Equal(IPAddress.Parse("10.7.0.2"), v4);

        var v6pkt = new byte[40];
        v6pkt[0] = 0x60;
        IPAddress.Parse("fe80::1").GetAddressBytes().CopyTo(v6pkt, 24);
        Assert.True(IpPacket.TryGetDstIp(v6pkt, out var v6));
        Assert.Equal(IPAddress.Parse("fe80::1"), v6);

        Assert.False(IpPacket.TryGetDstIp(Array.Empty<byte>(), out _));
        Assert.False(IpPacket.TryGetDstIp(Ipv4("10.7.0.2")[..19], out _));
        Assert.False(IpPacket.TryGetDstIp(v6pkt[..39], out _));
        var notIp = Ipv4("10.7.0.2");
        notIp[0] = 0x55;
        Assert.False(IpPacket.TryGetDstIp(notIp, out _));
    }

    [Fact]
    public void IpPacket_LimitedBroadcastIsOnlyAllOnes()
    {
        Assert.True(IpPacket.IsLimitedBroadcast(Ipv4("255.255.255.255")));
        Assert.False(IpPacket.IsLimitedBroadcast(Ipv4("10.7.0.255")));
        Assert.False(IpPacket.IsLimitedBroadcast(Array.Empty<byte>()));
    }

    [Fact]
    public void PacketProtocol_RoundTripsAndDropsMalformedFrames()
    {
        var frame = PacketProtocol.Build(PacketProtocol.MessageType.IpPacket, new byte[] { 1, 2, 3 });
        Assert.True(PacketProtocol.TryParse(frame, out var type, out var payload));
        Assert.Equal(PacketProtocol.MessageType.IpPacket, type);
        Assert.Equal(new byte[] { 1, 2, 3 }, payload.ToArray());

        // 尾部多余字节不影响解析
        Assert.True(PacketProtocol.TryParse(frame.Append((byte)9).ToArray(), out _, out payload));
        Assert.Equal(3, payload.Length);

        var badMagic = (byte[])frame.Clone();
        badMagic[0] = 0;
        var badVersion = (byte[])frame.Clone();
        badVersion[4] = 2;
        Assert.False(PacketProtocol.TryParse(badMagic, out _, out _));
        Assert.False(PacketProtocol.TryParse(badVersion, out _, out _));
        Assert.False(PacketProtocol.TryParse(frame[..^1], out _, out _));
        Assert.False(PacketProtocol.TryParse(frame[..7], out _, out _));
    }
}
