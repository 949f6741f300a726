/*
 * Stand-in for a serial line's modem-control wires, preloaded with LD_PRELOAD in the tests.
 * A pseudo-terminal (the stand-in board, board.py) has no DTR or RTS lines, and the ioctls
 * that set them fail there. CWIPort.Connect sets DtrEnable and RtsEnable, so this wraps ioctl:
 * TIOCMBIS, TIOCMBIC, TIOCMSET and TIOCMGET succeed where the device refuses them, and every
 * other call is passed on unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && (request == TIOCMBIS || request == TIOCMBIC || request == TIOCMSET || request == TIOCMGET))
    {
        /* No lines to read: report none set. */
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
