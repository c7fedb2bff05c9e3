/*
 * Holds the display state of one peer: text and brushes for status, latency and traffic, plus a
 * connected flag. The setters raise no notifications, so callers set any number of properties and
 * then call RaiseChanged once.
 */
using System.ComponentModel;

namespace LanTunnel;

public sealed class PeerViewModel : INotifyPropertyChanged
{
    public string PeerId { get; set; } = "";
    public string VirtualIp { get; set; } = "";
    public string ActiveRemote { get; set; } = "";
    public string StatusText { get; set; } = "等待中";
    public System.Windows.Media.Brush StatusBrush { get; set; }
        = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF0, 0xA0, 0x20));
    public string LatencyText { get; set; } = "—";
    public System.Windows.Media.Brush LatencyBrush { get; set; }
        = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x7C, 0x87, 0x98));
    public string TrafficText { get; set; } = "—";

    public bool Connected { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// An empty property name tells WPF bindings that every property on this object changed, so all
    /// bound fields re-read their values together.
    /// </summary>
    public void RaiseChanged() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
}
