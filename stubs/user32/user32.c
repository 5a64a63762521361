/*
 * Stand-in for the Windows desktop behind RemoteCommunication's User32 (a host): FindWindow finds an X11 window
 * by its caption, and SendMessage with WM_CLOSE asks that window to close (WM_DELETE_WINDOW). With no display
 * it finds nothing.
 */
#include <stdint.h>
#include <string.h>
#include <X11/Xlib.h>

#define WM_CLOSE 0x10

static int ignore_errors(Display *display, XErrorEvent *error)
{
    return 0;   /* a window that went away while we looked */
}

static Display *open_display(void)
{
    XSetErrorHandler(ignore_errors);
    return XOpenDisplay(NULL);
}

static Window find(Display *display, Window window, const char *caption)
{
    char *name = NULL;
    Window root, parent, *children = NULL, found = 0;
    unsigned count, i;
    if (XFetchName(display, window, &name) && name) {
        found = strcmp(name, caption) == 0 ? window : 0;
        XFree(name);
    }
    if (!found && XQueryTree(display, window, &root, &parent, &children, &count)) {
        for (i = 0; i < count && !found; i++)
            found = find(display, children[i], caption);
        if (children)
            XFree(children);
    }
    return found;
}

intptr_t FindWindow(const char *class_name, const char *caption)
{
    Display *display = open_display();
    Window found;
    if (!display)
        return 0;
    found = find(display, DefaultRootWindow(display), caption);
    XCloseDisplay(display);
    return (intptr_t)found;
}

intptr_t SendMessage(intptr_t window, uint32_t message, intptr_t wparam, intptr_t lparam)
{
    Display *display;
    XEvent event;
    if (message != WM_CLOSE || !(display = open_display()))
        return 0;
    memset(&event, 0, sizeof event);
    event.xclient.type = ClientMessage;
    event.xclient.window = (Window)window;
    event.xclient.message_type = XInternAtom(display, "WM_PROTOCOLS", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = (long)XInternAtom(display, "WM_DELETE_WINDOW", False);
    event.xclient.data.l[1] = CurrentTime;
    XSendEvent(display, (Window)window, False, NoEventMask, &event);
    XCloseDisplay(display);
    return 0;
}
