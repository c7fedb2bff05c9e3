using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace LanTunnel.Services;

public sealed class AppSettings
{
    public string Room { get; set; } = "game1";
    public string PeerName { get; set; } = "";
    public string Password { get; set; } = "";
    public string LocalVirtualIp { get; set; } = "10.7.0.1";
    public string PeerVirtualIp { get; set; } = "10.7.0.2";
    public bool HostMode { get; set; }
    public bool AutoConnect { get; set; }
    public bool ReconnectOnRestart { get; set; }

    private static string SettingsDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SquadLAN");
    private static string SettingsPath => Path.Combine(SettingsDir, "settings.json");

    /// <summary>
    /// A file that exists is returned exactly as stored, so an empty PeerName in it stays empty.
    /// Only the defaults built below get the machine name. Any read or parse error also falls back
    /// to those defaults.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath))
                MigrateOldSettings();
            // This is tested again because MigrateOldSettings may have just created the file.
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                // The JSON literal null deserializes to null, which also falls through to the
                // defaults.
                var s = JsonSerializer.Deserialize<AppSettings>(json);
                if (s != null) return s;
            }
        }
        catch { }
        var d = new AppSettings();
        if (string.IsNullOrEmpty(d.PeerName))
            d.PeerName = Environment.MachineName;
        return d;
    }

    private static void MigrateOldSettings()
    {
        try
        {
            var oldPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "LanTunnel", "settings.json");
            if (!File.Exists(oldPath)) return;
            Directory.CreateDirectory(SettingsDir);
            // This copies without overwrite and leaves the old file in place. It only runs when
            // the new file is missing, and a failure is swallowed so Load still returns defaults.
            File.Copy(oldPath, SettingsPath);
        }
        catch { }
    }

    /// <summary>
    /// Failures are swallowed, so a settings change can be lost without any error reaching the
    /// caller.
    /// </summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(SettingsDir);
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SettingsPath, json);
        }
        catch { }
    }
}

public sealed class TurnSettings
{
    public string Server { get; set; } = "";
    public int Port { get; set; } = 3478;
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string Realm { get; set; } = "turn.example";
}

/// <summary>
/// Log writer that never blocks the calling thread: callers just TryWrite onto a
/// bounded channel, while a single background task owns all file I/O. The channel
/// is bounded (oldest dropped on overflow) so a burst of logging can't grow memory
/// without bound.
/// </summary>
public static class FileLogger
{
    /// <summary>
    /// TryWrite on a DropOldest channel always succeeds. When 8192 lines are queued, the oldest
    /// queued line is discarded to make room.
    /// </summary>
    private static readonly Channel<string> _queue =
        Channel.CreateBounded<string>(
            new BoundedChannelOptions(8192)
            {
                FullMode = BoundedChannelFullMode.DropOldest
            });

    /// <summary>
    /// 5 * 1024 * 1024 = 5,242,880 bytes. Size is checked before a batch is appended, so the file
    /// can exceed this by up to one batch. Only one .old generation is kept.
    /// </summary>
    private const long MaxBytes = 5 * 1024 * 1024;       // rotate when exceeded
    private static string? _path;
    // Kept referenced so the task stays rooted for the lifetime of the process.
    private static readonly Task _writer = Task.Run(WriteLoopAsync);

    /// <summary>
    /// The timestamp is local time taken when the line is queued, not when it reaches disk.
    /// </summary>
    public static void WriteLine(string line)
        => _queue.Writer.TryWrite($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {line}");

    private static async Task WriteLoopAsync()
    {
        var sb = new StringBuilder();
        while (await _queue.Reader.WaitToReadAsync().ConfigureAwait(false))
        {
            // The length is checked before each append, so a batch can run one line past 256K
            // chars.
            sb.Clear();
            // Flush in batches of at most ~256K chars so a flood of logs doesn't turn
            // into one giant string buffer before we touch the disk.
            while (sb.Length <= 256 * 1024 && _queue.Reader.TryRead(out var line))
            {
                sb.Append(line).Append('\n');
            }
            // A failed write drops the whole batch, and the loop keeps going for later lines.
            try { AppendBatch(sb.ToString()); } catch { }
        }
    }

    private static void AppendBatch(string batch)
    {
        // The path is resolved once and only on the writer task, so no locking is needed. The
        // writable-folder probe runs only on first write.
        if (_path is null) _path = ResolvePath();
        var dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var fi = new FileInfo(_path);
        if (fi.Exists && fi.Length > MaxBytes)
        {
            var old = _path + ".old";
            if (File.Exists(old)) File.Delete(old);
            File.Move(_path, old);
        }
        File.AppendAllText(_path, batch, Encoding.UTF8);
    }

    private static string ResolvePath()
    {
        // Prefer next to the exe so users can just send logs/squadlan.log when diagnosing.
        // If that folder is not writable, fall back to ApplicationData.
        try
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "logs");
            Directory.CreateDirectory(dir);
            // Probe write permission by creating a file.
            var probe = Path.Combine(dir, $"probe_{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return Path.Combine(dir, "squadlan.log");
        }
        catch
        {
            // The fallback folder is not probed. AppendBatch creates it, and its write errors are
            // swallowed there.
            var fallback = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SquadLAN", "logs");
            return Path.Combine(fallback, "squadlan.log");
        }
    }
}

internal static class ServerConfig
{
    // 若你自己部署了信令服务器，改成你的地址。
    public const string SignalingUrl = "ws://203.0.113.10:8765";

    // TURN 中继凭证（coturn）。
    // REALM 必须和服务器 turnserver.conf 里的 realm / lt-cred-mech 域一致。
    public static TurnSettings Turn { get; } = new()
    {
        Server = "203.0.113.10",
        Port = 3478,
        Username = "<TURN_USERNAME>",
        Password = "<TURN_PASSWORD>",
        Realm = "turn.example",
    };
}
