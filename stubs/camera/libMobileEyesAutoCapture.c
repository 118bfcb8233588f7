/*
 * libMobileEyesAutoCapture.c - stand-in for the MobileEyes iris camera's native
 * capture library. There is no real device behind it: it only simulates one.
 *
 * Simulated: a camera that can be plugged and unplugged (with device-change
 * events), its make, model and serial number, and a capture that streams live
 * 752x480 frames, then returns for each eye asked for a 640x480 iris image, an
 * overlay and quality figures. Every picture is one plain eye: a dark pupil
 * disc inside a grey iris disc, fixed and centred, on a light ground; the
 * overlay marks both circles in white and the quality figures are read off
 * them. All images are 8-bit grey BMP files.
 *
 * Plug and unplug: when MOBILEEYES_CAMERA_FILE is set, the camera is plugged
 * while the file it names exists (create the file to plug it, delete the file
 * to unplug it); when the variable is unset the camera is always plugged.
 *   MOBILEEYES_CAMERA_SERIAL   numeric serial number (default 10234)
 *   MOBILEEYES_CAPTURE_FRAMES  live frames per capture, one per 50 ms (default 20)
 *
 * The C# wrapper imports C++-decorated names from libMobileEyesAutoCapture.dll;
 * libMobileEyesNet.dll.config maps them onto the plain C names below.
 *
 * Camera.targets builds it with gcc (-lpthread) into libMobileEyesAutoCapture.so.
 */
#define _POSIX_C_SOURCE 200809L
#include <errno.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

enum { RC_SUCCESS = 0, RC_INVALID_ARGUMENT = 1, RC_CAMERA_ERROR = 3, RC_TIMEOUT = 4,
       RC_NO_DEVICE = 5, RC_OPERATION_CANCELED = 8, RC_NOT_INITIALIZED = 9, RC_BUSY = 15 };
enum { EYE_RIGHT = 0, EYE_LEFT = 1, EYE_BOTH = 2 };
enum { DEVICE_REMOVED = 0, DEVICE_INSERTED = 1 };
enum { QUAL_IRIS_OK = 0, QUAL_NO_IRIS = 1 };
enum { MAKE_ALTELIO = 1, MODEL_MOBILE_EYES_EXTREME = 2 };

#define LIVE_W 752
#define LIVE_H 480
#define IMAGE_W 640
#define IMAGE_H 480
#define FRAME_MS 50
#define POLL_MS 200
#define FIRST_POLL_MS 300
#define IRIS_R 100                              /* the circles of every picture, centred */
#define PUPIL_R 40
#define GROUND_GREY 200
#define IRIS_GREY 120
#define PUPIL_GREY 20

/* Layouts as the C# wrapper declares them: sequential, Pack = 4, enums as int32. */
#pragma pack(push, 4)
typedef struct { int32_t Make, Model; uint32_t SerialNumber; } MobileEyesDevInfo;
typedef struct { int32_t Make, Model; uint32_t SerialNumberMe; uint8_t SerialNumberMex[16]; } MobileEyesDeviceInfo;

typedef struct {
    int32_t ErrorCode;                          /* RME_IrisError */
    uint8_t *Image;                             /* offset 4, also on 64-bit */
    int32_t ImageBufferSize, ReturnedImageSize;
    uint8_t *Overlay;
    int32_t OverlayBufferSize, ReturnedOverlaySize;
} IrisImageFromCamera;

typedef struct {
    uint32_t IrisRadius, IrisCenterX, IrisCenterY, IrisPercentVisible, IrisAverageIntensity;
    uint32_t PupilRadius, PupilCenterX, PupilCenterY, FocusValue, ExpectedIrisDiameter;
    float IrisScleraContrast, IrisPupilContrast, IrisTextureEnergy, IrisQualityScore;
} IrisImageQualityInfo;

typedef struct {
    int32_t WhichEye;
    uint32_t Focus, QueuedImages, ProcessedImages, ImagesToCapture;
    int32_t LastError;
} IrisCaptureState;
#pragma pack(pop)

_Static_assert(offsetof(IrisImageFromCamera, Image) == 4, "Image must sit at offset 4");
_Static_assert(offsetof(IrisImageFromCamera, Overlay) == 12 + sizeof(void *), "Overlay offset");
_Static_assert(sizeof(IrisImageFromCamera) == 20 + 2 * sizeof(void *), "IrisImageFromCamera size");
_Static_assert(sizeof(IrisImageQualityInfo) == 56 && sizeof(IrisCaptureState) == 24, "sizes");

