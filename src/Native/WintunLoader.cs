/*
 * Finds wintun.dll in the application's base directory, writes it out from an embedded manifest
 * resource when it is missing, and loads it through NativeLibrary. EnsureExtracted swallows every
 * failure, so TryLoad's result decides whether the driver can be used. TrySetLogger registers its
 * callback only after TryLoad succeeds, and the callback forwards each native log message to a
 * managed Action.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using LanTunnel.Tun;

namespace LanTunnel.Native;

/// <summary>
/// 运行时探测 wintun.dll(装在 exe 同目录),用于决定是否启用虚拟网卡。
/// </summary>
public static class WintunLoader
{
    /// <summary>
    /// Kept in a static field so the delegate stays reachable while native code may still call it;
    /// if the GC collected the delegate, the driver would be left holding a dangling function
    /// pointer.
    /// </summary>
    private static WintunDriver.LoggerCallback? _pinnedLogger;

    private static string DllPath => Path.Combine(AppContext.BaseDirectory, "wintun.dll");

    public static bool IsAvailable => File.Exists(DllPath);

    /// <summary>把内嵌的 wintun.dll 释放到程序目录(已存在则跳过)。</summary>
    public static void EnsureExtracted()
    {
        try
        {
            if (File.Exists(DllPath)) return;

            var asm = Assembly.GetExecutingAssembly();
            // 资源名为 wintun.dll 或带前缀(RootNamespace 影响)
            var resName = asm.GetManifestResourceNames().FirstOrDefault(n => n == "wintun.dll")
                ?? asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(".wintun.dll"));
            if (resName == null) return;

            using var stream = asm.GetManifestResourceStream(resName);
            if (stream == null) return;
            // FileMode.Create truncates any leftover partial file, and FileShare.None keeps other
            // handles out while the bytes are copied.
            using var file = new FileStream(DllPath, FileMode.Create, FileAccess.Write, FileShare.None);
            stream.CopyTo(file);
        }
        catch
        {
            // 释放失败时回退;TryLoad 会再判断
        }
    }

    public static bool TryLoad()
    {
        // Loads by bare name, so the OS DLL search order picks the file; the returned handle is
        // discarded without freeing the library.
        return NativeLibrary.TryLoad("wintun.dll", out _);
    }

    /// <summary>注册 Wintun 内部日志回调,诊断握手。</summary>
    public static void TrySetLogger(Action<string> log)
    {
        if (!TryLoad()) return;
        _pinnedLogger = (level, timestamp, message, context) =>
        {
            // The message is read as a UTF-16 string, and any exception is swallowed so that it
            // never unwinds back into native code.
            if (message == IntPtr.Zero) return;
            try
            {
                var msg = Marshal.PtrToStringUni(message) ?? "";
                log($"L{level}: {msg}");
            }
            catch { }
        };
        WintunDriver.WintunSetLogger(_pinnedLogger);
    }
}
