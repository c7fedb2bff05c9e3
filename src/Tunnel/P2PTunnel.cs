/*
 * Carries IP packets between a local virtual adapter and several remote peers over one OS-assigned
 * UDP socket, with an optional TURN relay as a fallback path. StartAsync must run first: it
 * gathers STUN reflexive addresses, allocates a relay if Turn is set, registers all candidates
 * with the signaling client and only then starts the receive and send loops. AddPeer stores peers
 * in a shared concurrent dictionary and starts hole punching. The receive loop matches Hello/Ack,
 * keepalive and data packets back to those peers and updates their endpoint, liveness and latency.
 * Outbound packets are routed by destination virtual IP, or sent to every peer for broadcast and
 * multicast.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using LanTunnel.Signaling;
using LanTunnel.Stun;
using LanTunnel.Turn;

namespace LanTunnel.Tunnel;

/// <summary>
/// 管理 UDP 套接字与多个对端的连接:打洞、收发 IP 包。
/// 单个 P2PTunnel 实例管理一个本地 UDP 端口,可同时连接多个 peer。
/// </summary>
public sealed class P2PTunnel : IAsyncDisposable
{
    /// <summary>
    /// Used to register and resend candidates, and to report a peer as connected the first time it
    /// is confirmed, both from the Ack path and from the TURN fallback.
    /// </summary>
    private readonly SignalingClient _signaling;
    /// <summary>
    /// One socket is shared by STUN queries, hole punching, the receive loop and all direct sends;
    /// its bound port is the port advertised in the any and local candidates.
    /// </summary>
    private readonly UdpClient _udp;
    /// <summary>
    /// Keyed by peerId; AddPeer and RemovePeer change it while the receive, send and punch tasks
    /// read it concurrently.
    /// </summary>
    private readonly ConcurrentDictionary<string, RemotePeer> _peers = new();
    /// <summary>
    /// Cancelled on dispose; it stops both loops and the delayed punch tasks started by AddPeer.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    private Task? _recvLoop;
    private Task? _sendLoop;
    private IPEndPoint? _localEndpoint;
    private IPEndPoint? _publicEndpoint;
    /// <summary>本端已注册到信令服务器的候选地址(用于重发,让后加入的对端也能拿到完整打洞目标)。</summary>
    private List<Endpoint> _myCandidates = new();

    // TURN 中继
    private TurnClient? _turn;
    /// <summary>
    /// Null when TURN is not configured or allocation failed; punching only schedules the relay
    /// fallback when this is set.
    /// </summary>
    private IPEndPoint? _turnRelayedAddress;
    public TurnConfig? Turn { get; set; }
    /// <summary>
    /// Unbounded queue filled by EnqueueOutboundAsync and drained by SendLoopAsync, so writers
    /// never wait for the send loop.
    /// </summary>
    private readonly Channel<ReadOnlyMemory<byte>> _outbound = Channel.CreateUnbounded<ReadOnlyMemory<byte>>();
    /// <summary>本端 peerId(随 Hello/Ack 发送,供对端识别身份)。</summary>
    public string? MyPeerId { get; set; }

    /// <summary>
    /// The socket is bound here rather than in StartAsync, so LocalPort is already valid before
    /// StartAsync runs.
    /// </summary>
    public P2PTunnel(SignalingClient signaling)
    {
        _signaling = signaling;
        // 绑定 0 端口让 OS 分配;后续从反射地址中取端口
        _udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
    }

    /// <summary>
    /// Reads the port back from the bound socket, which is the port the OS picked for the 0 passed
    /// in the constructor.
    /// </summary>
    public int LocalPort => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

    /// <summary>从对端收到的 IP 包,由上层写入虚拟网卡。</summary>
    public ChannelReader<ReadOnlyMemory<byte>> IncomingPackets => _incomingPackets.Reader;

    /// <summary>待发往对端的 IP 包队列。</summary>
    public ChannelReader<ReadOnlyMemory<byte>> OutboundPackets => _outbound.Reader;

    /// <summary>当前已知的对端。</summary>
    public IReadOnlyDictionary<string, RemotePeer> Peers => _peers;

    /// <summary>
    /// Filled both by the receive loop and by the TURN data handler, always with payloads stripped
    /// of the protocol header.
    /// </summary>
    private readonly Channel<ReadOnlyMemory<byte>> _incomingPackets = Channel.CreateUnbounded<ReadOnlyMemory<byte>>();

    /// <summary>日志通道(UI 可订阅)。</summary>
    public event Action<string>? Log;

    /// <summary>
    /// Must be awaited once before peers can exchange traffic, since both loops are started only at
    /// its end, after candidates have been sent.
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        _localEndpoint = new IPEndPoint(IPAddress.Any, LocalPort);

        // STUN 探测公网映射地址
        var publicEndpoints = await StunClient.QueryAllPublicEndpointsAsync(_udp, collectWindowMs: 1000, ct: ct);
        if (publicEndpoints.Count > 0)
        {
            _publicEndpoint = publicEndpoints[0];
            Log?.Invoke($"[stun] 收集到 {publicEndpoints.Count} 个公网反射地址:");
            foreach (IPEndPoint ep in publicEndpoints)
            {
                Log?.Invoke($"[stun]   -> {ep}");
            }
        }
        else
        {
            Log?.Invoke("[stun] STUN 全部失败,仅靠本地地址");
        }

        // TURN 中继分配(失败不影响 P2P 直连)
        if (Turn != null)
        {
            // Any failure while creating or allocating the relay is logged and swallowed, so
            // direct P2P setup continues without a relay.
            try
            {
                _turn = new TurnClient(Turn.Server, Turn.Port, Turn.Username, Turn.Password, Turn.Realm);
                _turn.Log += msg => Log?.Invoke(msg);
                _turnRelayedAddress = await _turn.AllocateAsync(ct);
                if (_turnRelayedAddress != null)
                {
                    Log?.Invoke($"[turn] TURN 中继地址: {_turnRelayedAddress} (打洞失败5秒后自动切换)");
                    // TURN 收到的数据必须按通用协议分发给对应的对端会话;
                    // 否则备用通道无法作为真正可用的 P2P 路径承载业务流量。
                    _turn.OnDataReceived += (fromPeerEp, pkt) =>
                    {
                        // Relayed datagrams use the same header format as direct ones; anything
                        // that fails to parse is dropped.
                        if (!PacketProtocol.TryParse(pkt, out var relayedType, out var relayedPayload))
                            return;

                        switch (relayedType)
                        {
                            case PacketProtocol.MessageType.IpPacket:
                                // The payload is delivered even when the relay address matches no
                                // known peer; only the byte counter needs a matching peer.
                                _incomingPackets.Writer.TryWrite(relayedPayload);
                                var ipPeer = FindPeerByRelayed(fromPeerEp);
                                if (ipPeer != null) ipPeer.RecvBytes += relayedPayload.Length;
                                break;
                            case PacketProtocol.MessageType.Keepalive:
                                {
                                    var keepalivePeer = FindPeerByRelayed(fromPeerEp);
                                    if (keepalivePeer != null)
                                    {
                                        keepalivePeer.LastSeen = DateTime.UtcNow;
                                        if (_turn != null)
                                        {
                                            // Echoes the sender's timestamp payload unchanged so
                                            // the sender can compute the round trip.
                                            byte[] pong = PacketProtocol.Build(PacketProtocol.MessageType.Pong, relayedPayload);
                                            // Fire-and-forget, so the data callback does not wait
                                            // on the relay send.
                                            _ = _turn.SendToPeerAsync(fromPeerEp, pong, CancellationToken.None);
                                        }
                                    }
                                    break;
                                }
                            case PacketProtocol.MessageType.Pong:
                                {
                                    var pongPeer = FindPeerByRelayed(fromPeerEp);
                                    if (pongPeer != null && relayedPayload.Length >= 8)
                                    {
                                        pongPeer.LastSeen = DateTime.UtcNow;
                                        // The payload is the sender's Environment.TickCount64 from
                                        // SendKeepalivesAsync; for example, sent at 10000 and
                                        // answered at 10042 gives 42 ms. Shorter payloads are
                                        // ignored because the Int64 needs 8 bytes.
                                        pongPeer.LatencyMs = Environment.TickCount64 - BitConverter.ToInt64(relayedPayload.Span);
                                    }
                                    break;
                                }
                        }
                    };
                }
                else
                {
                    Log?.Invoke("[turn] TURN 中继暂不可用(不影响 P2P 直连)");
                }
            }
            catch (Exception ex)
            {
                Log?.Invoke("[turn] TURN 初始化异常: " + ex.Message);
            }
        }

        // 信令登记多候选:0.0.0.0 + 每个 STUN 地址 + 本地网卡地址 + TURN 中继地址
        var candidates = new List<Endpoint>
        {
            new() { Ip = "0.0.0.0", Port = LocalPort, Kind = "any" },
        };
        // Each STUN address keeps its own reflexive port, whereas the any and local candidates use
        // the socket's bound port.
        foreach (IPEndPoint ep in publicEndpoints)
        {
            candidates.Add(new Endpoint { Ip = ep.Address.ToString(), Port = ep.Port, Kind = "stun" });
        }
        foreach (IPAddress ip in GetLocalIpv4Addresses())
        {
            candidates.Add(new Endpoint { Ip = ip.ToString(), Port = LocalPort, Kind = "local" });
        }

        // TURN 中继地址也注册为候选,让对端可以把中继作为备选连接路径
        if (_turnRelayedAddress != null)
        {
            candidates.Add(new Endpoint { Ip = _turnRelayedAddress.Address.ToString(), Port = _turnRelayedAddress.Port, Kind = "turn" });
        }
        // Stored so that ResendCandidatesAsync can repeat the same list for peers that join later.
        _myCandidates = candidates;

        await _signaling.SendCandidatesAsync(candidates, ct);

        // The loops start only after candidates are registered; both run on the thread pool and
        // stop through _cts.
        _recvLoop = Task.Run(() => RecvLoopAsync(_cts.Token));
        _sendLoop = Task.Run(() => SendLoopAsync(_cts.Token));
    }

    /// <summary>把一个从虚拟网卡读出的 IP 包入队,由发送循环转发给正确的对端。</summary>
    public async Task EnqueueOutboundAsync(ReadOnlyMemory<byte> ipPacket, CancellationToken ct = default)
    {
        // Because the channel is unbounded, this does not wait for the send loop to catch up.
        await _outbound.Writer.WriteAsync(ipPacket, ct);
    }

    /// <summary>把本端候选地址重发给信令服务器,让更晚加入的对端可以打洞。</summary>
    public async Task ResendCandidatesAsync(CancellationToken ct = default)
    {
        // Does nothing before StartAsync has built the list.
        if (_myCandidates.Count > 0)
        {
            await _signaling.SendCandidatesAsync(_myCandidates, ct);
            Log?.Invoke($"[tunnel] 已重新发送 {_myCandidates.Count} 个候选地址");
        }
    }

    /// <summary>
    /// Runs until cancellation; any error other than cancellation or the ignored resets is logged,
    /// and receiving then stops for this instance.
    /// </summary>
    private async Task RecvLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                UdpReceiveResult r;
                try { r = await _udp.ReceiveAsync(ct).ConfigureAwait(false); }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset
                                               || ex.SocketErrorCode == SocketError.ConnectionAborted)
                {
                    // 向失效候选打洞后的 ICMP 端口不可达会作为 ConnectionReset 出现在下一次接收上;忽略并继续接收
                    continue;
                }
                // Datagrams without a valid header are dropped.
                if (!PacketProtocol.TryParse(r.Buffer, out var type, out var payload)) continue;

                // Hello 的 payload 是对端 peerId(UTF8),用它直接定位 peer,避免公网 NAT 下各对端地址都相同而串线
                string? helloPeerId = null;
                if (payload.Length > 0 && (type == PacketProtocol.MessageType.Hello || type == PacketProtocol.MessageType.Ack))
                {
                    // A decoding failure leaves helloPeerId null, so matching falls back to the
                    // sender's endpoint.
                    try { helloPeerId = System.Text.Encoding.UTF8.GetString(payload.Span); } catch { }
                }
                // Example: two peers behind the same NAT share one public address, and the peerId
                // in Hello/Ack selects the right one. Other message types, and ids not yet known,
                // are matched by exact endpoint in MatchPeer.
                RemotePeer? peer = (helloPeerId != null && _peers.TryGetValue(helloPeerId, out var byId))
                    ? byId
                    : MatchPeer(r.RemoteEndPoint);

                switch (type)
                {
                    case PacketProtocol.MessageType.Hello:
                        // 记录对端真实 UDP 端点
                        if (peer != null)
                        {
                            // Recording the address the packet actually came from lets later sends
                            // follow the NAT mapping even when it matches no advertised candidate.
                            peer.ActiveRemote = r.RemoteEndPoint;
                            peer.LastSeen = DateTime.UtcNow;
                            var ackPayload = System.Text.Encoding.UTF8.GetBytes(MyPeerId ?? "");
                            var ackPkt = PacketProtocol.Build(PacketProtocol.MessageType.Ack, ackPayload);
                            // The Ack carries this side's peerId so the receiver can identify us
                            // the same way.
                            await _udp.SendAsync(ackPkt, ackPkt.Length, r.RemoteEndPoint).ConfigureAwait(false);
                            // 关键:尚未确认连接时双向互发 Hello,确保 NAT 打孔 + 让对端也能立即学到我们;
                            // 已确认后只回 Ack,否则双方的 Hello 会互相回弹不止
                            if (!peer.ConfirmedConnected)
                            {
                                var hello = PacketProtocol.Build(PacketProtocol.MessageType.Hello,
                                    System.Text.Encoding.UTF8.GetBytes(MyPeerId ?? ""));
                                await _udp.SendAsync(hello, hello.Length, r.RemoteEndPoint).ConfigureAwait(false);
                            }
                        }
                        else
                        {
                            // 未把 Hello 对齐到已知对端:回发 Hello,让对端(已持有本端候选)回 Ack 并建立关联
                            var helloPayload = System.Text.Encoding.UTF8.GetBytes(MyPeerId ?? "");
                            var helloPkt = PacketProtocol.Build(PacketProtocol.MessageType.Hello, helloPayload);
                            await _udp.SendAsync(helloPkt, helloPkt.Length, r.RemoteEndPoint).ConfigureAwait(false);
                        }
                        break;

                    case PacketProtocol.MessageType.Ack:
                        if (peer != null)
                        {
                            peer.ActiveRemote = r.RemoteEndPoint;
                            peer.LastSeen = DateTime.UtcNow;
                            // 首次确认连接时告知信令服务器(服务器转发 peer_connected 给房间其他成员)
                            if (!peer.ConfirmedConnected) _ = _signaling.NotifyConnectedAsync(peer.PeerId, ct);
                            peer.ConfirmedConnected = true;
                            // A direct Ack overrides an earlier relay fallback, so data returns to
                            // the UDP path.
                            peer.UsingRelay = false; // P2P 直连成功,不再走中继
                        }
                        break;

                    case PacketProtocol.MessageType.IpPacket:
                        if (peer != null)
                        {
                            // Refreshing ActiveRemote on every data packet keeps replies following
                            // the peer if its source endpoint changes.
                            peer.ActiveRemote = r.RemoteEndPoint;
                            peer.LastSeen = DateTime.UtcNow;
                            peer.RecvBytes += payload.Length;
                            // With an unbounded channel this awaited write does not hold up
                            // receiving.
                            await _incomingPackets.Writer.WriteAsync(payload, ct).ConfigureAwait(false);
                        }
                        break;

                    case PacketProtocol.MessageType.Keepalive:
                        if (peer != null)
                        {
                            peer.LastSeen = DateTime.UtcNow;
                            var pong = PacketProtocol.Build(PacketProtocol.MessageType.Pong, payload);
                            // The timestamp is echoed back to the exact endpoint it came from.
                            await _udp.SendAsync(pong, pong.Length, r.RemoteEndPoint).ConfigureAwait(false);
                        }
                        break;

                    case PacketProtocol.MessageType.Pong:
                        if (peer != null && payload.Length >= 8)
                        {
                            peer.LastSeen = DateTime.UtcNow;
                            long sent = BitConverter.ToInt64(payload.Span);
                            peer.LatencyMs = Environment.TickCount64 - sent;
                        }
                        break;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // After this the loop has ended and no further datagrams are processed by this
            // instance.
            Log?.Invoke($"[err] tunnel recv loop crashed: {ex}");
        }
    }

    /// <summary>
    /// Drains the outbound queue and wraps each IP packet in an IpPacket message. Each packet goes
    /// through the relay when the peer is using it and has a relayed address, otherwise directly to
    /// ActiveRemote.
    /// </summary>
    private async Task SendLoopAsync(CancellationToken ct)
    {
        // 节流告警:无 ActiveRemote 仍会丢包(必须先交换并打洞),只提示一次避免刷屏
        var warnedPeers = new ConcurrentDictionary<string, DateTime>();
        try
        {
            // Ends only when ct is cancelled; the channel itself is never completed here.
            await foreach (var ipPacket in _outbound.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                // 解析 IP 头部的目的地址,决定发给哪个 peer
                if (!IpPacket.TryGetDstIp(ipPacket, out var dst) || dst == null) continue;

                // Built once per packet and reused for every recipient of a broadcast.
                var bytes = PacketProtocol.Build(PacketProtocol.MessageType.IpPacket, ipPacket);

                // 广播/组播:上层发现(IPv4 限定广播、224.0.0.0/4 组播,如 UDAP 的 10.7.0.255)
                // 要送达当前会话里所有对端,否则 UDAP 侧的 P2P 代理发现会靠超时才找到游戏主机。
                if (IsDiscoveryTraffic(dst))
                {
                    // Each peer is tried on its own; a failure for one is logged and does not stop
                    // the others.
                    foreach (var peer in _peers.Values)
                    {
                        try
                        {
                            if (peer.UsingRelay && peer.PeerRelayedAddress != null && _turn != null)
                            {
                                await _turn.SendToPeerAsync(peer.PeerRelayedAddress, bytes, ct).ConfigureAwait(false);
                                peer.SentBytes += bytes.Length;
                            }
                            else if (peer.ActiveRemote != null)
                            {
                                await _udp.SendAsync(bytes, bytes.Length, peer.ActiveRemote).ConfigureAwait(false);
                                peer.SentBytes += bytes.Length;
                            }
                            else
                            {
                                WarnNoActiveRemote(peer, warnedPeers, "broadcast");
                            }
                        }
                        catch (Exception ex) { Log?.Invoke($"[err] broadcast to {peer.PeerId} failed: {ex.Message}"); }
                    }
                    continue;
                }

                // Unicast routing: the destination must equal a peer's VirtualIp (10.7.0.index+1);
                // packets for any other address are dropped without a log.
                var candPeer = _peers.Values.FirstOrDefault(p => p.VirtualIp.Equals(dst));
                if (candPeer != null)
                {
                    try
                    {
                        if (candPeer.UsingRelay && candPeer.PeerRelayedAddress != null && _turn != null)
                        {
                            // 对端无法 P2P 直连:改用 TURN 中继
                            await _turn.SendToPeerAsync(candPeer.PeerRelayedAddress, bytes, ct).ConfigureAwait(false);
                            candPeer.SentBytes += bytes.Length;
                        }
                        else if (candPeer.ActiveRemote != null)
                        {
                            await _udp.SendAsync(bytes, bytes.Length, candPeer.ActiveRemote).ConfigureAwait(false);
                            candPeer.SentBytes += bytes.Length;
                        }
                        else
                        {
                            WarnNoActiveRemote(candPeer, warnedPeers, $"ping {dst}");
                        }
                    }
                    catch (Exception ex) { Log?.Invoke($"[err] send to {candPeer.PeerId} failed: {ex.Message}"); }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log?.Invoke($"[err] tunnel send loop crashed: {ex}"); }
    }

    /// <summary>同一 peer 的告警最多 1 分钟一条,避免丢包时刷屏。</summary>
    private void WarnNoActiveRemote(RemotePeer peer, ConcurrentDictionary<string, DateTime> warned, string context)
    {
        // Example: a warning at time t suppresses further ones for that peer until t plus 60 s;
        // the dictionary lives for one send-loop run.
        if (warned.TryGetValue(peer.PeerId, out var last) && (DateTime.UtcNow - last).TotalMinutes < 1) return;
        warned[peer.PeerId] = DateTime.UtcNow;
        Log?.Invoke($"[tunnel] 无法发送给 {peer.PeerId}: 连接尚未建立,{context}包暂时被丢弃,连接恢复后自动正常");
    }

    /// <summary>上层发现流量的目的地址:IPv4 限定广播(含 255.255.255.255)或组播(224.0.0.0/4)。</summary>
    private static bool IsDiscoveryTraffic(IPAddress dst)
    {
        // Only 4-byte IPv4 addresses can qualify; IPv6 returns false here.
        var b = dst.GetAddressBytes();
        if (b.Length != 4) return false; // 不处理 IPv6 组播到这里
        // 255.255.255.255 有限广播
        if (b[0] == 255 && b[1] == 255 && b[2] == 255 && b[3] == 255) return true;
        // 224.0.0.0/4 组播
        if (b[0] >= 224 && b[0] <= 239) return true;
        // UDAP 虚拟子网的定向广播 10.7.0.255(本隧道 /24 内)
        if (b[0] == 10 && b[1] == 7 && b[2] == 0 && b[3] == 255) return true;
        // Everything else, including directed broadcasts of other subnets, is routed as unicast.
        return false;
    }

    /// <summary>对所有已知对端并行打洞。</summary>
    public async Task PunchAllAsync(CancellationToken ct = default)
    {
        // Covers only the peers present at this moment; peers added later are punched by AddPeer
        // itself.
        await Task.WhenAll(_peers.Values.Select(peer => PunchPeerAsync(peer, ct))).ConfigureAwait(false);
    }

    /// <summary>
    /// 对单个对端打洞:每 1s 向全部候选发送 Hello,最多 30 次,ConfirmedConnected 后即停。
    /// </summary>
    public async Task PunchPeerAsync(RemotePeer peer, CancellationToken ct = default)
    {
        // These guards stop repeated calls from AddPeer and PunchAllAsync from running two punch
        // loops for one peer.
        if (peer.ConfirmedConnected) return;
        if (peer.IsPunching) return;
        peer.IsPunching = true;
        try
        {
            // Hello payload 携带本端 peerId,供对端在 NAT 映射不匹配候选地址时准确认领身份
            var helloPayload = System.Text.Encoding.UTF8.GetBytes(MyPeerId ?? "");
            var hello = PacketProtocol.Build(PacketProtocol.MessageType.Hello, helloPayload);
            // Ensures the relay fallback is scheduled at most once per punch run.
            bool turnFallbackAttempted = false;

            // 最多重试 30 次(UDP 打洞最大 30 秒);第 5 次仍未成功时尝试 TURN 回退
            for (int attempt = 0; attempt < 30; attempt++)
            {
                if (peer.ConfirmedConnected) return;
                if (ct.IsCancellationRequested) return;

                // Every candidate gets a Hello each round; unparseable IPs are skipped, and a send
                // failure on one candidate does not stop the rest.
                foreach (var cand in peer.Candidates)
                {
                    if (!IPAddress.TryParse(cand.Ip, out var ip)) continue;
                    var target = new IPEndPoint(ip, cand.Port);
                    try
                    {
                        await _udp.SendAsync(hello, hello.Length, target).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Log?.Invoke($"[err] punch {target} failed: {ex.Message}");
                    }
                }

                // 第 5 次尝试:P2P 仍未成功,尝试 TURN 回退
                if (attempt == 5 && !turnFallbackAttempted && _turnRelayedAddress != null && _turn != null)
                {
                    // attempt 5 comes after six rounds of Hello and five 1 s delays, about five
                    // seconds in.
                    turnFallbackAttempted = true;
                    var turn = _turn;
                    // The fallback runs in its own task, so Hello rounds continue meanwhile; a
                    // later direct Ack still clears UsingRelay again.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            if (peer.ConfirmedConnected) return;
                            if (peer.PeerRelayedAddress == null)
                            {
                                Log?.Invoke($"[tunnel] peer {peer.PeerId} P2P打洞5秒未成功,且对端无法使用中继(对端可能是旧版本)");
                                return;
                            }
                            Log?.Invoke($"[tunnel] peer {peer.PeerId} P2P打洞5秒未成功,切换 TURN 中继...");
                            // Both a permission and a channel binding for the peer's relayed
                            // address must succeed before the peer is switched to the relay; if
                            // either fails, the peer stays unconnected.
                            var permitted = await turn.CreatePermissionAsync(peer.PeerRelayedAddress, ct).ConfigureAwait(false);
                            if (!permitted) { Log?.Invoke("[tunnel] TURN CreatePermission 失败,中继无法建立"); return; }
                            var channelled = await turn.ChannelBindAsync(peer.PeerRelayedAddress, ct).ConfigureAwait(false);
                            if (!channelled) { Log?.Invoke("[tunnel] TURN ChannelBind 失败,中继无法建立"); return; }
                            // Setting UsingRelay and ConfirmedConnected also ends the punch loop
                            // at its next check and lets keepalives go over the relay.
                            peer.UsingRelay = true;
                            if (!peer.ConfirmedConnected) _ = _signaling.NotifyConnectedAsync(peer.PeerId, ct);
                            peer.ConfirmedConnected = true;
                            Log?.Invoke($"[tunnel] peer {peer.PeerId} 已切换 TURN 中继,中继地址 {peer.PeerRelayedAddress}");
                        }
                        catch (Exception ex) { Log?.Invoke("[tunnel] TURN fallback 异常: " + ex.Message); }
                    }, ct);
                }

                try
                {
                    // A cancelled delay ends punching; the finally block still clears IsPunching.
                    await Task.Delay(1000, ct).ConfigureAwait(false); // 每 1s 重试一次
                }
                catch { return; }
            }

            // 30 秒后仍未成功,日志警告
            if (!peer.ConfirmedConnected)
            {
                Log?.Invoke($"[tunnel] 与 {peer.PeerId} 打洞 30 秒仍未成功(双方网络受限,无法建立连接)");
                // 通知 UI 显示"建立较慢"提示
                Log?.Invoke($"与 {peer.PeerId} 的连接建立较慢,请稍候或检查双方网络");
            }
        }
        finally
        {
            // Cleared on every exit path so that a later AddPeer or PunchAllAsync can start a new
            // run.
            peer.IsPunching = false;
        }
    }

    /// <summary>添加一个对端。候选地址由信令服务器提供。</summary>
    public void AddPeer(string peerId, int peerIndex, IEnumerable<Endpoint> candidates)
    {
        // Materialized once because the sequence is compared, stored and searched.
        var candidateList = candidates.ToList();
        if (_peers.TryGetValue(peerId, out var existing))
        {
            // An empty update keeps the existing candidates and relay address.
            if (candidateList.Count > 0)
            {
                // Compared before overwriting, while the old list is still available.
                var changed = CandidatesChanged(existing.Candidates, candidateList);
                existing.Candidates = candidateList;
                var relayed = candidateList.FirstOrDefault(c => c.Kind == "turn");
                if (relayed != null && IPAddress.TryParse(relayed.Ip, out var relayedIp))
                    existing.PeerRelayedAddress = new IPEndPoint(relayedIp, relayed.Port);

                // A changed stun/turn set on a connected peer clears its connection state so that
                // the punch below starts over; unchanged candidates only refresh the stored list.
                if (changed && existing.ConfirmedConnected)
                {
                    existing.ConfirmedConnected = false;
                    existing.ActiveRemote = null;
                    existing.UsingRelay = false;
                    Log?.Invoke($"[tunnel] peer {peerId} 候选地址已变化,重置连接重新打洞");
                }
            }
            if (!existing.ConfirmedConnected)
            {
                // Punching starts after 500 ms on a background task, so AddPeer returns at once;
                // errors there are swallowed.
                _ = Task.Run(async () =>
                {
                    try { await Task.Delay(500); await PunchPeerAsync(existing, _cts.Token); }
                    catch { }
                });
            }
            return;
        }
        var peer = new RemotePeer
        {
            PeerId = peerId,
            PeerIndex = peerIndex,
            VirtualIp = IPAddress.Parse($"10.7.0.{peerIndex + 1}"),
            Candidates = candidateList
        };
        var tc = candidateList.FirstOrDefault(c => c.Kind == "turn");
        if (tc != null && IPAddress.TryParse(tc.Ip, out var tip))
            peer.PeerRelayedAddress = new IPEndPoint(tip, tc.Port);
        // Registered before punching starts, so that incoming Hello or Ack packets can be matched
        // to it.
        _peers[peerId] = peer;

        // 主动对已知候选打洞,不依赖对端先主动联系
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(500); await PunchPeerAsync(peer, _cts.Token); }
            catch { }
        });
    }

    /// <summary>移除一个对端。</summary>
    public void RemovePeer(string peerId)
    {
        // An unknown id is ignored; a punch run already in progress keeps its own reference to the
        // removed peer.
        _peers.TryRemove(peerId, out _);
    }

    /// <summary>
    /// Unlike AddPeer with changed candidates, this starts no punching itself. LastSeen becomes
    /// DateTime.MinValue, so the peer reads as not heard from until new traffic arrives.
    /// </summary>
    public void ResetPeer(string peerId)
    {
        if (_peers.TryGetValue(peerId, out var peer))
        {
            peer.ConfirmedConnected = false;
            peer.ActiveRemote = null;
            peer.LastSeen = DateTime.MinValue;
            peer.UsingRelay = false;
            Log?.Invoke($"[tunnel] peer {peerId} 连接状态已重置(保留候选地址,准备重新打洞)");
        }
    }

    /// <summary>定期发送保活包,保持 NAT 映射活跃</summary>
    public async Task SendKeepalivesAsync(CancellationToken ct = default)
    {
        // One timestamp is shared by all peers in this round; each Pong echo of it yields that
        // peer's round trip.
        var timestamp = BitConverter.GetBytes(Environment.TickCount64);
        var keepalive = PacketProtocol.Build(PacketProtocol.MessageType.Keepalive, timestamp);

        foreach (var peer in _peers.Values)
        {
            // Only confirmed peers get keepalives; how often this runs is up to the caller.
            if (!peer.ConfirmedConnected) continue;
            // Send errors are swallowed per peer, so one failure does not stop the rest.
            try
            {
                if (peer.UsingRelay)
                {
                    // A relay peer lacking a relay address or client is skipped rather than sent
                    // to directly.
                    if (peer.PeerRelayedAddress == null || _turn == null) continue;
                    await _turn.SendToPeerAsync(peer.PeerRelayedAddress, keepalive, ct).ConfigureAwait(false);
                }
                else
                {
                    var remote = peer.ActiveRemote;
                    if (remote == null) continue;
                    await _udp.SendAsync(keepalive, keepalive.Length, remote).ConfigureAwait(false);
                }
            }
            catch { }
        }
    }

    /// <summary>按中继地址匹配对端(TURN 收包时用)</summary>
    private RemotePeer? FindPeerByRelayed(IPEndPoint relayedEp)
    {
        // Linear scan; the first peer whose advertised relay address equals the sender wins.
        foreach (var p in _peers.Values)
            if (p.PeerRelayedAddress != null && p.PeerRelayedAddress.Equals(relayedEp)) return p;
        return null;
    }

    /// <summary>
    /// Matches the learned ActiveRemote first, then the exact IP and port of any advertised
    /// candidate; the first matching peer in dictionary order is returned.
    /// </summary>
    private RemotePeer? MatchPeer(IPEndPoint ep)
    {
        foreach (var p in _peers.Values)
        {
            if (p.ActiveRemote != null && p.ActiveRemote.Equals(ep)) return p;
            foreach (var c in p.Candidates)
            {
                if (IPAddress.TryParse(c.Ip, out var ip) && c.Port == ep.Port && ip.Equals(ep.Address)) return p;
            }
        }
        return null;
    }

    /// <summary>候选地址是否发生变化(只比较 stun/turn 这类可变地址,排除 any/local)。</summary>
    private static bool CandidatesChanged(List<Endpoint> old, List<Endpoint> next)
    {
        // Sorting by IP and then port makes the comparison ignore list order. Excluding any/local
        // entries means a new local address alone does not reset a connected peer.
        static string Key(List<Endpoint> list) => string.Join("|",
            list.Where(c => c.Kind is "stun" or "turn").OrderBy(c => c.Ip, StringComparer.Ordinal).ThenBy(c => c.Port)
                .Select(c => $"{c.Kind}:{c.Ip}:{c.Port}"));
        return Key(old) != Key(next);
    }

    private static IEnumerable<IPAddress> GetLocalIpv4Addresses()
    {
        // Resolves the machine's own host name; only non-loopback IPv4 addresses are returned, and
        // each is advertised with LocalPort.
        foreach (var addr in Dns.GetHostAddresses(Dns.GetHostName()))
        {
            if (addr.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(addr))
                yield return addr;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling and then disposing the socket ends a pending receive; each loop is awaited
        // with errors ignored before the TURN client and token source are released.
        _cts.Cancel();
        _udp.Dispose();
        if (_recvLoop != null) { try { await _recvLoop; } catch { } }
        if (_sendLoop != null) { try { await _sendLoop; } catch { } }
        if (_turn != null) { try { await _turn.DisposeAsync(); } catch { } }
        _cts.Dispose();
    }
}