typedef void (*LiveVideoCallback)(const uint8_t *bmp, uint32_t size, const IrisCaptureState *state);
typedef void (*DeviceChangedCallback)(int event);

/* Shared state, guarded by lock. Callbacks are never called while holding it. */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t wake = PTHREAD_COND_INITIALIZER;
static int initialized, capturing, cancel_requested, monitor_running;
static unsigned monitor_generation;             /* a monitor thread stops when this moves on */
static pthread_t monitor_thread;
static LiveVideoCallback live_callback;
static DeviceChangedCallback changed_callback;

/* ---- helpers ---- */

static int camera_plugged(void)
{
    const char *file = getenv("MOBILEEYES_CAMERA_FILE");
    return file == NULL || access(file, F_OK) == 0;
}

static uint32_t env_number(const char *name, uint32_t fallback)
{
    const char *text = getenv(name);
    char *end;
    unsigned long value = text ? strtoul(text, &end, 10) : 0;
    return text && *text && *end == '\0' ? (uint32_t)value : fallback;
}

static long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000L + ts.tv_nsec / 1000000L;
}

/* ---- BMP files: 8-bit indexed, grey palette, bottom-up rows padded to 4 bytes ---- */

static uint32_t bmp_size(uint32_t w, uint32_t h)
{
    return 14 + 40 + 256 * 4 + ((w + 3) & ~3u) * h;
}

static uint8_t *put(uint8_t *p, uint32_t value, uint32_t bytes)
{
    while (bytes-- > 0) {
        *p++ = (uint8_t)value;
        value >>= 8;
    }
    return p;
}

static int on_circle(int d2, int r)
{
    return d2 >= (r - 1) * (r - 1) && d2 <= (r + 1) * (r + 1);
}

/* The grey at (dx, dy) from the eye's centre; an overlay draws the circles white. */
static uint8_t eye_pixel(int dx, int dy, int overlay)
{
    int d2 = dx * dx + dy * dy;
    if (overlay && (on_circle(d2, IRIS_R) || on_circle(d2, PUPIL_R)))
        return 255;
    return d2 < PUPIL_R * PUPIL_R ? PUPIL_GREY : d2 < IRIS_R * IRIS_R ? IRIS_GREY : GROUND_GREY;
}

static void write_bmp(uint8_t *dst, uint32_t w, uint32_t h, int overlay)
{
    uint32_t stride = (w + 3) & ~3u, i, x;
    const uint32_t header[15][2] = {            /* { value, byte count } */
        { 'B' | 'M' << 8, 2 }, { bmp_size(w, h), 4 }, { 0, 4 }, { 14 + 40 + 256 * 4, 4 },
        { 40, 4 }, { w, 4 }, { h, 4 }, { 1, 2 }, { 8, 2 }, { 0, 4 } /* BI_RGB */,
        { stride * h, 4 }, { 2835, 4 }, { 2835, 4 }, { 256, 4 }, { 0, 4 } };
    for (i = 0; i < 15; i++)
        dst = put(dst, header[i][0], header[i][1]);
    for (i = 0; i < 256; i++)
        dst = put(dst, i | i << 8 | i << 16, 4);
    for (i = 0; i < h; i++, dst += stride) {   /* positive height: last row first */
        for (x = 0; x < w; x++)
            dst[x] = eye_pixel((int)x - (int)w / 2, (int)(h - 1 - i) - (int)h / 2, overlay);
        memset(dst + w, 0, stride - w);
    }
}

/* ---- capture ---- */

/* Read off the circles (a plain disc has no texture); score: the iris radius the pupil leaves. */
static void measure_quality(IrisImageQualityInfo *q)
{
    q->IrisRadius = IRIS_R;
    q->PupilRadius = PUPIL_R;
    q->IrisCenterX = q->PupilCenterX = IMAGE_W / 2;
    q->IrisCenterY = q->PupilCenterY = IMAGE_H / 2;
    q->IrisPercentVisible = 100;
    q->IrisAverageIntensity = IRIS_GREY;
    q->FocusValue = 100;
    q->ExpectedIrisDiameter = 2 * IRIS_R;
    q->IrisScleraContrast = 100.0f * (GROUND_GREY - IRIS_GREY) / (GROUND_GREY + IRIS_GREY);
    q->IrisPupilContrast = 100.0f * (IRIS_GREY - PUPIL_GREY) / (IRIS_GREY + PUPIL_GREY);
    q->IrisQualityScore = 100.0f * (IRIS_R - PUPIL_R) / IRIS_R;
}

