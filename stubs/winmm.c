/*
 * Stand-in for winmm.dll (Windows multimedia): the waveIn and waveOut
 * functions WaveLib's WaveNative declares, for one input and one output
 * device (id 0, also reachable as WAVE_MAPPER).
 *
 * Input: delivers the raw bytes of the file named by $WINMM_WAVEIN_FILE
 * (silence when unset, unreadable or at its end), paced at the opened format's
 * nAvgBytesPerSec. Each open reads the file from its start; while no buffer is
 * queued the incoming sound is lost, as with a real card.
 * Output: appends each written buffer to $WINMM_WAVEOUT_FILE when it starts
 * playing (dropped when unset) and returns it after len/nAvgBytesPerSec.
 *
 * Opens take a CALLBACK_FUNCTION and a PCM format; the calls are not checked
 * for other uses. Every open device has its own thread,
 * which makes the callbacks (WIM_DATA, WOM_DONE). waveInReset and
 * waveOutReset hand back the queued buffers (WHDR_DONE, dwBytesRecorded = what
 * was recorded so far) through that thread before they return.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_NOMEM 7
#define WAVERR_STILLPLAYING 33

#define WHDR_DONE 0x00000001
#define WHDR_PREPARED 0x00000002
#define WHDR_INQUEUE 0x00000010

#define WOM_DONE 0x3BD
#define WIM_DATA 0x3C0

typedef unsigned int MMRESULT;

typedef struct
{
    uint16_t wFormatTag;
    uint16_t nChannels;
    uint32_t nSamplesPerSec;
    uint32_t nAvgBytesPerSec;
    uint16_t nBlockAlign;
    uint16_t wBitsPerSample;
    uint16_t cbSize;
} WAVEFORMATEX;

typedef struct wavehdr_tag
{
    char *lpData;
    uint32_t dwBufferLength;
    uint32_t dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags;
    uint32_t dwLoops;
    struct wavehdr_tag *lpNext;
    uintptr_t reserved;
} WAVEHDR;

typedef void (*WAVECALLBACK)(void *handle, unsigned int msg, uintptr_t instance,
                             uintptr_t param1, uintptr_t param2);

typedef struct
{
    int input;
    WAVEFORMATEX fmt;
    WAVECALLBACK callback;
    uintptr_t instance;
    FILE *file;
    pthread_t thread;
    pthread_mutex_t lock;
    pthread_cond_t wake;     /* to the device thread */
    pthread_cond_t handled;  /* from the device thread: a reset is done */
    WAVEHDR *head, *tail;    /* queued buffers, in order */
    int quit;
    unsigned long resets_asked, resets_done;
    int running;             /* input: between waveInStart and waveInReset */
    double clock_start;      /* input: when recording started */
    uint64_t clock_bytes;    /* input: bytes produced since clock_start */
    int head_playing;        /* output: head has been written to the file */
    double play_end;         /* output: when the head buffer finishes */
} device;

