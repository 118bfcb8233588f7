/*
 * libMobileEyesAutoCapture.c - stand-in for the MobileEyes iris camera's native
 * capture library. There is no real device behind it: it only simulates one.
 *
 * Simulated: a camera that can be plugged and unplugged (with device-change
 * events), its make, model and serial number, and a capture that streams live
 * 752x480 frames of a drawn eye that settles and comes into focus, then returns
 * for each eye asked for a 640x480 iris image, an overlay with the found iris
 * and pupil circles, and quality figures. All images are 8-bit grey BMP files.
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
 * Build: gcc -shared -fPIC -O2 -Wall -o libMobileEyesAutoCapture.so \
 *            libMobileEyesAutoCapture.c -lpthread
 * (no libm: the few maths helpers needed are written out here.)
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

static float clampf(float v, float lo, float hi)
{
    return v < lo ? lo : v > hi ? hi : v;
}

static float sqrt_f(float x)
{
    union { float f; uint32_t i; } u = { x };
    if (x <= 0.0f)
        return 0.0f;
    u.i = 0x1fbd1df5 + (u.i >> 1);
    u.f = 0.5f * (u.f + x / u.f);
    return 0.5f * (u.f + x / u.f);
}

static float hash01(int a, int b, int seed)
{
    uint32_t h = (uint32_t)a * 374761393u + (uint32_t)b * 668265263u + (uint32_t)seed * 2246822519u;
    h = (h ^ (h >> 13)) * 1274126177u;
    return (float)((h ^ (h >> 16)) & 0xffff) / 65535.0f;
}

/* Smooth value noise in 0..1 (offset keeps the coordinates positive). */
static float noise(float u, float v, int seed)
{
    int i = (int)(u + 1000.0f), j = (int)(v + 1000.0f);
    float fu = u + 1000.0f - i, fv = v + 1000.0f - j;
    float a = hash01(i, j, seed), b = hash01(i + 1, j, seed);
    float c = hash01(i, j + 1, seed), d = hash01(i + 1, j + 1, seed);
    fu = fu * fu * (3 - 2 * fu);
    fv = fv * fv * (3 - 2 * fv);
    return a + (b - a) * fu + (c - a + (a - b - c + d) * fu) * fv;
}

/* 0 well outside an edge, 1 well inside; blur is the width of the transition. */
static float edge(float inside, float blur)
{
    float t = clampf(inside / blur + 0.5f, 0.0f, 1.0f);
    return t * t * (3.0f - 2.0f * t);
}

/* ---- drawing the eye ---- */

typedef struct {
    int eye;                                    /* EYE_RIGHT or EYE_LEFT: chooses the look */
    float cx, cy, iris_r;                       /* iris circle */
    float px, py, pupil_r;                      /* pupil circle */
    float lid_w, lid_up, lid_down;              /* half-width and heights of the eye opening */
    float blur;                                 /* edge width in pixels: large = out of focus */
} Eye;

/* progress runs from near 0 (eye wandering, out of focus) to 1 (settled and sharp). */
static void setup_eye(Eye *e, int eye, int w, int h, float progress, int frame)
{
    float settle = 1.0f - progress;
    int right = eye == EYE_RIGHT;
    e->eye = eye;
    e->cx = w / 2 + (right ? 6 : -8) + 60.0f * settle * (noise(frame * 0.4f, 0, 5) - 0.5f);
    e->cy = h / 2 + (right ? -4 : 5) + 40.0f * settle * (noise(frame * 0.4f, 3, 6) - 0.5f);
    e->iris_r = (right ? 104.0f : 98.0f) - 12.0f * settle;
    e->pupil_r = e->iris_r * (right ? 0.33f : 0.43f);
    e->px = e->cx + (right ? 3 : -2);
    e->py = e->cy + (right ? 2 : 1);
    e->lid_w = 2.4f * e->iris_r;
    e->lid_up = (right ? 0.9f : 0.95f) * e->iris_r;
    e->lid_down = 1.12f * e->iris_r;
    e->blur = 1.5f + 8.5f * settle;
}

static uint32_t focus_value(const Eye *e)
{
    return (uint32_t)(100.0f - 9.0f * (e->blur - 1.0f));
}

/* How far (in pixels) a point lies inside the almond-shaped eye opening; negative outside. */
static float opening(const Eye *e, float dx, float dy)
{
    float u = dx / e->lid_w, shape = 1.0f - u * u;
    float beyond = shape < 0.0f ? -shape * e->lid_w : 0.0f;     /* past the eye corners */
    float top, bottom;
    shape = shape < 0.0f ? 0.0f : shape;
    top = -e->lid_up * shape;
    bottom = e->lid_down * shape;
    return (dy - top < bottom - dy ? dy - top : bottom - dy) - beyond;
}

