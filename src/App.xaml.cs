/*
 * Enforces a single running instance through a named mutex that is held for the life of the
 * process, waiting up to about 15 seconds when launched with --restart so the exiting process can
 * release it. It then appends unhandled UI, background and task exceptions to a crash log,
 * relaunches the process on one specific COM error, and prepares the native wintun library before
 * normal startup continues.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using LanTunnel.Native;

namespace LanTunnel;

public partial class App : Application
{
    private const string MutexName = @"Local\LanTunnel_SingleInstance";
    /// <summary>
    /// Held in a static field so the mutex stays owned until the process exits.
    /// </summary>
    private static Mutex? _singleInstanceMutex;
    /// <summary>
    /// Set once so that further render failures during shutdown cannot start a second relaunch.
    /// </summary>
    private static bool _restarting;

    protected override void OnStartup(StartupEventArgs e)
    {
        _singleInstanceMutex = new Mutex(true, MutexName, out var createdNew);
        // 重启请求:旧进程可能还没退干净(mutex 还被它持有),短暂等待它释放
        if (!createdNew && e.Args.Contains("--restart"))
        {
            // The loop makes at most 150 tries, 100 ms apart, so the wait lasts about 15 seconds
            // at most.
            for (var i = 0; i < 150 && !createdNew; i++)
            {
                Thread.Sleep(100);
                // Each retry disposes the failed handle before reopening, so only one handle is
                // held at a time.
                _singleInstanceMutex.Dispose();
                _singleInstanceMutex = new Mutex(true, MutexName, out createdNew);
            }
        }
        if (!createdNew)
        {
            MessageBox.Show("SquadLAN 已在运行,请查看任务栏右下角托盘或已打开的窗口。", "SquadLAN",
                MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        DispatcherUnhandledException += (_, args) =>
        {
            LogCrash("UI线程未处理异常", args.Exception);
            if (!_restarting && args.Exception is COMException com && com.HResult == unchecked((int)0x88980406))
            {
                // 渲染线程死亡:该问题不可恢复,自动重启进程
                _restarting = true;
                LogCrash("渲染线程死亡,自动重启进程并重连", args.Exception);
                try
                {
                    (Current?.MainWindow as MainWindow)?.PrepareForRestart();
                    Current?.Shutdown();
                    if (Environment.ProcessPath != null)
                    {
                        System.Diagnostics.Process.Start(Environment.ProcessPath, "--restart");
                    }
                }
                catch { }
            }
            // Marking every UI exception as handled keeps the dispatcher running instead of ending
            // the app.
            args.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            LogCrash("后台线程未处理异常", args.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            LogCrash("Task未观察异常", args.Exception);
            args.SetObserved();
        };

        WintunLoader.EnsureExtracted();
        try
        {
            WintunLoader.TrySetLogger(msg => Services.FileLogger.WriteLine($"[wintun] {msg}"));
        }
        catch { }
        base.OnStartup(e);
    }

    /// <summary>
    /// Swallows its own errors so logging never throws from inside an exception handler; entries
    /// are separated by 60 dashes.
    /// </summary>
    private static void LogCrash(string source, Exception? ex)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SquadLAN");
            Directory.CreateDirectory(dir);
            var text = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{source}]{Environment.NewLine}{ex}{Environment.NewLine}{new string('-', 60)}{Environment.NewLine}";
            File.AppendAllText(Path.Combine(dir, "crash.log"), text);
        }
        catch { }
    }
}
