/* Stand-in for Windows' user32.dll, the window calls of Interop.NativeMethods, on the X display that
   Mono's WinForms uses (a handle is an X window):
   GetWindowRect, MoveWindow, SetParent (of the window with its frame), FindWindow/FindWindowEx (by WM_CLASS or WM_NAME;
   the top-level windows are those of user32.c, also inside a window manager's frames),
   GetForegroundWindow (_NET_ACTIVE_WINDOW, 0 without a window manager), GetWindowThreadProcessId
   (the X-Resource extension's client pid, else _NET_WM_PID of the window or its parents),
   DestroyIcon (no Windows icons exist here: FALSE),
   Register/UnregisterPowerSettingNotification (a registration handle; no WM_POWERBROADCAST is
   sent). */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/extensions/XRes.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef int BOOL;

static Display *dpy;

static Display *display(void)
{
	if (dpy == NULL)
		dpy = XOpenDisplay(NULL);
	return dpy;
}

struct rect {
	int32_t left, top, right, bottom;
};

BOOL GetWindowRect(uintptr_t hwnd, struct rect *r)
{
	Display *d = display();
	XWindowAttributes a;
	Window child;
	int x, y;
	if (d == NULL || hwnd == 0 || r == NULL || !XGetWindowAttributes(d, (Window)hwnd, &a))
		return 0;
	XTranslateCoordinates(d, (Window)hwnd, DefaultRootWindow(d), 0, 0, &x, &y, &child);
	r->left = x;
	r->top = y;
	r->right = x + a.width;
	r->bottom = y + a.height;
	return 1;
}

BOOL MoveWindow(uintptr_t hwnd, int x, int y, int width, int height, BOOL repaint)
{
	Display *d = display();
	if (d == NULL || hwnd == 0 || width <= 0 || height <= 0)
		return 0;
	XMoveResizeWindow(d, (Window)hwnd, x, y, (unsigned int)width, (unsigned int)height);
	XFlush(d);
	return 1;
}

/* A Windows window includes its frame; X keeps a frame as a window of its own around the window,
   of which the window is the only child (Mono's "whole" window around a control's client window,
   the handle; or a window manager's frame). The frame is what moves with the window. */
static Window frame_of(Display *d, Window w)
{
	Window root, parent, up, *children = NULL;
	unsigned int n;
	if (!XQueryTree(d, w, &root, &parent, &children, &n))
		return w;
	if (children)
		XFree(children);
	if (parent == root || !XQueryTree(d, parent, &root, &up, &children, &n))
		return w;
	if (children)
		XFree(children);
	return n == 1 ? parent : w;
}

/* Returns the previous parent; a null new parent means the desktop (the root window). */
uintptr_t SetParent(uintptr_t child, uintptr_t parent)
{
	Display *d = display();
	Window root, old, *children = NULL;
	unsigned int n;
	if (d == NULL || child == 0)
		return 0;
	child = frame_of(d, (Window)child);
	if (!XQueryTree(d, (Window)child, &root, &old, &children, &n))
		return 0;
	if (children)
		XFree(children);
	XReparentWindow(d, (Window)child, parent ? (Window)parent : root, 0, 0);
	XFlush(d);
	return (uintptr_t)old;
}

static int matches(Display *d, Window w, const char *class_name, const char *title)
{
	if (class_name != NULL) {
		XClassHint hint;
		int ok = 0;
		if (!XGetClassHint(d, w, &hint))
			return 0;
		ok = (hint.res_class && strcasecmp(hint.res_class, class_name) == 0)
			|| (hint.res_name && strcasecmp(hint.res_name, class_name) == 0);
		XFree(hint.res_name);
		XFree(hint.res_class);
		if (!ok)
			return 0;
	}
	if (title != NULL) {
		char *name = NULL;
		int ok;
		if (!XFetchName(d, w, &name) || name == NULL)
			return 0;
		ok = strcmp(name, title) == 0;
		XFree(name);
		if (!ok)
			return 0;
	}
	return 1;
}

unsigned int nhc_top_level_windows(Display *dpy, Window **list);

