/* Stand-in for the user32.dll functions that MainAntiCheat imports, used when the program runs
   under Mono on Linux (stubs/MainAntiCheat.exe.config maps user32.dll to libuser32.so). A window
   handle is an X window id on the display in $DISPLAY; the windows are the root's children. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <pthread.h>
#include <string.h>

typedef int (*EnumWindowsProc)(void *hWnd, void *lParam);

static Display *display;
static pthread_once_t opened = PTHREAD_ONCE_INIT;

/* A window can go away between the list and a query; Xlib's default handler would end the process. */
static int IgnoreError(Display *d, XErrorEvent *error)
{
    return 0;
}

static void Open(void)
{
    XSetErrorHandler(IgnoreError);
    display = XOpenDisplay(NULL);
}

/* The one connection, opened on first use; NULL when there is no display. */
static Display *Connection(void)
{
    pthread_once(&opened, Open);
    return display;
}

/* The property's data (XFree it), or NULL when the window has none. */
static unsigned char *Property(Display *d, void *hWnd, const char *name, unsigned long *count)
{
    Atom type;
    int format;
    unsigned long after;
    unsigned char *data = NULL;
    if (XGetWindowProperty(d, (Window)hWnd, XInternAtom(d, name, False), 0, 1024, False,
            AnyPropertyType, &type, &format, count, &after, &data) != Success) return NULL;
    if (type == None && data) { XFree(data); data = NULL; }
    return data;
}

int EnumWindows(EnumWindowsProc proc, void *lParam)
{
    Display *d = Connection();
    Window root, parent, *children = NULL;
    unsigned int count, i;
    if (!d || !XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &count)) return 0;
    for (i = 0; i < count; i++)
    {
        if (!proc((void *)children[i], lParam)) break;
    }
    if (children) XFree(children);
    return 1;
}

/* The title (_NET_WM_NAME, else WM_NAME), cut to max - 1 bytes; returns its length. */
int GetWindowText(void *hWnd, char *text, int max)
{
    Display *d = Connection();
    unsigned long count = 0;
    unsigned char *title;
    if (!d || max <= 0) return 0;
    title = Property(d, hWnd, "_NET_WM_NAME", &count);
    if (!title) title = Property(d, hWnd, "WM_NAME", &count);
    if (!title) count = 0;
    if (count > (unsigned long)max - 1) count = max - 1;
    memcpy(text, title ? (char *)title : "", count);
    text[count] = '\0';
    if (title) XFree(title);
    return (int)count;
}

/* Stores the pid from _NET_WM_PID, 0 when the window has none. X knows no thread: returns 0. */
unsigned int GetWindowThreadProcessId(void *hWnd, unsigned int *processId)
{
    Display *d = Connection();
    unsigned long count = 0;
    unsigned char *pid = d ? Property(d, hWnd, "_NET_WM_PID", &count) : NULL;
    *processId = pid && count ? (unsigned int)*(long *)pid : 0;
    if (pid) XFree(pid);
    return 0;
}

int IsWindowVisible(void *hWnd)
{
    Display *d = Connection();
    XWindowAttributes attributes;
    return d && XGetWindowAttributes(d, (Window)hWnd, &attributes) && attributes.map_state == IsViewable;
}

/* GWL_STYLE (-16) gives WS_POPUP for override-redirect windows (menus, tooltips); else 0. */
long GetWindowLong(void *hWnd, int index)
{
    Display *d = Connection();
    XWindowAttributes attributes;
    if (!d || index != -16 || !XGetWindowAttributes(d, (Window)hWnd, &attributes)) return 0;
    return attributes.override_redirect ? 0x80000000L : 0;
}

/* Stores the affinity on the window as the CARDINAL property _WINDOW_DISPLAY_AFFINITY. */
int SetWindowDisplayAffinity(void *hWnd, unsigned int affinity)
{
    Display *d = Connection();
    long value = affinity;
    if (!d) return 0;
    XChangeProperty(d, (Window)hWnd, XInternAtom(d, "_WINDOW_DISPLAY_AFFINITY", False), XA_CARDINAL,
        32, PropModeReplace, (unsigned char *)&value, 1);
    XFlush(d);
    return 1;
}
