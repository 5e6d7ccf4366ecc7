/*
 * Stand-in for a serial line's modem lines (RTS, DTR, CTS, ...), for LD_PRELOAD.
 *
 * Mono's SerialPort.Open sets RTS and DTR with the TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC
 * ioctls, which a pseudo-terminal refuses ("Inappropriate ioctl for device"). Where the real
 * call fails for one of those four, this keeps the lines in a variable of its own instead and
 * reports success; every other call goes to the real ioctl unchanged.
 *
 *   gcc -shared -fPIC -o stubs/modemlines.so stubs/modemlines.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int modem_lines = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	va_list ap;
	void *arg;
	int result;

	va_start(ap, request);
	arg = va_arg(ap, void *);
	va_end(ap);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	result = real_ioctl(fd, request, arg);
	if (result != -1 || (errno != ENOTTY && errno != EINVAL))
		return result;

	switch (request) {
	case TIOCMGET:
		*(int *)arg = modem_lines;
		break;
	case TIOCMSET:
		modem_lines = *(int *)arg;
		break;
	case TIOCMBIS:
		modem_lines |= *(int *)arg;
		break;
	case TIOCMBIC:
		modem_lines &= ~*(int *)arg;
		break;
	default:
		return result;
	}
	errno = 0;
	return 0;
}
