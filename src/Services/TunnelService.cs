/*
 * Runs one room session. StartAsync creates or joins a room through the signaling client, derives
 * the virtual IPs from the assigned index, starts the P2P tunnel, and, when wintun.dll loads,
 * bridges the virtual adapter and the tunnel with two copy loops. Two more background loops run
 * until the shared CancellationTokenSource is cancelled. One applies server events to the tunnel's
 * peer table and raises UI events. The other pings, punches and sends keepalives every 3 seconds,
 * then publishes PeerStatus snapshots. A signaling disconnect starts a single reconnect loop, and
 * DisposeAsync cancels the token first so every loop ends.
 */
using System.Net;
using LanTunnel.Native;
using LanTunnel.Signaling;
using LanTunnel.Tun;
using LanTunnel.Tunnel;

namespace LanTunnel.Services;

/// <summary>
/// SquadLAN 业务层门面:创建/加入房间、对等体管理、P2P 隧道启动、虚拟网卡桥接。
/// UI(WPF MainWindow)只通过本类交互,避免 UI 直接操作网络栈。
/// </summary>
public sealed class TunnelService : IAsyncDisposable
{
    /// <summary>
    /// Matched against the message before the timestamp is added, case-sensitively and only at its
    /// start; a match keeps the line in the file log but out of the Log event.
    /// </summary>
    private static readonly string[] DevPrefixes = ["[dev]", "[broadcast]", "[heartbeat]", "[keepalive]", "[signal]", "[stun]", "[err]", "[tun]", "[turn]", "[wintun]", "[tunnel]"];
    private readonly SignalingClient _signaling;
    private P2PTunnel? _tunnel;
    private VirtualAdapter? _adapter;
    /// <summary>
    /// One token shared by the handshake, the tunnel, every background loop and reconnection;
    /// cancelling it in DisposeAsync is what stops them all.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Broadcast counts gathered since the last 30-second report; CountBroadcast zeroes both
    /// counters each time it logs.
    /// </summary>
    private long _fwdBroadcast, _recvBroadcast;
    private DateTime _lastBroadcastStatUtc = DateTime.UtcNow;

    public event Action<PeerStatus>? PeerUpdated;
    public event Action<string>? PeerRemoved;
    public event Action<int, IReadOnlyList<string>>? Joined; // 已加入: 已有对等体数, 对等体名称列表
    public event Action<string, string>? ChatReceived; // 收到聊天消息: 发送者, 文本
    public event Action<string>? ServerDisconnected; // 连接服务器断开(reason)
    public event Action? ServerReconnected; // 已重新连接服务器
    public event Action<string>? RoomEvicted; // 已被移出房间(用户可见原因),需回到大厅
    public event Action<string>? Log;

    public bool IsRunning { get; private set; }
    public bool IsTunEnabled => _adapter != null;
    /// <summary>
    /// The constructor values are replaced in StartAsync once the server assigns an index.
    /// </summary>
    public string LocalVirtualIp { get; private set; }
    public string PeerVirtualIp { get; private set; }

    /// <summary>TURN 中继配置(可选)。</summary>
    public TurnSettings? TurnConfig { get; set; }

    /// <summary>P2P 隧道本地 UDP 端口,0 表示未启动。</summary>
    public int LocalUdpPort => _tunnel?.LocalPort ?? 0;


    public TunnelService(string serverUrl, string localVirtualIp, string peerVirtualIp)
    {
        _signaling = new SignalingClient(serverUrl);
        LocalVirtualIp = localVirtualIp;
        PeerVirtualIp = peerVirtualIp;
    }