static void fail_eye(IrisImageFromCamera *cam, IrisImageQualityInfo *q)
{
    if (cam != NULL) {
        cam->ErrorCode = QUAL_NO_IRIS;
        cam->ReturnedImageSize = cam->ReturnedOverlaySize = 0;
    }
    if (q != NULL)
        memset(q, 0, sizeof *q);
}

/* Writes the final image, overlay and quality of one eye; leaves QUAL_NO_IRIS if it can't. */
static void deliver_eye(IrisImageFromCamera *cam, IrisImageQualityInfo *q)
{
    uint32_t size = bmp_size(IMAGE_W, IMAGE_H);
    if (cam == NULL || cam->Image == NULL || cam->ImageBufferSize < (int32_t)size)
        return;
    write_bmp(cam->Image, IMAGE_W, IMAGE_H, 0);
    cam->ReturnedImageSize = (int32_t)size;
    if (q != NULL)
        measure_quality(q);
    if (cam->Overlay != NULL && cam->OverlayBufferSize >= (int32_t)size) {
        write_bmp(cam->Overlay, IMAGE_W, IMAGE_H, 1);
        cam->ReturnedOverlaySize = (int32_t)size;
    }
    cam->ErrorCode = QUAL_IRIS_OK;
}

/* Streams the live frames; returns early on cancel, unplugging or timeout. */
static int run_live_video(uint32_t timeout_ms, int which_eye)
{
    uint32_t frames = env_number("MOBILEEYES_CAPTURE_FRAMES", 20), size = bmp_size(LIVE_W, LIVE_H), i;
    uint8_t *bmp = malloc(size);
    long start = now_ms();
    int rc = bmp ? RC_SUCCESS : RC_CAMERA_ERROR, canceled;
    if (bmp != NULL)
        write_bmp(bmp, LIVE_W, LIVE_H, 0);
    for (i = 0; rc == RC_SUCCESS && i < frames; i++) {
        int eye = which_eye == EYE_BOTH ? (i % 2 ? EYE_LEFT : EYE_RIGHT) : which_eye;
        struct timespec pause = { 0, FRAME_MS * 1000000L };
        IrisCaptureState state = { eye, 100, 1, i, frames, QUAL_IRIS_OK };
        LiveVideoCallback callback;
        pthread_mutex_lock(&lock);
        callback = live_callback;
        pthread_mutex_unlock(&lock);
        if (callback != NULL)
            callback(bmp, size, &state);
        nanosleep(&pause, NULL);
        pthread_mutex_lock(&lock);
        canceled = cancel_requested;
        pthread_mutex_unlock(&lock);
        if (canceled)
            rc = RC_OPERATION_CANCELED;
        else if (!camera_plugged())
            rc = RC_NO_DEVICE;
        else if (now_ms() - start > (long)timeout_ms)
            rc = RC_TIMEOUT;
    }
    free(bmp);
    return rc;
}

int DualIrisImageCaptureQuality(uint32_t timeout_ms, int purpose, int which_eye,
                                IrisImageFromCamera *left, IrisImageQualityInfo *left_q,
                                IrisImageFromCamera *right, IrisImageQualityInfo *right_q)
{
    int plugged = camera_plugged(), rc = RC_SUCCESS;
    (void)purpose;
    fail_eye(left, left_q);                     /* until an eye is delivered */
    fail_eye(right, right_q);
    if (which_eye < EYE_RIGHT || which_eye > EYE_BOTH)
        return RC_INVALID_ARGUMENT;
    pthread_mutex_lock(&lock);
    if (!initialized)
        rc = RC_NOT_INITIALIZED;
    else if (!plugged)
        rc = RC_NO_DEVICE;
    else if (capturing)
        rc = RC_BUSY;
    else
        capturing = 1, cancel_requested = 0;
    pthread_mutex_unlock(&lock);
    if (rc != RC_SUCCESS)
        return rc;
    rc = run_live_video(timeout_ms, which_eye);
    if (rc == RC_SUCCESS && which_eye != EYE_LEFT)
        deliver_eye(right, right_q);
    if (rc == RC_SUCCESS && which_eye != EYE_RIGHT)
        deliver_eye(left, left_q);
    pthread_mutex_lock(&lock);
    capturing = 0;
    pthread_mutex_unlock(&lock);
    return rc;
}

/* ---- device monitor ---- */

