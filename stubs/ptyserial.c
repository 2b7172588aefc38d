/* Stand-in for a serial line on a pseudo-terminal, preloaded with LD_PRELOAD under Mono.
 * Mono's SerialPort sets DTR when it opens a port, and a pseudo-terminal refuses the
 * modem-line ioctls. This library lets TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC succeed on
 * a pseudo-terminal (TIOCMGET reports no lines). On Windows, SerialPort.Read of 0 bytes
 * returns at once; Mono's first waits for data, without end under the default infinite
 * ReadTimeout, so such a wait on a pseudo-terminal is answered at once as readable and the
 * read that follows returns what has arrived. Every other call is passed through. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <poll.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

static int is_pseudo_terminal(int fd)
{
    struct stat st;
    /* Unix 98 pseudo-terminal slaves have the major numbers 136 to 143. */
    return fstat(fd, &st) == 0 && S_ISCHR(st.st_mode) && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *arg;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    if ((request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)
        && is_pseudo_terminal(fd)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return real_ioctl(fd, request, arg);
}

int poll(struct pollfd *fds, nfds_t nfds, int timeout)
{
    static int (*real_poll)(struct pollfd *, nfds_t, int);

    if (!real_poll)
        real_poll = (int (*)(struct pollfd *, nfds_t, int))dlsym(RTLD_NEXT, "poll");
    if (nfds == 1 && timeout < 0 && fds[0].events == POLLIN && is_pseudo_terminal(fds[0].fd)) {
        fds[0].revents = POLLIN;
        return 1;
    }
    return real_poll(fds, nfds, timeout);
}
