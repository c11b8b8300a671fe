/*
 * Stand-in for user32.dll: window-message ids, screen metrics, the single
 * window station "WinSta0" / desktop "Default", and mouse/keyboard input
 * injected into the X display ($DISPLAY) through the XTest extension.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <pthread.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>

/* ---- RegisterWindowMessage ---- */

#define MAX_MESSAGES 256

static pthread_mutex_t msg_lock = PTHREAD_MUTEX_INITIALIZER;
static char *msg_names[MAX_MESSAGES];
static int msg_count;

unsigned int RegisterWindowMessage(const char *name)
{
    unsigned int id = 0;
    int i;

    if (name == NULL || name[0] == '\0')
        return 0;
    pthread_mutex_lock(&msg_lock);
    for (i = 0; i < msg_count; i++) {
        /* Windows message names (atoms) compare case-insensitively. */
        if (strcasecmp(msg_names[i], name) == 0) {
            id = 0xC000 + i;
            break;
        }
    }
    if (id == 0 && msg_count < MAX_MESSAGES) {
        char *copy = strdup(name);
        if (copy != NULL) {
            msg_names[msg_count] = copy;
            id = 0xC000 + msg_count;
            msg_count++;
        }
    }
    pthread_mutex_unlock(&msg_lock);
    return id;
}

/* ---- Metrics and parameters ---- */

int GetSystemMetrics(int index)
{
    Display *dpy;
    int value = 0;

    if (index != 0 && index != 1)
        return 0;
    dpy = XOpenDisplay(NULL);
    if (dpy == NULL)
        return 0;
    if (index == 0)
        value = DisplayWidth(dpy, DefaultScreen(dpy));
    else
        value = DisplayHeight(dpy, DefaultScreen(dpy));
    XCloseDisplay(dpy);
    return value;
}

int SystemParametersInfo(unsigned int action, unsigned int param, const char *pv, unsigned int winIni)
{
    (void)action; (void)param; (void)pv; (void)winIni;
    return 1;
}

/* ---- Window station and desktop ---- */

static int winsta_object;
static int desktop_object;
#define WINSTA ((void *)&winsta_object)
#define DESKTOP ((void *)&desktop_object)

typedef int (*DESKTOPENUMPROC)(const char *name, intptr_t lParam);

void *GetProcessWindowStation(void)
{
    return WINSTA;
}

void *OpenWindowStation(const char *name, int inherit, unsigned int access)
{
    (void)inherit; (void)access;
    if (name != NULL && strcmp(name, "WinSta0") == 0)
        return WINSTA;
    return NULL;
}

int SetProcessWindowStation(void *h)
{
    return h == WINSTA;
}

int CloseWindowStation(void *h)
{
    return h == WINSTA;
}

int EnumDesktops(void *winsta, DESKTOPENUMPROC cb, intptr_t lParam)
{
    if (winsta != WINSTA || cb == NULL)
        return 0;
    cb("Default", lParam);
    return 1;
}

void *GetThreadDesktop(unsigned int threadId)
{
    (void)threadId;
    return DESKTOP;
}

void *OpenInputDesktop(unsigned int flags, int inherit, unsigned int access)
{
    (void)flags; (void)inherit; (void)access;
    return DESKTOP;
}

void *OpenDesktop(const char *name, unsigned int flags, int inherit, unsigned int access)
{
    (void)flags; (void)inherit; (void)access;
    if (name != NULL && strcmp(name, "Default") == 0)
        return DESKTOP;
    return NULL;
}

int SetThreadDesktop(void *desk)
{
    return desk == DESKTOP;
}

int CloseDesktop(void *desk)
{
    return desk == DESKTOP;
}

#define UOI_NAME 2

int GetUserObjectInformation(void *obj, int index, void *buf, unsigned int len, unsigned int *needed)
{
    const char *name;
    unsigned int size;

    if (obj == WINSTA)
        name = "WinSta0";
    else if (obj == DESKTOP)
        name = "Default";
    else
        return 0;
    if (index != UOI_NAME)
        return 0;
    size = strlen(name) + 1;
    if (needed != NULL)
        *needed = size;
    if (buf == NULL || len < size)
        return 0;
    memcpy(buf, name, size);
    return 1;
}

/* ---- Input through XTest ---- */