uintptr_t FindWindowEx(uintptr_t parent, uintptr_t after, const char *class_name, const char *title)
{
	Display *d = display();
	Window root, up, *children = NULL, found = 0;
	unsigned int n, i;
	int started;
	if (d == NULL)
		return 0;
	if (parent == 0)
		n = nhc_top_level_windows(d, &children);
	else if (!XQueryTree(d, (Window)parent, &root, &up, &children, &n))
		return 0;
	started = after == 0;
	for (i = 0; i < n && found == 0; i++) {
		if (!started) {
			started = children[i] == (Window)after;
			continue;
		}
		if (matches(d, children[i], class_name, title))
			found = children[i];
	}
	if (parent == 0)
		free(children);
	else if (children)
		XFree(children);
	return (uintptr_t)found;
}

uintptr_t FindWindowExA(uintptr_t parent, uintptr_t after, const char *class_name, const char *title)
{
	return FindWindowEx(parent, after, class_name, title);
}

uintptr_t FindWindow(const char *class_name, const char *title)
{
	return FindWindowEx(0, 0, class_name, title);
}

uintptr_t FindWindowA(const char *class_name, const char *title)
{
	return FindWindowEx(0, 0, class_name, title);
}

static int window_cardinal(Display *d, Window w, const char *atom, unsigned long *value)
{
	Atom type;
	int format;
	unsigned long count, after;
	unsigned char *data = NULL;
	int ok = 0;
	if (XGetWindowProperty(d, w, XInternAtom(d, atom, False), 0, 1, False, AnyPropertyType,
		&type, &format, &count, &after, &data) == Success && data != NULL && count == 1) {
		*value = format == 32 ? *(unsigned long *)data : 0;
		ok = format == 32;
	}
	if (data)
		XFree(data);
	return ok;
}

uintptr_t GetForegroundWindow(void)
{
	Display *d = display();
	unsigned long w = 0;
	if (d == NULL || !window_cardinal(d, DefaultRootWindow(d), "_NET_ACTIVE_WINDOW", &w))
		return 0;
	return (uintptr_t)w;
}

/* The owning process's id; it also stands for the thread id returned: the X server's X-Resource
   extension names the client that made the window; without it, _NET_WM_PID of the window or its
   parents (Mono's WinForms sets none). */
unsigned int GetWindowThreadProcessId(uintptr_t hwnd, int *process_id)
{
	Display *d = display();
	Window w = (Window)hwnd, root, parent, *children;
	unsigned int n;
	unsigned long pid = 0;
	int event, error;
	if (d != NULL && hwnd != 0 && XResQueryExtension(d, &event, &error)) {
		XResClientIdSpec spec = { (XID)hwnd, XRES_CLIENT_ID_PID_MASK };
		XResClientIdValue *values = NULL;
		long count = 0, i;
		if (XResQueryClientIds(d, 1, &spec, &count, &values) == Success) {
			for (i = 0; i < count && pid == 0; i++)
				if (XResGetClientPid(&values[i]) > 0)
					pid = (unsigned long)XResGetClientPid(&values[i]);
			XResClientIdsDestroy(count, values);
		}
	}
	while (pid == 0 && d != NULL && w != 0 && !window_cardinal(d, w, "_NET_WM_PID", &pid)) {
		children = NULL;
		if (!XQueryTree(d, w, &root, &parent, &children, &n))
			break;
		if (children)
			XFree(children);
		w = parent == root ? 0 : parent;
	}
	if (process_id)
		*process_id = (int)pid;
	return (unsigned int)pid;
}

BOOL DestroyIcon(uintptr_t icon)
{
	return 0;
}

struct registration {
	uintptr_t recipient;
	unsigned char setting[16];
};

void *RegisterPowerSettingNotification(uintptr_t recipient, const unsigned char *setting, int flags)
{
	struct registration *r;
	if (setting == NULL)
		return NULL;
	r = malloc(sizeof(*r));
	if (r == NULL)
		return NULL;
	r->recipient = recipient;
	memcpy(r->setting, setting, 16);
	return r;
}

BOOL UnregisterPowerSettingNotification(void *handle)
{
	if (handle == NULL)
		return 0;
	free(handle);
	return 1;
}
