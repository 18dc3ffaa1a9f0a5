/*
 * Stand-in for a serial adapter's modem lines, loaded with LD_PRELOAD.
 *
 * The device stand-in is reached through a pseudo-terminal. Mono's SerialPort.Open reads and
 * sets DTR and RTS with the TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC ioctl calls, which a
 * pseudo-terminal refuses ("Inappropriate ioctl for device"). On a pseudo-terminal, and only
 * for those calls, this library answers them itself from one set of line bits; every other
 * call goes to the C library unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

/* The device side holds CTS, DSR and carrier up, as a connected terminal does. */
static int lines = TIOCM_CTS | TIOCM_DSR | TIOCM_CD;

/* Unix98 pseudo-terminal slaves use the character device majors 136 to 143. */
static int is_pseudo_terminal(int fd)
{
    struct stat status;
    return fstat(fd, &status) == 0 && S_ISCHR(status.st_mode)
        && major(status.st_rdev) >= 136 && major(status.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*next)(int, unsigned long, ...);
    va_list arguments;
    va_start(arguments, request);
    void *argument = va_arg(arguments, void *);
    va_end(arguments);
    if (!next)
        next = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = next(fd, request, argument);
    if (result != -1 || !is_pseudo_terminal(fd))
        return result;
    switch (request) {
    case TIOCMGET: *(int *)argument = lines; return 0;
    case TIOCMSET: lines = *(int *)argument; return 0;
    case TIOCMBIS: lines |= *(int *)argument; return 0;
    case TIOCMBIC: lines &= ~*(int *)argument; return 0;
    default: return result;
    }
}
