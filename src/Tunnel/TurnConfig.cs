/*
 * Holds the TURN server address, port and credentials that P2PTunnel passes to TurnClient when its
 * Turn property is set.
 */
namespace LanTunnel.Tunnel;

/// <summary>TURN 中继服务器配置(传递给 P2PTunnel)</summary>
public sealed class TurnConfig
{
    public string Server { get; set; } = "";
    /// <summary>
    /// 3478 is the standard STUN/TURN port.
    /// </summary>
    public int Port { get; set; } = 3478;
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string Realm { get; set; } = "relay.example";
}
