/*
 * Declares the wintun.dll entry points used to create or open a virtual adapter, run a session on
 * it, and move packets through that session. The handles form a chain: an adapter handle from
 * WintunCreateAdapter or WintunOpenAdapter feeds WintunStartSession, and the session handle feeds
 * the wait-event, receive and send calls. WintunEndSession and WintunCloseAdapter release those
 * handles. Each received packet is handed back with WintunReleaseReceivePacket, and each outgoing
 * buffer comes from WintunAllocateSendPacket before being passed to WintunSendPacket.
 */
using System.Runtime.InteropServices;

namespace LanTunnel.Tun;

/// <summary>
/// Wintun 驱动 P/Invoke(精简子集:创建适配器、会话、收发 IP 包)。
/// 依赖 wintun.dll(须与本程序同目录)。
/// </summary>
public static class WintunDriver
{
    /// <summary>
    /// A bare file name, resolved by the normal DLL search; WintunLoader places the file next to
    /// the executable.
    /// </summary>
    private const string Dll = "wintun.dll";

    // Wintun 日志回调(signature 必须与 exe 侧注册的委托一致)
    public delegate void LoggerCallback(int Level, long Timestamp, IntPtr Message, IntPtr Context);
    /// <summary>
    /// The delegate passed here must stay referenced by managed code for as long as the driver may
    /// call it, which is why WintunLoader keeps it in a static field.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool WintunSetLogger(LoggerCallback NewLogger);


    /// <summary>
    /// Win32 error codes for checking the last error that is captured after WintunReceivePacket.
    /// </summary>
    public const int ERROR_SUCCESS = 0;
    public const int ERROR_NO_MORE_ITEMS = 259;

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr WintunCreateAdapter(
        string Name,                  // 适配器友好名称
        string TunnelType,            // 适配器类型标签(自定义)
        ref Guid RequestedGuid);      // 传 Guid.Empty 由系统生成

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr WintunOpenAdapter(string Name);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void WintunCloseAdapter(IntPtr Adapter);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr WintunStartSession(IntPtr Adapter, int Capacity);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void WintunEndSession(IntPtr Session);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr WintunGetReadWaitEvent(IntPtr Session);

    /// <summary>
    /// SetLastError = true lets callers read the Win32 error with Marshal.GetLastWin32Error after
    /// the call returns IntPtr.Zero.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern IntPtr WintunReceivePacket(IntPtr Session, out int PacketSize);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void WintunReleaseReceivePacket(IntPtr Session, IntPtr Packet);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr WintunAllocateSendPacket(IntPtr Session, int PacketSize);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void WintunSendPacket(IntPtr Session, IntPtr Packet);

    /// <summary>适配器 LUID(用于 netsh/系统 API 识别网卡)。</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void WintunGetAdapterLUID(IntPtr Adapter, out ulong Luid);
}
