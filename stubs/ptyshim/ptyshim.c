/* Stand-in for a USB serial port's modem lines (DTR/RTS/CTS/DSR/CD) on Linux pseudo-terminals.
 * .NET's System.IO.Ports sets DTR (TIOCMGET/TIOCMSET...), which a pty refuses with ENOTTY.
 * Loaded with LD_PRELOAD, this shim forwards every ioctl to the real one (dlsym RTLD_NEXT) and,
 * only when a modem-line request fails with ENOTTY/EINVAL on a terminal, emulates it with a
 * per-descriptor line state instead. Build: gcc -shared -fPIC -O2 -o libptyshim.so ptyshim.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

#define MAXFD 4096
static int lines[MAXFD]; /* output lines the program set, per descriptor (0 = DTR|RTS default) */
static int (*real_ioctl)(int, unsigned long, ...);

static int modem_request(unsigned long req)
{
	return req == TIOCMGET || req == TIOCMSET || req == TIOCMBIS || req == TIOCMBIC ||
	       req == TIOCSBRK || req == TIOCCBRK;
}

int ioctl(int fd, unsigned long req, ...)
{
	va_list ap;
	va_start(ap, req);
	void *arg = va_arg(ap, void *);
	va_end(ap);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	int saved = errno;
	int rc = real_ioctl(fd, req, arg);
	int err = errno;
	if (rc == 0 || !modem_request(req) || (err != ENOTTY && err != EINVAL) || fd < 0 || fd >= MAXFD)
		return rc;
	if (!isatty(fd)) {
		errno = err;
		return rc;
	}
	errno = saved;
	const int out = TIOCM_DTR | TIOCM_RTS;
	int *bits = (int *)arg, cur = lines[fd] ? lines[fd] & out : out;
	switch (req) {
	case TIOCMGET: *bits = cur | TIOCM_CTS | TIOCM_DSR | TIOCM_CD; return 0; /* the device side is always ready */
	case TIOCMSET: cur = *bits & out; break;
	case TIOCMBIS: cur |= *bits & out; break;
	case TIOCMBIC: cur &= ~(*bits & out); break;
	default: return 0; /* TIOCSBRK, TIOCCBRK: no line to break */
	}
	lines[fd] = cur | 0x10000; /* marks "set" even when every line is cleared */
	return 0;
}
