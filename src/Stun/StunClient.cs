using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace LanTunnel.Stun;

/// <summary>
/// Minimal STUN (RFC 5389) binding client.
/// </summary>
public static class StunClient
{
    public static readonly string[] PublicServers = new[]
    {
        "stun.miwifi.com:3478",
        "stun.qq.com:3478",
        "stun.cloopen.com:3478",
        "stun.l.google.com:19302",
        "stun1.l.google.com:19302",
        "stun2.l.google.com:19302",
        "stun3.l.google.com:19302",
        "stun4.l.google.com:19302",
        "numb.viagenie.ca:3478",
        "stun.3cx.com:3478",
        "stun.1und1.de:3478",
        "stun.gmx.net:3478",
        "stun.2talk.com:3478",
        "stun.bahnhof.net:3478",
        "stun.barracuda.com:3478",
    };

    /// <summary>
    /// 向 STUN 服务器查询本机在指定 UDP socket 上的公网地址。
    /// </summary>
    /// <remarks>
    /// 流程：并行向 <see cref="PublicServers"/> 里的 STUN 服务器发送 Binding Request（20 字节：消息类型 0x0001，魔串 0x2112A442，12 字节随机 ID），
    /// 最多等待 1.5 秒，解析返回的 XOR-MAPPED-ADDRESS 属性得到公网 IP:端口，返回第一个结果。
    /// </remarks>
    /// <param name="udp">用于发送 STUN 请求并接收响应的 UdpClient。</param>
    /// <param name="ct">取消令牌。</param>
    /// <returns>查询到的第一个公网端点；所有 STUN 服务器都不响应时返回 null。</returns>
    public static async Task<IPEndPoint?> QueryPublicEndpointAsync(UdpClient udp, CancellationToken ct = default)
    {
        // The window equals the per-server timeout. FirstOrDefault takes the first answering
        // server in PublicServers order, not the fastest.
        var all = await QueryAllPublicEndpointsAsync(udp, collectWindowMs: 1500, ct);
        return all.FirstOrDefault();
    }

    /// <summary>
    /// Queries all configured STUN servers in parallel and returns all
    /// distinct responding endpoints.
    /// </summary>
    public static async Task<List<IPEndPoint>> QueryAllPublicEndpointsAsync(UdpClient udp,
        int collectWindowMs = 800,
        CancellationToken ct = default)
    {
        // Use a concurrent dictionary so multiple STUN correlations can be in flight at once.
        var pending = new System.Collections.Concurrent.ConcurrentDictionary<byte[], TaskCompletionSource<IPEndPoint?>>(
            new ByteArrayComparer());

        // Start a persistent receive loop that feeds all responses into the dispatcher.
        var recvCts = new CancellationTokenSource();
        // This reads every datagram arriving on udp during the window. Non-STUN traffic received
        // meanwhile is consumed and discarded, so nothing else should read the socket
        // concurrently.
        var recvTask = Task.Run(async () =>
        {
            try
            {
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(recvCts.Token, ct);
                while (!linked.IsCancellationRequested)
                {
                    try
                    {
                        var result = await udp.ReceiveAsync(linked.Token).ConfigureAwait(false);
                        TryParseAndDispatch(result.Buffer, pending);
                    }
                    catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset
                                                   || ex.SocketErrorCode == SocketError.ConnectionAborted)
                    {
                        // ICMP port unreachable surfaces as ConnectionReset on UDP; ignore and keep listening.
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception) { }
        }, ct);

        // ToList starts all queries at once, since Select alone is lazy.
        var sendTasks = PublicServers.Select(async server =>
        {
            var txId = new byte[12];
            Random.Shared.NextBytes(txId);
            var tcs = new TaskCompletionSource<IPEndPoint?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before sending so a fast reply always finds its entry. pending is local,
            // so leftover entries vanish with this call.
            pending[txId] = tcs;
            try
            {
                // Expects "host:port". A malformed entry throws and is caught below as a null
                // result.
                var parts = server.Split(':');
                var host = parts[0];
                int port = int.Parse(parts[1]);
                var addrs = await Dns.GetHostAddressesAsync(host, ct);
                if (addrs.Length == 0) { tcs.TrySetResult(null); return null; }
                // Only the first resolved address is used. If its family does not match the
                // socket, the send throws and the result is null.
                var ep = new IPEndPoint(addrs[0], port);
                var req = BuildBindingRequest(txId);
                await udp.SendAsync(req, req.Length, ep).ConfigureAwait(false);

                // The 1500 ms timer starts after DNS and send. With the default 800 ms window,
                // slower answers are ignored.
                using var timeoutCts = new CancellationTokenSource(1500);
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, ct);
                // If a reply already set the result, this has no effect.
                using var reg = linked.Token.Register(() => tcs.TrySetResult(null));
                return await tcs.Task;
            }
            catch
            {
                tcs.TrySetResult(null);
                return null;
            }
        }).ToList();

        // Wait until all queries finish or collectWindowMs elapses.
        var gatherTask = Task.WhenAll(sendTasks);
        // If ct is cancelled the delay completes as cancelled, and WhenAny returns without
        // throwing.
        var delayTask = Task.Delay(collectWindowMs, ct);
        await Task.WhenAny(gatherTask, delayTask);

        // The receiver is stopped before collecting, so replies arriving later are lost.
        recvCts.Cancel();
        try { await recvTask; } catch { }

        // Collect all completed results.
        var results = new List<IPEndPoint?>();
        foreach (var t in sendTasks)
        {
            // Queries still running when the window closes are left out.
            if (t.IsCompleted)
            {
                try { results.Add(await t); } catch { results.Add(null); }
            }
        }
        // IPEndPoint compares by value, so identical mappings collapse. More than one entry means
        // servers saw different mapped endpoints for this socket.
        return results.Where(r => r != null).Select(r => r!).Distinct().ToList();
    }

