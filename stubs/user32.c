/* Stand-in for user32.dll on Linux, loaded by Mono as libuser32.so. Device notifications give and
   take a handle. The cursor and button calls move and press the pointer on the X display named by
   DISPLAY through XTest, and each writes a line to stderr. */
#include <stdio.h>
#include <X11/Xlib.h>
#include <X11/extensions/XTest.h>

static long g_lastHandle;

void *RegisterDeviceNotification(void *recipient, void *filter, unsigned int flags)
{
    return (void *)++g_lastHandle;
}

int UnregisterDeviceNotification(void *handle)
{
    return handle != NULL;
}

static void fake_pointer(int x, int y, int button, int press)
{
    Display *display = XOpenDisplay(NULL);
    if (!display)
        return;
    if (button)
        XTestFakeButtonEvent(display, button, press, CurrentTime);
    else
        XTestFakeMotionEvent(display, -1, x, y, CurrentTime);
    XSync(display, False);
    XCloseDisplay(display);
}

int SetCursorPos(int x, int y)
{
    fprintf(stderr, "user32: SetCursorPos %d %d\n", x, y);
    fake_pointer(x, y, 0, 0);
    return 1;
}

/* MOUSEEVENTF_LEFTDOWN 0x2, LEFTUP 0x4, RIGHTDOWN 0x8, RIGHTUP 0x10, at the cursor. */
void mouse_event(unsigned int flags, int dx, int dy, unsigned int data, unsigned long extra)
{
    static const char *names[] = { "LEFTDOWN", "LEFTUP", "RIGHTDOWN", "RIGHTUP" };
    int i;
    for (i = 0; i < 4; i++) {
        if (flags & (2u << i)) {
            fprintf(stderr, "user32: mouse_event %s\n", names[i]);
            fake_pointer(0, 0, i < 2 ? 1 : 3, !(i & 1));
        }
    }
}
