/* Stand-in for the carrier-detect line of the controller's Bluetooth serial link, loaded with
 * LD_PRELOAD. A pseudo-terminal has no modem lines, so TIOCMGET fails on it: then the carrier is
 * reported present while the far end (stubs/controller.py) holds the link open, and absent once
 * that end has closed and the terminal is hung up. Every other call goes to the real ioctl. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <poll.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && request == TIOCMGET)
    {
        struct pollfd link = { .fd = fd, .events = 0 };
        if (poll(&link, 1, 0) < 0)
            return -1;
        *(int *)arg = (link.revents & POLLHUP) ? 0 : TIOCM_CAR | TIOCM_DSR | TIOCM_CTS;
        return 0;
    }
    return result;
}
