/*
 * Stand-in for MouseHookDll.dll, the Windows mouse hook that posts
 * mouse-move window messages. Here a thread reads the X pointer ($DISPLAY)
 * every 50 ms and, when it has moved, posts the mouse-move message
 * (LParam = y << 16 | x) through user32's PostThreadMessage.
 */
#include <stdint.h>
#include <time.h>
#include <pthread.h>
#include <X11/Xlib.h>

int PostThreadMessage(unsigned int threadId, unsigned int msg, uintptr_t wParam, intptr_t lParam);

static pthread_mutex_t ctl_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_t watcher;
static int watching;
static unsigned int thread_id, mouse_move_msg;

static void *watch_pointer(void *arg)
{
    Display *dpy = XOpenDisplay(NULL);
    struct timespec ts = { 0, 50 * 1000000L };
    int last_x = -1, last_y = -1, x, y, wx, wy;
    unsigned int mask;
    Window root, child;
    (void)arg;

    if (dpy == NULL)
        return NULL;
    for (;;) {
        if (XQueryPointer(dpy, DefaultRootWindow(dpy), &root, &child, &x, &y, &wx, &wy, &mask) &&
            (x != last_x || y != last_y)) {
            last_x = x;
            last_y = y;
            PostThreadMessage(thread_id, mouse_move_msg, 0, (intptr_t)(y << 16 | x));
        }
        nanosleep(&ts, NULL);
    }
    return NULL;
}

int InitializeHook(unsigned int threadId, unsigned int mouseMoveMsg)
{
    int ok = 1;

    pthread_mutex_lock(&ctl_lock);
    thread_id = threadId;
    mouse_move_msg = mouseMoveMsg;
    if (!watching)
        ok = watching = pthread_create(&watcher, NULL, watch_pointer, NULL) == 0;
    pthread_mutex_unlock(&ctl_lock);
    return ok;
}
