// TURN relay client implementing RFC 5766 (Allocate / CreatePermission /
// ChannelBind / Send / Data indications) on top of a raw UDP socket.
//
// What this client implements:
//   1. Allocate transaction with MESSAGE-INTEGRITY using long-term
//      credentials (RFC 5389 §10.2) — exchanges USERNAME/REALM/NONCE.
//   2. RelayedAddress extraction (returns the relayed transport address so
//      the caller can publish it on the signaling path).
//   3. CreatePermission so the Alloc accepts traffic to/from a given peer.
//   4. ChannelBind to a 16384..32767 channel number for fixed-overhead
//      framing (no STUN attributes per datagram, just 4 bytes of channel
//      header + payload — same as ChannelData).
//   5. Send / Refresh / Data-indication parsing.

using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Buffers.Binary;
 
namespace LanTunnel.Turn;

/// <summary>
/// One UDP socket carries both STUN transactions and relayed data; before allocation replies are
/// read directly, after it only the receive loop reads the socket.
/// </summary>
public sealed class TurnClient : IAsyncDisposable
{
    private readonly UdpClient _udp;
    private readonly IPEndPoint _server;
    private readonly string _username;
    private readonly string _password;
    private readonly string _realm;
    private byte[]? _keyBytes;
    private byte[]? _serverNonce;
    private Task? _recvLoop;

    public IPEndPoint? RelayedAddress { get; private set; }
    public event Action<IPEndPoint, ReadOnlyMemory<byte>>? OnDataReceived;
    public event Action<string>? Log;

    public bool IsAllocated { get; private set; }

    private string _serverRealm = "";
    /// <summary>
    /// Sequential numbers are never reused or wrapped, so after 16384 binds the cast yields values
    /// outside the channel range.
    /// </summary>
    private uint _nextChannel = 0x4000; // Valid channel: 0x4000-0x7FFF (RFC 5766)

    public TurnClient(string serverHost, int serverPort, string username, string password, string realm)
    {
        // Port 0 lets the OS choose a local port; the server sees this socket as the client's
        // transport address for the allocation.
        _udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        // IPAddress.Parse accepts only a literal address, so a host name throws here.
        _server = new IPEndPoint(IPAddress.Parse(serverHost), serverPort);
        _username = username;
        _password = password;
        _realm = realm;
    }

