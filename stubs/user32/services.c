/* Stand-in for Windows' user32.dll, the part the program's services call: SetForegroundWindow
   raises a window's top-level X window and asks the window manager to activate it;
   GetLastInputInfo reads the X server's idle time (screen saver extension). A handle is Mono's
   client window, as in user32.c. */
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>
#include <stdint.h>
#include <string.h>
#include <time.h>

static Display *services_display;

static Display *display_of_services(void)
{
	if (services_display == NULL)
		services_display = XOpenDisplay(NULL);
	return services_display;
}

/* The top-level X window that holds a handle (Mono's client window sits inside its frame). */
static Window top_level(Display *dpy, Window w)
{
	Window root, parent, *children = NULL;
	unsigned int count;
	while (XQueryTree(dpy, w, &root, &parent, &children, &count)) {
		if (children != NULL)
			XFree(children);
		children = NULL;
		if (parent == root || parent == 0)
			return w;
		w = parent;
	}
	return w;
}

int SetForegroundWindow(intptr_t hwnd)
{
	Display *dpy = display_of_services();
	Window top;
	XEvent ev;
	if (dpy == NULL || hwnd == 0)
		return 0;
	top = top_level(dpy, (Window)hwnd);
	XRaiseWindow(dpy, top);
	memset(&ev, 0, sizeof(ev));
	ev.xclient.type = ClientMessage;
	ev.xclient.window = top;
	ev.xclient.message_type = XInternAtom(dpy, "_NET_ACTIVE_WINDOW", False);
	ev.xclient.format = 32;
	ev.xclient.data.l[0] = 2;
	ev.xclient.data.l[1] = CurrentTime;
	XSendEvent(dpy, DefaultRootWindow(dpy), False, SubstructureRedirectMask | SubstructureNotifyMask, &ev);
	XFlush(dpy);
	return 1;
}

/* LASTINPUTINFO: dwTime is the tick count (milliseconds of the monotonic clock, as Mono's
   Environment.TickCount) of the last input. */
typedef struct {
	uint32_t cbSize;
	uint32_t dwTime;
} LASTINPUTINFO;

int GetLastInputInfo(LASTINPUTINFO *info)
{
	Display *dpy = display_of_services();
	XScreenSaverInfo *saver;
	struct timespec now;
	int event_base, error_base;
	uint64_t ms;
	if (dpy == NULL || info == NULL || !XScreenSaverQueryExtension(dpy, &event_base, &error_base))
		return 0;
	saver = XScreenSaverAllocInfo();
	if (saver == NULL)
		return 0;
	if (!XScreenSaverQueryInfo(dpy, DefaultRootWindow(dpy), saver)) {
		XFree(saver);
		return 0;
	}
	clock_gettime(CLOCK_MONOTONIC, &now);
	ms = (uint64_t)now.tv_sec * 1000u + (uint64_t)now.tv_nsec / 1000000u;
	info->dwTime = (uint32_t)(ms - saver->idle);
	XFree(saver);
	return 1;
}
