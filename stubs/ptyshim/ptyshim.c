/* Stand-in for the modem-control lines of a real serial port (OS side).
 * Mono's SerialPort sets and reads DTR/RTS/CTS with ioctl(TIOCM*), which a pseudo-terminal
 * (the socat pty pair standing in for COM1/COM2 here) refuses. Loaded with LD_PRELOAD, this
 * library lets those calls succeed on a pty: a read reports CTS, DSR and CD asserted, a set is
 * accepted. Every other ioctl goes to the C library unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    void *arg;
    int rc;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    rc = real_ioctl(fd, request, arg);
    if (rc == -1 && (errno == ENOTTY || errno == EINVAL)) {
        switch (request) {
        case TIOCMGET:
            *(int *)arg = TIOCM_CTS | TIOCM_DSR | TIOCM_CD | TIOCM_DTR | TIOCM_RTS;
            return 0;
        case TIOCMSET: case TIOCMBIS: case TIOCMBIC:
            return 0;
        }
    }
    return rc;
}