    /// <summary>
    /// Performs RFC 5766 §6.1 Allocate with the long-term credential mechanism
    /// (RFC 5389 §10.2).  Two round-trips: the first one is unauthenticated
    /// and elicits a 401 with the server's realm and nonce, then we send a
    /// second Allocate with USERNAME/REALM/NONCE/MESSAGE-INTEGRITY.  On
    /// success returns the relayed transport address.
    /// </summary>
    public async Task<IPEndPoint?> AllocateAsync(CancellationToken ct = default)
    {
        // Step 1: unauthenticated Allocate → expect 401 with nonce
        var txnId = new byte[12];
        RandomNumberGenerator.Fill(txnId);
        var req = BuildStunMessage(0x0003, txnId, new List<(ushort type, byte[] value)>
        {
            (0x0019, new byte[] { 0x11, 0x00, 0x00, 0x00 }) // REQUESTED-TRANSPORT = UDP
        });
        await _udp.SendAsync(req, req.Length, _server).ConfigureAwait(false);

        // Still pre-allocation here, so the reply is read straight from the socket.
        var resp = await ReceiveWithRetryAsync(_udp, txnId, ct, timeoutMs: 5000).ConfigureAwait(false);
        if (resp is null)
        {
            Log?.Invoke("[turn] ALLOCATE 无响应(检查 VPS 的 UDP 3478 是否放行、coturn 是否运行)");
            return null;
        }

        var msgType = ParseMessageType(resp);
        // 0x0103 is Allocate success; 0x0113 below is Allocate error.
        if (msgType == 0x0103)
        {
            // Allocate success — no auth needed (shouldn't normally happen
            // with coturn long-term creds, but handle it).
            return FinishAllocate(resp);
        }

        if (msgType != 0x0113)
        {
            Log?.Invoke($"[turn] ALLOCATE 返回未知消息类型 0x{msgType:X4}");
            return null;
        }

        // Expect 401 Unauthorized with REALM and NONCE.
        var (code, reason) = ParseErrorCode(resp);
        if (code != 401)
        {
            Log?.Invoke($"[turn] ALLOCATE 被拒绝: {code} {reason}(检查 coturn 配置:lt-cred-mech / user / realm)");
            return null;
        }

        var nonce = ParseAttribute(resp, 0x0015);
        var realmAttr = ParseAttribute(resp, 0x0014);
        if (nonce is null || realmAttr is null)
        {
            Log?.Invoke("[turn] 401 响应中缺少 NONCE 或 REALM");
            return null;
        }
        // Nonce and realm from the challenge must be stored before BuildAuthMessage, which reads
        // both and the key.
        _serverNonce = nonce;
        _serverRealm = Encoding.UTF8.GetString(realmAttr);

        // key = MD5(username ":" realm ":" password)
        var keyInput = $"{_username}:{_serverRealm}:{_password}";
        // Long-term key uses the realm the server returned, not the configured _realm, so a
        // mismatched setting still authenticates.
        _keyBytes = MD5.HashData(Encoding.UTF8.GetBytes(keyInput));

        Log?.Invoke("[turn] 服务器 realm=" + _serverRealm + ",已计算认证密钥");

        // Step 2: authenticated Allocate with USERNAME, REALM, NONCE, MESSAGE-INTEGRITY
        txnId = new byte[12];
        RandomNumberGenerator.Fill(txnId);
        req = BuildAuthMessage(0x0003, txnId, new List<(ushort type, byte[] value)>
        {
            (0x0019, new byte[] { 0x11, 0x00, 0x00, 0x00 }) // REQUESTED-TRANSPORT = UDP
        });
        await _udp.SendAsync(req, req.Length, _server).ConfigureAwait(false);

        resp = await ReceiveWithRetryAsync(_udp, txnId, ct, timeoutMs: 5000).ConfigureAwait(false);
        if (resp is null)
        {
            Log?.Invoke("[turn] 带认证的 ALLOCATE 无响应");
            return null;
        }

        msgType = ParseMessageType(resp);
        if (msgType != 0x0103)
        {
            (code, reason) = ParseErrorCode(resp);
            Log?.Invoke($"[turn] ALLOCATE 认证失败: {code} {reason}(检查用户名/密码是否正确,realm={_serverRealm})");
            return null;
        }

        return FinishAllocate(resp);
    }

    /// <summary>
    /// Success responses may carry a fresh nonce or realm; later authenticated requests use
    /// whatever is stored here.
    /// </summary>
    private IPEndPoint? FinishAllocate(byte[] resp)
    {
        // Check for updated nonce from server
        var respNonce = ParseAttribute(resp, 0x0015);
        if (respNonce is not null)
        {
            _serverNonce = respNonce;
            Log?.Invoke("[turn] 从 ALLOCATE 成功响应更新 NONCE");
        }
        // Also pick up realm in case it wasn't present in the 401
        var respRealm = ParseAttribute(resp, 0x0014);
        if (respRealm is not null)
        {
            var r = Encoding.UTF8.GetString(respRealm);
            // Recomputing the key only on change keeps MESSAGE-INTEGRITY valid for the realm the
            // server now expects.
            if (r != _serverRealm)
            {
                _serverRealm = r;
                // Re-key with the server's canonical realm
                var keyInput = $"{_username}:{_serverRealm}:{_password}";
                _keyBytes = MD5.HashData(Encoding.UTF8.GetBytes(keyInput));
            }
        }

        RelayedAddress = ParseRelayedAddress(resp);
        if (RelayedAddress is not null)
        {
            // IsAllocated must flip before the loops start, because ReceiveWithRetryAsync switches
            // to the per-transaction entries once it is true.
            IsAllocated = true;
            // Start receive loop AFTER allocation (avoid racing the blocking
            // ReceiveWithRetryAsync that's still collecting the Allocate response)
            _recvLoop = Task.Run(() => RecvLoopAsync(_cts.Token));
            // Start refresh loop so the allocation doesn't expire at 600s.
            // Without refresh, the TURN relay silently stops forwarding after
            // 10 minutes and the VPN connection breaks on both sides.
            Task.Run(() => RefreshLoopAsync(_cts.Token));
        }

        return RelayedAddress;
    }

