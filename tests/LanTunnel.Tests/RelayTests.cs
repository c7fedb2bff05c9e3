/*
 * Runs integration tests against a real coturn process on loopback. The Coturn fixture starts it
 * once for the whole "coturn" collection and kills it afterwards. Each test builds TurnClient
 * instances from the shared Coturn.Settings. Received data goes from the OnDataReceived event into
 * an unbounded channel, and NextAsync reads it with a five-second limit, so a lost packet fails
 * the test instead of hanging it. Tests that need dropped traffic add a temporary nftables table
 * through Signaling.Nft and delete it in a finally block.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using LanTunnel.Services;
using LanTunnel.Stun;
using LanTunnel.Turn;
using Xunit;

namespace LanTunnel.Tests;

/// <summary>用 tests/LanTunnel.Tests/turnserver.conf 启动真实的 coturn(127.0.0.1:3478),测试结束后停止。</summary>
public sealed class Coturn : IDisposable
{
    /// <summary>
    /// The Allocate test shows that swapping only the password, as Client("wrong") does, makes
    /// AllocateAsync return null.
    /// </summary>
    public static readonly TurnSettings Settings = new()
    {
        Server = "127.0.0.1", Port = 3478, Username = "tester", Password = "secret", Realm = "lantunnel.test",
    };

    /// <summary>
    /// This runs in the field initializer, before the constructor body. Standard output is
    /// redirected and drained by BeginOutputReadLine, so the server never blocks on a full pipe.
    /// </summary>
    private readonly Process _process = Process.Start(new ProcessStartInfo("turnserver",
        $"-c {Path.Combine(AppContext.BaseDirectory, "turnserver.conf")}") { RedirectStandardOutput = true })!;

    public Coturn()
    {
        _process.BeginOutputReadLine();
        // 等到 STUN Binding 有应答
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The reply is never parsed, so this header only has to draw some answer from the port.
        var request = new byte[20];
        request[1] = 0x01;
        new byte[] { 0x21, 0x12, 0xA4, 0x42 }.CopyTo(request, 4);
        probe.Client.ReceiveTimeout = 200;
        IPEndPoint? from = null;
        // This makes up to 50 tries with a 200 ms receive timeout, about ten seconds in all. Any
        // datagram returns at once. A timeout raises SocketException, which is swallowed so the
        // loop sends again.
        for (var i = 0; i < 50; i++)
        {
            probe.Send(request, request.Length, new IPEndPoint(IPAddress.Loopback, 3478));
            try { probe.Receive(ref from); return; } catch (SocketException) { }
        }
        // A throwing fixture constructor fails every test in the collection.
        throw new InvalidOperationException("coturn did not start");
    }

    public void Dispose()
    {
        // WaitForExit after Kill ensures the process is gone before the fixture is considered
        // disposed.
        _process.Kill();
        _process.WaitForExit();
    }
}

/// <summary>
/// Tests in one xUnit collection share this fixture and do not run in parallel with each other, so
/// port 3478 is bound by a single server.
/// </summary>
[CollectionDefinition("coturn")]
public class CoturnCollection : ICollectionFixture<Coturn>;

[Collection("coturn")]
public class RelayTests
{
    /// <summary>
    /// Each call creates a separate client with its own allocation; only the password can differ.
    /// </summary>
    private static TurnClient Client(string password = "secret")
        => new(Coturn.Settings.Server, Coturn.Settings.Port, Coturn.Settings.Username, password, Coturn.Settings.Realm);

    /// <summary>
    /// Each message becomes "endpoint text", matching the expected strings built from the sender's
    /// relayed address. Subscribe before sending so nothing arrives unobserved.
    /// </summary>
    private static Channel<string> Received(TurnClient client)
    {
        var received = Channel.CreateUnbounded<string>();
        client.OnDataReceived += (from, data) => received.Writer.TryWrite($"{from} {Encoding.UTF8.GetString(data.Span)}");
        return received;
    }

    /// <summary>
    /// After 5000 ms ReadAsync throws OperationCanceledException, failing the test rather than
    /// waiting forever.
    /// </summary>
    private static async Task<string> NextAsync(Channel<string> received)
    {
        using var timeout = new CancellationTokenSource(5000);
        return await received.Reader.ReadAsync(timeout.Token);
    }

    [Fact]
    public async Task Allocate_GetsARelayedAddress_AndAWrongPasswordGetsNull()
    {
        await using var good = Client();
        var relayed = await good.AllocateAsync();
        // Only the address is checked; the relayed port varies per allocation.
        Assert.Equal(IPAddress.Loopback, relayed?.Address);
        await using var bad = Client("wrong");
        // A rejected password yields null, not an exception.
        Assert.Null(await bad.AllocateAsync());
    }

    [Fact]
    public Task Channels_CarryDataBothWays() => BindThenExchangeAsync(TimeSpan.Zero);

    /// <summary>两个客户端互相许可并绑定通道,等待 wait 后双向各发一条数据。</summary>
    private static async Task BindThenExchangeAsync(TimeSpan wait)
    {
        await using var a = Client();
        await using var b = Client();
        var ra = (await a.AllocateAsync())!;
        var rb = (await b.AllocateAsync())!;
        var toA = Received(a);
        var toB = Received(b);
        // Each side both permits and binds the other's relayed address, so both directions use
        // channels. The && skips the bind if the permission fails.
        Assert.True(await a.CreatePermissionAsync(rb) && await a.ChannelBindAsync(rb));
        Assert.True(await b.CreatePermissionAsync(ra) && await b.ChannelBindAsync(ra));

        // Zero for the quick test. The 290 s case waits past the 280 s binding lifetime noted
        // below, so the exchange only succeeds if the client keeps the binding usable across a
        // stale nonce.
        await Task.Delay(wait);
        await a.SendToPeerAsync(rb, Encoding.UTF8.GetBytes("ping"));
        // B sees the sender as A's relayed address, not A's local socket.
        Assert.Equal($"{ra} ping", await NextAsync(toB));
        await b.SendToPeerAsync(ra, Encoding.UTF8.GetBytes("pong"));
        Assert.Equal($"{rb} pong", await NextAsync(toA));
    }

    [Fact]
    public async Task LostRequest_DoesNotTakeTheReplyOfAConcurrentBind()
    {
        await using var a = Client();
        await a.AllocateAsync();
        // 丢弃发往服务器的 CreatePermission(0x0008)请求,它的等待与随后的 ChannelBind 同时进行
        Signaling.Nft("table inet lantunnel_test {\n chain input {\n type filter hook input priority 0;\n udp dport 3478 @th,64,16 0x0008 drop\n }\n}\n");
        try
        {
            // This call is deliberately not awaited. Its request is dropped, so its wait overlaps
            // the ChannelBind. The bind must succeed on its own reply, and the lost request must
            // still end false. A reply taken by the wrong waiter would flip one of these results.
            var lost = a.CreatePermissionAsync(new IPEndPoint(IPAddress.Loopback, 50000));
            Assert.True(await a.ChannelBindAsync(new IPEndPoint(IPAddress.Loopback, 50001)));
            Assert.False(await lost);
        }
        finally
        {
            Signaling.Nft("delete table inet lantunnel_test");
        }
    }

    /// <summary>按 turnserver.conf,通道绑定 280 秒、nonce 60 秒后过期;约 5 分钟。</summary>
    [Fact]
    public Task Channels_OutliveTheirLifetime_AcrossAStaleNonce() => BindThenExchangeAsync(TimeSpan.FromSeconds(290));

    [Fact]
    public async Task PermissionOnly_DataArrivesAsADataIndication()
    {
        await using var a = Client();
        await using var b = Client();
        var ra = (await a.AllocateAsync())!;
        var rb = (await b.AllocateAsync())!;
        var toB = Received(b);
        // Only B grants a permission and no channel is bound, so the data can reach B only as a
        // Data indication.
        Assert.True(await b.CreatePermissionAsync(ra));

        await a.SendToPeerAsync(rb, Encoding.UTF8.GetBytes("hello"));
        Assert.Equal($"{ra} hello", await NextAsync(toB));
    }

    [Fact]
    public async Task BlockedDirectPath_TunnelServicesFallBackToTheRelay()
    {
        var (server, url) = await Signaling.StartAsync();
        // A starts first so its UDP port is known. Dropping traffic to and from that port before B
        // joins leaves the relay as the only path.
        await using var a = await Member.StartAsync(url, "relay", "alice", create: true, turn: Coturn.Settings);
        var port = a.Service.LocalUdpPort;
        Signaling.Nft($"table inet lantunnel_test {{\n chain input {{\n type filter hook input priority 0;\n udp dport {port} drop\n udp sport {port} drop\n }}\n}}\n");
        try
        {
            await using var b = await Member.StartAsync(url, "relay", "bob", create: false, turn: Coturn.Settings);
            // This passes only on a status that is relayed, connected and carries a non-negative
            // latency. Each side gets 20 seconds.
            static bool Relayed(TunnelService.PeerStatus s) => s.UsingRelay && s.Connected && s.LatencyMs >= 0;
            await a.WaitAsync<TunnelService.PeerStatus>(Relayed, seconds: 20);
            await b.WaitAsync<TunnelService.PeerStatus>(Relayed, seconds: 20);
        }
        finally
        {
            Signaling.Nft("delete table inet lantunnel_test");
            await server.StopAsync();
        }
    }

    [Fact]
    public async Task Stun_ReportsThisMachinesAddressAndTheSocketsPort()
    {
        // PublicServers is shared static state. The first entry is pointed at the local coturn and
        // restored in finally, so later tests see the original list.
        var saved = StunClient.PublicServers[0];
        StunClient.PublicServers[0] = "127.0.0.1:3478";
        try
        {
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            var found = await StunClient.QueryAllPublicEndpointsAsync(udp);
            Assert.Contains(new IPEndPoint(IPAddress.Loopback, ((IPEndPoint)udp.Client.LocalEndPoint!).Port), found);
        }
        finally
        {
            StunClient.PublicServers[0] = saved;
        }
    }
}
