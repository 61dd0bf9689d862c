/*
 * Stand-in for the modem-control lines (DTR, RTS, CTS, DSR, CD) of a real RS232 port.
 * A pseudo-terminal has none: ioctl(TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC) fails with ENOTTY,
 * and System.IO.Ports' SerialPort.Open fails when DtrEnable or RtsEnable is set.
 * Loaded with LD_PRELOAD, this keeps the line state per process and answers those calls when the
 * device itself refuses them; real serial ports are untouched.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines = TIOCM_CTS | TIOCM_DSR | TIOCM_CD;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int rc = real_ioctl(fd, request, arg);
    if (rc != -1 || errno != ENOTTY || arg == 0)
        return rc;

    int *bits = (int *)arg;
    switch (request)
    {
    case TIOCMGET: *bits = lines; return 0;
    case TIOCMSET: lines = *bits | TIOCM_CTS | TIOCM_DSR | TIOCM_CD; return 0;
    case TIOCMBIS: lines |= *bits; return 0;
    case TIOCMBIC: lines &= ~*bits | TIOCM_CTS | TIOCM_DSR | TIOCM_CD; return 0;
    default: errno = ENOTTY; return -1;
    }
}
