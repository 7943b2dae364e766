/*
 * Stand-in for the modem lines (DTR, RTS, CTS, ...) of a serial port, on a pseudo-terminal,
 * which has none. Mono's SerialPort.Open sets DTR and RTS through ioctl(TIOCMGET/TIOCMSET),
 * which a pty refuses with ENOTTY, so a serial reader cannot open one end of a socat pty pair.
 * Loaded with LD_PRELOAD (the tests' run settings do so), this ioctl hands every call on to
 * libc and answers only a refused modem-line call on a terminal: no lines set, success.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long req, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, req);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int rc = real(fd, req, arg);
    if (rc == -1 && errno == ENOTTY && isatty(fd)
        && (req == TIOCMGET || req == TIOCMSET || req == TIOCMBIS || req == TIOCMBIC)) {
        if (req == TIOCMGET) *(int *)arg = 0;
        return 0;
    }
    return rc;
}