int SetCursorPos(int x, int y)
{
    Display *dpy = XOpenDisplay(NULL);

    if (dpy == NULL)
        return 0;
    XTestFakeMotionEvent(dpy, DefaultScreen(dpy), x, y, CurrentTime);
    XSync(dpy, False);
    XCloseDisplay(dpy);
    return 1;
}

#define MOUSEEVENTF_MOVE       0x0001
#define MOUSEEVENTF_LEFTDOWN   0x0002
#define MOUSEEVENTF_LEFTUP     0x0004
#define MOUSEEVENTF_RIGHTDOWN  0x0008
#define MOUSEEVENTF_RIGHTUP    0x0010
#define MOUSEEVENTF_MIDDLEDOWN 0x0020
#define MOUSEEVENTF_MIDDLEUP   0x0040
#define MOUSEEVENTF_ABSOLUTE   0x8000

/* Maps a 0..65535 normalised coordinate onto 0..size-1. */
static int normalised_to_pixel(unsigned int v, int size)
{
    long p = ((long)(v & 0xFFFF) * size) / 65536;
    if (p < 0)
        p = 0;
    if (p > size - 1)
        p = size - 1;
    return (int)p;
}

void mouse_event(unsigned int flags, unsigned int dx, unsigned int dy, unsigned int data, uintptr_t extra)
{
    Display *dpy;
    (void)data; (void)extra;

    dpy = XOpenDisplay(NULL);
    if (dpy == NULL)
        return;
    if (flags & MOUSEEVENTF_MOVE) {
        int scr = DefaultScreen(dpy);
        if (flags & MOUSEEVENTF_ABSOLUTE) {
            int x = normalised_to_pixel(dx, DisplayWidth(dpy, scr));
            int y = normalised_to_pixel(dy, DisplayHeight(dpy, scr));
            XTestFakeMotionEvent(dpy, scr, x, y, CurrentTime);
        } else {
            XTestFakeRelativeMotionEvent(dpy, (int)dx, (int)dy, CurrentTime);
        }
    }
    if (flags & MOUSEEVENTF_LEFTDOWN)   XTestFakeButtonEvent(dpy, 1, True, CurrentTime);
    if (flags & MOUSEEVENTF_LEFTUP)     XTestFakeButtonEvent(dpy, 1, False, CurrentTime);
    if (flags & MOUSEEVENTF_RIGHTDOWN)  XTestFakeButtonEvent(dpy, 3, True, CurrentTime);
    if (flags & MOUSEEVENTF_RIGHTUP)    XTestFakeButtonEvent(dpy, 3, False, CurrentTime);
    if (flags & MOUSEEVENTF_MIDDLEDOWN) XTestFakeButtonEvent(dpy, 2, True, CurrentTime);
    if (flags & MOUSEEVENTF_MIDDLEUP)   XTestFakeButtonEvent(dpy, 2, False, CurrentTime);
    XSync(dpy, False);
    XCloseDisplay(dpy);
}

#define KEYEVENTF_KEYUP 0x0002

/* Windows virtual-key code to X keysym; NoSymbol when not mapped. */
static KeySym vk_to_keysym(unsigned char vk)
{
    if (vk >= 0x41 && vk <= 0x5A)
        return XK_a + (vk - 0x41);
    if (vk >= 0x30 && vk <= 0x39)
        return XK_0 + (vk - 0x30);
    switch (vk) {
    case 0x0D: return XK_Return;
    case 0x20: return XK_space;
    case 0x08: return XK_BackSpace;
    case 0x09: return XK_Tab;
    case 0x1B: return XK_Escape;
    case 0x25: return XK_Left;
    case 0x26: return XK_Up;
    case 0x27: return XK_Right;
    case 0x28: return XK_Down;
    case 0x10: return XK_Shift_L;
    case 0x11: return XK_Control_L;
    case 0x12: return XK_Alt_L;
    default:   return NoSymbol;
    }
}

void keybd_event(unsigned char vk, unsigned char scan, unsigned int flags, uintptr_t extra)
{
    KeySym sym = vk_to_keysym(vk);
    Display *dpy;
    KeyCode code;
    (void)scan; (void)extra;

    if (sym == NoSymbol)
        return;
    dpy = XOpenDisplay(NULL);
    if (dpy == NULL)
        return;
    code = XKeysymToKeycode(dpy, sym);
    if (code != 0) {
        XTestFakeKeyEvent(dpy, code, (flags & KEYEVENTF_KEYUP) ? False : True, CurrentTime);
        XSync(dpy, False);
    }
    XCloseDisplay(dpy);
}
