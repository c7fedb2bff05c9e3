using System.Net;
using LanTunnel.Signaling;

namespace LanTunnel.Tunnel;

/// <summary>一个已知对端的连接状态(由 P2PTunnel 维护,TunnelService 读取后上报 UI)。</summary>
public sealed class RemotePeer
{
    public string PeerId { get; set; } = "";
    public int PeerIndex { get; set; }
    /// <summary>对端虚拟 IP:10.7.0.{PeerIndex+1}。</summary>
    public IPAddress VirtualIp { get; set; } = IPAddress.None;
    /// <summary>信令下发的候选地址(打洞目标)。</summary>
    public List<Endpoint> Candidates { get; set; } = new();
    /// <summary>当前实际收发所用的 UDP 端点。</summary>
    public IPEndPoint? ActiveRemote { get; set; }
    /// <summary>对端的 TURN 中继地址(候选 kind=turn)。</summary>
    public IPEndPoint? PeerRelayedAddress { get; set; }
    public DateTime LastSeen { get; set; } = DateTime.MinValue;
    public bool ConfirmedConnected { get; set; }
    public bool UsingRelay { get; set; }
    public bool IsPunching { get; set; }
    /// <summary>-1 表示尚未测得延迟。</summary>
    public long LatencyMs { get; set; } = -1;
    public long SentBytes { get; set; }
    public long RecvBytes { get; set; }
}