static double now_seconds(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

/* Waits on dev->wake until the monotonic time 'until' (or a signal). */
static void wait_until(device *dev, double until)
{
    struct timespec ts;
    ts.tv_sec = (time_t)until;
    ts.tv_nsec = (long)((until - (double)ts.tv_sec) * 1e9);
    if (ts.tv_nsec >= 1000000000L)
    {
        ts.tv_sec++;
        ts.tv_nsec -= 1000000000L;
    }
    pthread_cond_timedwait(&dev->wake, &dev->lock, &ts);
}

/* Called with the lock held; releases it around the callback. */
static void notify(device *dev, unsigned int msg, WAVEHDR *hdr)
{
    pthread_mutex_unlock(&dev->lock);
    dev->callback(dev, msg, dev->instance, (uintptr_t)hdr, 0);
    pthread_mutex_lock(&dev->lock);
}

/* Takes the head buffer off the queue, marks it done and returns it to the caller. */
static void return_head(device *dev)
{
    WAVEHDR *hdr = dev->head;

    dev->head = hdr->lpNext;
    if (dev->head == NULL)
        dev->tail = NULL;
    hdr->lpNext = NULL;
    hdr->dwFlags = (hdr->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    dev->head_playing = 0;
    notify(dev, dev->input ? WIM_DATA : WOM_DONE, hdr);
}

/* Reads n bytes of "microphone" input into dst (NULL: discard). */
static void read_input(device *dev, char *dst, size_t n)
{
    char scratch[4096];

    while (n > 0)
    {
        size_t chunk = n, got = 0;
        char *p = dst;

        if (p == NULL)
        {
            p = scratch;
            if (chunk > sizeof scratch)
                chunk = sizeof scratch;
        }
        if (dev->file != NULL)
            got = fread(p, 1, chunk, dev->file);
        memset(p + got, 0, chunk - got);
        if (dst != NULL)
            dst += chunk;
        n -= chunk;
    }
}

/* Moves the input that is due by now into the queued buffers, returning the full ones. */
static void input_catch_up(device *dev)
{
    double now = now_seconds();
    uint64_t due = (uint64_t)((now - dev->clock_start) * dev->fmt.nAvgBytesPerSec);
    uint64_t avail;

    due -= due % dev->fmt.nBlockAlign;
    avail = due > dev->clock_bytes ? due - dev->clock_bytes : 0;
    while (avail > 0)
    {
        WAVEHDR *hdr = dev->head;
        uint64_t n = avail;

        if (hdr == NULL)
        {
            read_input(dev, NULL, (size_t)n); /* overrun: nobody listens */
        }
        else
        {
            if (n > hdr->dwBufferLength - hdr->dwBytesRecorded)
                n = hdr->dwBufferLength - hdr->dwBytesRecorded;
            read_input(dev, hdr->lpData + hdr->dwBytesRecorded, (size_t)n);
            hdr->dwBytesRecorded += (uint32_t)n;
        }
        dev->clock_bytes += n;
        avail -= n;
        if (hdr != NULL && hdr->dwBytesRecorded == hdr->dwBufferLength)
        {
            return_head(dev);
            if (!dev->running || dev->quit)
                return;
        }
    }
}

static void input_step(device *dev)
{
    input_catch_up(dev);
    if (!dev->running || dev->quit || dev->resets_asked != dev->resets_done)
        return;
    if (dev->head != NULL)
    {
        uint64_t need = dev->head->dwBufferLength - dev->head->dwBytesRecorded;
        wait_until(dev, dev->clock_start +
                   (double)(dev->clock_bytes + need) / dev->fmt.nAvgBytesPerSec);
    }
    else
    {
        pthread_cond_wait(&dev->wake, &dev->lock);
    }
}

static void output_step(device *dev)
{
    WAVEHDR *hdr = dev->head;
    double now = now_seconds();

    if (hdr == NULL)
    {
        pthread_cond_wait(&dev->wake, &dev->lock);
        return;
    }
    if (!dev->head_playing)
    {
        if (dev->play_end < now)
            dev->play_end = now;
        dev->play_end += (double)hdr->dwBufferLength / dev->fmt.nAvgBytesPerSec;
        dev->head_playing = 1;
        if (dev->file != NULL && hdr->dwBufferLength > 0)
        {
            fwrite(hdr->lpData, 1, hdr->dwBufferLength, dev->file);
            fflush(dev->file);
        }
    }
    if (now < dev->play_end)
        wait_until(dev, dev->play_end);
    else
        return_head(dev);
}

static void *device_thread(void *arg)
{
    device *dev = arg;

    pthread_mutex_lock(&dev->lock);
    while (!dev->quit)
    {
        if (dev->resets_done != dev->resets_asked)
        {
            unsigned long asked = dev->resets_asked;

            if (dev->input && dev->running)
                input_catch_up(dev);
            dev->running = 0;
            while (dev->head != NULL)
                return_head(dev);
            dev->play_end = 0;
            dev->resets_done = asked;
            pthread_cond_broadcast(&dev->handled);
        }
        else if (dev->input && dev->running)
            input_step(dev);
        else if (!dev->input)
            output_step(dev);
        else
            pthread_cond_wait(&dev->wake, &dev->lock);
    }
    pthread_mutex_unlock(&dev->lock);
    return NULL;
}

static MMRESULT open_device(device **phandle, const WAVEFORMATEX *fmt,
                            uintptr_t callback, uintptr_t instance, int input)
{
    const char *path = getenv(input ? "WINMM_WAVEIN_FILE" : "WINMM_WAVEOUT_FILE");
    pthread_condattr_t attr;
    device *dev;

    dev = calloc(1, sizeof *dev);
    if (dev == NULL)
        return MMSYSERR_NOMEM;
    dev->input = input;
    dev->fmt = *fmt;
    dev->callback = (WAVECALLBACK)callback;
    dev->instance = instance;
    if (path != NULL && path[0] != '\0')
        dev->file = fopen(path, input ? "rb" : "ab");
    pthread_mutex_init(&dev->lock, NULL);
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_cond_init(&dev->wake, &attr);
    pthread_condattr_destroy(&attr);
    pthread_cond_init(&dev->handled, NULL);
    if (pthread_create(&dev->thread, NULL, device_thread, dev) != 0)
    {
        if (dev->file != NULL)
            fclose(dev->file);
        free(dev);
        return MMSYSERR_NOMEM;
    }
    *phandle = dev;
    return MMSYSERR_NOERROR;
}

static MMRESULT close_device(device *dev)
{
    pthread_mutex_lock(&dev->lock);
    if (dev->head != NULL)
    {
        pthread_mutex_unlock(&dev->lock);
        return WAVERR_STILLPLAYING;
    }
    dev->quit = 1;
    pthread_cond_signal(&dev->wake);
    pthread_mutex_unlock(&dev->lock);
    pthread_join(dev->thread, NULL);
    if (dev->file != NULL)
        fclose(dev->file);
    pthread_mutex_destroy(&dev->lock);
    pthread_cond_destroy(&dev->wake);
    pthread_cond_destroy(&dev->handled);
    free(dev);
    return MMSYSERR_NOERROR;
}

static MMRESULT prepare_header(WAVEHDR *hdr, int prepare)
{
    if (prepare)
        hdr->dwFlags |= WHDR_PREPARED;
    else
        hdr->dwFlags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

static MMRESULT queue_buffer(device *dev, WAVEHDR *hdr)
{
    pthread_mutex_lock(&dev->lock);
    hdr->dwFlags = (hdr->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
    if (dev->input)
        hdr->dwBytesRecorded = 0;
    hdr->lpNext = NULL;
    if (dev->tail != NULL)
        dev->tail->lpNext = hdr;
    else
        dev->head = hdr;
    dev->tail = hdr;
    pthread_cond_signal(&dev->wake);
    pthread_mutex_unlock(&dev->lock);
    return MMSYSERR_NOERROR;
}

/* Stops the device and waits until its thread has returned every queued buffer. */
static MMRESULT reset_device(device *dev)
{
    unsigned long ticket;

    pthread_mutex_lock(&dev->lock);
    ticket = ++dev->resets_asked;
    pthread_cond_signal(&dev->wake);
    while ((long)(dev->resets_done - ticket) < 0)
        pthread_cond_wait(&dev->handled, &dev->lock);
    pthread_mutex_unlock(&dev->lock);
    return MMSYSERR_NOERROR;
}

/* ---- waveIn ---- */

unsigned int waveInGetNumDevs(void)
{
    return 1;
}

MMRESULT waveInOpen(device **phwi, unsigned int uDeviceID, const WAVEFORMATEX *pwfx,
                    uintptr_t dwCallback, uintptr_t dwInstance, uint32_t fdwOpen)
{
    return open_device(phwi, pwfx, dwCallback, dwInstance, 1);
}

MMRESULT waveInClose(device *hwi)
{
    return close_device(hwi);
}

MMRESULT waveInPrepareHeader(device *hwi, WAVEHDR *pwh, unsigned int cbwh)
{
    return prepare_header(pwh, 1);
}

MMRESULT waveInUnprepareHeader(device *hwi, WAVEHDR *pwh, unsigned int cbwh)
{
    return prepare_header(pwh, 0);
}

MMRESULT waveInAddBuffer(device *hwi, WAVEHDR *pwh, unsigned int cbwh)
{
    return queue_buffer(hwi, pwh);
}

MMRESULT waveInStart(device *dev)
{
    pthread_mutex_lock(&dev->lock);
    if (!dev->running)
    {
        dev->running = 1;
        dev->clock_start = now_seconds();
        dev->clock_bytes = 0;
        pthread_cond_signal(&dev->wake);
    }
    pthread_mutex_unlock(&dev->lock);
    return MMSYSERR_NOERROR;
}

MMRESULT waveInReset(device *hwi)
{
    return reset_device(hwi);
}

/* ---- waveOut ---- */

MMRESULT waveOutOpen(device **phwo, unsigned int uDeviceID, const WAVEFORMATEX *pwfx,
                     uintptr_t dwCallback, uintptr_t dwInstance, uint32_t fdwOpen)
{
    return open_device(phwo, pwfx, dwCallback, dwInstance, 0);
}

MMRESULT waveOutClose(device *hwo)
{
    return close_device(hwo);
}

MMRESULT waveOutPrepareHeader(device *hwo, WAVEHDR *pwh, unsigned int cbwh)
{
    return prepare_header(pwh, 1);
}

MMRESULT waveOutUnprepareHeader(device *hwo, WAVEHDR *pwh, unsigned int cbwh)
{
    return prepare_header(pwh, 0);
}

MMRESULT waveOutWrite(device *hwo, WAVEHDR *pwh, unsigned int cbwh)
{
    return queue_buffer(hwo, pwh);
}

MMRESULT waveOutReset(device *hwo)
{
    return reset_device(hwo);
}
