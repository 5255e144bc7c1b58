/* Stand-in for Windows' user32.dll: registered window messages and posted messages between the
   processes on one X display, for Mono's WinForms.
   RegisterWindowMessage gives 0xC000 plus the X atom of the name, so every process on the display
   gets the same id for a name. PostMessage sends Mono's own posted-message event (a ClientMessage of
   type _SWF_PostMessageAtom carrying hwnd, msg, wParam, lParam); HWND_BROADCAST reaches every
   top-level window, each with its own handle (Mono's client window, the first child), also one that
   a window manager holds in its frame.
   A handle is Mono's client window, which Mono also maps back to its form. */
#include <X11/Xlib.h>
#include <stdint.h>
#include <stdlib.h>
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

/* Appends w to the list; 0 when there is no memory for it. */
static int append(Window **list, unsigned int *n, Window w)
{
	Window *grown = realloc(*list, (*n + 1) * sizeof(Window));
	if (grown == NULL)
		return 0;
	*list = grown;
	(*list)[(*n)++] = w;
	return 1;
}

/* Adds to list the windows at or below w (to depth 3) that carry WM_STATE: a program's top-level
   window that a window manager holds in its frame. */
static void add_framed(Display *dpy, Window w, Atom wm_state, int depth, Window **list, unsigned int *n)
{
	Window root, parent, *children = NULL;
	unsigned int count = 0, i;
	Atom type = None;
	int format;
	unsigned long items, after;
	unsigned char *data = NULL;
	XGetWindowProperty(dpy, w, wm_state, 0, 0, False, AnyPropertyType, &type, &format, &items, &after, &data);
	if (data != NULL)
		XFree(data);
	if (type != None) {
		append(list, n, w);
		return;
	}
	if (depth >= 3 || !XQueryTree(dpy, w, &root, &parent, &children, &count))
		return;
	for (i = 0; i < count; i++)
		add_framed(dpy, children[i], wm_state, depth + 1, list, n);
	if (children != NULL)
		XFree(children);
}

/* Windows' top-level windows: each child of the root window, or where that is a window manager's
   frame, the program's window inside it. The list is freed with free(). */
unsigned int nhc_top_level_windows(Display *dpy, Window **list)
{
	Window root, parent, *children = NULL;
	unsigned int count = 0, n = 0, before, i;
	Atom wm_state = XInternAtom(dpy, "WM_STATE", False);
	*list = NULL;
	if (!XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &children, &count))
		return 0;
	for (i = 0; i < count; i++) {
		before = n;
		add_framed(dpy, children[i], wm_state, 0, list, &n);
		if (n == before && !append(list, &n, children[i]))
			break;
	}
	if (children != NULL)
		XFree(children);
	return n;
}

int PostMessage(intptr_t hwnd, unsigned int msg, uintptr_t wparam, uintptr_t lparam)
{
	Display *dpy = get_display();
	Window root, parent, *windows = NULL, *inner = NULL;
	unsigned int count = 0, inner_count = 0, i;
	int ok = 0;
	if (dpy == NULL)
		return 0;
	if (hwnd != HWND_BROADCAST) {
		ok = post(dpy, (Window)hwnd, hwnd, msg, wparam, lparam);
		XFlush(dpy);
		return ok;
	}
	count = nhc_top_level_windows(dpy, &windows);
	for (i = 0; i < count; i++) {
		intptr_t handle = (intptr_t)windows[i];
		if (XQueryTree(dpy, windows[i], &root, &parent, &inner, &inner_count)) {
			if (inner_count > 0)
				handle = (intptr_t)inner[0];
			if (inner != NULL)
				XFree(inner);
		}
		if (post(dpy, windows[i], handle, msg, wparam, lparam))
			ok = 1;
	}
	free(windows);
	XFlush(dpy);
	return ok;
}
