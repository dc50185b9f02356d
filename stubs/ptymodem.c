/*
 * Stand-in for a serial line's modem-control signals (DTR, RTS, CTS...), for running
 * Torridon Terminal's serial link against the module stand-in (torridon_module.py) over a
 * pseudo-terminal. Mono's SerialPort.Open sets DTR/RTS with ioctls that a pty refuses
 * ("Inappropriate ioctl for device"). Preloaded (LD_PRELOAD), this library keeps the signal
 * bits itself when the real TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC fails on a terminal, and
 * passes every other ioctl on unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int modem_bits = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;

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
    int err = errno;
    if (rc == -1 && (err == ENOTTY || err == EINVAL) && isatty(fd)) {
        int *bits = arg;
        switch (request) {
        case TIOCMGET: *bits = modem_bits; return 0;
        case TIOCMSET: modem_bits = *bits; return 0;
        case TIOCMBIS: modem_bits |= *bits; return 0;
        case TIOCMBIC: modem_bits &= ~*bits; return 0;
        }
    }
    errno = err;
    return rc;
}
