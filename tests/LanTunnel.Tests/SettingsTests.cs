/*
 * Tests AppSettings persistence with XDG_CONFIG_HOME pointed at a new temporary directory for each
 * test. The constructor sets the variable, and Dispose restores the old value and deletes the
 * directory, so the real user config is not touched.
 */
using LanTunnel.Services;
using Xunit;

namespace LanTunnel.Tests;

public class SettingsTests : IDisposable
{
    private readonly string _config = Directory.CreateTempSubdirectory("lantunnel-cfg").FullName;
    /// <summary>
    /// Kept so Dispose can restore it. A null value removes the variable again.
    /// </summary>
    private readonly string? _oldXdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public SettingsTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldXdg);
        Directory.Delete(_config, true);
    }

    [Fact]
    public void SaveThenLoad_GivesBackTheValues_AndDefaultsUseTheMachineName()
    {
        // With nothing saved, PeerName falls back to the machine name.
        Assert.Equal(Environment.MachineName, AppSettings.Load().PeerName);

        new AppSettings { Room = "r9", PeerName = "alice", Password = "pw", HostMode = true, ReconnectOnRestart = true }.Save();
        var s = AppSettings.Load();
        // AutoConnect was never set and loads as false.
        Assert.Equal(("r9", "alice", "pw", true, true, false), (s.Room, s.PeerName, s.Password, s.HostMode, s.ReconnectOnRestart, s.AutoConnect));
    }

    [Fact]
    public void Load_MigratesTheOldFolder()
    {
        // At first only the old LanTunnel folder holds a settings file.
        Directory.CreateDirectory(Path.Combine(_config, "LanTunnel"));
        File.WriteAllText(Path.Combine(_config, "LanTunnel", "settings.json"), "{\"Room\":\"old\",\"PeerName\":\"bob\"}");
        Assert.Equal("old", AppSettings.Load().Room);
        // 已复制到新目录:删掉旧文件后仍能读到
        File.Delete(Path.Combine(_config, "LanTunnel", "settings.json"));
        Assert.Equal("bob", AppSettings.Load().PeerName);
    }
}
