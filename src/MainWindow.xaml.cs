using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using LanTunnel.Services;

namespace LanTunnel;

/// <summary>
/// 主窗口:房间表单、成员列表、聊天与日志。网络只通过 TunnelService 访问。
/// </summary>
public partial class MainWindow : Window
{
    private static readonly Brush Green = Frozen(0x3C, 0xB3, 0x71);
    private static readonly Brush Blue = Frozen(0x40, 0x8C, 0xE0);
    private static readonly Brush Orange = Frozen(0xF0, 0xA0, 0x20);
    private static readonly Brush Red = Frozen(0xE0, 0x50, 0x50);
    private static readonly Brush Grey = Frozen(0x7C, 0x87, 0x98);

    private readonly AppSettings _settings = AppSettings.Load();
    private readonly ObservableCollection<PeerViewModel> _peers = new();
    private TunnelService? _service;

    public MainWindow()
    {
        InitializeComponent();
        PeerList.ItemsSource = _peers;
        RoomBox.Text = _settings.Room;
        NameBox.Text = _settings.PeerName;
        PasswordBox.Password = _settings.Password;
        HostModeBox.IsChecked = _settings.HostMode;
        AutoConnectBox.IsChecked = _settings.AutoConnect;
        Loaded += async (_, _) =>
        {
            // 崩溃重启后自动回到原房间;房主的房间可能仍在,所以允许降级为加入
            var reconnect = _settings.ReconnectOnRestart;
            if (reconnect)
            {
                _settings.ReconnectOnRestart = false;
                _settings.Save();
            }
            if (reconnect || _settings.AutoConnect) await ConnectAsync(allowJoinFallback: reconnect);
        };
    }

    /// <summary>渲染线程死亡重启前调用:记录是否在房间中,重启后自动重连。</summary>
    public void PrepareForRestart()
    {
        ReadForm();
        _settings.ReconnectOnRestart = _service?.IsRunning == true;
        _settings.Save();
    }

    private void ReadForm()
    {
        _settings.Room = RoomBox.Text.Trim();
        _settings.PeerName = NameBox.Text.Trim();
        _settings.Password = PasswordBox.Password;
        _settings.HostMode = HostModeBox.IsChecked == true;
        _settings.AutoConnect = AutoConnectBox.IsChecked == true;
    }

    private async Task ConnectAsync(bool allowJoinFallback)
    {
        if (_service != null) return;
        ReadForm();
        _settings.Save();
        if (_settings.Room.Length == 0 || _settings.PeerName.Length == 0)
        {
            MessageBox.Show("请填写房间名和名字", "LanTunnel");
            return;
        }
        SetConnected(true);
        StatusText.Text = "正在连接...";

        var svc = new TunnelService(ServerConfig.SignalingUrl, _settings.LocalVirtualIp, _settings.PeerVirtualIp)
        {
            TurnConfig = ServerConfig.Turn,
        };
        svc.Log += line => Ui(svc, () => LogList.Items.Add(line));
        svc.Joined += (count, _) => Ui(svc, () => LogList.Items.Add($"房间内另有 {count} 位成员"));
        svc.PeerUpdated += status => Ui(svc, () => UpdatePeer(status));
        svc.PeerRemoved += peerId => Ui(svc, () =>
        {
            var row = _peers.FirstOrDefault(p => p.PeerId == peerId);
            if (row != null) _peers.Remove(row);
        });
        svc.ChatReceived += (from, text) => Ui(svc, () => ChatList.Items.Add($"{from}: {text}"));
        svc.ServerDisconnected += _ => Ui(svc, () => UpdateStatus(svc, "与服务器断开,正在重连..."));
        svc.ServerReconnected += () => Ui(svc, () => UpdateStatus(svc, "已重新连接服务器"));
        svc.RoomEvicted += reason => Ui(svc, async () =>
        {
            await LeaveAsync();
            MessageBox.Show(reason, "LanTunnel");
        });
        _service = svc;

        try
        {
            await svc.StartAsync(_settings.Room, _settings.PeerName, _settings.Password,
                createRoom: _settings.HostMode, allowJoinFallback: allowJoinFallback);
            UpdateStatus(svc, "已连接服务器");
        }
        catch (Exception ex)
        {
            await LeaveAsync();
            MessageBox.Show(ex.Message, "LanTunnel");
        }
    }

    private async Task LeaveAsync()
    {
        var svc = _service;
        if (svc == null) return;
        _service = null;
        await svc.DisposeAsync();
        _peers.Clear();
        SetConnected(false);
        StatusText.Text = "未连接";
    }

    private void SetConnected(bool connected)
    {
        ConnectButton.IsEnabled = !connected;
        LeaveButton.IsEnabled = connected;
        SendButton.IsEnabled = connected;
    }

    private void UpdateStatus(TunnelService svc, string server)
        => StatusText.Text = $"本机虚拟IP {svc.LocalVirtualIp} · 虚拟网卡{(svc.IsTunEnabled ? "已启用" : "未启用")} · {server}";

    private void UpdatePeer(TunnelService.PeerStatus s)
    {
        var row = _peers.FirstOrDefault(p => p.PeerId == s.PeerId);
        if (row == null) _peers.Add(row = new PeerViewModel { PeerId = s.PeerId });
        row.VirtualIp = s.VirtualIp ?? "";
        row.ActiveRemote = s.ActiveRemote ?? "—";
        row.Connected = s.Connected;
        row.StatusText = !s.Connected ? "连接中" : s.UsingRelay ? "已连接(中继)" : "已连接";
        row.StatusBrush = !s.Connected ? Orange : s.UsingRelay ? Blue : Green;
        row.LatencyText = s.LatencyMs >= 0 ? $"{s.LatencyMs} ms" : "—";
        row.LatencyBrush = s.LatencyMs < 0 ? Grey : s.LatencyMs < 80 ? Green : s.LatencyMs < 200 ? Orange : Red;
        row.TrafficText = $"{FormatBytes(s.SentBytes)} / {FormatBytes(s.RecvBytes)}";
        row.RaiseChanged();
    }

    private static string FormatBytes(long n) => n switch
    {
        < 1024 => $"{n} B",
        < 1024 * 1024 => $"{n / 1024.0:F1} KB",
        _ => $"{n / (1024.0 * 1024):F1} MB",
    };

    /// <summary>TunnelService 的事件来自后台线程:切回 UI 线程,已离开的房间的事件丢弃。</summary>
    private void Ui(TunnelService svc, Action action)
        => Dispatcher.BeginInvoke(() => { if (_service == svc) action(); });

    private async void ConnectButton_Click(object sender, RoutedEventArgs e) => await ConnectAsync(allowJoinFallback: false);

    private async void LeaveButton_Click(object sender, RoutedEventArgs e) => await LeaveAsync();

    private async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        var svc = _service;
        var text = ChatInput.Text;
        if (svc == null || string.IsNullOrWhiteSpace(text)) return;
        try
        {
            await svc.SendChatAsync(text);
            ChatList.Items.Add($"{_settings.PeerName}: {text}");
            ChatInput.Clear();
        }
        catch (Exception ex)
        {
            ChatList.Items.Add(ex.Message);
        }
    }

    protected override async void OnClosing(CancelEventArgs e)
    {
        ReadForm();
        _settings.Save();
        if (_service == null) return;
        // 先离开房间(异步关闭隧道与网卡),完成后再关闭窗口
        e.Cancel = true;
        await LeaveAsync();
        Close();
    }

    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
