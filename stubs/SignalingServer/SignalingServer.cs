// 替身(stand-in):LanTunnel 信令服务器的最小可用替代品,见 Program.cs 顶部说明。
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanTunnel.Stubs;

public sealed class SignalingServer
{
    /// <summary>每个房间同时在线的成员上限。</summary>
    public const int MaxMembers = 8;
    /// <summary>序号 0..253 对应 10.7.0.1..10.7.0.254;序号不复用,超过即耗尽。</summary>
    public const int MaxIndex = 253;

    /// <summary>一条连接;加入房间后才有名字与序号。</summary>
    private sealed class Member(WebSocket ws)
    {
        public string PeerId { get; set; } = "";
        public int Index { get; set; } = -1;
        public WebSocket Ws { get; } = ws;
        public SemaphoreSlim SendLock { get; } = new(1, 1);
    }

    private sealed class Room(string password)
    {
        public string Password { get; } = password;
        public Dictionary<string, int> Indexes { get; } = new();
        public HashSet<string> Banned { get; } = new();
        public Dictionary<string, Member> Members { get; } = new();
    }

    private readonly object _lock = new();
    private readonly Dictionary<string, Room> _rooms = new();
    private readonly HashSet<Member> _connections = new();
    private WebApplication? _app;

    public async Task StartAsync(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        _app = builder.Build();
        _app.UseWebSockets();
        _app.Run(async ctx =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            await ServeAsync(ws);
        });
        await _app.StartAsync();
    }

    public Task WaitForShutdownAsync() => _app!.WaitForShutdownAsync();

    /// <summary>停止服务器:断开所有连接(客户端看到的是服务器掉线)。</summary>
    public async Task StopAsync()
    {
        lock (_lock)
            foreach (var m in _connections) m.Ws.Abort();
        await _app!.StopAsync();
        await _app.DisposeAsync();
    }

    /// <summary>管理命令:kick ROOM PEER(踢出并封禁该名字)、close ROOM(解散房间)。</summary>
    public string Command(string line)
    {
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        List<Member> targets;
        string message;
        lock (_lock)
        {
            if (parts is ["kick", var room, var peer] && _rooms.TryGetValue(room, out var r)
                && r.Members.Remove(peer, out var kicked))
            {
                r.Banned.Add(peer);
                targets = [kicked];
                message = "kicked";
                Broadcast(r, null, new JsonObject { ["type"] = "peer_left", ["peer_id"] = peer });
            }
            else if (parts is ["close", var closing] && _rooms.Remove(closing, out var c))
            {
                targets = c.Members.Values.ToList();
                c.Members.Clear();
                message = "room_closed";
            }
            else return "unknown command or target: " + line;
        }
        foreach (var m in targets)
            _ = Task.Run(async () =>
            {
                await SendAsync(m, new JsonObject { ["type"] = message });
                await m.SendLock.WaitAsync();
                try { await m.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, message, CancellationToken.None); }
                catch { m.Ws.Abort(); }
            });
        return "ok";
    }

    private async Task ServeAsync(WebSocket ws)
    {
        var me = new Member(ws);
        Room? room = null;
        lock (_lock) _connections.Add(me);
        var buf = new byte[64 * 1024];
        try
        {
            while (true)
            {
                var sb = new StringBuilder();
                WebSocketReceiveResult res;
                do
                {
                    res = await ws.ReceiveAsync(buf, CancellationToken.None);
                    if (res.MessageType == WebSocketMessageType.Close) return;
                    sb.Append(Encoding.UTF8.GetString(buf, 0, res.Count));
                } while (!res.EndOfMessage);

                var msg = JsonNode.Parse(sb.ToString())!.AsObject();
                var type = (string?)msg["type"];
                if (type is "create_room" or "join" && room == null) room = Join(type, msg, me);
                else if (type == "ping") await SendAsync(me, new JsonObject { ["type"] = "pong" });
                if (room == null) continue;
                JsonObject? fwd = type switch
                {
                    "candidates" => new() { ["type"] = "candidates", ["from"] = me.PeerId, ["from_index"] = me.Index, ["endpoints"] = msg["endpoints"]?.DeepClone() },
                    "connected" => new() { ["type"] = "peer_connected", ["from"] = me.PeerId, ["with"] = msg["with"]?.DeepClone() },
                    "chat" => new() { ["type"] = "chat", ["from"] = me.PeerId, ["text"] = msg["text"]?.DeepClone() },
                    _ => null,
                };
                // 被踢出或房间已解散后,这条连接不再转发
                lock (_lock)
                    if (fwd != null && room.Members.GetValueOrDefault(me.PeerId) == me) Broadcast(room, me, fwd);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or JsonException or InvalidOperationException) { }
        finally
        {
            lock (_lock)
            {
                _connections.Remove(me);
                if (room != null && room.Members.TryGetValue(me.PeerId, out var live) && live == me)
                {
                    room.Members.Remove(me.PeerId);
                    Broadcast(room, null, new JsonObject { ["type"] = "peer_left", ["peer_id"] = me.PeerId });
                }
            }
        }
    }

    /// <summary>处理 create_room / join,回复在锁内发出(先于之后的任何转发);成功时返回所进的房间。</summary>
    private Room? Join(string type, JsonObject msg, Member me)
    {
        var roomName = (string?)msg["room"] ?? "";
        var peerId = (string?)msg["peer_id"] ?? "";
        var password = (string?)msg["password"] ?? "";
        Room? Error(string reason)
        {
            _ = SendAsync(me, new JsonObject { ["type"] = "error", ["reason"] = reason });
            return null;
        }
        lock (_lock)
        {
            _rooms.TryGetValue(roomName, out var room);
            if (type == "create_room")
            {
                if (room != null) return Error("room_exists");
                if (password.Length == 0) return Error("empty_password");
                _rooms[roomName] = room = new Room(password);
            }
            else if (room == null) return Error("room_not_found");
            else if (room.Password != password) return Error("wrong_password");
            else if (room.Banned.Contains(peerId)) return Error("banned");
            else if (room.Members.ContainsKey(peerId)) return Error("name_taken");
            else if (room.Members.Count >= MaxMembers) return Error("room_full");

            // 重新加入的名字取回原序号,保持虚拟 IP 不变
            if (!room.Indexes.TryGetValue(peerId, out var index))
            {
                index = room.Indexes.Count;
                if (index > MaxIndex) return Error("room_exhausted");
                room.Indexes[peerId] = index;
            }
            var peers = new JsonArray(room.Members.Values
                .Select(m => (JsonNode)new JsonObject { ["peer_id"] = m.PeerId, ["peer_index"] = m.Index }).ToArray());
            (me.PeerId, me.Index) = (peerId, index);
            _ = SendAsync(me, new JsonObject { ["type"] = "joined", ["room"] = roomName, ["peer_id"] = peerId, ["peer_index"] = index, ["peers"] = peers });
            Broadcast(room, null, new JsonObject { ["type"] = "peer_joined", ["peer_id"] = peerId, ["from_index"] = index });
            room.Members[peerId] = me;
            return room;
        }
    }

    /// <summary>发给房间内除 except 外的所有成员(调用方持有 _lock;发送在后台进行)。</summary>
    private static void Broadcast(Room room, Member? except, JsonObject msg)
    {
        foreach (var m in room.Members.Values)
            if (m != except) _ = SendAsync(m, msg.DeepClone().AsObject());
    }

    private static async Task SendAsync(Member m, JsonObject msg)
    {
        var bytes = Encoding.UTF8.GetBytes(msg.ToJsonString());
        await m.SendLock.WaitAsync();
        try { await m.Ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        catch { }
        finally { m.SendLock.Release(); }
    }
}