    /// <summary>
    /// Sends CreatePermission so the server allows incoming traffic from
    /// <paramref name="peer"/>.  Must be called before ChannelBind or the
    /// channel will silently drop traffic.
    /// </summary>
    public async Task<bool> CreatePermissionAsync(IPEndPoint peer, CancellationToken ct = default)
    {
        // Without an allocation there is no key or nonce to sign with.
        if (!IsAllocated) return false;

        Log?.Invoke($"[turn] CreatePermission: 对端 relay 地址 {peer}");

        var resp = await SendAuthRequestAsync(0x0008, new List<(ushort type, byte[] value)>
        {
            (0x0012, EncodeXorPeerAddress(peer)) // XOR-PEER-ADDRESS
        }, ct).ConfigureAwait(false);
        if (resp is null) { Log?.Invoke("[turn] CreatePermission 无响应(超时)"); return false; }
        var msgType = ParseMessageType(resp);
        // 0x0108 is CreatePermission success; anything else, including an empty buffer, goes
        // through ParseErrorCode.
        if (msgType == 0x0108)
        {
            Log?.Invoke($"[turn] CreatePermission 成功: {peer}");
            return true;
        }
        var code = ParseErrorCode(resp);
        Log?.Invoke($"[turn] CreatePermission 失败: {code.code} {code.reason} (peer={peer},如果 403 检查 coturn 是否开了 no-loopback-peers)");
        return false;
    }

    /// <summary>
    /// Written by bind and read by the receive loop and concurrent sends on other threads, so these
    /// maps are concurrent dictionaries.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<IPEndPoint, ushort> _peerToChannel = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<ushort, IPEndPoint> _channelToPeer = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<IPEndPoint, DateTime> _bindCooldown = new();
    private readonly CancellationTokenSource _cts = new();
    // STUN responses after allocation, keyed by transaction id.  The recv loop completes the
    // entry of each response and ReceiveWithRetryAsync awaits its own when IsAllocated is true,
    // whichever of the two comes first.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, TaskCompletionSource<byte[]>> _stunResponses = new();

    private TaskCompletionSource<byte[]> StunResponse(string txnKey)
        => _stunResponses.GetOrAdd(txnKey, _ => new(TaskCreationOptions.RunContinuationsAsynchronously));

    /// <summary>
    /// Performs ChannelBind so we can exchange framed data with
    /// <paramref name="peer"/> at low overhead.  The peer does not need to
    /// run a TURN client — once bound, raw UDP traffic from that peer (their
    /// own TURN client, or any UDP source) is relayed via the channel.
    /// </summary>
    public async Task<bool> ChannelBindAsync(IPEndPoint peer, CancellationToken ct = default, bool renew = false)
    {
        if (!IsAllocated) return false;
        // Already-bound peers return at once without a new transaction, unless the refresh loop
        // renews their binding.
        if (_peerToChannel.TryGetValue(peer, out var boundChannel) && !renew) return true;

        // Assign sequential channel numbers per RFC 5766 (0x4000-0x7FFF range); a renewal keeps its
        // number.  Binds to different peers run concurrently, so the number is taken atomically, and
        // it is consumed even if the bind fails, so failures also use up channel numbers.
        var channel = boundChannel != 0 ? boundChannel : (ushort)(Interlocked.Increment(ref _nextChannel) - 1);

        var channelAttr = new byte[4];
        BinaryPrimitives.WriteUInt16BigEndian(channelAttr, channel);

        var resp = await SendAuthRequestAsync(0x0009, new List<(ushort type, byte[] value)>
        {
            (0x000C, channelAttr),
            (0x0012, EncodeXorPeerAddress(peer))
        }, ct).ConfigureAwait(false);
        // 0x0109 is ChannelBind success; the maps are filled only after the server accepts, so the
        // receive loop never maps an unconfirmed channel.
        if (resp is not null && ParseMessageType(resp) == 0x0109)
        {
            _peerToChannel[peer] = channel;
            _channelToPeer[channel] = peer;
            // Clear cooldown on success so stale cooldown from an earlier
            // failure doesn't block future sends.
            _bindCooldown.TryRemove(peer, out _);
            return true;
        }

        // A timeout passes an empty array, which yields code 0 and an empty reason.
        var (code, reason) = ParseErrorCode(resp ?? Array.Empty<byte>());
        Log?.Invoke($"[turn] ChannelBind 失败: {code} {reason}");
        return false;
    }

