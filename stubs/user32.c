/* Stand-in for Windows' user32.dll on Linux: only the calls the launcher makes
 * (GameRunner: GetForegroundWindow, GetWindowThreadProcessId; Win32: ShowWindow,
 * FlashWindowEx). No window ever has the foreground here. The launcher's window is an
 * X11 window, and the handle it passes is its X11 window id: ShowWindow maps it again
 * (the window manager takes it out of its icon state without activating it), and
 * FlashWindowEx sets its urgency hint, X11's counterpart of a flashing taskbar button.
 * Built as user32.dll.so, which .NET loads for DllImport("user32.dll"). */
#include <stdint.h>
#include <stdio.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

typedef struct {
    uint32_t size;
    intptr_t window;
    uint32_t flags;
    uint32_t count;
    uint32_t timeout;
} FLASHWINFO;

intptr_t GetForegroundWindow(void) { return 0; }

uint32_t GetWindowThreadProcessId(intptr_t window, uint32_t *process_id)
{
    (void)window;
    if (process_id) *process_id = 0;
    return 0;
}

int ShowWindow(intptr_t window, int command)
{
    Display *display = XOpenDisplay(NULL);
    fprintf(stderr, "user32 stand-in: ShowWindow(0x%lx, %d)\n", (long)window, command);
    if (!display) return 0;
    XMapWindow(display, (Window)window);
    XCloseDisplay(display);
    return 1;
}

int FlashWindowEx(const FLASHWINFO *info)
{
    Display *display = XOpenDisplay(NULL);
    XWMHints *hints, none = {0};
    fprintf(stderr, "user32 stand-in: FlashWindowEx(0x%lx, flags 0x%x)\n", (long)info->window, info->flags);
    if (!display) return 0;
    hints = XGetWMHints(display, (Window)info->window);
    if (!hints) hints = &none;
    hints->flags |= XUrgencyHint;
    XSetWMHints(display, (Window)info->window, hints);
    if (hints != &none) XFree(hints);
    XCloseDisplay(display);
    return 1;
}
