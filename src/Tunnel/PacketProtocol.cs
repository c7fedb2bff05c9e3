/*
 * Frames every tunnel message, direct or relayed, with an 8-byte header followed by the payload.
 * Build writes the header and copies the payload in; TryParse validates the header and returns the
 * payload as a slice of the input buffer without copying.
 */
using System;
using System.Buffers.Binary;

namespace LanTunnel.Tunnel;

/// <summary>
/// 二进制头协议(明文,不加密、不混淆)。
///
/// Header (8 bytes):
///   [0..4]  magic = "LTNL" (0x4C544E4C)
///   [4]     version = 1
///   [5]     messageType (MessageType 枚举)
///   [6..8]  payload length N (big-endian ushort)
/// followed by [8 .. 8+N] payload
///
/// 解析时 magic、版本号不符或长度不足的包一律丢弃。
/// </summary>
public static class PacketProtocol
{
    public const int HeaderSize = 8;
    public const uint Magic = 0x4C544E4C; // "LTNL"

    public enum MessageType : byte
    {
        Hello = 0x01,
        Ack = 0x02,
        IpPacket = 0x0A,
        L2Frame = 0x0B,
        Keepalive = 0x14,
        Pong = 0x15,
    }

    /// <summary>
    /// The length field is 16 bits; for example, a 1400-byte IP packet yields a 1408-byte array
    /// with bytes 6 and 7 set to 0x05 0x78.
    /// </summary>
    public static byte[] Build(MessageType type, ReadOnlyMemory<byte> payload)
    {
        var buf = new byte[HeaderSize + payload.Length];
        var span = buf.AsSpan();
        BinaryPrimitives.WriteUInt32BigEndian(span.Slice(0, 4), Magic);
        buf[4] = 1;
        buf[5] = (byte)type;
        BinaryPrimitives.WriteUInt16BigEndian(span.Slice(6, 2), (ushort)payload.Length);
        payload.Span.CopyTo(span.Slice(HeaderSize));
        return buf;
    }

    public static bool TryParse(ReadOnlyMemory<byte> buf, out MessageType type, out ReadOnlyMemory<byte> payload)
    {
        type = default;
        payload = default;
        if (buf.Length < HeaderSize) return false;
        var span = buf.Span;
        if (BinaryPrimitives.ReadUInt32BigEndian(span.Slice(0, 4)) != Magic) return false;
        if (span[4] != 1) return false;
        // Unknown type bytes still parse successfully; both switch statements in P2PTunnel then
        // ignore them.
        type = (MessageType)span[5];
        var len = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(6, 2));
        // Bytes past the declared length are accepted and left out of the payload.
        if (buf.Length < HeaderSize + len) return false;
        payload = buf.Slice(HeaderSize, len);
        return true;
    }
}