    /// <summary>
    /// Sends a payload to <paramref name="peer"/> through TURN's
    /// ChannelData framing.  Binds a channel lazily on the first send
    /// and backs off for a while if binding fails.
    /// </summary>
    public async Task SendToPeerAsync(IPEndPoint peer, ReadOnlyMemory<byte> data, CancellationToken ct = default)
    {
        // Two concurrent first sends to the same peer can both start a bind and take two channel
        // numbers.
        if (!_peerToChannel.TryGetValue(peer, out var channel))
        {
            // Skip if we recently failed for this peer (avoid hammering)
            if (_bindCooldown.TryGetValue(peer, out var cooldown) && DateTime.UtcNow < cooldown)
                return;
            // Lazy ChannelBind on first send
            if (!await ChannelBindAsync(peer, ct).ConfigureAwait(false))
            {
                // 15s back-off means packets to that peer are silently dropped until it expires.
                _bindCooldown[peer] = DateTime.UtcNow.AddSeconds(15); // Wait 15s before retrying
                return;
            }
            channel = _peerToChannel[peer];
        }
        // ChannelData: [chan(2)][len(2)][payload]
        var packet = new byte[4 + data.Length];
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(0, 2), channel);
        // Payload length is cast to 16 bits, so payloads over 65535 bytes get a wrong length
        // field.
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2, 2), (ushort)data.Length);
        data.Span.CopyTo(packet.AsSpan(4));
        await _udp.SendAsync(packet, packet.Length, _server).ConfigureAwait(false);
    }

    //  Background receive loop: splits ChannelData vs STUN messages.
    //  ChannelData (first byte 0x40-0x7f) goes straight to OnDataReceived
    //  so callers don't have to parse framing.  Data Indications are unpacked
    //  to OnDataReceived too; all other STUN responses complete their
    //  transaction's entry so Allocate / CreatePermission / ChannelBind /
    //  Refresh can still parse them.
    private async Task RecvLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                UdpReceiveResult result;
                // Windows reports an ICMP unreachable for an earlier send as a reset on the next
                // receive; it ends only that receive, not the loop.
                try { result = await _udp.ReceiveAsync(ct).ConfigureAwait(false); }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset
                                              || e.SocketErrorCode == SocketError.ConnectionAborted) { continue; }
                // Relayed traffic and STUN responses only ever arrive from the TURN server.
                if (!result.RemoteEndPoint.Equals(_server)) continue;
                var buf = result.Buffer;
                // Four bytes is the smallest ChannelData header; shorter datagrams cannot be
                // either form.
                if (buf.Length < 4) continue;

                var first = buf[0];
                // Top two bits 01 mark ChannelData (0x40-0x7F); STUN messages always start with
                // 00.
                if ((first & 0xC0) == 0x40)
                {
                    // ChannelData: [chan(2)][len(2)][payload] — fast path, skip parsing entirely
                    var chan = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(0, 2));
                    var len = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(2, 2));
                    // Truncated frames and unknown channels are dropped; e.g. len 100 needs at
                    // least 104 bytes.
                    if (buf.Length >= 4 + len && _channelToPeer.TryGetValue(chan, out var peer))
                    {
                        OnDataReceived?.Invoke(peer, buf.AsMemory(4, len));
                    }
                }
                else
                {
                    var msgType = ParseMessageType(buf);
                    if (msgType == 0x0017)
                    {
                        // Data Indication — normal relay mode (XOR-PEER-ADDRESS + DATA).
                        // The fallback path: when server can't send peer→client ChannelData
                        // (no permission / no channel state), it uses Data Indication instead.
                        var peerAddr = ParseXorPeerAddressAttr(buf) ?? result.RemoteEndPoint;
                        var data = ParseAttribute(buf, 0x0013);
                        if (data is not null)
                            OnDataReceived?.Invoke(peerAddr, data);
                    }
                    else
                    {
                        // Everything else (STUN response for Allocate/CreatePermission/ChannelBind/Refresh)
                        // completes the entry of its transaction id, which ReceiveWithRetryAsync awaits.
                        if (buf.Length >= 20) StunResponse(Convert.ToHexString(buf, 8, 12)).TrySetResult(buf);
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log?.Invoke($"[turn] 接收循环异常退出: {ex.Message}"); }
    }

    private async Task RefreshLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Refreshing every 4 minutes stays inside the 600s lifetime requested below and the
                // server's fixed 300s permission lifetime.
                await Task.Delay(TimeSpan.FromMinutes(4), ct).ConfigureAwait(false);
                var lifetimeVal = new byte[4];
                BinaryPrimitives.WriteUInt32BigEndian(lifetimeVal, 600); // 10 min
                var resp = await SendAuthRequestAsync(0x0004, new List<(ushort type, byte[] value)>
                {
                    (0x000D, lifetimeVal) // LIFETIME = 600
                }, ct).ConfigureAwait(false);
                // Only an explicit 0x0114 error is logged; a timeout is ignored and retried next
                // cycle.
                if (resp is not null && ParseMessageType(resp) == 0x0114)
                {
                    var err = ParseErrorCode(resp);
                    Log?.Invoke($"[turn] Refresh 失败: {err.code} {err.reason}(中继可能在几分钟后失效)");
                }
                // Channel bindings (600s) and their peers' permissions (300s) expire on their own;
                // binding a channel again refreshes both (RFC 5766 §11).
                foreach (var peer in _peerToChannel.Keys)
                    await ChannelBindAsync(peer, ct, renew: true).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    // ---- low-level helpers ----

    private byte[] BuildStunMessage(ushort msgType, byte[] txnId, List<(ushort type, byte[] value)>? attrs = null)
    {
        // Each attribute is 4 header bytes plus value padded to a multiple of 4; e.g. a 5-byte
        // value takes 4+5+3 = 12.
        var attrLen = attrs?.Sum(a => 4 + a.value.Length + ((4 - a.value.Length % 4) % 4)) ?? 0;
        var pkt = new byte[20 + attrLen];
        BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(0, 2), msgType);
        BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(2, 2), (ushort)attrLen);
        BinaryPrimitives.WriteUInt32BigEndian(pkt.AsSpan(4, 4), 0x2112A442); // magic cookie
        txnId.CopyTo(pkt.AsSpan(8, 12));

        if (attrs is not null)
        {
            var off = 20;
            foreach (var (type, value) in attrs)
            {
                BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(off, 2), type);
                // The length field holds the unpadded value length; padding bytes stay zero from
                // the array allocation.
                BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(off + 2, 2), (ushort)value.Length);
                value.CopyTo(pkt.AsSpan(off + 4));
                off += 4 + value.Length + ((4 - value.Length % 4) % 4);
            }
        }
        return pkt;
    }

    /// <summary>
    /// Builds a STUN message and appends MESSAGE-INTEGRITY using the long-term
    /// credential key (RFC 5389 §10.2).  Expects _username, _serverRealm,
    /// and _serverNonce to be already populated from the 401 challenge.
    /// </summary>
    private byte[] BuildAuthMessage(ushort msgType, byte[] txnId,
        List<(ushort type, byte[] value)>? extraAttrs = null)
    {
        // Build attribute list: RFC 5389 §10.2 requires that when
        // MESSAGE-INTEGRITY is present, USERNAME, REALM, and NONCE must
        // also be included.
        var attrs = new List<(ushort type, byte[] value)>();

        // USERNAME (0x0006)
        attrs.Add((0x0006, Encoding.UTF8.GetBytes(_username)));
        // REALM (0x0014) — required with MESSAGE-INTEGRITY
        attrs.Add((0x0014, Encoding.UTF8.GetBytes(_serverRealm)));
        // NONCE (0x0015) — required by the server
        attrs.Add((0x0015, _serverNonce!));

        if (extraAttrs is not null)
            attrs.AddRange(extraAttrs);

        // Placeholder MESSAGE-INTEGRITY (20 zero bytes)
        attrs.Add((0x0008, new byte[20]));

        // Build the message without MESSAGE-INTEGRITY value — we need bytes
        // up to (but not including) the MI attribute for the HMAC input.
        var msg = BuildStunMessage(msgType, txnId, attrs);

        // Message length field covers everything after the 20-byte header,
        // which includes USERNAME + REALM + NONCE + other attrs + MI.
        // The MI HMAC calculation uses the full message length including MI
        // header but up to but not including MI value bytes.
        var integrityLen = msg.Length - 24; // exclude MI 2-byte type + 2-byte len + 20-byte value
        var hash = HMACSHA1.HashData(_keyBytes!, msg.AsSpan(0, integrityLen));

        // Write HMAC into MESSAGE-INTEGRITY value bytes
        Array.Copy(hash, 0, msg, integrityLen + 4, 20);
        return msg;
    }

    private byte[] EncodeXorPeerAddress(IPEndPoint ep)
    {
        var addr = new byte[8];
        addr[0] = 0x00;
        addr[1] = 0x01; // IPv4
        // XOR port with first 16 bits of magic cookie (0x2112A442) per RFC 5389
        var xorPort = (ushort)(ep.Port ^ 0x2112);
        BinaryPrimitives.WriteUInt16BigEndian(addr.AsSpan(2, 2), xorPort);
        // Only IPv4 is encoded; an IPv6 address would be truncated to its first 4 bytes.
        var ipBytes = ep.Address.GetAddressBytes();
        var cookie = new byte[] { 0x21, 0x12, 0xA4, 0x42 };
        for (int i = 0; i < 4; i++)
            addr[4 + i] = (byte)(ipBytes[i] ^ cookie[i]);
        return addr;
    }

    private async Task<byte[]?> ReceiveWithRetryAsync(UdpClient udp, byte[] txnId, CancellationToken ct,
        int timeoutMs = 5000)
    {
        // TickCount64 is monotonic, so clock changes do not stretch the deadline.
        var deadline = Environment.TickCount64 + timeoutMs;
        if (!IsAllocated)
        {
            // Pre-allocation: RecvLoop isn't running yet, so use the UdpClient directly.
            while (true)
            {
                var remaining = (int)(deadline - Environment.TickCount64);
                if (remaining <= 0) return null;
                using var cts = new CancellationTokenSource(remaining);
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, ct);
                try
                {
                    var r = await udp.ReceiveAsync(linked.Token).ConfigureAwait(false);
                    // Replies are matched by source and transaction id; stray datagrams are
                    // dropped while waiting.
                    if (r.RemoteEndPoint.Equals(_server) && TxnMatches(r.Buffer, txnId))
                        return r.Buffer;
                }
                catch { return null; }
            }
        }
        // Post-allocation: RecvLoop is the one calling udp.ReceiveAsync, so we
        // cannot compete for UDP datagrams.  Await this transaction's own entry,
        // completed by RecvLoopAsync, so concurrent transactions never take each
        // other's answers.
        var key = Convert.ToHexString(txnId);
        try { return await StunResponse(key).Task.WaitAsync(TimeSpan.FromMilliseconds(timeoutMs), ct).ConfigureAwait(false); }
        catch { return null; }
        finally { _stunResponses.TryRemove(key, out _); }
    }

    /// <summary>
    /// Sends an authenticated request after allocation and returns its reply, or null on timeout.
    /// A 438 Stale Nonce reply carries the server's new nonce: it is stored and the request sent
    /// once more, signed with it.
    /// </summary>
    private async Task<byte[]?> SendAuthRequestAsync(ushort msgType, List<(ushort type, byte[] value)> attrs,
        CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            var txnId = new byte[12];
            RandomNumberGenerator.Fill(txnId);
            var req = BuildAuthMessage(msgType, txnId, attrs);
            await _udp.SendAsync(req, req.Length, _server).ConfigureAwait(false);
            var resp = await ReceiveWithRetryAsync(_udp, txnId, ct, timeoutMs: 5000).ConfigureAwait(false);
            if (attempt > 0 || resp is null || ParseErrorCode(resp).code != 438
                || ParseAttribute(resp, 0x0015) is not { } nonce)
                return resp;
            _serverNonce = nonce;
        }
    }

    private static bool TxnMatches(byte[] buf, byte[] txnId)
    {
        if (buf.Length < 20) return false;
        for (int i = 0; i < 12; i++)
            if (buf[8 + i] != txnId[i]) return false;
        return true;
    }

    private static IPEndPoint? ParseXorPeerAddressAttr(byte[] buf)
    {
        var data = ParseAttribute(buf, 0x0012);
        if (data is null || data.Length < 8) return null;
        if (data[1] != 0x01) return null; // only IPv4
        // Same XOR as encoding: port with 0x2112, address with the full cookie, read big-endian
        // then reversed back to network order on little-endian hosts.
        var port = (ushort)(BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(2, 2)) ^ 0x2112);
        var ipRaw = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(4, 4)) ^ 0x2112A442;
        var ipBytes = BitConverter.GetBytes(ipRaw);
        if (BitConverter.IsLittleEndian) Array.Reverse(ipBytes);
        return new IPEndPoint(new IPAddress(ipBytes), port);
    }

    private static ushort ParseMessageType(byte[] buf)
    {
        if (buf.Length < 2) return 0;
        return BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(0, 2));
    }

    private static byte[]? ParseAttribute(byte[] buf, ushort attrType)
    {
        if (buf.Length < 20) return null;
        var msgLen = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(2, 2));
        var p = 20;
        // Walking stops at the declared message length or buffer end, whichever is first; the
        // first attribute of the type wins.
        while (p + 4 <= 20 + msgLen && p + 4 <= buf.Length)
        {
            var type = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(p, 2));
            var len = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(p + 2, 2));
            if (type == attrType && p + 4 + len <= buf.Length)
                return buf.AsSpan(p + 4, len).ToArray();
            p += 4 + len + ((4 - len % 4) % 4);
        }
        return null;
    }

    private static (int code, string reason) ParseErrorCode(byte[] buf)
    {
        var data = ParseAttribute(buf, 0x0009);
        if (data is null || data.Length < 4) return (0, "");
        // Class sits in the low 3 bits of byte 2 and number in byte 3; e.g. class 4, number 1
        // gives 401.
        var code = (data[2] & 0x07) * 100 + data[3];
        var reason = data.Length > 4 ? Encoding.UTF8.GetString(data, 4, data.Length - 4) : "";
        return (code, reason);
    }

    private static IPEndPoint? ParseRelayedAddress(byte[] buf)
    {
        var data = ParseAttribute(buf, 0x0016);
        if (data is null || data.Length < 8) return null;
        if (data[1] != 0x01) return null; // only IPv4
        // XOR with magic cookie (0x2112A442) per RFC 5389
        var port = (ushort)(BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(2, 2)) ^ 0x2112);
        var ipRaw = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(4, 4)) ^ 0x2112A442;
        var ipBytes = BitConverter.GetBytes(ipRaw);
        if (BitConverter.IsLittleEndian) Array.Reverse(ipBytes);
        return new IPEndPoint(new IPAddress(ipBytes), port);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel before disposing the socket so the loops see cancellation; disposing also breaks
        // a pending ReceiveAsync.
        _cts.Cancel();
        _udp.Dispose();
        if (_recvLoop is not null)
        {
            try { await _recvLoop; } catch { }
        }
        _cts.Dispose();
    }
}
