/* Stand-in for Windows' user32.dll: registered window messages and posted messages between the
   processes on one X display, for Mono's WinForms.
   RegisterWindowMessage gives 0xC000 plus the X atom of the name, so every process on the display
   gets the same id for a name. PostMessage sends Mono's own posted-message event (a ClientMessage of
   type _SWF_PostMessageAtom carrying hwnd, msg, wParam, lParam); HWND_BROADCAST reaches every
   top-level window, each with its own handle (Mono's client window, the first child).
   A handle is Mono's client window, which Mono also maps back to its form. */
#include <X11/Xlib.h>
#include <stdint.h>
#include <string.h>

#define HWND_BROADCAST ((intptr_t)0xFFFF)

static Display *display;

static Display *get_display(void)
{
	if (display == NULL)
		display = XOpenDisplay(NULL);
	return display;
}

unsigned int RegisterWindowMessage(const char *name)
{
	Display *dpy = get_display();
	if (dpy == NULL || name == NULL || name[0] == 0)
		return 0;
	return 0xC000 + (unsigned int)XInternAtom(dpy, name, False);
}

static int post(Display *dpy, Window target, intptr_t hwnd, unsigned int msg, uintptr_t wparam, uintptr_t lparam)
{
	XEvent ev;
	memset(&ev, 0, sizeof(ev));
	ev.xclient.type = ClientMessage;
	ev.xclient.window = target;
	ev.xclient.message_type = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
	ev.xclient.format = 32;
	ev.xclient.data.l[0] = (long)hwnd;
	ev.xclient.data.l[1] = (long)msg;
	ev.xclient.data.l[2] = (long)wparam;
	ev.xclient.data.l[3] = (long)lparam;
	return XSendEvent(dpy, target, False, NoEventMask, &ev) != 0;
}

int PostMessage(intptr_t hwnd, unsigned int msg, uintptr_t wparam, uintptr_t lparam)
{
	Display *dpy = get_display();
	Window root, parent, *children = NULL, *inner = NULL;
	unsigned int count = 0, inner_count = 0, i;
	int ok = 0;
	if (dpy == NULL)
		return 0;
	if (hwnd != HWND_BROADCAST) {
		ok = post(dpy, (Window)hwnd, hwnd, msg, wparam, lparam);
		XFlush(dpy);
		return ok;
	}
	if (!XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &children, &count))
		return 0;
	for (i = 0; i < count; i++) {
		intptr_t handle = (intptr_t)children[i];
		if (XQueryTree(dpy, children[i], &root, &parent, &inner, &inner_count)) {
			if (inner_count > 0)
				handle = (intptr_t)inner[0];
			if (inner != NULL)
				XFree(inner);
		}
		if (post(dpy, children[i], handle, msg, wparam, lparam))
			ok = 1;
	}
	if (children != NULL)
		XFree(children);
	XFlush(dpy);
	return ok;
}
