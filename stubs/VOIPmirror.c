/*
 * Stand-in for VOIPmirror.dll, a display mirror driver. Here the "driver"
 * is a 32-bit BGRA copy of a region of the X screen ($DISPLAY), refreshed
 * at the update interval given to OpenDriver by a background thread between
 * Connect and Disconnect. After a copy that changed pixels the thread posts
 * the changed rectangle (desktop coordinates, WParam = top << 16 | left,
 * LParam = bottom << 16 | right) as the update message, then the send-now
 * message, through user32's PostThreadMessage.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <pthread.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

int PostThreadMessage(unsigned int threadId, unsigned int msg, uintptr_t wParam, intptr_t lParam);

static pthread_mutex_t ctl_lock = PTHREAD_MUTEX_INITIALIZER;  /* driver state */
static pthread_mutex_t buf_lock = PTHREAD_MUTEX_INITIALIZER;  /* buffer contents */

static int geo_x, geo_y, geo_w, geo_h;   /* from SetScreenParameters */
static int buf_x, buf_y, buf_w, buf_h;   /* geometry of the loaded buffer */
static uint32_t *buffer;
static pthread_t copy_thread;
static int running;                      /* copy thread started */
static volatile int stop_requested;
static unsigned int thread_id, update_msg, send_now_msg;
static int interval_ms;

int OpenDriver(const char *driverName, const char *miniportName, unsigned int threadId,
               unsigned int update, unsigned int unloadEvent, unsigned int sendNow, int interval)
{
    (void)driverName; (void)miniportName; (void)unloadEvent;
    thread_id = threadId;
    update_msg = update;
    send_now_msg = sendNow;
    interval_ms = interval;
    return 1;
}

void SetScreenParameters(int x, int y, int width, int height, int bpp)
{
    (void)bpp;   /* the buffer is always 32 bits per pixel */
    pthread_mutex_lock(&ctl_lock);
    geo_x = x;
    geo_y = y;
    geo_w = width;
    geo_h = height;
    pthread_mutex_unlock(&ctl_lock);
}

/* Bit position and width of a colour mask. */
static void mask_shift(unsigned long mask, int *shift, int *bits)
{
    *shift = 0;
    *bits = 0;
    if (mask == 0)
        return;
    while (!(mask & 1)) {
        mask >>= 1;
        (*shift)++;
    }
    while (mask & 1) {
        mask >>= 1;
        (*bits)++;
    }
}

static unsigned int channel(unsigned long pixel, int shift, int bits)
{
    unsigned long v;

    if (bits == 0)
        return 0;
    v = (pixel >> shift) & ((1UL << bits) - 1);
    if (bits >= 8)
        return (unsigned int)(v >> (bits - 8));
    return (unsigned int)((v * 255) / ((1UL << bits) - 1));
}

/*
 * Copies the part of the buffer's region that lies on the screen; the
 * bounds of the pixels that changed, relative to the screen, come out in
 * *changed (width 0 when none did).
 */
static void copy_screen(Display *dpy, XRectangle *changed)
{
    int scr = DefaultScreen(dpy);
    int sw = DisplayWidth(dpy, scr), sh = DisplayHeight(dpy, scr);
    int x0 = buf_x < 0 ? 0 : buf_x;
    int y0 = buf_y < 0 ? 0 : buf_y;
    int x1 = buf_x + buf_w > sw ? sw : buf_x + buf_w;
    int y1 = buf_y + buf_h > sh ? sh : buf_y + buf_h;
    int w = x1 - x0, h = y1 - y0;
    XImage *img;
    int row, col, fast, rs, rb, gs, gb, bs, bb;
    int cx0 = w, cy0 = h, cx1 = -1, cy1 = -1;

    changed->width = 0;
    if (w <= 0 || h <= 0)
        return;
    img = XGetImage(dpy, RootWindow(dpy, scr), x0, y0, w, h, AllPlanes, ZPixmap);
    if (img == NULL)
        return;

    fast = (img->depth == 24 || img->depth == 32) && img->bits_per_pixel == 32 &&
           img->byte_order == LSBFirst && img->red_mask == 0xFF0000 &&
           img->green_mask == 0xFF00 && img->blue_mask == 0xFF;
    mask_shift(img->red_mask, &rs, &rb);
    mask_shift(img->green_mask, &gs, &gb);
    mask_shift(img->blue_mask, &bs, &bb);
    pthread_mutex_lock(&buf_lock);
    for (row = 0; row < h; row++) {
        const uint32_t *src = (const uint32_t *)(img->data + (size_t)row * img->bytes_per_line);
        uint32_t *dst = buffer + (size_t)(y0 - buf_y + row) * buf_w + (x0 - buf_x);
        for (col = 0; col < w; col++) {
            uint32_t v;
            if (fast) {
                v = src[col] | 0xFF000000u;
            } else {
                unsigned long p = XGetPixel(img, col, row);
                unsigned int r, g, b;
                if (rb == 0 && gb == 0 && bb == 0) {   /* no colour masks: treat as grey */
                    r = g = b = (unsigned int)(p & 0xFF);
                } else {
                    r = channel(p, rs, rb);
                    g = channel(p, gs, gb);
                    b = channel(p, bs, bb);
                }
                v = 0xFF000000u | (r << 16) | (g << 8) | b;
            }
            if (dst[col] != v) {
                dst[col] = v;
                if (col < cx0) cx0 = col;
                if (col > cx1) cx1 = col;
                if (row < cy0) cy0 = row;
                cy1 = row;
            }
        }
    }
    pthread_mutex_unlock(&buf_lock);
    XDestroyImage(img);
    if (cx1 >= 0) {
        changed->x = x0 + cx0;
        changed->y = y0 + cy0;
        changed->width = cx1 - cx0 + 1;
        changed->height = cy1 - cy0 + 1;
    }
}

