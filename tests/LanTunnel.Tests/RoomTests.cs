/*
 * Drives TunnelService through the Member helper against a new signaling server per test.
 * InitializeAsync starts the server and keeps its URL. DisposeAsync stops whatever instance
 * _server holds, including one restarted mid-test. Members wait for typed events such as
 * PeerStatus, Chat, Removed, ServerLost, ServerBack and Evicted to check addressing, direct
 * connection, chat, reconnection, admin commands and join errors. Tests that drop or count packets
 * add a temporary nftables table and delete it in finally.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using LanTunnel.Services;
using Xunit;

namespace LanTunnel.Tests;

public class RoomTests : IAsyncLifetime
{
    private LanTunnel.Stubs.SignalingServer _server = null!;
    private string _url = "";

    public async Task InitializeAsync() => (_server, _url) = await Signaling.StartAsync();
    public Task DisposeAsync() => _server.StopAsync();

    [Fact]
    public async Task CreateThenJoin_GivesEachMemberItsVirtualIp()
    {
        await using var a = await Member.StartAsync(_url, "r", "alice", create: true);
        Assert.Equal("10.7.0.1", a.Service.LocalVirtualIp);
        await using var b = await Member.StartAsync(_url, "r", "bob", create: false);
        Assert.Equal(("10.7.0.2", "10.7.0.1"), (b.Service.LocalVirtualIp, b.Service.PeerVirtualIp));
        // On joining, bob receives the existing member list, which holds only alice.
        Assert.Equal(["alice"], (await b.WaitAsync<JoinedRoom>()).Names);
    }

    [Fact]
    public async Task TwoMembers_ConnectDirectly_ChatAndSeeTheOtherLeave()
    {
        await using var a = await Member.StartAsync(_url, "r", "alice", create: true);
        // There is no await using here, because the test disposes b itself to make it leave.
        var b = await Member.StartAsync(_url, "r", "bob", create: false);

        // The test waits for a status that is Connected and also reports a non-negative latency.
        // UsingRelay false confirms the direct path.
        var seen = await a.WaitAsync<TunnelService.PeerStatus>(s => s.Connected && s.LatencyMs >= 0);
        Assert.Equal(("bob", "10.7.0.2", false), (seen.PeerId, seen.VirtualIp, seen.UsingRelay));
        await b.WaitAsync<TunnelService.PeerStatus>(s => s.PeerId == "alice" && s.Connected && s.LatencyMs >= 0);

        await b.Service.SendChatAsync("你好");
        Assert.Equal(new Chat("bob", "你好"), await a.WaitAsync<Chat>());

        // Disposing b should reach a as a Removed event for bob.
        await b.DisposeAsync();
        await a.WaitAsync<Removed>(r => r.PeerId == "bob");
    }

    [Fact]
    public async Task ConnectedMembers_StopExchangingHellos()
    {
        // 计数本机发出的 Hello(协议头 "LTNL"、版本 1、类型 0x01)
        Signaling.Nft("table inet lantunnel_test {\n counter hellos {}\n chain output {\n type filter hook output priority 0;\n meta l4proto udp @th,64,32 0x4C544E4C @th,96,16 0x0101 counter name hellos\n }\n}\n");
        try
        {
            await using var a = await Member.StartAsync(_url, "r", "alice", create: true);
            await using var b = await Member.StartAsync(_url, "r", "bob", create: false);
            await a.WaitAsync<TunnelService.PeerStatus>(s => s.Connected);
            await b.WaitAsync<TunnelService.PeerStatus>(s => s.Connected);
            // The counter includes every Hello since the table was added, including those sent
            // before connecting. The 1 to 100 range shows hellos were sent but did not keep
            // flowing after both sides connected.
            await Task.Delay(2000);
            var nft = Process.Start(new ProcessStartInfo("nft", "list counter inet lantunnel_test hellos") { RedirectStandardOutput = true })!;
            // The count is parsed from nft's text output; if the pattern is missing, Parse gets an
            // empty string and throws.
            var packets = long.Parse(Regex.Match(await nft.StandardOutput.ReadToEndAsync(), @"packets (\d+)").Groups[1].Value);
            Assert.InRange(packets, 1, 100);
        }
        finally
        {
            Signaling.Nft("delete table inet lantunnel_test");
        }
    }

    [Fact]
    public async Task ServerRestart_ReconnectsThenEvictsWhenTheRoomIsGone()
    {
        await using var a = await Member.StartAsync(_url, "r", "alice", create: true);
        // The restarted server reuses this port so a's stored URL reaches it.
        var port = new Uri(_url).Port;
        await _server.StopAsync();
        await a.WaitAsync<ServerLost>();
        (_server, _) = await Signaling.StartAsync(port);

        await a.WaitAsync<ServerBack>();
        // The restarted server starts without the room, so a reconnects and is then evicted.
        Assert.Contains("房间已不存在", (await a.WaitAsync<Evicted>()).Reason);
    }

    [Fact]
    public async Task SilentServerLink_HeartbeatAbortReconnects()
    {
        await using var a = await Member.StartAsync(_url, "r", "alice", create: true);
        var port = new Uri(_url).Port;
        // Dropping TCP both ways leaves the link open but silent, so only a heartbeat timeout can
        // raise ServerLost. The wait allows 25 s for it.
        Signaling.Nft($"table inet lantunnel_test {{\n chain input {{\n type filter hook input priority 0;\n tcp dport {port} drop\n tcp sport {port} drop\n }}\n}}\n");
        try
        {
            await a.WaitAsync<ServerLost>(seconds: 25);
        }
        finally
        {
            Signaling.Nft("delete table inet lantunnel_test");
        }
        // Once the rule is gone, the original server is still running, so reconnecting yields
        // ServerBack.
        await a.WaitAsync<ServerBack>();
    }

    [Fact]
    public async Task Kick_EvictsAndBansTheName_CloseEvictsEveryone()
    {
        await using var a = await Member.StartAsync(_url, "r", "alice", create: true);
        await using var b = await Member.StartAsync(_url, "r", "bob", create: false);

        // Command returns "ok" when the admin action succeeded.
        Assert.Equal("ok", _server.Command("kick r bob"));
        Assert.Equal("你已被管理员移出房间", (await b.WaitAsync<Evicted>()).Reason);
        await a.WaitAsync<Removed>(r => r.PeerId == "bob");
        // The ban outlives the eviction. Rejoining as bob throws with the friendly text for the
        // "banned" code.
        var banned = await Assert.ThrowsAsync<InvalidOperationException>(() => Member.StartAsync(_url, "r", "bob", create: false));
        Assert.Equal(TunnelService.FriendlyError("banned"), banned.Message);

        Assert.Equal("ok", _server.Command("close r"));
        Assert.Equal("房间已被管理员解散", (await a.WaitAsync<Evicted>()).Reason);
    }

    [Fact]
    public async Task JoinErrors_ThrowTheFriendlyText_AndRoomExistsFallsBackToJoin()
    {
        await using var a = await Member.StartAsync(_url, "r", "alice", create: true);

        // Each join failure surfaces as InvalidOperationException carrying user-facing text.
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => Member.StartAsync(_url, "r", "bob", create: false, password: "x"));
        Assert.Equal("房间密码错误", wrong.Message);
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => Member.StartAsync(_url, "nope", "bob", create: false));
        Assert.Equal("房间不存在,请确认房间名是否正确", missing.Message);
        var exists = await Assert.ThrowsAsync<InvalidOperationException>(() => Member.StartAsync(_url, "r", "bob", create: true));
        Assert.Equal(TunnelService.FriendlyError("room_exists"), exists.Message);

        // With fallback, creating an existing room joins it instead, so bob gets 10.7.0.2.
        await using var b = await Member.StartAsync(_url, "r", "bob", create: true, fallback: true);
        Assert.Equal("10.7.0.2", b.Service.LocalVirtualIp);
    }
}
