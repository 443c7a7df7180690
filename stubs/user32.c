/*
 * Stand-in for user32.dll, not part of the library: the Windows window manager is a host that
 * Linux lacks, so these are the user32 functions that WindowsTitleBar declares, with its
 * signatures, done on Mono's X11 driver. A window handle is the X id of Mono's client window.
 * Built into libuser32.so beside the assembly, where Mono's DllImport finds it.
 */
#include <stdint.h>
#include <stdlib.h>
#include <X11/Xatom.h>
#include "monox11.h"

#define GW_CHILD 5
#define SWP_NOSIZE 0x0001
#define SWP_NOMOVE 0x0002
#define SWP_NOZORDER 0x0004
#define SWP_SHOWWINDOW 0x0040
#define SWP_HIDEWINDOW 0x0080
#define WM_PAINT 0x000F

typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int x, y; } POINT;

/* A value that SetWindowLong kept for one window and index. */
typedef struct stored_long {
    Window window;
    int index;
    int value;
    struct stored_long *next;
} stored_long;

static stored_long *stored_longs;
static Window capture;

/* Returns the X parent of a window, or None when it has none. */
static Window parent_of(Display *display, Window window)
{
    Window root, parent, *children;
    unsigned int count;
    if (!XQueryTree(display, window, &root, &parent, &children, &count)) {
        return None;
    }

    if (children != NULL) {
        XFree(children);
    }

    return parent;
}

/* Hands a message to Mono's dispatcher, NativeWindow.WndProc(IntPtr, Msg, IntPtr, IntPtr). */
static intptr_t dispatch(Window window, int message, intptr_t w_param, intptr_t l_param)
{
    MonoClass *native_window = forms_class("NativeWindow");
    MonoMethod *wnd_proc = native_window ? mono_class_get_method_from_name(native_window, "WndProc", 4) : NULL;
    if (wnd_proc == NULL) {
        return 0;
    }

    void *arguments[] = { &window, &message, &w_param, &l_param };
    MonoObject *exception = NULL;
    MonoObject *result = mono_runtime_invoke(wnd_proc, NULL, arguments, &exception);
    return exception == NULL && result != NULL ? *(intptr_t *)mono_object_unbox(result) : 0;
}

int GetWindowRect(Window window, RECT *rect)
{
    Display *display = mono_display();
    Window root, child;
    int x, y;
    unsigned int width, height, border, depth;
    if (display == NULL || !XGetGeometry(display, window, &root, &x, &y, &width, &height, &border, &depth) ||
        !XTranslateCoordinates(display, window, root, 0, 0, &x, &y, &child)) {
        return 0;
    }

    rect->left = x;
    rect->top = y;
    rect->right = x + (int)width;
    rect->bottom = y + (int)height;
    return 1;
}

int GetClientRect(Window window, RECT *rect)
{
    if (!GetWindowRect(window, rect)) {
        return 0;
    }

    rect->right -= rect->left;
    rect->bottom -= rect->top;
    rect->left = 0;
    rect->top = 0;
    return 1;
}

/* A window is zoomed when the nearest window up its ancestry that carries _NET_WM_STATE (the
 * window manager sets it on the top-level window) lists both maximised states. */
int IsZoomed(Window window)
{
    Display *display = mono_display();
    if (display == NULL) {
        return 0;
    }

    Atom state = XInternAtom(display, "_NET_WM_STATE", False);
    Atom vertical = XInternAtom(display, "_NET_WM_STATE_MAXIMIZED_VERT", False);
    Atom horizontal = XInternAtom(display, "_NET_WM_STATE_MAXIMIZED_HORZ", False);
    for (Window current = window; current != None; current = parent_of(display, current)) {
        Atom type;
        int format;
        unsigned long count, after;
        unsigned char *data = NULL;
        if (XGetWindowProperty(display, current, state, 0, 64, False, XA_ATOM, &type, &format, &count, &after, &data) != Success) {
            return 0;
        }

        if (type == None) {
            continue;
        }

        /* Xlib hands format-32 items back as longs, whatever the machine's word size. */
        int found = 0;
        for (unsigned long i = 0; i < count; i++) {
            Atom item = ((unsigned long *)data)[i];
            found |= item == vertical ? 1 : item == horizontal ? 2 : 0;
        }

        XFree(data);
        return found == 3;
    }

    return 0;
}

/* The system menu is Windows' own; the window's handle stands for it. */
Window GetSystemMenu(Window window, int revert)
{
    return window;
}

/* The system menu is not drawn here, so it is always dismissed with no command chosen. */
int TrackPopupMenu(Window menu, int flags, int x, int y, int reserved, Window window, void *unused)
{
    return 0;
}

intptr_t SendMessage(Window window, int message, intptr_t w_param, intptr_t l_param)
{
    return dispatch(window, message, w_param, l_param);
}

/* X keeps no table of system metrics; the caller falls back to its own values. */
int GetSystemMetrics(int index)
{
    return 0;
}

static stored_long *find_long(Window window, int index)
{
    stored_long *item = stored_longs;
    while (item != NULL && (item->window != window || item->index != index)) {
        item = item->next;
    }

    return item;
}

