/* Stand-in for a serial adapter's modem lines (DTR, RTS), loaded with LD_PRELOAD so that Mono's SerialPort can open
   the headset stand-in's pseudo-terminal: Mono sets the lines through ioctl, which a pty refuses with ENOTTY.
   Those four requests then answer success, with no line set; every other ioctl goes through untouched. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...) {
  static int (*real_ioctl)(int, unsigned long, void *);
  va_list args;
  va_start(args, request);
  void *arg = va_arg(args, void *);
  va_end(args);
  if (!real_ioctl) {
    real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
  }
  int result = real_ioctl(fd, request, arg);
  if (result == -1 && errno == ENOTTY &&
      (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
    if (request == TIOCMGET) {
      *(int *)arg = 0;
    }
    return 0;
  }
  return result;
}
