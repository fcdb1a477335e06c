/*
 * Stand-in for user32.dll: the two window functions that recovery calls. The foreground window is
 * the X server's input focus, and its process is the _NET_WM_PID of that window or its nearest
 * ancestor that has one.
 */
#include <stdint.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>

static Display *display;

void *GetForegroundWindow(void)
{
    Window focus = 0;
    int revert;
    if (!display) display = XOpenDisplay(NULL);
    if (!display) return 0;
    XGetInputFocus(display, &focus, &revert);
    return focus > PointerRoot ? (void *)(uintptr_t)focus : 0;
}

/* Returns nonzero (the process id, standing for the thread) when the window has a process. */
uint32_t GetWindowThreadProcessId(void *window, int32_t *pid)
{
    Window current = (Window)(uintptr_t)window, root, parent, *children;
    unsigned int count;
    *pid = 0;
    while (display && current && !*pid) {
        Atom type;
        int format;
        unsigned long items, after;
        unsigned char *value = NULL;
        if (XGetWindowProperty(display, current, XInternAtom(display, "_NET_WM_PID", False), 0, 1, False,
                               XA_CARDINAL, &type, &format, &items, &after, &value) == Success && value) {
            if (items == 1) *pid = (int32_t)*(unsigned long *)value;
            XFree(value);
        }
        if (*pid || !XQueryTree(display, current, &root, &parent, &children, &count)) break;
        if (children) XFree(children);
        current = parent == root ? 0 : parent;
    }
    return (uint32_t)*pid;
}
