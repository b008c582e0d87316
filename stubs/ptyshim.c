/* Stand-in shim for running the USB link on a pty (not part of CVABackEnd).
 * Mono's SerialPort sets and reads the modem lines (DTR, RTS) when it opens a
 * port; a pty has none and answers ENOTTY. Loaded with LD_PRELOAD, this makes
 * those modem-line requests succeed on a pty, TIOCMGET reporting no lines set.
 * Build: gcc -shared -fPIC -o stubs/ptyshim.so stubs/ptyshim.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, void *);
	va_list args;
	void *arg;
	int result;

	va_start(args, request);
	arg = va_arg(args, void *);
	va_end(args);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
	result = real_ioctl(fd, request, arg);
	if (result == -1 && errno == ENOTTY &&
	    (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
		if (request == TIOCMGET)
			*(int *)arg = 0;
		result = 0;
	}
	return result;
}
