/* Stand-in for a USB serial adapter's modem lines. A pseudo-terminal has none, so Mono's
   SerialPort.Open fails with ENOTTY on TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC. Loaded with
   LD_PRELOAD, this makes just those four succeed on ENOTTY, TIOCMGET reporting no lines. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	va_list args;
	va_start(args, request);
	void *arg = va_arg(args, void *);
	va_end(args);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	int result = real_ioctl(fd, request, arg);
	if (result == -1 && errno == ENOTTY
		&& (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
		if (request == TIOCMGET)
			*(int *)arg = 0;
		return 0;
	}
	return result;
}
