/*
 * Stand-in for user32.dll: window-message ids, screen metrics, the single
 * window station "WinSta0" / desktop "Default", mouse/keyboard input
 * injected into the X display ($DISPLAY) through the XTest extension, and
 * PostThreadMessage, with which the hook and mirror stand-ins post to the
 * program's message loop.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>
#include <pthread.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/XRes.h>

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

/* ---- PostThreadMessage ---- */

static pthread_mutex_t post_lock = PTHREAD_MUTEX_INITIALIZER;
static Display *post_dpy;

/* Whether a client of this process created the window (X-Resource extension). */
static int own_window(Display *dpy, Window w)
{
    XResClientIdSpec spec = { w, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids = NULL;
    long count = 0, i;
    int own = 0;

    if (XResQueryClientIds(dpy, 1, &spec, &count, &ids) != Success)
        return 0;
    for (i = 0; i < count; i++)
        if (XResGetClientPid(&ids[i]) == getpid())
            own = 1;
    XResClientIdsDestroy(count, ids);
    return own;
}

/*
 * Mono's Windows Forms takes an X ClientMessage of type _SWF_PostMessageAtom,
 * sent to one of its windows, as a posted message (l[0] the window, l[1] the
 * message, l[2] WParam, l[3] LParam); the process's message filters see it.
 * It goes to the first mapped top-level window of this process, whatever
 * the thread id; 0 when there is none.
 */
int PostThreadMessage(unsigned int threadId, unsigned int msg, uintptr_t wParam, intptr_t lParam)
{
    Window root, parent, *children = NULL, target = None;
    unsigned int count = 0, i;
    XWindowAttributes attr;
    XEvent ev;
    (void)threadId;

    pthread_mutex_lock(&post_lock);
    if (post_dpy == NULL)
        post_dpy = XOpenDisplay(NULL);
    if (post_dpy != NULL && XQueryTree(post_dpy, DefaultRootWindow(post_dpy), &root, &parent, &children, &count)) {
        for (i = 0; i < count && target == None; i++)
            if (XGetWindowAttributes(post_dpy, children[i], &attr) && attr.map_state == IsViewable &&
                own_window(post_dpy, children[i]))
                target = children[i];
        XFree(children);
    }
    if (target != None) {
        memset(&ev, 0, sizeof ev);
        ev.xclient.type = ClientMessage;
        ev.xclient.window = target;
        ev.xclient.message_type = XInternAtom(post_dpy, "_SWF_PostMessageAtom", False);
        ev.xclient.format = 32;
        ev.xclient.data.l[0] = (long)target;
        ev.xclient.data.l[1] = (long)msg;
        ev.xclient.data.l[2] = (long)wParam;
        ev.xclient.data.l[3] = (long)lParam;
        XSendEvent(post_dpy, target, False, 0, &ev);
        XFlush(post_dpy);
    }
    pthread_mutex_unlock(&post_lock);
    return target != None;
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

#define MOUSEEVENTF_LEFTDOWN   0x0002
#define MOUSEEVENTF_LEFTUP     0x0004
#define MOUSEEVENTF_RIGHTDOWN  0x0008
#define MOUSEEVENTF_RIGHTUP    0x0010
#define MOUSEEVENTF_MIDDLEDOWN 0x0020
#define MOUSEEVENTF_MIDDLEUP   0x0040

/* Button presses and releases; the program moves the pointer with SetCursorPos. */
void mouse_event(unsigned int flags, unsigned int dx, unsigned int dy, unsigned int data, uintptr_t extra)
{
    Display *dpy;
    (void)dx; (void)dy; (void)data; (void)extra;

    dpy = XOpenDisplay(NULL);
    if (dpy == NULL)
        return;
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