/* Polls the plug state; starts from "unplugged", so a plugged camera is reported first. */
static void *monitor_main(void *arg)
{
    unsigned generation = (unsigned)(uintptr_t)arg;
    int last = 0, now;
    long wait = FIRST_POLL_MS;
    DeviceChangedCallback callback;
    pthread_mutex_lock(&lock);
    while (generation == monitor_generation) {
        struct timespec until;
        clock_gettime(CLOCK_REALTIME, &until);
        until.tv_sec += wait / 1000 + (until.tv_nsec + wait % 1000 * 1000000L) / 1000000000L;
        until.tv_nsec = (until.tv_nsec + wait % 1000 * 1000000L) % 1000000000L;
        wait = POLL_MS;
        while (generation == monitor_generation && pthread_cond_timedwait(&wake, &lock, &until) != ETIMEDOUT)
            ;
        pthread_mutex_unlock(&lock);
        now = camera_plugged();
        pthread_mutex_lock(&lock);
        if (generation != monitor_generation || now == last)
            continue;
        last = now;
        callback = changed_callback;
        pthread_mutex_unlock(&lock);
        if (callback != NULL)
            callback(now ? DEVICE_INSERTED : DEVICE_REMOVED);
        pthread_mutex_lock(&lock);
    }
    pthread_mutex_unlock(&lock);
    return NULL;
}

/* ---- exported entry points ---- */

int Initialize(void)
{
    pthread_mutex_lock(&lock);
    initialized = 1;
    pthread_mutex_unlock(&lock);
    return RC_SUCCESS;
}

/* The path is not zero-terminated; any path is accepted. */
int InitializePath(const char *path, uint32_t length)
{
    (void)path;
    (void)length;
    return Initialize();
}

int GetDeviceInfo(MobileEyesDevInfo *info)
{
    if (info == NULL)
        return RC_INVALID_ARGUMENT;
    memset(info, 0, sizeof *info);
    if (!camera_plugged())
        return RC_NO_DEVICE;
    info->Make = MAKE_ALTELIO;
    info->Model = MODEL_MOBILE_EYES_EXTREME;
    info->SerialNumber = env_number("MOBILEEYES_CAMERA_SERIAL", 10234);
    return RC_SUCCESS;
}

/* Also fills the 16-byte alphanumeric serial, e.g. "MEX0010234". */
int GetDeviceInfo2(MobileEyesDeviceInfo *info)
{
    MobileEyesDevInfo base;
    char serial[sizeof info->SerialNumberMex + 1];
    int rc = GetDeviceInfo(&base);
    if (info == NULL)
        return RC_INVALID_ARGUMENT;
    memset(info, 0, sizeof *info);
    if (rc != RC_SUCCESS)
        return rc;
    info->Make = base.Make;
    info->Model = base.Model;
    info->SerialNumberMe = base.SerialNumber;
    snprintf(serial, sizeof serial, "MEX%07u", (unsigned)base.SerialNumber);
    memcpy(info->SerialNumberMex, serial, sizeof info->SerialNumberMex);
    return RC_SUCCESS;
}

int Cancel(void)
{
    pthread_mutex_lock(&lock);
    cancel_requested = capturing;
    pthread_mutex_unlock(&lock);
    return RC_SUCCESS;
}

/* Cancels a running capture, stops the monitor and forgets both callbacks. */
int Close(void)
{
    pthread_t thread;
    int join;
    pthread_mutex_lock(&lock);
    cancel_requested = capturing;
    initialized = 0;
    live_callback = NULL;
    changed_callback = NULL;
    join = monitor_running;
    thread = monitor_thread;
    monitor_running = 0;
    monitor_generation++;
    pthread_cond_broadcast(&wake);
    pthread_mutex_unlock(&lock);
    if (join && pthread_equal(thread, pthread_self()))
        pthread_detach(thread);                 /* called from a device-change handler */
    else if (join)
        pthread_join(thread, NULL);
    return RC_SUCCESS;
}

int IsCameraConnected(void)
{
    return camera_plugged();
}

int SetLiveVideoCallback(LiveVideoCallback callback)
{
    pthread_mutex_lock(&lock);
    live_callback = callback;
    pthread_mutex_unlock(&lock);
    return RC_SUCCESS;
}

/* Stores the handler and starts the monitor thread once; it reports from its own thread. */
int SetDeviceChangedHandler(DeviceChangedCallback handler)
{
    pthread_mutex_lock(&lock);
    changed_callback = handler;
    if (!monitor_running) {
        void *arg = (void *)(uintptr_t)monitor_generation;
        monitor_running = pthread_create(&monitor_thread, NULL, monitor_main, arg) == 0;
    }
    pthread_mutex_unlock(&lock);
    return RC_SUCCESS;
}

uint32_t GetBmpSize(uint32_t width, uint32_t height)
{
    return bmp_size(width, height);
}
