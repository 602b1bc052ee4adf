/* Stand-in for the modem lines (DTR, RTS, CTS...) that a pseudo-terminal lacks.
 * Loaded with LD_PRELOAD so that Mono's SerialPort can open the stand-in devices' ptys:
 * every ioctl passes through, and only where TIOCMGET, TIOCMSET, TIOCMBIS or TIOCMBIC fails
 * with ENOTTY is success answered (TIOCMGET reporting no lines). */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl) real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int rc = real_ioctl(fd, request, arg);
    if (rc == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET ||
                                        request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET) *(int *)arg = 0;
        return 0;
    }
    return rc;
}
