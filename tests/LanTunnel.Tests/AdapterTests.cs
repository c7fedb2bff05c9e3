using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using LanTunnel.Services;
using LanTunnel.Signaling;
using LanTunnel.Tunnel;
using Xunit;

namespace LanTunnel.Tests;

/// <summary>
/// 需要 stubs/wintun 的替身(LD_LIBRARY_PATH 上的 wintun.dll,PATH 上的 netsh)与 root:
/// A 是带虚拟网卡的 TunnelService,B 是只有 P2PTunnel + SignalingClient 的同房间成员。
/// </summary>
public class AdapterTests
{
    private static readonly IPAddress A = IPAddress.Parse("10.7.0.1"), B = IPAddress.Parse("10.7.0.2");

    [Fact]
    public async Task IpPackets_CrossBetweenTheAdapterAndAPeer_BothWaysAndBroadcast()
    {
        var (server, url) = await Signaling.StartAsync();
        await using var a = await Member.StartAsync(url, "lan", "alice", create: true);
        Assert.True(a.Service.IsTunEnabled);
        var ip = Process.Start(new ProcessStartInfo("ip", "-4 addr show dev LanTunnel") { RedirectStandardOutput = true })!;
        Assert.Contains("10.7.0.1/24", await ip.StandardOutput.ReadToEndAsync());

        await using var signaling = new SignalingClient(url);
        await signaling.JoinAsync("lan", "bob", "pw");
        Assert.Equal(1, (await signaling.Incoming.ReadAsync()).PeerIndex);
        await using var b = new P2PTunnel(signaling) { MyPeerId = "bob" };
        await b.StartAsync();
        b.AddPeer("alice", 0, []);
        var reported = new TaskCompletionSource<SignalingEvent>();
        _ = Task.Run(async () =>
        {
            await foreach (var e in signaling.Incoming.ReadAllAsync())
                if (e.EventType == SignalingEvent.Kind.Candidates) b.AddPeer(e.From!, e.FromIndex ?? 0, e.Endpoints!);
                else if (e.EventType == SignalingEvent.Kind.PeerConnected) reported.TrySetResult(e);
        });
        await a.WaitAsync<TunnelService.PeerStatus>(s => s.Connected);
        for (var i = 0; i < 100 && !b.Peers["alice"].ConfirmedConnected; i++) await Task.Delay(100);
        // A 首次确认连接时经信令服务器报告
        var report = await reported.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(("alice", "bob"), (report.PeerId, report.With));

        using var game = new UdpClient(new IPEndPoint(A, 0)) { EnableBroadcast = true };
        await game.SendAsync("to b"u8.ToArray(), new IPEndPoint(B, 7777));
        Assert.EndsWith("to b", await NextIpv4Async(b, B));
        await game.SendAsync("to all"u8.ToArray(), new IPEndPoint(IPAddress.Parse("10.7.0.255"), 7777));
        Assert.EndsWith("to all", await NextIpv4Async(b, IPAddress.Parse("10.7.0.255")));

        using var listener = new UdpClient(new IPEndPoint(A, 0));
        await b.EnqueueOutboundAsync(Udp(B, 7777, (IPEndPoint)listener.Client.LocalEndPoint!, "to a"u8.ToArray()));
        using var timeout = new CancellationTokenSource(5000);
        var got = await listener.ReceiveAsync(timeout.Token);
        Assert.Equal(("to a", B), (Encoding.UTF8.GetString(got.Buffer), got.RemoteEndPoint.Address));
        await server.StopAsync();
    }

    /// <summary>B 收到的下一个发往 dst 的 IPv4 包(跳过系统在网卡上发出的其它包),以文本返回。</summary>
    private static async Task<string> NextIpv4Async(P2PTunnel b, IPAddress dst)
    {
        using var timeout = new CancellationTokenSource(5000);
        while (true)
        {
            var pkt = await b.IncomingPackets.ReadAsync(timeout.Token);
            if (pkt.Span[0] >> 4 == 4 && new IPAddress(pkt.Span.Slice(16, 4)).Equals(dst))
                return Encoding.UTF8.GetString(pkt.Span);
        }
    }

    private static byte[] Udp(IPAddress src, int srcPort, IPEndPoint dst, byte[] data)
    {
        var p = new byte[28 + data.Length];
        p[0] = 0x45;
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(2), (ushort)p.Length);
        p[8] = 64;
        p[9] = 17;
        src.GetAddressBytes().CopyTo(p, 12);
        dst.Address.GetAddressBytes().CopyTo(p, 16);
        uint sum = 0;
        for (var i = 0; i < 20; i += 2) sum += (uint)(p[i] << 8 | p[i + 1]);
        while (sum > 0xFFFF) sum = (sum & 0xFFFF) + (sum >> 16);
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(10), (ushort)~sum);
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(20), (ushort)srcPort);
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(22), (ushort)dst.Port);
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(24), (ushort)(8 + data.Length));
        data.CopyTo(p, 28);
        return p;
    }
}
