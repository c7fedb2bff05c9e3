/*
 * 替身(stand-in):Windows 驱动 Wintun(wintun.dll)与 kernel32 WaitForSingleObject 的 Linux 替代品,
 * 只为在 Linux 上运行 LanTunnel 的 VirtualAdapter,不是真正的 Wintun。
 * 适配器 = 一个不带包信息头(IFF_NO_PI)的 TUN 设备(/dev/net/tun,需要 root),设备名即适配器名;
 * 会话以非阻塞方式读写该设备。只实现 src/Tun/WintunDriver.cs、src/Native/WintunLoader.cs
 * 声明且被调用的函数,签名相同(名字为 UTF-16 字符串)。构建见 build.sh。
 */
#include <errno.h>
#include <fcntl.h>
#include <linux/if.h>
#include <linux/if_tun.h>
#include <poll.h>
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define ERROR_NO_MORE_ITEMS 259
#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 258
#define MAX_PACKET 0xFFFF

typedef void (*logger_fn)(int level, int64_t timestamp, const uint16_t *message, void *context);
static logger_fn logger;

typedef struct { int fd; } adapter_t;
/* 会话本身也是 WintunGetReadWaitEvent 返回的"事件"句柄:WaitForSingleObject 轮询其 fd */
typedef struct { int fd; } session_t;
/* 发送包前面存放长度 */
typedef struct { uint32_t size; unsigned char data[]; } send_packet_t;

static void log_msg(int level, const char *text)
{
    uint16_t wide[256];
    size_t i = 0;
    if (!logger) return;
    for (; text[i] && i < 255; i++) wide[i] = (unsigned char)text[i];
    wide[i] = 0;
    logger(level, (int64_t)time(NULL), wide, NULL);
}

int WintunSetLogger(logger_fn new_logger)
{
    logger = new_logger;
    return 1;
}

static void ifname_from_utf16(const uint16_t *name, char *out)
{
    size_t i = 0;
    for (; name[i] && i < IFNAMSIZ - 1; i++) out[i] = name[i] < 0x80 ? (char)name[i] : '_';
    out[i] = 0;
}

static adapter_t *attach(const uint16_t *name)
{
    struct ifreq ifr;
    memset(&ifr, 0, sizeof ifr);
    ifname_from_utf16(name, ifr.ifr_name);
    ifr.ifr_flags = IFF_TUN | IFF_NO_PI;
    int fd = open("/dev/net/tun", O_RDWR | O_CLOEXEC);
    if (fd < 0) { log_msg(2, "cannot open /dev/net/tun"); return NULL; }
    if (ioctl(fd, TUNSETIFF, &ifr) < 0)
    {
        int err = errno;
        log_msg(2, "TUNSETIFF failed");
        close(fd);
        errno = err;
        return NULL;
    }
    adapter_t *a = malloc(sizeof *a);
    a->fd = fd;
    log_msg(0, ifr.ifr_name);
    return a;
}

void *WintunCreateAdapter(const uint16_t *name, const uint16_t *tunnel_type, void *requested_guid)
{
    (void)tunnel_type;
    (void)requested_guid;
    return attach(name);
}

/* 只打开已存在的设备 */
void *WintunOpenAdapter(const uint16_t *name)
{
    char ifname[IFNAMSIZ], path[64];
    struct stat st;
    ifname_from_utf16(name, ifname);
    strcpy(path, "/sys/class/net/");
    strcat(path, ifname);
    if (stat(path, &st) != 0) { errno = ENOENT; return NULL; }
    return attach(name);
}

void WintunCloseAdapter(adapter_t *adapter)
{
    if (!adapter) return;
    close(adapter->fd);
    free(adapter);
}

void *WintunStartSession(adapter_t *adapter, uint32_t capacity)
{
    (void)capacity;
    int flags = fcntl(adapter->fd, F_GETFL);
    if (flags < 0 || fcntl(adapter->fd, F_SETFL, flags | O_NONBLOCK) < 0) return NULL;
    session_t *s = malloc(sizeof *s);
    s->fd = adapter->fd;
    return s;
}

void WintunEndSession(session_t *session)
{
    free(session);
}

void *WintunGetReadWaitEvent(session_t *session)
{
    return session;
}

/* 没有包时返回 NULL,errno = ERROR_NO_MORE_ITEMS(.NET 的 SetLastError 在 Linux 上读取 errno) */
unsigned char *WintunReceivePacket(session_t *session, uint32_t *packet_size)
{
    unsigned char *buf = malloc(MAX_PACKET);
    ssize_t n = read(session->fd, buf, MAX_PACKET);
    if (n <= 0)
    {
        int err = errno;
        free(buf);
        errno = (n == 0 || err == EAGAIN || err == EWOULDBLOCK) ? ERROR_NO_MORE_ITEMS : err;
        return NULL;
    }
    *packet_size = (uint32_t)n;
    return buf;
}

void WintunReleaseReceivePacket(session_t *session, unsigned char *packet)
{
    (void)session;
    free(packet);
}

unsigned char *WintunAllocateSendPacket(session_t *session, uint32_t packet_size)
{
    (void)session;
    send_packet_t *p = malloc(sizeof *p + packet_size);
    if (!p) return NULL;
    p->size = packet_size;
    return p->data;
}

void WintunSendPacket(session_t *session, unsigned char *packet)
{
    send_packet_t *p = (send_packet_t *)(packet - offsetof(send_packet_t, data));
    if (write(session->fd, p->data, p->size) < 0) log_msg(1, "write to TUN failed");
    free(p);
}

/* kernel32 WaitForSingleObject:等待会话的读事件(fd 可读)或超时 */
uint32_t WaitForSingleObject(session_t *handle, uint32_t milliseconds)
{
    struct pollfd pfd = { .fd = handle->fd, .events = POLLIN };
    return poll(&pfd, 1, (int)milliseconds) > 0 ? WAIT_OBJECT_0 : WAIT_TIMEOUT;
}
