/* 替身的一部分 (串口扫码枪): 用 LD_PRELOAD 载入的小垫片, 让 Mono 的 SerialPort 在伪终端 (socat 的 pty) 上像在 COM 口上一样工作。
 * 1. 打开端口时 Mono 调用调制解调器线的 ioctl, 伪终端不支持 ("Inappropriate ioctl for device"): 让 TIOCMGET/TIOCMSET/
 *    TIOCMBIS/TIOCMBIC 在终端上成功, 不置任何线 (TIOCMGET 读出 0)。
 * 2. Mono 的 ReadExisting 在没有数据时按无限的读超时 poll, 一直等下去 (Windows 立即返回空串): 对第 1 条里的串口,
 *    无限超时的 poll 改为立即返回可读, 于是读 0 个字节得到空串。
 * 其他调用照常交给 libc。 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <poll.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static char serial[1024];   /* 按上面第 1 条处理过的文件描述符 */

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int r = real(fd, request, arg);
    int modem = request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC;
    if (r == -1 && modem && (errno == ENOTTY || errno == EINVAL) && isatty(fd)) {
        if (request == TIOCMGET) *(int *)arg = 0;
        if (fd >= 0 && fd < (int)sizeof serial) serial[fd] = 1;
        return 0;
    }
    return r;
}

int poll(struct pollfd *fds, nfds_t nfds, int timeout)
{
    static int (*real)(struct pollfd *, nfds_t, int);
    if (!real) real = (int (*)(struct pollfd *, nfds_t, int))dlsym(RTLD_NEXT, "poll");
    if (nfds == 1 && timeout < 0 && fds[0].fd >= 0 && fds[0].fd < (int)sizeof serial && serial[fds[0].fd] && isatty(fds[0].fd)) {
        int r = real(fds, nfds, 0);
        if (r != 0) return r;
        fds[0].revents = fds[0].events & POLLIN;
        return 1;
    }
    return real(fds, nfds, timeout);
}
