/*
 * Stand-in for GDIHookDll.dll, the Windows system hook that posts
 * screen-update window messages. Here a thread watches the X screen
 * ($DISPLAY) with the DAMAGE extension and posts each changed rectangle as
 * the prior-update message (WParam = top << 16 | left, LParam =
 * bottom << 16 | right, desktop coordinates) through user32's
 * PostThreadMessage.
 */
#include <poll.h>
#include <stdint.h>
#include <pthread.h>
#include <X11/Xlib.h>
#include <X11/extensions/Xdamage.h>

int PostThreadMessage(unsigned int threadId, unsigned int msg, uintptr_t wParam, intptr_t lParam);

static pthread_mutex_t ctl_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_t watcher;
static int watching;
static volatile int stop_requested;
static unsigned int thread_id, prior_update_msg;

static void *watch_screen(void *arg)
{
    Display *dpy = XOpenDisplay(NULL);
    int event_base, error_base;
    struct pollfd pfd;
    XEvent ev;
    (void)arg;

    if (dpy == NULL)
        return NULL;
    if (XDamageQueryExtension(dpy, &event_base, &error_base)) {
        XDamageCreate(dpy, DefaultRootWindow(dpy), XDamageReportRawRectangles);
        pfd.fd = ConnectionNumber(dpy);
        pfd.events = POLLIN;
        while (!stop_requested) {
            while (XPending(dpy)) {
                XNextEvent(dpy, &ev);
                if (ev.type == event_base + XDamageNotify) {
                    XRectangle a = ((XDamageNotifyEvent *)&ev)->area;
                    PostThreadMessage(thread_id, prior_update_msg, (uintptr_t)(a.y << 16 | a.x),
                                      (intptr_t)((a.y + a.height) << 16 | (a.x + a.width)));
                }
            }
            poll(&pfd, 1, 100);
        }
    }
    XCloseDisplay(dpy);   /* frees the damage object too */
    return NULL;
}

int InitializeHook(unsigned int threadId, unsigned int updateMsg,
                   unsigned int fullUpdateMsg, unsigned int priorUpdateMsg)
{
    int ok = 1;
    (void)updateMsg; (void)fullUpdateMsg;

    pthread_mutex_lock(&ctl_lock);
    thread_id = threadId;
    prior_update_msg = priorUpdateMsg;
    if (!watching) {
        stop_requested = 0;
        ok = watching = pthread_create(&watcher, NULL, watch_screen, NULL) == 0;
    }
    pthread_mutex_unlock(&ctl_lock);
    return ok;
}

void UninitializeHook(void)
{
    pthread_mutex_lock(&ctl_lock);
    if (watching) {
        stop_requested = 1;
        pthread_join(watcher, NULL);
        watching = 0;
    }
    pthread_mutex_unlock(&ctl_lock);
}