/* Radial fibres (noise around the circle, drifting with the radius), crypts, a collarette. */
static float iris_texture(const Eye *e, float dx, float dy, float r)
{
    int right = e->eye == EYE_RIGHT, seed = right ? 11 : 29;
    float t = clampf((r - e->pupil_r) / (e->iris_r - e->pupil_r), 0.0f, 1.0f);
    float k = (right ? 24.0f : 14.0f) / (r + 1.0f), drift = (right ? 1.5f : -2.5f) * t;
    float fibre = noise(dx * k + drift, dy * k - drift, seed) - 0.5f;
    float crypts = noise(dx * 0.09f, dy * 0.09f, seed + 1) - 0.5f;
    float collarette = clampf(1.0f - (t < 0.32f ? 0.32f - t : t - 0.32f) * 9.0f, 0.0f, 1.0f);
    float detail = 1.0f / (1.0f + 0.2f * (e->blur - 1.0f));
    float v = (right ? 80.0f : 118.0f) + detail * (70.0f * fibre + 40.0f * crypts);
    return v + 22.0f * collarette - 30.0f * clampf((t - 0.82f) / 0.18f, 0.0f, 1.0f);
}

static uint8_t eye_pixel(const Eye *e, int x, int y)
{
    float dx = x - e->cx, dy = y - e->cy, r = sqrt_f(dx * dx + dy * dy);
    float pdx = x - e->px, pdy = y - e->py, pr = sqrt_f(pdx * pdx + pdy * pdy);
    float hx = pdx + 0.45f * e->pupil_r, hy = pdy + 0.45f * e->pupil_r;
    float inside = opening(e, dx, dy), v;
    float skin = 150.0f + 0.04f * y + 8.0f * (hash01(x, y, 7) - 0.5f);
    if (inside < -e->blur)
        return (uint8_t)skin;
    v = 212.0f - 40.0f * (dx / e->lid_w) * (dx / e->lid_w);                  /* sclera */
    if (r < e->iris_r + e->blur)
        v += (iris_texture(e, dx, dy, r) - v) * edge(e->iris_r - r, e->blur);
    v += (16.0f - v) * edge(e->pupil_r - pr, e->blur);                        /* pupil */
    v += (250.0f - v) * edge(6.0f - sqrt_f(hx * hx + hy * hy), 0.5f + 0.3f * e->blur);
    v *= 1.0f - 0.35f * edge(5.0f - inside, 4.0f);                           /* lid shadow */
    v += 4.0f * (hash01(x, y, 3) - 0.5f);
    return (uint8_t)clampf(skin + (v - skin) * edge(inside, e->blur), 0.0f, 255.0f);
}

static void render_eye(uint8_t *pix, int w, int h, const Eye *e)
{
    int x, y;
    for (y = 0; y < h; y++)
        for (x = 0; x < w; x++)
            pix[y * w + x] = eye_pixel(e, x, y);
}