    private static byte[] BuildBindingRequest(byte[] transactionId)
    {
        // A 20-byte header with zero attributes.
        var msg = new byte[20];
        // Message Type: Binding Request (0x0001)
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(0, 2), 0x0001);
        // Message Length: 0
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(2, 2), 0x0000);
        // Magic Cookie
        BinaryPrimitives.WriteUInt32BigEndian(msg.AsSpan(4, 4), 0x2112A442);
        transactionId.CopyTo(msg.AsSpan(8, 12));
        return msg;
    }

    // Returns the parsed public endpoint and dispatches it to any matching pending request.
    private static IPEndPoint? TryParseAndDispatch(byte[] buf,
        System.Collections.Concurrent.ConcurrentDictionary<byte[], TaskCompletionSource<IPEndPoint?>> pending)
    {
        if (buf.Length < 20) return null;
        ushort msgType = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(0, 2));
        ushort msgLen = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(2, 2));
        uint cookie = BinaryPrimitives.ReadUInt32BigEndian(buf.AsSpan(4, 4));
        if (cookie != 0x2112A442) return null;
        // Only 0x0101 (Binding success) is accepted. Error responses are ignored and that query
        // times out to null.
        if (msgType != 0x0101) return null; // Binding Response
        var txId = new byte[12];
        Buffer.BlockCopy(buf, 8, txId, 0, 12);
        // Replies for unknown or already-answered IDs are dropped.
        if (!pending.TryGetValue(txId, out var tcs)) return null;

        var result = ParseXorMappedAddress(buf, msgLen);
        // A reply without a usable IPv4 address leaves the request pending until its timeout.
        if (result != null)
        {
            tcs.TrySetResult(result);
            pending.TryRemove(txId, out _);
        }
        return result;
    }

    private static IPEndPoint? ParseXorMappedAddress(byte[] buf, int msgLen)
    {
        int pos = 20;
        // Parsing is bounded by both the declared length and the bytes actually received.
        int end = 20 + msgLen;
        while (pos + 4 <= end && pos + 4 <= buf.Length)
        {
            ushort attrType = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(pos, 2));
            ushort attrLen = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(pos + 2, 2));
            pos += 4;
            // 0x0020 is XOR-MAPPED-ADDRESS. Plain MAPPED-ADDRESS and all other attributes are
            // skipped. buf[pos] is a reserved byte, so the family is at pos + 1.
            if (attrType == 0x0020 && attrLen >= 8 && pos + 8 <= buf.Length)
            {
                byte family = buf[pos + 1];
                // The port is XORed with the cookie's high 16 bits. For example, 50000 (0xC350)
                // arrives as 0xE242.
                ushort xPort = (ushort)(BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(pos + 2, 2)) ^ 0x2112);
                if (family == 0x01 && attrLen >= 8 && pos + 8 <= buf.Length)
                {
                    var ipBytes = BitConverter.GetBytes(
                        BinaryPrimitives.ReadUInt32BigEndian(buf.AsSpan(pos + 4, 4)) ^ 0x2112A442);
                    if (BitConverter.IsLittleEndian) Array.Reverse(ipBytes);
                    return new IPEndPoint(new IPAddress(ipBytes), xPort);
                }
                if (family == 0x02 && attrLen >= 20 && pos + 20 <= buf.Length)
                {
                    // The first XOR-MAPPED-ADDRESS decides, so an IPv6 one ends parsing with null.
                    return null; // IPv6 ignored
                }
            }
            // Skip to next attribute (with padding).
            pos += attrLen + ((4 - (attrLen % 4)) % 4);
        }
        return null;
    }

    /// <summary>byte[] dictionary comparer that hashes by the first 4 bytes (or the length for shorter arrays).</summary>
    private sealed class ByteArrayComparer : IEqualityComparer<byte[]>
    {
        /// <summary>
        /// Equality compares full contents, and two nulls are equal.
        /// </summary>
        public bool Equals(byte[]? x, byte[]? y)
            => x != null && y != null ? x.SequenceEqual(y) : ReferenceEquals(x, y);
        public int GetHashCode(byte[] obj)
            => obj.Length < 4 ? obj.Length : BitConverter.ToInt32(obj, 0);
    }
}
