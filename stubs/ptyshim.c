/* Stands in for the modem-control side of a real serial port: makes the modem ioctls (TIOCMGET, TIOCMSET,
 * TIOCMBIS, TIOCMBIC) succeed on pseudo-terminals, where kernels >= 5.13 answer ENOTTY and Mono 6.8's
 * SerialPort.Open() then throws IOException. Preloaded (LD_PRELOAD) wherever Sagem opens the terminal stand-in's pty.
 * Build: gcc -shared -fPIC -O2 -o stubs/libptyshim.so stubs/ptyshim.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>
int ioctl(int fd, unsigned long req, ...) {
    static int (*real)(int, unsigned long, ...) = 0;
    va_list ap; va_start(ap, req); void *arg = va_arg(ap, void *); va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int r = real(fd, req, arg);
    if (r == -1 && (errno == ENOTTY || errno == EINVAL) &&
        (req == TIOCMGET || req == TIOCMSET || req == TIOCMBIS || req == TIOCMBIC)) {
        if (req == TIOCMGET && arg) *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return r;
}