static void draw_circle(uint8_t *pix, int w, int h, float cx, float cy, float r)
{
    int x, y;
    for (y = (int)(cy - r - 2); y <= (int)(cy + r + 2); y++) {
        for (x = (int)(cx - r - 2); x <= (int)(cx + r + 2); x++) {
            float d2 = (x - cx) * (x - cx) + (y - cy) * (y - cy);
            if (x >= 0 && y >= 0 && x < w && y < h && d2 >= (r - 1) * (r - 1) && d2 <= (r + 1) * (r + 1))
                pix[y * w + x] = 255;
        }
    }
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

static void write_bmp(uint8_t *dst, const uint8_t *pix, uint32_t w, uint32_t h)
{
    uint32_t stride = (w + 3) & ~3u, i;
    const uint32_t header[15][2] = {            /* { value, byte count } */
        { 'B' | 'M' << 8, 2 }, { bmp_size(w, h), 4 }, { 0, 4 }, { 14 + 40 + 256 * 4, 4 },
        { 40, 4 }, { w, 4 }, { h, 4 }, { 1, 2 }, { 8, 2 }, { 0, 4 } /* BI_RGB */,
        { stride * h, 4 }, { 2835, 4 }, { 2835, 4 }, { 256, 4 }, { 0, 4 } };
    for (i = 0; i < 15; i++)
        dst = put(dst, header[i][0], header[i][1]);
    for (i = 0; i < 256; i++)
        dst = put(dst, i | i << 8 | i << 16, 4);
    for (i = 0; i < h; i++, dst += stride) {   /* positive height: last row first */
        memcpy(dst, pix + (h - 1 - i) * w, w);
        memset(dst + w, 0, stride - w);
    }
}

/* ---- capture ---- */

static void measure_quality(IrisImageQualityInfo *q, const Eye *e, const uint8_t *pix, int w, int h)
{
    double sum[3] = { 0 }, iris_sq = 0, mean, var;       /* iris, pupil, sclera */
    long count[3] = { 0 }, ring = 0;
    int x, y, v;
    for (y = 0; y < h; y++) {
        for (x = 0; x < w; x++) {
            float dx = x - e->cx, dy = y - e->cy, d2 = dx * dx + dy * dy;
            float p2 = (x - e->px) * (x - e->px) + (y - e->py) * (y - e->py);
            int open = opening(e, dx, dy) > 2.0f, part = -1;
            if (d2 < e->iris_r * e->iris_r && p2 > e->pupil_r * e->pupil_r)
                ring++, part = open ? 0 : -1;
            else if (p2 < (e->pupil_r - 8) * (e->pupil_r - 8))
                part = 1;
            else if (open && d2 > (e->iris_r + 10) * (e->iris_r + 10))
                part = 2;
            if (part < 0)
                continue;
            v = pix[y * w + x];
            count[part]++;
            sum[part] += v;
            iris_sq += part == 0 ? (double)v * v : 0;
        }
    }
    for (x = 0; x < 3; x++)
        sum[x] = count[x] ? sum[x] / count[x] : 0;        /* now the means */
    mean = sum[0];
    var = count[0] ? iris_sq / count[0] - mean * mean : 0;
    q->IrisRadius = (uint32_t)(e->iris_r + 0.5f);
    q->IrisCenterX = (uint32_t)(e->cx + 0.5f);
    q->IrisCenterY = (uint32_t)(e->cy + 0.5f);
    q->IrisPercentVisible = ring ? (uint32_t)(100 * count[0] / ring) : 0;
    q->IrisAverageIntensity = (uint32_t)(mean + 0.5);
    q->PupilRadius = (uint32_t)(e->pupil_r + 0.5f);
    q->PupilCenterX = (uint32_t)(e->px + 0.5f);
    q->PupilCenterY = (uint32_t)(e->py + 0.5f);
    q->FocusValue = focus_value(e);
    q->ExpectedIrisDiameter = 2 * q->IrisRadius;
    q->IrisScleraContrast = (float)(100 * (sum[2] - mean) / (sum[2] + mean + 1));
    q->IrisPupilContrast = (float)(100 * (mean - sum[1]) / (mean + sum[1] + 1));
    q->IrisTextureEnergy = sqrt_f((float)var);
    q->IrisQualityScore = clampf(60.0f + 0.15f * q->IrisPercentVisible + 0.15f * q->FocusValue, 0, 100);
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
static void deliver_eye(int eye, IrisImageFromCamera *cam, IrisImageQualityInfo *q)
{
    uint32_t size = bmp_size(IMAGE_W, IMAGE_H);
    uint8_t *pix;
    Eye e;
    if (cam == NULL || cam->Image == NULL || cam->ImageBufferSize < (int32_t)size)
        return;
    if ((pix = malloc(IMAGE_W * IMAGE_H)) == NULL)
        return;
    setup_eye(&e, eye, IMAGE_W, IMAGE_H, 1.0f, 0);
    render_eye(pix, IMAGE_W, IMAGE_H, &e);
    write_bmp(cam->Image, pix, IMAGE_W, IMAGE_H);
    cam->ReturnedImageSize = (int32_t)size;
    if (q != NULL)
        measure_quality(q, &e, pix, IMAGE_W, IMAGE_H);
    if (cam->Overlay != NULL && cam->OverlayBufferSize >= (int32_t)size) {
        draw_circle(pix, IMAGE_W, IMAGE_H, e.cx, e.cy, e.iris_r);
        draw_circle(pix, IMAGE_W, IMAGE_H, e.px, e.py, e.pupil_r);
        write_bmp(cam->Overlay, pix, IMAGE_W, IMAGE_H);
        cam->ReturnedOverlaySize = (int32_t)size;
    }
    cam->ErrorCode = QUAL_IRIS_OK;
    free(pix);
}

/* Streams the live frames; returns early on cancel, unplugging or timeout. */
static int run_live_video(uint32_t timeout_ms, int which_eye)
{
    uint32_t frames = env_number("MOBILEEYES_CAPTURE_FRAMES", 20), size = bmp_size(LIVE_W, LIVE_H), i;
    uint8_t *pix = malloc(LIVE_W * LIVE_H), *bmp = malloc(size);
    long start = now_ms();
    int rc = pix && bmp ? RC_SUCCESS : RC_CAMERA_ERROR, canceled;
    for (i = 0; rc == RC_SUCCESS && i < frames; i++) {
        int eye = which_eye == EYE_BOTH ? (i % 2 ? EYE_LEFT : EYE_RIGHT) : which_eye;
        struct timespec pause = { 0, FRAME_MS * 1000000L };
        IrisCaptureState state;
        LiveVideoCallback callback;
        Eye e;
        setup_eye(&e, eye, LIVE_W, LIVE_H, (float)(i + 1) / frames, (int)i);
        render_eye(pix, LIVE_W, LIVE_H, &e);
        write_bmp(bmp, pix, LIVE_W, LIVE_H);
        state = (IrisCaptureState){ eye, focus_value(&e), 1, i, frames, QUAL_IRIS_OK };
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
    free(pix);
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
        deliver_eye(EYE_RIGHT, right, right_q);
    if (rc == RC_SUCCESS && which_eye != EYE_RIGHT)
        deliver_eye(EYE_LEFT, left, left_q);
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
