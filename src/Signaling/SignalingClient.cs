/*
 * Keeps one WebSocket connection to a signaling server and turns it into typed events. Outgoing
 * calls (join, create room, candidates, connected, ping, chat) each serialize one SignalingMessage
 * as a single text frame, and do nothing but return false when no open socket exists. A background
 * receive loop per connection decodes incoming JSON, maps it through MapEvent and writes
 * SignalingEvent objects to an unbounded channel read via Incoming. Room, peer id and password are
 * stored at join time so ReconnectAsync can repeat the join on a fresh socket. Three volatile
 * flags (_userClosing, _reconnecting, _evicted) decide whether the end of a receive loop raises
 * Disconnected.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace LanTunnel.Signaling;

/// <summary>
/// One network candidate carried in "candidates" messages; Kind is passed through as an unchecked
/// string.
/// </summary>
public sealed class Endpoint
{
    [JsonPropertyName("ip")] public string Ip { get; set; } = "";
    [JsonPropertyName("port")] public int Port { get; set; }
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
}

/// <summary>
/// Single wire shape shared by every message type; because no ignore condition is configured,
/// fields a type doesn't use are serialized as JSON null.
/// </summary>
public sealed class SignalingMessage
{
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("room")] public string? Room { get; set; }
    [JsonPropertyName("peer_id")] public string? PeerId { get; set; }
    [JsonPropertyName("password")] public string? Password { get; set; }
    [JsonPropertyName("peer_index")] public int? PeerIndex { get; set; }
    [JsonPropertyName("from_index")] public int? FromIndex { get; set; }
    [JsonPropertyName("peers")] public List<PeerInfo>? Peers { get; set; }
    [JsonPropertyName("from")] public string? From { get; set; }
    [JsonPropertyName("with")] public string? With { get; set; }
    [JsonPropertyName("endpoints")] public List<Endpoint>? Endpoints { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    [JsonPropertyName("text")] public string? Text { get; set; }
}

public sealed class PeerInfo
{
    [JsonPropertyName("peer_id")] public string PeerId { get; set; } = "";
    [JsonPropertyName("peer_index")] public int PeerIndex { get; set; }
}

/// <summary>
/// Decoded form handed to consumers; which properties are filled depends on EventType, as set in
/// MapEvent.
/// </summary>
public sealed class SignalingEvent
{
    public enum Kind { Joined, PeerJoined, PeerLeft, Candidates, PeerConnected, Chat, Error, Kicked, RoomClosed }
    public Kind EventType { get; init; }
    public string? PeerId { get; init; }
    public int? PeerIndex { get; init; }
    public int? FromIndex { get; init; }
    public string? Room { get; init; }
    public IReadOnlyList<PeerInfo>? Peers { get; init; }
    public IReadOnlyList<Endpoint>? Endpoints { get; init; }
    public string? With { get; init; }
    public string? Reason { get; init; }
    public string? From { get; init; }
    public string? Text { get; init; }
}

public sealed class SignalingClient : IAsyncDisposable
{
    private readonly Uri _serverUri;
    private ClientWebSocket? _ws;
    private Task? _receiveLoop;
    private readonly Channel<SignalingEvent> _incoming =
        Channel.CreateUnbounded<SignalingEvent>();
    private readonly CancellationTokenSource _internalCts = new();
    private string _password = "";
    private volatile bool _userClosing;
    /// <summary>
    /// Suppresses Disconnected while ReconnectAsync aborts the old socket, whose receive loop then
    /// ends with an exception.
    /// </summary>
    private volatile bool _reconnecting;
    /// <summary>
    /// Nothing here resets this flag, so after an eviction no later connection loss raises
    /// Disconnected either.
    /// </summary>
    private volatile bool _evicted;
    public string PeerId { get; private set; } = "";
    public string Room { get; private set; } = "";
    public bool IsConnected => _ws?.State == WebSocketState.Open;
    public bool Evicted => _evicted;
    /// <summary>
    /// Updated only by application-level "pong" messages, not by the protocol keep-alive pongs, and
    /// reset on each connect so a fresh socket does not look stale.
    /// </summary>
    public DateTime LastPongUtc { get; private set; } = DateTime.UtcNow;
    public event Action<string>? Disconnected;

    public ChannelReader<SignalingEvent> Incoming => _incoming.Reader;

    public SignalingClient(string serverUrl)
    {
        _serverUri = new Uri(serverUrl);
    }

    /// <summary>
    /// Credentials are stored before connecting so ReconnectAsync can resend the join; a null
    /// password becomes "". The server's answer arrives later as a Joined or Error event on
    /// Incoming, not from this method.
    /// </summary>
    public async Task JoinAsync(string room, string peerId, string password, CancellationToken ct = default)
    {
        Room = room;
        PeerId = peerId;
        _password = password ?? "";
        await ConnectAsync(ct).ConfigureAwait(false);
        await SendAsync(new SignalingMessage { Type = "join", Room = room, PeerId = peerId, Password = _password }, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Same as JoinAsync but sends "create_room"; a later ReconnectAsync sends "join" with the
    /// stored values instead.
    /// </summary>
    public async Task CreateRoomAsync(string room, string peerId, string password, CancellationToken ct = default)
    {
        Room = room;
        PeerId = peerId;
        _password = password ?? "";
        await ConnectAsync(ct).ConfigureAwait(false);
        await SendAsync(new SignalingMessage { Type = "create_room", Room = room, PeerId = peerId, Password = _password }, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false without touching the socket once DisposeAsync has started, and false when the
    /// new connect or join send throws.
    /// </summary>
    public async Task<bool> ReconnectAsync(CancellationToken ct = default)
    {
        if (_userClosing) return false;
        _reconnecting = true;
        try
        {
            // Aborting the old socket ends its receive loop; _reconnecting is already true, so
            // that loop exits without raising Disconnected.
            CleanupSocket();
            try
            {
                await ConnectAsync(ct).ConfigureAwait(false);
                await SendAsync(new SignalingMessage { Type = "join", Room = Room, PeerId = PeerId, Password = _password }, ct)
                    .ConfigureAwait(false);
                return true;
            }
            catch (Exception)
            {
                // Leaves _ws null so IsConnected is false and every send returns false until a
                // later attempt succeeds.
                CleanupSocket();
                return false;
            }
        }
        finally
        {
            _reconnecting = false;
        }
    }

    /// <summary>
    /// Interrupts any pending receive; the loop treats this as a lost connection and raises
    /// Disconnected unless one of the flags is set.
    /// </summary>
    public void Abort()
    {
        try { _ws?.Abort(); } catch { }
    }

    /// <summary>
    /// _ws is assigned only after the handshake succeeds, and each receive loop gets its own socket
    /// instance, so an old loop never reads from a newer connection. All loops share _internalCts,
    /// which only DisposeAsync cancels.
    /// </summary>
    private async Task ConnectAsync(CancellationToken ct)
    {
        var ws = new ClientWebSocket();
        // Built-in protocol-level WebSocket PING/PONG keeps the connection alive.
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
        await ws.ConnectAsync(_serverUri, ct).ConfigureAwait(false);
        _ws = ws;
        LastPongUtc = DateTime.UtcNow;
        // Overwrites the previous loop task; DisposeAsync awaits only the latest one.
        _receiveLoop = Task.Run(() => ReceiveLoopAsync(ws, _internalCts.Token));
    }

    private void CleanupSocket()
    {
        try { _ws?.Abort(); } catch { }
        _ws = null;
    }

    public Task<bool> SendCandidatesAsync(IEnumerable<Endpoint> endpoints, CancellationToken ct = default)
        => SendAsync(new SignalingMessage
        {
            Type = "candidates",
            Endpoints = endpoints.ToList()
        }, ct);

    public Task<bool> NotifyConnectedAsync(string withPeerId, CancellationToken ct = default)
        => SendAsync(new SignalingMessage { Type = "connected", With = withPeerId }, ct);

    public Task<bool> PingAsync(CancellationToken ct = default)
        => SendAsync(new SignalingMessage { Type = "ping" }, ct);

    public Task<bool> SendChatAsync(string text, CancellationToken ct = default)
        => SendAsync(new SignalingMessage { Type = "chat", Text = text }, ct);

    /// <summary>
    /// Reads _ws once into a local so a concurrent CleanupSocket nulling the field cannot change
    /// the socket between the state check and the send.
    /// </summary>
    private async Task<bool> SendAsync(SignalingMessage msg, CancellationToken ct)
    {
        var ws = _ws;
        if (ws == null || ws.State != WebSocketState.Open)
            return false;
        var buf = JsonSerializer.SerializeToUtf8Bytes(msg);
        await ws.SendAsync(buf, WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Accumulates frames until EndOfMessage; with an 8 KB buffer a 20 KB message needs at least
    /// three reads before it is parsed.
    /// </summary>
    private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[8 * 1024];
        var sb = new StringBuilder();
        // 解码器保留跨块/跨帧被截断的多字节字符,直到下一块补齐
        var decoder = Encoding.UTF8.GetDecoder();
        // Sized to the maximum chars 8 KB of UTF-8 can produce, so one GetChars call never
        // overflows it.
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        string reason = "连接关闭";
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var result = await ws.ReceiveAsync(buffer, ct).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    reason = "服务器关闭连接";
                    break;
                }
                // Flushing only at the end of a message keeps a character split across reads
                // pending, while a message's last bytes are never carried into the next one.
                sb.Append(chars, 0, decoder.GetChars(buffer, 0, result.Count, chars, 0, flush: result.EndOfMessage));
                if (!result.EndOfMessage) continue;

                var json = sb.ToString();
                sb.Clear();
                try
                {
                    var msg = JsonSerializer.Deserialize<SignalingMessage>(json);
                    if (msg == null) continue;

                    // Pongs only refresh the timestamp and never reach the event channel.
                    if (msg.Type == "pong")
                    {
                        LastPongUtc = DateTime.UtcNow;
                        continue;
                    }

                    // "kicked" / "room_closed" / a "banned" error mean the server has ended our
                    // session; mark the client as evicted so no Disconnected event is raised.
                    if (msg.Type == "kicked" || msg.Type == "room_closed"
                        || (msg.Type == "error" && msg.Reason == "banned"))
                    {
                        // Set before the event is written, so a consumer seeing Kicked or
                        // RoomClosed already finds Evicted true.
                        _evicted = true;
                    }

                    var evt = MapEvent(msg);
                    // Other "error" reasons still become Error events but do not evict; unknown
                    // types map to null and are dropped.
                    if (evt != null) await _incoming.Writer.WriteAsync(evt, ct);
                }
                catch (JsonException ex)
                {
                    Services.FileLogger.WriteLine($"[signaling] bad json: {ex.Message}: {json}");
                }
            }
        }
        catch (OperationCanceledException)
        {
            if (ct.IsCancellationRequested) return; // 否则是 Abort() 打断了接收,按断线处理
        }
        catch (WebSocketException ex)
        {
            reason = ex.Message;
            Services.FileLogger.WriteLine($"[signaling] socket closed: {ex.Message}");
        }
        catch (ObjectDisposedException)
        {
            reason = "连接已释放";
        }
        // The reason stays at its default when the loop ends without a close frame or socket
        // error.
        if (!_userClosing && !_reconnecting && !_evicted)
            Disconnected?.Invoke(reason);
    }

    /// <summary>
    /// Missing peer and endpoint lists become empty lists; for "peer_connected" the sender's From
    /// is exposed as PeerId.
    /// </summary>
    private SignalingEvent? MapEvent(SignalingMessage m) => m.Type switch
    {
        "joined" => new SignalingEvent
        {
            EventType = SignalingEvent.Kind.Joined,
            Room = m.Room,
            PeerId = m.PeerId,
            PeerIndex = m.PeerIndex,
            Peers = m.Peers ?? new List<PeerInfo>()
        },
        "peer_joined" => new SignalingEvent { EventType = SignalingEvent.Kind.PeerJoined, PeerId = m.PeerId, FromIndex = m.FromIndex },
        "peer_left" => new SignalingEvent { EventType = SignalingEvent.Kind.PeerLeft, PeerId = m.PeerId },
        "candidates" => new SignalingEvent
        {
            EventType = SignalingEvent.Kind.Candidates,
            From = m.From,
            FromIndex = m.FromIndex,
            Endpoints = m.Endpoints ?? new List<Endpoint>()
        },
        "peer_connected" => new SignalingEvent { EventType = SignalingEvent.Kind.PeerConnected, PeerId = m.From, With = m.With },
        "chat" => new SignalingEvent { EventType = SignalingEvent.Kind.Chat, From = m.From, Text = m.Text },
        "error" => new SignalingEvent { EventType = SignalingEvent.Kind.Error, Reason = m.Reason },
        "kicked" => new SignalingEvent { EventType = SignalingEvent.Kind.Kicked },
        "room_closed" => new SignalingEvent { EventType = SignalingEvent.Kind.RoomClosed },
        _ => null
    };

    /// <summary>
    /// Sets _userClosing first so the ending receive loop raises no Disconnected; the close
    /// handshake is given at most 2 seconds.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _userClosing = true;
        if (_ws != null)
        {
            try
            {
                if (_ws.State == WebSocketState.Open)
                {
                    using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", closeCts.Token);
                }
            }
            catch { }
            // Disposed even when the close handshake failed or timed out.
            _ws.Dispose();
        }
        // 先完成关闭握手再取消接收:取消挂起的接收会中止套接字,关闭帧就发不出去了
        _internalCts.Cancel();
        if (_receiveLoop != null)
        {
            try { await _receiveLoop; } catch { }
        }
        // Completing the writer lets a reader of Incoming finish once the buffered events are
        // drained.
        _incoming.Writer.TryComplete();
        _internalCts.Dispose();
    }
}
