using System.Net;

namespace LanTunnel.Tunnel;

/// <summary>从 IP 包头读取目的地址(IPv4 / IPv6)。</summary>
public static class IpPacket
{
    /// <summary>读取目的地址;空包、过短或非 IP 包返回 false。</summary>
    public static bool TryGetDstIp(ReadOnlyMemory<byte> packet, out IPAddress? dst)
    {
        dst = null;
        var span = packet.Span;
        if (span.IsEmpty) return false;
        switch (span[0] >> 4)
        {
            case 4 when span.Length >= 20:
                dst = new IPAddress(span.Slice(16, 4));
                return true;
            case 6 when span.Length >= 40:
                dst = new IPAddress(span.Slice(24, 16));
                return true;
            default:
                return false;
        }
    }

    /// <summary>IPv4 有限广播(目的 255.255.255.255)。</summary>
    public static bool IsLimitedBroadcast(ReadOnlyMemory<byte> packet)
        => TryGetDstIp(packet, out var dst) && dst!.Equals(IPAddress.Broadcast);
}