    /// <summary>
    /// A call made while running returns at once; IsRunning is set only at the very end, so a call
    /// that throws leaves it false.
    /// </summary>
    public async Task StartAsync(string room, string name, string password, bool createRoom, bool allowJoinFallback = false)
    {
        if (IsRunning) return;

        // Subscribed before the first send, so a drop during the handshake already goes through
        // OnSignalingDisconnected.
        _signaling.Disconnected += OnSignalingDisconnected;

        if (createRoom) await _signaling.CreateRoomAsync(room, name, password, _cts.Token);
        else await _signaling.JoinAsync(room, name, password, _cts.Token);

        // 等待 join 响应,获取已有对等体
        var (myIndex, existingPeers, error) = await WaitJoinedAsync(_cts.Token);
        // Retries as a join exactly once, and only when the caller opted in; if the retry fails
        // too, its error is thrown below.
        if (error == "room_exists" && createRoom && allowJoinFallback)
        {
            // 房间刚被清理又被别人创建(TOCTOU):降级为加入已有房间
            EmitLog("房间已存在,改为加入");
            createRoom = false;
            await _signaling.JoinAsync(room, name, password, _cts.Token);
            (myIndex, existingPeers, error) = await WaitJoinedAsync(_cts.Token);
        }
        if (error != null)
            throw new InvalidOperationException(FriendlyError(error));

        EmitLog(createRoom ? $"已创建房间「{room}」" : $"已进入房间「{room}」");
        if (existingPeers.Count > 0)
        {
            EmitLog($"房间内已有 {existingPeers.Count} 位成员");
            foreach (var p in existingPeers) EmitLog($"  · {p.PeerId}");
        }
        if (myIndex < 0) myIndex = 0;
        LocalVirtualIp = $"10.7.0.{myIndex + 1}";
        // 选择真实成员作为对端虚拟 IP,而不是固定 index 0/1 的猜测
        var firstPeer = existingPeers.FirstOrDefault();
        PeerVirtualIp = firstPeer != null
            ? $"10.7.0.{firstPeer.PeerIndex + 1}"
            : (myIndex == 0 ? "10.7.0.2" : "10.7.0.1");
        Joined?.Invoke(existingPeers.Count, existingPeers.Select(p => p.PeerId).ToList());

        _tunnel = new P2PTunnel(_signaling);
        _tunnel.MyPeerId = name; // 我的对等体 ID = 用户填的名字(唯一约定)
        _tunnel.Log += msg => EmitLog(msg);
        if (TurnConfig != null)
            _tunnel.Turn = new LanTunnel.Tunnel.TurnConfig
            {
                Server = TurnConfig.Server,
                Port = TurnConfig.Port,
                Username = TurnConfig.Username,
                Password = TurnConfig.Password,
                Realm = TurnConfig.Realm,
            };
        // Not awaited; a fault is only logged, so StartAsync carries on even if the tunnel failed
        // to start.
        _ = _tunnel.StartAsync(_cts.Token).ContinueWith(t =>
        {
            // 后台收集 STUN 映射等较慢,不能阻塞 UI —— fire and forget
            if (t.IsFaulted)
            {
                EmitLog("连接初始化失败,请重试");
                FileLogger.WriteLine($"[err] P2P隧道启动失败: {t.Exception}");
            }
        });

        // 稍等本地 UDP 端口分配完成
        await Task.Delay(100);
        EmitLog($"[dev] P2P隧道已启动,本地UDP端口 {_tunnel.LocalPort}");

        // 预先登记已有对等体(入口点晚到/空也不丢,后续由候选地址事件补充)
        foreach (var p in existingPeers)
            _tunnel.AddPeer(p.PeerId, p.PeerIndex, Array.Empty<Endpoint>());

        // 启动虚拟网卡(需要管理员权限 + wintun.dll),把隧道与虚拟IP对接
        if (WintunLoader.TryLoad() && IPAddress.TryParse(LocalVirtualIp, out var localAddr))
        {
            try
            {
                _adapter = new VirtualAdapter(localAddr, localAddr, 24);
                _adapter.Log += msg => EmitLog(msg);
                // Open runs on the thread pool so blocking native setup does not hold the caller;
                // its packet callback does nothing because packets are read from OutboundPackets
                // instead.
                await Task.Run(() => _adapter.Open(_ => Task.CompletedTask, _cts.Token));

                // Adapter-to-tunnel pump: each packet the OS sends to the virtual NIC is queued
                // into the tunnel, and limited-broadcast packets are counted on the way;
                // cancellation or a closed channel ends the loop quietly.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await foreach (var pkt in _adapter.OutboundPackets.ReadAllAsync(_cts.Token))
                        {
                            if (IpPacket.IsLimitedBroadcast(pkt)) CountBroadcast(forwarded: true);
                            await _tunnel.EnqueueOutboundAsync(pkt, _cts.Token);
                        }
                    }
                    catch (OperationCanceledException) { }
                    catch (System.Threading.Channels.ChannelClosedException) { }
                });
                // Reverse pump: packets from the tunnel are written into the adapter for the OS to
                // receive, with inbound broadcasts counted.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await foreach (var pkt in _tunnel.IncomingPackets.ReadAllAsync(_cts.Token))
                        {
                            if (IpPacket.IsLimitedBroadcast(pkt)) CountBroadcast(forwarded: false);
                            await _adapter.EnqueueInboundAsync(pkt, _cts.Token);
                        }
                    }
                    catch (OperationCanceledException) { }
                    catch (System.Threading.Channels.ChannelClosedException) { }
                });
                EmitLog($"[tun] 虚拟网卡已就绪,本机虚拟IP {localAddr}");
            }
            catch (Exception ex)
            {
                EmitLog("虚拟网卡启动失败,无法联机游戏。请右键程序,选择\"以管理员身份运行\"后重试");
                FileLogger.WriteLine("[tun] 虚拟网卡启动失败: " + ex.Message);
                // Clearing the field makes IsTunEnabled false; signaling, peers and chat keep
                // running without the adapter.
                _adapter = null;
            }
        }
        else EmitLog("未启用虚拟网卡,暂不能联机游戏(需要以管理员身份运行程序)");

        // 监听信令服务器推送的事件
        _ = Task.Run(async () =>
        {
            try
            {
                // WaitJoinedAsync has already returned, so from here on this loop is the only
                // reader of Incoming.
                await foreach (var evt in _signaling.Incoming.ReadAllAsync(_cts.Token))
                {
                    // Each event has its own try, so one failing event is logged and the loop
                    // moves on to the next.
                    try
                    {
                        switch (evt.EventType)
                        {
                            case SignalingEvent.Kind.Joined:
                                // 重连恢复:以服务器最新成员列表为准修正本地视图(后续 Candidates 会刷新端点)
                                if (evt.Peers != null && _tunnel != null)
                                {
                                    var alive = evt.Peers.Select(p => p.PeerId).ToHashSet();
                                    // Materialized with ToList because RemovePeer changes the
                                    // collection being enumerated.
                                    foreach (var stale in _tunnel.Peers.Keys.Where(k => !alive.Contains(k)).ToList())
                                    {
                                        EmitLog($"[dev] {stale} 已不在房间内,从列表移除");
                                        _tunnel.RemovePeer(stale);
                                        PeerRemoved?.Invoke(stale);
                                    }
                                }
                                break;
                            case SignalingEvent.Kind.PeerJoined:
                                EmitLog($"{evt.PeerId} 进入了房间");
                                if (evt.PeerId != null)
                                {
                                    // 重连时对端以相同 peerId 重新加入:先重置旧连接状态,
                                    // 否则 ConfirmedConnected 仍是上一轮的 true,新候选地址与心跳都不再接收,
                                    // 系统会误以为已连接,导致永远无法恢复通信。
                                    if (_tunnel.Peers.ContainsKey(evt.PeerId))
                                    {
                                        _tunnel.ResetPeer(evt.PeerId);
                                        EmitLog($"[dev] {evt.PeerId} 重连,重置连接状态等待新候选地址");
                                    }
                                    // A missing FromIndex falls back to 0, which maps the peer to
                                    // 10.7.0.1.
                                    _tunnel.AddPeer(evt.PeerId, evt.FromIndex ?? 0, Array.Empty<Endpoint>());
                                    // 新对端加入后,重发本机候选地址(之前那轮广播可能未送达对端)
                                    _tunnel.ResendCandidatesAsync(_cts.Token);
                                }
                                break;
                            case SignalingEvent.Kind.PeerLeft:
                                EmitLog($"{evt.PeerId} 离开了房间");
                                if (evt.PeerId != null)
                                {
                                    _tunnel.RemovePeer(evt.PeerId);
                                    PeerRemoved?.Invoke(evt.PeerId);
                                }
                                break;
                            case SignalingEvent.Kind.Candidates:
                                if (evt.From != null && evt.Endpoints != null)
                                {
                                    // The log shows the address the index maps to; FromIndex 3,
                                    // for example, shows 10.7.0.4.
                                    EmitLog($"[signal] 收到 {evt.From} 的候选地址({evt.Endpoints.Count}个,虚拟IP 10.7.0.{(evt.FromIndex ?? 0) + 1})");
                                    // 用信令下发的对等体索引注册,让虚拟IP(10.7.0.{idx+1})与系统视图一致
                                    _tunnel.AddPeer(evt.From, evt.FromIndex ?? 0, evt.Endpoints);
                                }
                                break;
                            case SignalingEvent.Kind.PeerConnected:
                                EmitLog($"[dev] {evt.PeerId} 和 {evt.With} 已连接");
                                break;
                            case SignalingEvent.Kind.Chat:
                                ChatReceived?.Invoke(evt.From ?? "未知", evt.Text ?? "");
                                break;
                            case SignalingEvent.Kind.Error:
                                // Only banned, and room_not_found once IsRunning is set, lead to
                                // eviction; a room_not_found arriving before StartAsync finishes,
                                // and every other reason, is only logged.
                                if (evt.Reason == "banned")
                                    RoomEvicted?.Invoke(FriendlyError("banned"));
                                else if (evt.Reason == "room_not_found" && IsRunning)
                                {
                                    // 已在房间却收到"房间不存在":被解散,或服务器丢了状态
                                    // 通过事件让 MainWindow 走离开流程关闭 Tun 适配器
                                    RoomEvicted?.Invoke("房间已不存在,可能已被解散");
                                }
                                else EmitLog(FriendlyError(evt.Reason));
                                break;
                            case SignalingEvent.Kind.Kicked:
                                RoomEvicted?.Invoke("你已被管理员移出房间");
                                break;
                            case SignalingEvent.Kind.RoomClosed:
                                RoomEvicted?.Invoke("房间已被管理员解散");
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        EmitLog($"[err] 事件处理异常: {ex.Message}");
                    }
                }
            }
            catch (OperationCanceledException) { }
        });

        // 定期 ping 保活 + 探测 + 更新 UI(含异常隔离,一次抖动不会永久停掉保活)
        _ = Task.Run(async () =>
        {
            // Cancellation breaks the loop; every other exception is caught per iteration, so
            // keepalives continue after a single failure.
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(3000, _cts.Token);
                    // WebSocket 有本地缓冲,SendAsync 对断线对端也会"成功"返回,不能靠它判连通。
                    // 独立健康检查:超过 20 秒没收到任何 pong 就判定信令断开,强制走重连路径
                    if (_signaling.IsConnected && (DateTime.UtcNow - _signaling.LastPongUtc).TotalSeconds > 20)
                    {
                        EmitLog("[heartbeat] 信令服务器超过20秒无响应,判定连接已断开");
                        // The continue skips pinging and peer updates on a connection that was
                        // just judged dead.
                        _signaling.Abort();
                        continue;
                    }
                    await _signaling.PingAsync(_cts.Token); // 保活;失败会在下方 catch 中处理
                    if (_tunnel != null)
                    {
                        // P2P 直连常被 NAT/防火墙丢弃,每轮重新打洞(不依赖收到候选事件)
                        _tunnel.PunchAllAsync(_cts.Token);
                        // 隧道级心跳(检测"进程活着但网络卡死"的静默断连)
                        _tunnel.SendKeepalivesAsync(_cts.Token);
                    }
                    if (_tunnel != null)
                    {
                        foreach (var (pid, rp) in _tunnel.Peers)
                        {
                            // 连通性告警:
                            // 连接已建立,但直连路径超过 15 秒没收到对端任何包
                            // → 链路不稳,尝试自动恢复并在日志提示
                            if (rp.ConfirmedConnected && !rp.UsingRelay && rp.LastSeen != DateTime.MinValue
                                && (DateTime.UtcNow - rp.LastSeen).TotalSeconds > 15)
                            {
                                EmitLog($"与 {pid} 的连接不稳定,正在自动恢复...");
                                _tunnel.ResetPeer(pid);
                            }
                            // Raised per peer every round from a thread-pool thread, including for
                            // a peer just reset, so WPF handlers must switch to the UI thread
                            // themselves.
                            PeerUpdated?.Invoke(new PeerStatus
                            {
                                PeerId = pid,
                                Connected = rp.ConfirmedConnected,
                                // ActiveRemote = 当前实际转发走的候选端点
                                ActiveRemote = rp.ActiveRemote?.ToString(),
                                VirtualIp = rp.VirtualIp.ToString(),
                                LatencyMs = rp.LatencyMs,
                                UsingRelay = rp.UsingRelay,
                                SentBytes = rp.SentBytes,
                                RecvBytes = rp.RecvBytes,
                            });
                        }
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (System.Net.WebSockets.WebSocketException)
                {
                    // 连接已断:强制关闭走重连路径
                    EmitLog("[heartbeat] 信令连接发送失败,判定连接已断开");
                    _signaling.Abort();
                }
                catch (Exception ex)
                {
                    EmitLog($"[keepalive] {ex.Message}");
                }
            }
        });

        IsRunning = true;
    }

    /// <summary>等待 join 响应(服务器返回已有对等体列表或错误),拿到后返回。</summary>
    private async Task<(int myIndex, IReadOnlyList<PeerInfo> existingPeers, string? error)> WaitJoinedAsync(CancellationToken ct)
    {
        // Reads Incoming until the first Error or Joined event and drops every other event, under
        // a 5-second timeout linked with the caller's token. A timeout yields (-1, empty, null),
        // which StartAsync accepts as a join at index 0, while cancellation of the caller's token
        // propagates.
        try
        {
            using var joinedCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(joinedCts.Token, ct);
            await foreach (var evt in _signaling.Incoming.ReadAllAsync(linked.Token))
            {
                if (evt.EventType == SignalingEvent.Kind.Error)
                    return (-1, new List<PeerInfo>(), evt.Reason);
                if (evt.EventType == SignalingEvent.Kind.Joined)
                    return (evt.PeerIndex ?? 0, evt.Peers ?? new List<PeerInfo>(), null);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // 超时:服务器未返回 joined(视为已进入)
        }
        // Reached after a timeout, or when the channel completes before a Joined or Error event.
        return (-1, new List<PeerInfo>(), null);
    }

    /// <summary>把服务器返回的错误码转成友好的中文提示。</summary>
    internal static string FriendlyError(string? reason) => reason switch
    {
        "name_taken" => "该名字已在房间中使用,请换一个名字",
        "room_full" => "房间人数已满,请稍后再试或换个房间",
        "room_exhausted" => "该房间加入次数已达上限,请让房主重新开一个房间",
        "room_exists" => "该房间名已被使用,请换一个房间名",
        "room_not_found" => "房间不存在,请确认房间名是否正确",
        "wrong_password" => "房间密码错误",
        "empty_password" => "请设置房间密码",
        "banned" => "你已被管理员移出该房间,无法再加入",
        _ => "无法进入房间(" + (reason ?? "未知原因") + ")",
    };

    private void OnSignalingDisconnected(string reason)
    {
        if (_cts.IsCancellationRequested) return; // 用户主动离开房间(DisposeAsync 触发),不重连
        if (_signaling.Evicted) return; // 被移出/房间解散等终止性事件,不重连
        EmitLog("与服务器的连接已断开,正在自动重连...");
        ServerDisconnected?.Invoke(reason);
        _ = ReconnectLoopAsync();
    }

    public bool IsReconnecting { get; private set; }

    /// <summary>
    /// A second call returns while a loop is active, so repeated disconnect notices share one loop;
    /// finally clears the flag on success and on cancellation.
    /// </summary>
    private async Task ReconnectLoopAsync()
    {
        if (IsReconnecting) return;
        IsReconnecting = true;
        try
        {
            // 每 3 秒尝试重连服务器;重连成功后重发本机候选地址
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(3000, _cts.Token);
                    // A false result waits another 3 seconds and tries again; only success or
                    // cancellation leaves the loop.
                    if (await _signaling.ReconnectAsync(_cts.Token))
                    {
                        EmitLog("已重新连接服务器");
                        ServerReconnected?.Invoke();
                        if (_tunnel != null)
                            _tunnel.ResendCandidatesAsync(_cts.Token);
                        return;
                    }
                    EmitLog("重连失败,稍后自动重试...");
                }
                catch (OperationCanceledException) { return; }
            }
        }
        finally
        {
            IsReconnecting = false;
        }
    }

    private void EmitLog(string msg)
    {
        // The time is local; the file always gets the line, and the Log event gets it only when
        // the message has no dev tag.
        var line = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg;
        FileLogger.WriteLine(line);
        if (IsUserVisible(msg))
            Log?.Invoke(line);
    }

    /// <summary>统计广播包转发/接收(采用 LAN 游戏的发现/组队广播时提供依据)。</summary>
    private void CountBroadcast(bool forwarded)
    {
        // The first call made at least 30 seconds after the last report, or after construction,
        // logs and zeroes both counts; for example, 12 forwarded and 5 received produce one
        // summary line.
        if (forwarded) _fwdBroadcast++; else _recvBroadcast++;
        if ((DateTime.UtcNow - _lastBroadcastStatUtc).TotalSeconds < 30) return;
        _lastBroadcastStatUtc = DateTime.UtcNow;
        var f = _fwdBroadcast; _fwdBroadcast = 0;
        var r = _recvBroadcast; _recvBroadcast = 0;
        EmitLog($"[broadcast] 近30秒:转发 {f} 个广播包,接收 {r} 个");
    }

    private static bool IsUserVisible(string msg)
    {
        foreach (var p in DevPrefixes)
            if (msg.StartsWith(p, StringComparison.Ordinal)) return false;
        return true;
    }

    /// <summary>发送聊天消息。</summary>
    public async Task SendChatAsync(string text)
    {
        // Blank text and calls made before StartAsync finishes are ignored; a false send result
        // becomes an exception for the UI.
        if (!IsRunning || string.IsNullOrWhiteSpace(text)) return;
        if (!await _signaling.SendChatAsync(text, _cts.Token))
            throw new InvalidOperationException("未连接到服务器(重连中),消息未能发出");
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelled first so that every loop and OnSignalingDisconnected see cancellation before
        // the signaling client is disposed, which keeps its disconnect from starting a
        // reconnection.
        _cts.Cancel();
        if (_tunnel != null) await _tunnel.DisposeAsync();
        await _signaling.DisposeAsync();
        _adapter?.Dispose();
        // Disposed last, after everything that used its token has been shut down.
        _cts.Dispose();
        IsRunning = false;
    }

    /// <summary>单个对等体的连通性快照(供 UI 展示)。</summary>
    public sealed class PeerStatus
    {
        public string PeerId { get; init; } = "";
        public bool Connected { get; init; }
        public string? ActiveRemote { get; init; }
        public string? VirtualIp { get; init; }
        public long LatencyMs { get; init; } = -1;
        public bool UsingRelay { get; init; }
        public long SentBytes { get; init; }
        public long RecvBytes { get; init; }
    }
}