static void *copy_loop(void *arg)
{
    Display *dpy = XOpenDisplay(NULL);
    struct timespec ts = { interval_ms / 1000, (interval_ms % 1000) * 1000000L };
    XRectangle a;
    (void)arg;

    if (dpy == NULL)
        return NULL;
    while (!stop_requested) {
        nanosleep(&ts, NULL);
        if (stop_requested)
            break;
        copy_screen(dpy, &a);
        if (a.width > 0) {
            PostThreadMessage(thread_id, update_msg, (uintptr_t)(a.y << 16 | a.x),
                              (intptr_t)((a.y + a.height) << 16 | (a.x + a.width)));
            PostThreadMessage(thread_id, send_now_msg, 0, 0);
        }
    }
    XCloseDisplay(dpy);
    return NULL;
}

/* Stops and joins the copy thread; ctl_lock must be held. */
static void stop_thread(void)
{
    if (!running)
        return;
    stop_requested = 1;
    pthread_join(copy_thread, NULL);
    running = 0;
    stop_requested = 0;
}

int Load(void)
{
    int w, h;
    size_t i;
    uint32_t *nb;

    pthread_mutex_lock(&ctl_lock);
    w = geo_w;
    h = geo_h;
    if (buffer != NULL && buf_w == w && buf_h == h && buf_x == geo_x && buf_y == geo_y) {
        pthread_mutex_unlock(&ctl_lock);
        return 1;   /* already loaded with this geometry */
    }
    stop_thread();
    nb = malloc((size_t)w * h * 4);
    if (nb == NULL) {
        pthread_mutex_unlock(&ctl_lock);
        return 0;
    }
    for (i = 0; i < (size_t)w * h; i++)
        nb[i] = 0xFF000000u;   /* opaque black until copied */
    free(buffer);
    buffer = nb;
    buf_x = geo_x;
    buf_y = geo_y;
    buf_w = w;
    buf_h = h;
    pthread_mutex_unlock(&ctl_lock);
    return 1;
}

int Connect(void)
{
    Display *dpy;
    XRectangle a;

    pthread_mutex_lock(&ctl_lock);
    if (buffer == NULL) {
        pthread_mutex_unlock(&ctl_lock);
        return 0;
    }
    if (running) {
        pthread_mutex_unlock(&ctl_lock);
        return 1;
    }
    dpy = XOpenDisplay(NULL);
    if (dpy == NULL) {
        pthread_mutex_unlock(&ctl_lock);
        return 0;
    }
    copy_screen(dpy, &a);   /* first copy, synchronously */
    XCloseDisplay(dpy);
    stop_requested = 0;
    if (pthread_create(&copy_thread, NULL, copy_loop, NULL) != 0) {
        pthread_mutex_unlock(&ctl_lock);
        return 0;
    }
    running = 1;
    pthread_mutex_unlock(&ctl_lock);
    return 1;
}

unsigned char *GetScreenPointer(void)
{
    return (unsigned char *)buffer;
}

int Disconnect(void)
{
    pthread_mutex_lock(&ctl_lock);
    stop_thread();
    pthread_mutex_unlock(&ctl_lock);
    return 1;
}

int Unload(void)
{
    pthread_mutex_lock(&ctl_lock);
    stop_thread();
    pthread_mutex_lock(&buf_lock);
    free(buffer);
    buffer = NULL;
    pthread_mutex_unlock(&buf_lock);
    buf_w = buf_h = 0;
    pthread_mutex_unlock(&ctl_lock);
    return 1;
}
