/* 替身的一部分 (串口扫码枪): 用 LD_PRELOAD 载入的小垫片。Mono 的 SerialPort 打开端口时调用调制解调器线的 ioctl,
 * 伪终端 (socat 的 pty) 不支持, 报 "Inappropriate ioctl for device"。这里让 TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC
 * 在终端上成功, 不置任何线 (TIOCMGET 读出 0); 其他 ioctl 照常交给 libc。 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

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
        return 0;
    }
    return r;
}
