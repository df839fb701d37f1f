/*
 * Part of the stand-in for the Selravan card encoder: an LD_PRELOAD library for Mono programs
 * that open the encoder's pseudo-terminal as a serial port. Mono's SerialPort reads and sets the
 * modem lines on open (TIOCMGET, TIOCMSET), which a pseudo-terminal refuses with ENOTTY; here
 * those two requests succeed, with no line raised. Every other request goes to the real ioctl.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *) = 0;
    va_list args;
    void *argument;
    int result;

    va_start(args, request);
    argument = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
    {
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    }
    result = real_ioctl(fd, request, argument);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET))
    {
        if (request == TIOCMGET)
        {
            *(int *)argument = 0;
        }
        errno = 0;
        return 0;
    }
    return result;
}