int GetWindowLong(Window window, int index)
{
    stored_long *item = find_long(window, index);
    return item != NULL ? item->value : 0;
}

int SetWindowLong(Window window, int index, int value)
{
    stored_long *item = find_long(window, index);
    if (item == NULL) {
        item = calloc(1, sizeof(stored_long));
        item->window = window;
        item->index = index;
        item->next = stored_longs;
        stored_longs = item;
    }

    int previous = item->value;
    item->value = value;
    return previous;
}

/* A top-level frame sits on the root, or carries WM_STATE once a window manager took it. */
static int is_top_level(Display *display, Window frame, Window frame_parent)
{
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    XGetWindowProperty(display, frame, XInternAtom(display, "WM_STATE", False), 0, 1, False, AnyPropertyType, &type, &format, &count, &after, &data);
    if (data != NULL) {
        XFree(data);
    }

    return frame_parent == DefaultRootWindow(display) || type != None;
}

int SetWindowPos(Window window, Window insert_after, int x, int y, int width, int height, unsigned int flags)
{
    Display *display = mono_display();
    if (display == NULL) {
        return 0;
    }

    /* Mono wraps each handle in a frame window of its own and fails on any change of a frame
     * that belongs to no control. A child window that is moved or sized while it still sits
     * in a frame that Mono never mapped is therefore moved out into the frame's parent, so that
     * the handle is one X window, as an HWND is. */
    if ((flags & (SWP_NOMOVE | SWP_NOSIZE)) != (SWP_NOMOVE | SWP_NOSIZE)) {
        Window frame = parent_of(display, window);
        XWindowAttributes attributes;
        if (frame != None && XGetWindowAttributes(display, frame, &attributes) && attributes.map_state == IsUnmapped) {
            Window frame_parent = parent_of(display, frame);
            if (!is_top_level(display, frame, frame_parent)) {
                XReparentWindow(display, window, frame_parent, x, y);
            }
        }
    }

    if (!(flags & SWP_NOMOVE) && !(flags & SWP_NOSIZE)) {
        XMoveResizeWindow(display, window, x, y, (unsigned int)width, (unsigned int)height);
    } else if (!(flags & SWP_NOMOVE)) {
        XMoveWindow(display, window, x, y);
    } else if (!(flags & SWP_NOSIZE)) {
        XResizeWindow(display, window, (unsigned int)width, (unsigned int)height);
    }

    if (!(flags & SWP_NOZORDER)) {
        XRaiseWindow(display, window);
    }

    if (flags & SWP_SHOWWINDOW) {
        XMapWindow(display, window);
    } else if (flags & SWP_HIDEWINDOW) {
        XUnmapWindow(display, window);
    }

    return 1;
}

Window SetCapture(Window window)
{
    Window previous = capture;
    capture = window;
    return previous;
}

int ReleaseCapture(void)
{
    capture = None;
    return 1;
}

/* Mono paints only the windows that it mapped itself, so WM_PAINT is handed on here. */
int InvalidateRect(Window window, void *rect, int erase)
{
    dispatch(window, WM_PAINT, 0, 0);
    return 1;
}

/* Mono sends no non-client mouse messages, so there is no leave to track. */
int TrackMouseEvent(void *event)
{
    return 1;
}

int GetCursorPos(POINT *point)
{
    Display *display = mono_display();
    Window root, child;
    int window_x, window_y;
    unsigned int mask;
    return display != NULL &&
        XQueryPointer(display, DefaultRootWindow(display), &root, &child, &point->x, &point->y, &window_x, &window_y, &mask);
}

/* The deepest mapped window under a point on the root, or 0 over the bare root. */
Window WindowFromPoint(POINT point)
{
    Display *display = mono_display();
    if (display == NULL) {
        return None;
    }

    Window root = DefaultRootWindow(display), found = root, child;
    int x, y;
    while (XTranslateCoordinates(display, root, found, point.x, point.y, &x, &y, &child) && child != None) {
        found = child;
    }

    return found == root ? None : found;
}

int IsChild(Window parent, Window window)
{
    Display *display = mono_display();
    if (display == NULL) {
        return 0;
    }

    for (Window current = parent_of(display, window); current != None; current = parent_of(display, current)) {
        if (current == parent) {
            return 1;
        }
    }

    return 0;
}

int ScreenToClient(Window window, POINT *point)
{
    Display *display = mono_display();
    Window child;
    return display != NULL &&
        XTranslateCoordinates(display, DefaultRootWindow(display), window, point->x, point->y, &point->x, &point->y, &child);
}

/* Only GW_CHILD is asked for: the topmost child, the last in X's stacking order. */
Window GetWindow(Window window, int command)
{
    Display *display = mono_display();
    Window root, parent, *children, top = None;
    unsigned int count;
    if (display == NULL || command != GW_CHILD || !XQueryTree(display, window, &root, &parent, &children, &count)) {
        return None;
    }

    if (count > 0) {
        top = children[count - 1];
    }

    if (children != NULL) {
        XFree(children);
    }

    return top;
}
