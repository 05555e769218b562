/* Stand-in for a real serial port's modem-control lines, for an LD_PRELOAD run under Mono.
 * Mono's SerialPort.Open sets DTR/RTS through TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC, which a pty
 * refuses; this library lets those four ioctls succeed on a pty and passes every other call on.
 * Build: gcc -shared -fPIC -o libptyioctl.so ptyioctl.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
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
        real_ioctl = dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return result;
}
