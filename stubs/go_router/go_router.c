/* Stand-in for the native renderer library go_router (built with cc by stubs/go_router/go_router.csproj).
 *
 * It does no GPU work. It keeps what the plug-in hands over (meshes, instances, skinned records,
 * materials, material sets, alpha masks, the per-frame blocks of the render events) and answers the
 * status queries with key=value lines computed from that: counts, sizes, states and the CPU time its
 * own work took. Render sizes come from the scale ratio of the quality mode asked for. The device it
 * reports is the one the native door's layer configuration asked for (GO_LAYER_CONFIG). The ray
 * tracing probe casts its test rays on the CPU against a small test scene. Frame generation (the
 * presenter) counts the real frames it is fed and the frames it would generate between them.
 * Layouts follow Native/RtAbi.cs (ABI 6) and NativeUpscaler's FrameParams. */
#include <math.h>
#include <pthread.h>
#include <stdarg.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <sys/stat.h>

#define GO_EXPORT __attribute__((visibility("default")))

#define ROUTER_ABI 6u

/* ------------------------------------------------------------------ layouts (Native/RtAbi.cs) */

enum { GEOM_OPAQUE = 1, GEOM_ALPHA = 2 };
enum { OP_SET = 1, OP_REMOVE = 2 };
enum { MASK_PROXY = 16 };
enum { INST_SKINNED = 4 };
enum {
    FLAG_ENABLED = 1, FLAG_RESET = 2, FLAG_SHADOWS = 4, FLAG_GI = 32, FLAG_REFLECT = 64,
    FLAG_LIGHTS = 128, FLAG_WATER = 256
};
#define MAX_LIGHTS 32

typedef struct {
    uint32_t indexStart;
    uint32_t indexCount;
    uint32_t flags;
    uint32_t alphaMask;
    float st[4];
} RtSubmeshDesc;

typedef struct {
    uint32_t size;
    uint32_t vertexCount;
    uint64_t key;
    const float *positions;
    const uint32_t *indices;
    uint32_t indexCount;
    uint32_t submeshCount;
    const RtSubmeshDesc *submeshes;
    const float *uvs;
} RtMeshDesc;

typedef struct {
    uint32_t id;
    uint32_t width, height;
    uint32_t flags;
    float albedo[3];
    float emission[3];
    float st[4];
    float sway[4];
    const uint32_t *texels;
} RtMaterialDesc;

typedef struct {
    float rows[12];
    uint64_t meshKey;
    uint32_t slot;
    uint8_t op;
    uint8_t mask;
    uint8_t flags;
    uint8_t category;
    uint32_t materialSet;
    uint32_t reserved;
} RtInstanceOp;

typedef struct {
    uint32_t size;
    uint32_t abi;
    uint64_t frameId;
    uint32_t flags;
    uint32_t memoryCapMB;
    float reserved0;
    uint32_t maxBuildTriangles;
    double anchor[3];
    intptr_t depthTexture;
    intptr_t visTexture;
    uint32_t texGeneration;
    uint32_t width, height;
    uint32_t cullMask;
    float clipToAnchored[16];
    float cameraPos[3];
    float range;
    float toLight[3];
    float rayLength;
    float shadowValue;
    float normalBias;
    float normalBiasPerM;
    float fadeStart;
    uint32_t proxyMask;

    uint32_t lightCount;
    intptr_t normalTexture, historyTexture, giTexture, reflTexture;
    uint32_t halfWidth, halfHeight;
    uint32_t frameIndex;
    uint32_t historyValid;
    float sunColor[3];
    float giRayLength;
    float sh[28];

    float reflMinSmoothness, reflRayLength;
    float lightRadiusScale;
    float cameraForward[3];
    uint32_t lightMask;
    uint32_t lightScale;
    uint32_t giMode;

    float swayTime;
    float wind1[4], wind2[4];
    float windAlpha, waterLevel;
    intptr_t waterTexture;
    float waterTime, waveFactorBig;
    float waveDirs[20];
    intptr_t lightVisTexture;
    float lights[512];
} RtFrameBlock;

typedef struct {
    float rows[12];
    intptr_t vertexBuffer;
    uint64_t meshKey;
    uint32_t slot;
    uint32_t vertexCount;
    uint32_t stride;
    uint32_t positionOffset;
} RtSkinned;

/* NativeUpscaler.FrameParams: the block of events 1 (upscale) and 4 (feed frame generation). */
typedef struct {
    uint32_t size, backend;
    intptr_t color, depth, motion, output;
    uint32_t renderW, renderH, outW, outH;
    float jitterX, jitterY, mvScaleX, mvScaleY;
    float sharpness, frameTimeMs, nearPlane, farPlane;
    float fovY, exposure;
    uint32_t flags, quality, preset, reserved;
    uint32_t fgBackend, fgFlags;
    float aspect;
    float viewToClip[16], clipToView[16], clipToPrevClip[16], prevClipToClip[16];
    float cameraPos[3], cameraUp[3], cameraRight[3], cameraForward[3];
    uint32_t fgReserved;
    intptr_t hudless;
    float fgTargetFps;
    uint32_t fgConfigFlags;
} FrameParams;

_Static_assert(sizeof(RtSubmeshDesc) == 32, "RtSubmeshDesc");
_Static_assert(sizeof(RtMeshDesc) == 56, "RtMeshDesc");
_Static_assert(sizeof(RtInstanceOp) == 72, "RtInstanceOp");
_Static_assert(sizeof(RtFrameBlock) == 2616, "RtFrameBlock");
_Static_assert(sizeof(RtSkinned) == 80, "RtSkinned");
_Static_assert(sizeof(RtMaterialDesc) == 80, "RtMaterialDesc");
_Static_assert(sizeof(FrameParams) == 448, "FrameParams");

/* Render event ids (NativeBridge). */
enum { EVENT_UPSCALE = 1, EVENT_RT_PROBE = 2, EVENT_RT_POLL = 3, EVENT_FEED_FRAMEGEN = 4, EVENT_RT_FRAME = 5 };
/* FrameParams flags and frame generation bits (NativeUpscaler, NativeBridge). */
#define UP_FLAG_RESET 1u
#define FG_FLAG_INPUTS_FLIP_Y (1u << 8)
#define FG_CFG_FILL 4u
#define FG_CFG_HUDLESS 8u

/* What the stand-in's store accepts; the probe reports these as its limits. */
#define STORE_MAX_INSTANCES (1u << 24)
#define STORE_MAX_PRIMITIVES (1u << 29)
#define STORE_MAX_GEOMETRIES 4096u

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;

/* ------------------------------------------------------------------ small helpers */

static double now_us(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1e6 + ts.tv_nsec / 1e3;
}

static void put_error(char *err, int cap, const char *fmt, ...)
{
    va_list ap;
    if (err == NULL || cap <= 0) return;
    va_start(ap, fmt);
    vsnprintf(err, (size_t)cap, fmt, ap);
    va_end(ap);
}

/* A growing text of key=value lines. */
typedef struct {
    char *text;
    size_t len, cap;
} Text;

static void text_add(Text *t, const char *fmt, ...)
{
    va_list ap;
    for (;;) {
        size_t room = t->cap - t->len;
        int n;
        if (t->cap == 0 || room < 2) goto grow;
        va_start(ap, fmt);
        n = vsnprintf(t->text + t->len, room, fmt, ap);
        va_end(ap);
        if (n < 0) return;
        if ((size_t)n < room) { t->len += (size_t)n; return; }
    grow:
        {
            size_t ncap = t->cap ? t->cap * 2 : 1024;
            char *p = realloc(t->text, ncap);
            if (p == NULL) return;
            t->text = p;
            t->cap = ncap;
        }
    }
}

/* Copies the text into the caller's buffer (cut to fit, NUL-terminated) and returns its full length. */
static int text_out(Text *t, unsigned char *buf, int cap)
{
    int full = (int)t->len;
    if (buf != NULL && cap > 0) {
        size_t n = t->len < (size_t)(cap - 1) ? t->len : (size_t)(cap - 1);
        if (n > 0) memcpy(buf, t->text, n);
        buf[n] = 0;
    }
    free(t->text);
    t->text = NULL;
    t->len = t->cap = 0;
    return full;
}

/* An open-addressing map from a 64-bit key to a pointer. */
typedef struct {
    uint64_t *keys;
    void **values;
    unsigned char *used; /* 0 empty, 1 used, 2 removed */
    size_t cap, count, removed;
} Map;

static size_t map_hash(uint64_t k)
{
    k ^= k >> 33;
    k *= 0xff51afd7ed558ccdULL;
    k ^= k >> 33;
    return (size_t)k;
}

static void map_put(Map *m, uint64_t key, void *value);

static void map_grow(Map *m)
{
    Map old = *m;
    size_t i;
    m->cap = old.cap ? old.cap * 2 : 64;
    m->keys = calloc(m->cap, sizeof(uint64_t));
    m->values = calloc(m->cap, sizeof(void *));
    m->used = calloc(m->cap, 1);
    m->count = m->removed = 0;
    for (i = 0; i < old.cap; i++)
        if (old.used[i] == 1) map_put(m, old.keys[i], old.values[i]);
    free(old.keys);
    free(old.values);
    free(old.used);
}

static void *map_get(const Map *m, uint64_t key)
{
    size_t i;
    if (m->cap == 0) return NULL;
    for (i = map_hash(key) & (m->cap - 1);; i = (i + 1) & (m->cap - 1)) {
        if (m->used[i] == 0) return NULL;
        if (m->used[i] == 1 && m->keys[i] == key) return m->values[i];
    }
}

static void map_put(Map *m, uint64_t key, void *value)
{
    size_t i;
    if ((m->count + m->removed + 1) * 4 >= m->cap * 3) map_grow(m);
    for (i = map_hash(key) & (m->cap - 1);; i = (i + 1) & (m->cap - 1)) {
        if (m->used[i] == 1 && m->keys[i] == key) { m->values[i] = value; return; }
        if (m->used[i] != 1) {
            if (m->used[i] == 2) m->removed--;
            m->used[i] = 1;
            m->keys[i] = key;
            m->values[i] = value;
            m->count++;
            return;
        }
    }
}

/* Removes the key and returns its value, or NULL. */
static void *map_take(Map *m, uint64_t key)
{
    size_t i;
    if (m->cap == 0) return NULL;
    for (i = map_hash(key) & (m->cap - 1);; i = (i + 1) & (m->cap - 1)) {
        if (m->used[i] == 0) return NULL;
        if (m->used[i] == 1 && m->keys[i] == key) {
            void *v = m->values[i];
            m->used[i] = 2;
            m->count--;
            m->removed++;
            return v;
        }
    }
}

/* ------------------------------------------------------------------ the device the layer set up */

typedef struct {
    int read;
    int inject;
    char stage[32];
    char *extensions; /* device_extensions (+ rt_device_extensions) */
    char *features;   /* features (+ rt_features) */
    int rt_requested;
    char source[4096]; /* the file read, and when it was written */
    struct timespec written;
} LayerConfig;

static LayerConfig g_layer;

static char *join_lists(const char *a, const char *b)
{
    size_t la = a ? strlen(a) : 0, lb = b ? strlen(b) : 0;
    char *r = malloc(la + lb + 2);
    r[0] = 0;
    if (la) strcat(r, a);
    if (la && lb) strcat(r, ",");
    if (lb) strcat(r, b);
    return r;
}

/* Reads GO_LAYER_CONFIG (key=value lines written by the native door) once per game start: the door
 * writes the file anew at each start, so a file other than the one read, or written since, is read
 * again. */
static void layer_read(void)
{
    const char *path;
    FILE *f;
    char line[8192];
    char *ext = NULL, *rtExt = NULL, *feat = NULL, *rtFeat = NULL;
    struct stat st;
    path = getenv("GO_LAYER_CONFIG");
    if (path == NULL || stat(path, &st) != 0) memset(&st, 0, sizeof st);
    if (g_layer.read && strcmp(g_layer.source, path ? path : "") == 0
        && g_layer.written.tv_sec == st.st_mtim.tv_sec && g_layer.written.tv_nsec == st.st_mtim.tv_nsec) return;
    free(g_layer.extensions);
    free(g_layer.features);
    memset(&g_layer, 0, sizeof g_layer);
    g_layer.read = 1;
    snprintf(g_layer.source, sizeof g_layer.source, "%s", path ? path : "");
    g_layer.written = st.st_mtim;
    if (path == NULL || (f = fopen(path, "r")) == NULL) {
        g_layer.extensions = join_lists(NULL, NULL);
        g_layer.features = join_lists(NULL, NULL);
        return;
    }
    while (fgets(line, sizeof line, f)) {
        char *eq = strchr(line, '='), *val;
        size_t n;
        if (eq == NULL || eq == line) continue;
        *eq = 0;
        val = eq + 1;
        n = strlen(val);
        while (n > 0 && (val[n - 1] == '\n' || val[n - 1] == '\r')) val[--n] = 0;
        if (strcmp(line, "inject") == 0) g_layer.inject = strcmp(val, "1") == 0;
        else if (strcmp(line, "stage") == 0) snprintf(g_layer.stage, sizeof g_layer.stage, "%s", val);
        else if (strcmp(line, "device_extensions") == 0) { free(ext); ext = strdup(val); }
        else if (strcmp(line, "rt_device_extensions") == 0) { free(rtExt); rtExt = strdup(val); }
        else if (strcmp(line, "features") == 0) { free(feat); feat = strdup(val); }
        else if (strcmp(line, "rt_features") == 0) { free(rtFeat); rtFeat = strdup(val); }
    }
    fclose(f);
    g_layer.rt_requested = rtExt != NULL && strstr(rtExt, "VK_KHR_ray_query") != NULL;
    g_layer.extensions = join_lists(ext, rtExt);
    g_layer.features = join_lists(feat, rtFeat);
    free(ext); free(rtExt); free(feat); free(rtFeat);
}

/* Ray tracing is on the stand-in device when the layer added the ray query extension. */
static const char *rt_missing(void)
{
    layer_read();
    if (!g_layer.read || getenv("GO_LAYER_CONFIG") == NULL) return "the Vulkan layer is not loaded this start";
    if (!g_layer.inject) return "the layer adds no extensions this start (inject is off)";
    if (!g_layer.rt_requested) return "the ray tracing extensions were not requested for this start";
    return NULL;
}

/* ------------------------------------------------------------------ upscaler (event 1) */

static struct {
    int running;
    uint32_t backend, quality;
    uint64_t frames, resets, stops;
    uint32_t renderW, renderH, outW, outH;
    double last_us;
    char error[256];
    int failed;
} g_up;

/* The scale ratio (output over render size) of each quality mode: NativeAA, Quality, Balanced,
 * Performance, UltraPerformance, UltraQuality. FSR 3 offers no UltraQuality. */
static double mode_ratio(int backend, int quality)
{
    static const double ratios[6] = { 1.0, 1.5, 1.7, 2.0, 3.0, 1.3 };
    if (quality < 0 || quality > 5) return 0.0;
    if (backend == 1 && quality == 5) return 0.0;
    if (backend != 1) return 0.0; /* only the FSR 3 backend is in this router */
    return ratios[quality];
}

static void on_upscale(const FrameParams *p)
{
    double t0 = now_us();
    if (p == NULL) { g_up.failed = 1; snprintf(g_up.error, sizeof g_up.error, "upscale event without a frame block"); return; }
    if (p->size != sizeof(FrameParams)) {
        g_up.failed = 1;
        snprintf(g_up.error, sizeof g_up.error, "frame block of %u bytes, this router reads %u", p->size, (unsigned)sizeof(FrameParams));
        return;
    }
    if (p->backend == 0) {
        /* The stop: the feed ends, the backend lets go of its resources. */
        if (g_up.running) g_up.stops++;
        g_up.running = 0;
        g_up.failed = 0;
        g_up.error[0] = 0;
        return;
    }
    if (p->backend != 1) {
        g_up.failed = 1;
        snprintf(g_up.error, sizeof g_up.error, "backend %u is not loaded in the router", p->backend);
        return;
    }
    if (p->renderW == 0 || p->renderH == 0 || p->outW == 0 || p->outH == 0) {
        g_up.failed = 1;
        snprintf(g_up.error, sizeof g_up.error, "empty size: render %ux%u, output %ux%u", p->renderW, p->renderH, p->outW, p->outH);
        return;
    }
    if (p->renderW > p->outW || p->renderH > p->outH) {
        g_up.failed = 1;
        snprintf(g_up.error, sizeof g_up.error, "render size %ux%u is larger than the output %ux%u", p->renderW, p->renderH, p->outW, p->outH);
        return;
    }
    g_up.failed = 0;
    g_up.error[0] = 0;
    g_up.running = 1;
    g_up.backend = p->backend;
    g_up.quality = p->quality;
    g_up.renderW = p->renderW; g_up.renderH = p->renderH;
    g_up.outW = p->outW; g_up.outH = p->outH;
    g_up.frames++;
    if (p->flags & UP_FLAG_RESET) g_up.resets++;
    g_up.last_us = now_us() - t0;
}

/* ------------------------------------------------------------------ frame generation (event 4) */

static struct {
    int running;
    uint32_t backend;
    uint64_t real, generated, fill_frames, fill_ticks, fill_dropped, hudless_frames, stops;
    double fill_carry;
    double period_ms;
    int fill, inputs_flipped, hudless_wanted, hudless_given;
    float target_fps;
    char why[256];
    int failed;
} g_fg;

static void on_feed_framegen(const FrameParams *p)
{
    if (p == NULL || p->size != sizeof(FrameParams)) {
        g_fg.failed = 1;
        snprintf(g_fg.why, sizeof g_fg.why, "frame block of %u bytes, the presenter reads %u", p ? p->size : 0u, (unsigned)sizeof(FrameParams));
        return;
    }
    if (p->fgBackend == 0) {
        if (g_fg.running) g_fg.stops++;
        g_fg.running = 0;
        g_fg.failed = 0;
        g_fg.why[0] = 0;
        return;
    }
    if (p->fgBackend != 1) {
        g_fg.failed = 1;
        snprintf(g_fg.why, sizeof g_fg.why, "frame generation backend %u is not in the presenter", p->fgBackend);
        return;
    }
    g_fg.failed = 0;
    g_fg.why[0] = 0;
    g_fg.running = 1;
    g_fg.backend = p->fgBackend;
    g_fg.inputs_flipped = ((p->flags | p->fgFlags) & FG_FLAG_INPUTS_FLIP_Y) != 0;
    g_fg.fill = (p->fgConfigFlags & FG_CFG_FILL) != 0;
    g_fg.hudless_wanted = (p->fgConfigFlags & FG_CFG_HUDLESS) != 0;
    g_fg.hudless_given = p->hudless != 0;
    if (g_fg.hudless_wanted && g_fg.hudless_given) g_fg.hudless_frames++;
    g_fg.target_fps = p->fgTargetFps;
    g_fg.real++;
    if (g_fg.fill && p->fgTargetFps > 0.0f && p->frameTimeMs > 0.0f) {
        /* Fill: as many frames as the target rate has ticks in this frame's time, the real one first. */
        double ticks = g_fg.fill_carry + p->frameTimeMs * p->fgTargetFps / 1000.0;
        uint64_t whole = (uint64_t)floor(ticks);
        uint64_t gen = whole > 0 ? whole - 1 : 0;
        g_fg.fill_carry = ticks - (double)whole;
        if (gen > 3) { g_fg.fill_dropped += gen - 3; gen = 3; }
        g_fg.generated += gen;
        g_fg.fill_frames++;
        g_fg.fill_ticks += gen;
        g_fg.period_ms = 1000.0 / p->fgTargetFps;
    } else {
        /* One generated frame halfway between two real ones. */
        g_fg.generated++;
        if (p->frameTimeMs > 0.0f) g_fg.period_ms = p->frameTimeMs / 2.0;
    }
}

/* ------------------------------------------------------------------ ray tracing probe (events 2, 3) */

static struct {
    enum { PROBE_NONE, PROBE_REQUESTED, PROBE_DONE, PROBE_FAILED, PROBE_UNAVAILABLE } state;
    char why[256];
    unsigned rays, near_ok, far_ok, miss_ok, wrong, unwritten;
    char first_wrong[128];
    size_t blas_bytes, tlas_bytes, scratch_bytes;
    double record_ms;
    uint64_t polls;
} g_probe;

/* Möller-Trumbore: distance along the ray to the triangle, or -1. */
static double ray_triangle(const double o[3], const double d[3], const float *a, const float *b, const float *c)
{
    double e1[3], e2[3], p[3], q[3], s[3], det, inv, u, v, t;
    int i;
    for (i = 0; i < 3; i++) { e1[i] = b[i] - a[i]; e2[i] = c[i] - a[i]; s[i] = o[i] - a[i]; }
    p[0] = d[1] * e2[2] - d[2] * e2[1];
    p[1] = d[2] * e2[0] - d[0] * e2[2];
    p[2] = d[0] * e2[1] - d[1] * e2[0];
    det = e1[0] * p[0] + e1[1] * p[1] + e1[2] * p[2];
    if (fabs(det) < 1e-12) return -1.0;
    inv = 1.0 / det;
    u = (s[0] * p[0] + s[1] * p[1] + s[2] * p[2]) * inv;
    if (u < 0.0 || u > 1.0) return -1.0;
    q[0] = s[1] * e1[2] - s[2] * e1[1];
    q[1] = s[2] * e1[0] - s[0] * e1[2];
    q[2] = s[0] * e1[1] - s[1] * e1[0];
    v = (d[0] * q[0] + d[1] * q[1] + d[2] * q[2]) * inv;
    if (v < 0.0 || u + v > 1.0) return -1.0;
    t = (e2[0] * q[0] + e2[1] * q[1] + e2[2] * q[2]) * inv;
    return t > 1e-6 ? t : -1.0;
}

/* The test: 4096 rays from the origin through a 64x64 grid on the plane z = 1. A near quad (z = 2)
 * covers the 16x16 block of grid cells 8..23 x 8..23, a far quad (z = 50) the block 40..55 x 40..55;
 * the other 3584 rays must miss. Each ray is traced against both quads' triangles. */
static void probe_run(void)
{
    const char *missing = rt_missing();
    double t0 = now_us();
    float quads[2][4][3];
    uint32_t indices[12] = { 0, 1, 2, 0, 2, 3, 4, 5, 6, 4, 6, 7 };
    const double zs[2] = { 2.0, 50.0 };
    const int lo[2] = { 8, 40 };
    unsigned x, y;
    int q, k;
    if (missing != NULL) {
        g_probe.state = PROBE_UNAVAILABLE;
        snprintf(g_probe.why, sizeof g_probe.why, "%s", missing);
        return;
    }
    /* Each quad spans its block's cell borders on the grid plane, scaled out to its depth. */
    for (q = 0; q < 2; q++) {
        double x0 = (lo[q] - 32) / 32.0, x1 = (lo[q] + 16 - 32) / 32.0;
        double z = zs[q];
        double cx[4] = { x0, x1, x1, x0 }, cy[4] = { x0, x0, x1, x1 };
        for (k = 0; k < 4; k++) {
            quads[q][k][0] = (float)(cx[k] * z);
            quads[q][k][1] = (float)(cy[k] * z);
            quads[q][k][2] = (float)z;
        }
    }
    memset(&g_probe, 0, offsetof(__typeof__(g_probe), polls));
    for (y = 0; y < 64; y++) {
        for (x = 0; x < 64; x++) {
            double o[3] = { 0.0, 0.0, 0.0 };
            double d[3] = { (x + 0.5 - 32.0) / 32.0, (y + 0.5 - 32.0) / 32.0, 1.0 };
            double best = -1.0;
            int hit = -1, expect = -1, t;
            for (t = 0; t < 4; t++) {
                const float *v = &quads[0][0][0];
                double dist = ray_triangle(o, d, v + 3 * indices[3 * t], v + 3 * indices[3 * t + 1], v + 3 * indices[3 * t + 2]);
                if (dist > 0.0 && (best < 0.0 || dist < best)) { best = dist; hit = t / 2; }
            }
            for (q = 0; q < 2; q++)
                if ((int)x >= lo[q] && (int)x < lo[q] + 16 && (int)y >= lo[q] && (int)y < lo[q] + 16) expect = q;
            g_probe.rays++;
            if (hit == expect) {
                if (hit == 0) g_probe.near_ok++;
                else if (hit == 1) g_probe.far_ok++;
                else g_probe.miss_ok++;
            } else {
                if (g_probe.wrong == 0)
                    snprintf(g_probe.first_wrong, sizeof g_probe.first_wrong, "ray %u,%u hit %d, expected %d", x, y, hit, expect);
                g_probe.wrong++;
            }
        }
    }
    g_probe.blas_bytes = sizeof quads + sizeof indices;
    g_probe.tlas_bytes = 2 * sizeof(RtInstanceOp);
    g_probe.scratch_bytes = 4 * 3 * sizeof(double);
    g_probe.record_ms = (now_us() - t0) / 1000.0;
    g_probe.state = g_probe.wrong == 0 ? PROBE_DONE : PROBE_FAILED;
    if (g_probe.wrong != 0) snprintf(g_probe.why, sizeof g_probe.why, "%u of %u test rays wrong", g_probe.wrong, g_probe.rays);
    else snprintf(g_probe.why, sizeof g_probe.why, "all %u test rays correct", g_probe.rays);
}

/* ------------------------------------------------------------------ the ray tracing store */

typedef struct {
    uint64_t key;
    uint32_t vertexCount, indexCount, submeshCount;
    float *positions;
    uint32_t *indices;
    RtSubmeshDesc *submeshes;
    float *uvs;
    uint64_t submittedFrame;
} Mesh;

typedef struct {
    uint32_t id, width, height, flags;
    float sway[4];
    uint32_t *texels;
} Material;

typedef struct {
    uint32_t id, count;
    uint32_t *materials;
} MaterialSet;

typedef struct {
    uint32_t id, width, height;
    uint32_t *bits;
} AlphaMask;

typedef struct {
    int live;
    uint64_t meshKey;
    uint8_t mask, flags, category;
    uint32_t materialSet;
    float rows[12];
} Instance;

typedef struct {
    uint32_t slot, vertexCount, stride, positionOffset;
    uint64_t meshKey;
    uint64_t frameId;
} SkinnedRecord;

static struct {
    Map meshes, materials, sets, masks, skinned;
    Instance *instances;
    uint32_t instanceCap;
    uint64_t lastFrameId, lastSkinnedFrame;
    uint64_t meshesSubmitted, meshesRejected, meshesReleased;
    uint64_t skinBuilds, skinRefits, skinRefused, skinAccessFailed, skinnedInFrame;
    /* frames (event 5) */
    int state; /* 0 idle, 1 running, 2 failed */
    char why[256];
    uint64_t frames, traces, litFrames, litSkipped, resets, stops;
    uint32_t litW, litH, lightRecords, width, height;
    double event_us;
} g_rt;

static void mesh_free(Mesh *m)
{
    if (m == NULL) return;
    free(m->positions);
    free(m->indices);
    free(m->submeshes);
    free(m->uvs);
    free(m);
}

static void on_rt_frame(const RtFrameBlock *b)
{
    double t0 = now_us();
    const char *missing = rt_missing();
    if (missing != NULL) return; /* the status says unavailable */
    if (b == NULL || b->size != sizeof(RtFrameBlock) || b->abi != ROUTER_ABI) {
        g_rt.state = 2;
        snprintf(g_rt.why, sizeof g_rt.why, "frame block of %u bytes, ABI %u; this router reads %u bytes, ABI %u",
                 b ? b->size : 0u, b ? b->abi : 0u, (unsigned)sizeof(RtFrameBlock), ROUTER_ABI);
        return;
    }
    g_rt.lastFrameId = b->frameId;
    if (!(b->flags & FLAG_ENABLED)) {
        if (g_rt.state == 1) g_rt.stops++;
        g_rt.state = 0;
        g_rt.event_us = now_us() - t0;
        return;
    }
    g_rt.state = 1;
    g_rt.why[0] = 0;
    g_rt.frames++;
    g_rt.width = b->width;
    g_rt.height = b->height;
    if (b->flags & FLAG_RESET) g_rt.resets++;
    if ((b->flags & FLAG_SHADOWS) && b->width > 0 && b->height > 0) g_rt.traces++;
    if (b->flags & (FLAG_GI | FLAG_REFLECT | FLAG_LIGHTS | FLAG_WATER)) {
        if (b->halfWidth > 0 && b->halfHeight > 0) {
            g_rt.litFrames++;
            g_rt.litW = b->halfWidth;
            g_rt.litH = b->halfHeight;
        } else {
            g_rt.litSkipped++;
        }
    }
    g_rt.lightRecords = b->lightCount < MAX_LIGHTS ? b->lightCount : MAX_LIGHTS;
    g_rt.event_us = now_us() - t0;
}

/* ------------------------------------------------------------------ the render event */

static void render_event(int eventId, void *data)
{
    pthread_mutex_lock(&g_lock);
    switch (eventId) {
    case EVENT_UPSCALE: on_upscale((const FrameParams *)data); break;
    case EVENT_FEED_FRAMEGEN: on_feed_framegen((const FrameParams *)data); break;
    case EVENT_RT_PROBE:
        g_probe.state = PROBE_REQUESTED;
        snprintf(g_probe.why, sizeof g_probe.why, "waiting for the render thread");
        break;
    case EVENT_RT_POLL:
        g_probe.polls++;
        if (g_probe.state == PROBE_REQUESTED) probe_run();
        break;
    case EVENT_RT_FRAME: on_rt_frame((const RtFrameBlock *)data); break;
    default: break;
    }
    pthread_mutex_unlock(&g_lock);
}

/* ------------------------------------------------------------------ add-on backends */

/* The DLSS backends ship as an add-on: a libgo_backend_dlss.so in one of the add-on folders the
 * door hands over (a ':' list in the named variable). They need an NVIDIA GPU, which the
 * stand-in device is not, so they are reported but not usable. */
static const char DLSS_WHY[] = "needs an NVIDIA GeForce RTX GPU, and this device is the stand-in renderer without a GPU";

static int dlss_addon(const char *variable)
{
    const char *dirs = getenv(variable), *p;
    char path[4096];
    if (dirs == NULL) return 0;
    for (p = dirs; *p; ) {
        const char *end = strchr(p, ':');
        size_t n = end ? (size_t)(end - p) : strlen(p);
        FILE *f;
        if (n > 0 && n < sizeof path - 32) {
            snprintf(path, sizeof path, "%.*s/libgo_backend_dlss.so", (int)n, p);
            if ((f = fopen(path, "rb")) != NULL) { fclose(f); return 1; }
        }
        if (end == NULL) break;
        p = end + 1;
    }
    return 0;
}

/* ------------------------------------------------------------------ exports: router */

GO_EXPORT int go_router_abi_version(void) { return (int)ROUTER_ABI; }

GO_EXPORT void *go_router_get_render_event(void) { return (void *)&render_event; }

GO_EXPORT int go_router_render_size(int id, int quality, int outW, int outH, int *renderW, int *renderH)
{
    double ratio = mode_ratio(id, quality);
    if (renderW) *renderW = 0;
    if (renderH) *renderH = 0;
    if (ratio <= 0.0 || outW <= 0 || outH <= 0) return 0;
    if (renderW) *renderW = (int)lround(outW / ratio);
    if (renderH) *renderH = (int)lround(outH / ratio);
    return 1;
}

GO_EXPORT int go_router_status(unsigned char *buf, int cap)
{
    Text t = { 0 };
    pthread_mutex_lock(&g_lock);
    layer_read();
    text_add(&t, "abi=%u\n", ROUTER_ABI);
    text_add(&t, "state=%s\n", g_up.failed ? "failed" : g_up.running ? "running" : "idle");
    text_add(&t, "error=%s\n", g_up.error);
    text_add(&t, "vendor=none\n");
    text_add(&t, "last_us=%lld\n", (long long)llround(g_up.last_us));
    text_add(&t, "frames=%llu\n", (unsigned long long)g_up.frames);
    text_add(&t, "resets=%llu\n", (unsigned long long)g_up.resets);
    text_add(&t, "stops=%llu\n", (unsigned long long)g_up.stops);
    if (g_up.frames > 0)
        text_add(&t, "size=%ux%u -> %ux%u\n", g_up.renderW, g_up.renderH, g_up.outW, g_up.outH);
    text_add(&t, "backend.1.name=FSR 3\n");
    text_add(&t, "backend.1.version=stand-in\n");
    text_add(&t, "backend.1.usable=1\n");
    text_add(&t, "backend.1.why=\n");
    if (dlss_addon("GO_ADDON_DIRS")) {
        text_add(&t, "backend.2.name=DLSS\n");
        text_add(&t, "backend.2.version=stand-in\n");
        text_add(&t, "backend.2.usable=0\n");
        text_add(&t, "backend.2.why=%s\n", DLSS_WHY);
    }
    text_add(&t, "layer.device=stand-in renderer (no GPU)\n");
    text_add(&t, "layer.stage=%s\n", g_layer.stage);
    text_add(&t, "layer.offered_ext=%s\n", g_layer.extensions);
    text_add(&t, "layer.enabled_ext=%s\n", g_layer.inject ? g_layer.extensions : "");
    text_add(&t, "layer.injected_ext=%s\n", g_layer.inject ? g_layer.extensions : "");
    text_add(&t, "layer.enabled_feat=%s\n", g_layer.inject ? g_layer.features : "");
    text_add(&t, "layer.injected_feat=%s\n", g_layer.inject ? g_layer.features : "");
    pthread_mutex_unlock(&g_lock);
    return text_out(&t, buf, cap);
}

/* The presenter (frame generation layer) is loaded when the door set it up for this start. */
GO_EXPORT int go_router_fg_available(void)
{
    const char *cfg = getenv("GO_FG_CONFIG");
    return cfg != NULL && cfg[0] != 0 ? 1 : 0;
}

GO_EXPORT int go_router_fg_status(unsigned char *buf, int cap)
{
    Text t = { 0 };
    const char *hudless;
    pthread_mutex_lock(&g_lock);
    text_add(&t, "state=%s\n", g_fg.failed ? "failed" : g_fg.running ? "running" : "idle");
    text_add(&t, "why=%s\n", g_fg.why);
    text_add(&t, "active=%s\n", g_fg.running ? "fsr3" : "");
    text_add(&t, "inputs_flipped=%d\n", g_fg.inputs_flipped);
    text_add(&t, "pacing=%s\n", !g_fg.running ? "" : g_fg.fill ? (g_fg.backend == 1 ? "fill" : "fill_unsupported") : "half");
    text_add(&t, "target_fps=%.2f\n", (double)g_fg.target_fps);
    hudless = !g_fg.hudless_wanted ? "off" : g_fg.hudless_given ? "on" : "fallback";
    text_add(&t, "hudless=%s\n", hudless);
    text_add(&t, "hudless_why=%s\n", g_fg.hudless_wanted && !g_fg.hudless_given ? "no HUD-less image was handed over" : "");
    text_add(&t, "hudless_check=%llu frames\n", (unsigned long long)g_fg.hudless_frames);
    text_add(&t, "stops=%llu\n", (unsigned long long)g_fg.stops);
    text_add(&t, "swapchain.0.presents_real=%llu\n", (unsigned long long)g_fg.real);
    text_add(&t, "swapchain.0.presents_generated=%llu\n", (unsigned long long)g_fg.generated);
    text_add(&t, "swapchain.0.period_ms=%.3f\n", g_fg.period_ms);
    text_add(&t, "swapchain.0.acquire_misses=0\n");
    text_add(&t, "swapchain.0.generation_waits=0\n");
    text_add(&t, "swapchain.0.fill_frames=%llu\n", (unsigned long long)g_fg.fill_frames);
    text_add(&t, "swapchain.0.fill_ticks_generated=%llu\n", (unsigned long long)g_fg.fill_ticks);
    text_add(&t, "swapchain.0.fill_dropped=%llu\n", (unsigned long long)g_fg.fill_dropped);
    text_add(&t, "backend.1.name=FSR 3 frame generation\n");
    text_add(&t, "backend.1.usable=1\n");
    text_add(&t, "backend.1.why=\n");
    if (dlss_addon("GO_FG_ADDON_DIRS")) {
        text_add(&t, "backend.2.name=DLSS Frame Generation\n");
        text_add(&t, "backend.2.usable=0\n");
        text_add(&t, "backend.2.why=%s\n", DLSS_WHY);
    }
    pthread_mutex_unlock(&g_lock);
    return text_out(&t, buf, cap);
}

GO_EXPORT int go_router_rt_status(unsigned char *buf, int cap)
{
    Text t = { 0 };
    static const char *states[] = { "idle", "running", "done", "failed", "unavailable" };
    pthread_mutex_lock(&g_lock);
    text_add(&t, "rt.state=%s\n", states[g_probe.state]);
    text_add(&t, "rt.why=%s\n", g_probe.why);
    text_add(&t, "rt.polls=%llu\n", (unsigned long long)g_probe.polls);
    if (g_probe.state == PROBE_DONE || g_probe.state == PROBE_FAILED) {
        text_add(&t, "rt.max_instance_count=%u\n", STORE_MAX_INSTANCES);
        text_add(&t, "rt.max_primitive_count=%u\n", STORE_MAX_PRIMITIVES);
        text_add(&t, "rt.max_geometry_count=%u\n", STORE_MAX_GEOMETRIES);
        text_add(&t, "rt.max_ray_recursion_depth=1\n");
        text_add(&t, "rt.min_scratch_alignment=%u\n", (unsigned)_Alignof(max_align_t));
        text_add(&t, "rt.blas_bytes=%zu\n", g_probe.blas_bytes);
        text_add(&t, "rt.tlas_bytes=%zu\n", g_probe.tlas_bytes);
        text_add(&t, "rt.scratch_bytes=%zu\n", g_probe.scratch_bytes);
        text_add(&t, "rt.record_ms=%.3f\n", g_probe.record_ms);
        text_add(&t, "rt.rays=%u\n", g_probe.rays);
        text_add(&t, "rt.hits_near_ok=%u\n", g_probe.near_ok);
        text_add(&t, "rt.hits_far_ok=%u\n", g_probe.far_ok);
        text_add(&t, "rt.misses_ok=%u\n", g_probe.miss_ok);
        text_add(&t, "rt.wrong=%u\n", g_probe.wrong);
        text_add(&t, "rt.unwritten=%u\n", g_probe.unwritten);
        if (g_probe.wrong > 0) text_add(&t, "rt.first_wrong=%s\n", g_probe.first_wrong);
    }
    pthread_mutex_unlock(&g_lock);
    return text_out(&t, buf, cap);
}

/* No GPU: no memory figures to give. */
GO_EXPORT int go_router_video_memory(uint64_t *usedBytes, uint64_t *budgetBytes)
{
    if (usedBytes) *usedBytes = 0;
    if (budgetBytes) *budgetBytes = 0;
    return 0;
}

/* ------------------------------------------------------------------ exports: ray tracing store */

GO_EXPORT int go_rt_submit_mesh(const RtMeshDesc *mesh, char *err, int errCap)
{
    Mesh *m;
    uint32_t i;
    if (err && errCap > 0) err[0] = 0;
    pthread_mutex_lock(&g_lock);
    if (mesh == NULL) { put_error(err, errCap, "no mesh"); goto reject; }
    if (mesh->size != sizeof(RtMeshDesc)) {
        put_error(err, errCap, "mesh description of %u bytes, this router reads %u", mesh->size, (unsigned)sizeof(RtMeshDesc));
        goto reject;
    }
    if (mesh->key == 0) { put_error(err, errCap, "mesh key 0"); goto reject; }
    if (mesh->vertexCount == 0 || mesh->positions == NULL) { put_error(err, errCap, "mesh %llu has no vertices", (unsigned long long)mesh->key); goto reject; }
    if (mesh->indexCount == 0 || mesh->indices == NULL || mesh->indexCount % 3 != 0) {
        put_error(err, errCap, "mesh %llu: %u indices, not whole triangles", (unsigned long long)mesh->key, mesh->indexCount);
        goto reject;
    }
    if (mesh->indexCount / 3 > STORE_MAX_PRIMITIVES) { put_error(err, errCap, "mesh %llu: %u triangles, more than %u", (unsigned long long)mesh->key, mesh->indexCount / 3, STORE_MAX_PRIMITIVES); goto reject; }
    if (mesh->submeshCount == 0 || mesh->submeshes == NULL) { put_error(err, errCap, "mesh %llu has no submeshes", (unsigned long long)mesh->key); goto reject; }
    if (mesh->submeshCount > STORE_MAX_GEOMETRIES) { put_error(err, errCap, "mesh %llu: %u submeshes, more than %u", (unsigned long long)mesh->key, mesh->submeshCount, STORE_MAX_GEOMETRIES); goto reject; }
    for (i = 0; i < mesh->indexCount; i++)
        if (mesh->indices[i] >= mesh->vertexCount) {
            put_error(err, errCap, "mesh %llu: index %u at %u is past the %u vertices", (unsigned long long)mesh->key, mesh->indices[i], i, mesh->vertexCount);
            goto reject;
        }
    for (i = 0; i < mesh->submeshCount; i++) {
        const RtSubmeshDesc *s = &mesh->submeshes[i];
        if ((uint64_t)s->indexStart + s->indexCount > mesh->indexCount || s->indexCount % 3 != 0) {
            put_error(err, errCap, "mesh %llu: submesh %u (indices %u+%u) is outside the %u indices", (unsigned long long)mesh->key, i, s->indexStart, s->indexCount, mesh->indexCount);
            goto reject;
        }
    }
    m = calloc(1, sizeof *m);
    m->key = mesh->key;
    m->vertexCount = mesh->vertexCount;
    m->indexCount = mesh->indexCount;
    m->submeshCount = mesh->submeshCount;
    m->positions = malloc(sizeof(float) * 3 * mesh->vertexCount);
    memcpy(m->positions, mesh->positions, sizeof(float) * 3 * mesh->vertexCount);
    m->indices = malloc(sizeof(uint32_t) * mesh->indexCount);
    memcpy(m->indices, mesh->indices, sizeof(uint32_t) * mesh->indexCount);
    m->submeshes = malloc(sizeof(RtSubmeshDesc) * mesh->submeshCount);
    memcpy(m->submeshes, mesh->submeshes, sizeof(RtSubmeshDesc) * mesh->submeshCount);
    if (mesh->uvs != NULL) {
        m->uvs = malloc(sizeof(float) * 2 * mesh->vertexCount);
        memcpy(m->uvs, mesh->uvs, sizeof(float) * 2 * mesh->vertexCount);
    }
    m->submittedFrame = g_rt.lastFrameId;
    mesh_free(map_take(&g_rt.meshes, m->key));
    map_put(&g_rt.meshes, m->key, m);
    g_rt.meshesSubmitted++;
    pthread_mutex_unlock(&g_lock);
    return 1;
reject:
    g_rt.meshesRejected++;
    pthread_mutex_unlock(&g_lock);
    return 0;
}

GO_EXPORT int go_rt_release_mesh(uint64_t key, uint64_t frameId)
{
    Mesh *m;
    pthread_mutex_lock(&g_lock);
    m = map_take(&g_rt.meshes, key);
    if (m != NULL) g_rt.meshesReleased++;
    if (frameId > g_rt.lastFrameId) g_rt.lastFrameId = frameId;
    mesh_free(m);
    pthread_mutex_unlock(&g_lock);
    return m != NULL ? 1 : 0;
}

/* Returns how many of the n operations were taken. */
GO_EXPORT int go_rt_submit_instances(const RtInstanceOp *ops, uint32_t n, uint64_t frameId)
{
    uint32_t i, taken = 0;
    if (ops == NULL) return 0;
    pthread_mutex_lock(&g_lock);
    if (frameId > g_rt.lastFrameId) g_rt.lastFrameId = frameId;
    for (i = 0; i < n; i++) {
        const RtInstanceOp *op = &ops[i];
        if (op->slot >= STORE_MAX_INSTANCES) continue;
        if (op->slot >= g_rt.instanceCap) {
            uint32_t ncap = g_rt.instanceCap ? g_rt.instanceCap : 1024;
            Instance *p;
            while (ncap <= op->slot) ncap *= 2;
            p = realloc(g_rt.instances, sizeof(Instance) * ncap);
            if (p == NULL) continue;
            memset(p + g_rt.instanceCap, 0, sizeof(Instance) * (ncap - g_rt.instanceCap));
            g_rt.instances = p;
            g_rt.instanceCap = ncap;
        }
        if (op->op == OP_SET) {
            Instance *in = &g_rt.instances[op->slot];
            in->live = 1;
            in->meshKey = op->meshKey;
            in->mask = op->mask;
            in->flags = op->flags;
            in->category = op->category;
            in->materialSet = op->materialSet;
            memcpy(in->rows, op->rows, sizeof in->rows);
            taken++;
        } else if (op->op == OP_REMOVE) {
            g_rt.instances[op->slot].live = 0;
            taken++;
        }
    }
    pthread_mutex_unlock(&g_lock);
    return (int)taken;
}

/* Returns how many records were taken; the records of the newest frame are the skinned instances. */
GO_EXPORT int go_rt_submit_skinned(const RtSkinned *recs, uint32_t n, uint64_t frameId)
{
    uint32_t i, taken = 0;
    if (recs == NULL) return 0;
    pthread_mutex_lock(&g_lock);
    if (frameId > g_rt.lastFrameId) g_rt.lastFrameId = frameId;
    if (frameId != g_rt.lastSkinnedFrame) { g_rt.lastSkinnedFrame = frameId; g_rt.skinnedInFrame = 0; }
    for (i = 0; i < n; i++) {
        const RtSkinned *r = &recs[i];
        SkinnedRecord *s;
        if (r->vertexBuffer == 0 || r->vertexCount == 0 || r->stride < r->positionOffset + 12u) {
            g_rt.skinRefused++;
            continue;
        }
        s = map_get(&g_rt.skinned, r->slot);
        if (s != NULL && s->meshKey == r->meshKey && s->vertexCount == r->vertexCount) {
            g_rt.skinRefits++;
        } else {
            if (s == NULL) {
                s = calloc(1, sizeof *s);
                map_put(&g_rt.skinned, r->slot, s);
            }
            g_rt.skinBuilds++;
        }
        s->slot = r->slot;
        s->meshKey = r->meshKey;
        s->vertexCount = r->vertexCount;
        s->stride = r->stride;
        s->positionOffset = r->positionOffset;
        s->frameId = frameId;
        g_rt.skinnedInFrame++;
        taken++;
    }
    pthread_mutex_unlock(&g_lock);
    return (int)taken;
}

GO_EXPORT int go_rt_submit_alpha(uint32_t id, uint32_t width, uint32_t height, const uint32_t *bits)
{
    AlphaMask *a;
    size_t words;
    if (bits == NULL || width == 0 || height == 0) return 0;
    words = ((size_t)width * height + 31) / 32;
    a = calloc(1, sizeof *a);
    a->id = id;
    a->width = width;
    a->height = height;
    a->bits = malloc(words * sizeof(uint32_t));
    memcpy(a->bits, bits, words * sizeof(uint32_t));
    pthread_mutex_lock(&g_lock);
    {
        AlphaMask *old = map_take(&g_rt.masks, id);
        if (old) { free(old->bits); free(old); }
    }
    map_put(&g_rt.masks, id, a);
    pthread_mutex_unlock(&g_lock);
    return 1;
}

GO_EXPORT int go_rt_submit_material(const RtMaterialDesc *material)
{
    Material *m;
    size_t texels;
    if (material == NULL) return 0;
    texels = (size_t)material->width * material->height;
    if (texels > 0 && material->texels == NULL) return 0;
    m = calloc(1, sizeof *m);
    m->id = material->id;
    m->width = material->width;
    m->height = material->height;
    m->flags = material->flags;
    memcpy(m->sway, material->sway, sizeof m->sway);
    if (texels > 0) {
        m->texels = malloc(texels * sizeof(uint32_t));
        memcpy(m->texels, material->texels, texels * sizeof(uint32_t));
    }
    pthread_mutex_lock(&g_lock);
    {
        Material *old = map_take(&g_rt.materials, m->id);
        if (old) { free(old->texels); free(old); }
    }
    map_put(&g_rt.materials, m->id, m);
    pthread_mutex_unlock(&g_lock);
    return 1;
}

GO_EXPORT int go_rt_submit_material_set(uint32_t id, const uint32_t *materials, uint32_t count)
{
    MaterialSet *s;
    if (count > 0 && materials == NULL) return 0;
    s = calloc(1, sizeof *s);
    s->id = id;
    s->count = count;
    if (count > 0) {
        s->materials = malloc(count * sizeof(uint32_t));
        memcpy(s->materials, materials, count * sizeof(uint32_t));
    }
    pthread_mutex_lock(&g_lock);
    {
        MaterialSet *old = map_take(&g_rt.sets, id);
        if (old) { free(old->materials); free(old); }
    }
    map_put(&g_rt.sets, id, s);
    pthread_mutex_unlock(&g_lock);
    return 1;
}

static int set_sways(uint32_t setId)
{
    MaterialSet *s = map_get(&g_rt.sets, setId);
    uint32_t i;
    if (s == NULL) return 0;
    for (i = 0; i < s->count; i++) {
        Material *m = map_get(&g_rt.materials, s->materials[i]);
        if (m && (m->sway[0] != 0.0f || m->sway[1] != 0.0f || m->sway[2] != 0.0f || m->sway[3] != 0.0f)) return 1;
    }
    return 0;
}

static int mesh_has_alpha(const Mesh *m)
{
    uint32_t i;
    for (i = 0; i < m->submeshCount; i++)
        if ((m->submeshes[i].flags & GEOM_ALPHA) && map_get(&g_rt.masks, m->submeshes[i].alphaMask) != NULL) return 1;
    return 0;
}

GO_EXPORT int go_rt_status(unsigned char *buf, int cap)
{
    Text t = { 0 };
    const char *missing;
    uint64_t tris = 0, bytes = 0, live = 0, pending = 0, proxies = 0, alpha = 0, sway = 0, unknown = 0;
    size_t i;
    uint32_t k;
    pthread_mutex_lock(&g_lock);
    missing = rt_missing();
    for (i = 0; i < g_rt.meshes.cap; i++) {
        const Mesh *m;
        if (g_rt.meshes.used[i] != 1) continue;
        m = g_rt.meshes.values[i];
        tris += m->indexCount / 3;
        bytes += sizeof(float) * 3 * (uint64_t)m->vertexCount + sizeof(uint32_t) * (uint64_t)m->indexCount
               + sizeof(RtSubmeshDesc) * (uint64_t)m->submeshCount + (m->uvs ? sizeof(float) * 2 * (uint64_t)m->vertexCount : 0);
    }
    for (i = 0; i < g_rt.materials.cap; i++)
        if (g_rt.materials.used[i] == 1) {
            const Material *m = g_rt.materials.values[i];
            bytes += sizeof(uint32_t) * (uint64_t)m->width * m->height;
        }
    for (i = 0; i < g_rt.masks.cap; i++)
        if (g_rt.masks.used[i] == 1) {
            const AlphaMask *a = g_rt.masks.values[i];
            bytes += sizeof(uint32_t) * (((uint64_t)a->width * a->height + 31) / 32);
        }
    for (i = 0; i < g_rt.sets.cap; i++)
        if (g_rt.sets.used[i] == 1) {
            const MaterialSet *s = g_rt.sets.values[i];
            for (k = 0; k < s->count; k++)
                if (map_get(&g_rt.materials, s->materials[k]) == NULL) unknown++;
        }
    for (k = 0; k < g_rt.instanceCap; k++) {
        const Instance *in = &g_rt.instances[k];
        const Mesh *m;
        if (!in->live) continue;
        live++;
        bytes += sizeof(RtInstanceOp);
        if (in->mask & MASK_PROXY) proxies++;
        m = map_get(&g_rt.meshes, in->meshKey);
        if (m == NULL) { pending++; continue; }
        if (mesh_has_alpha(m)) alpha++;
        if (in->materialSet != 0 && set_sways(in->materialSet)) sway++;
    }
    text_add(&t, "rt2.abi=%u\n", ROUTER_ABI);
    text_add(&t, "rt2.state=%s\n", missing ? "unavailable" : g_rt.state == 2 ? "failed" : g_rt.state == 1 ? "running" : "idle");
    text_add(&t, "rt2.why=%s\n", missing ? missing : g_rt.why);
    text_add(&t, "rt2.frames=%llu\n", (unsigned long long)g_rt.frames);
    text_add(&t, "rt2.frame_id=%llu\n", (unsigned long long)g_rt.lastFrameId);
    text_add(&t, "rt2.resets=%llu\n", (unsigned long long)g_rt.resets);
    text_add(&t, "rt2.stops=%llu\n", (unsigned long long)g_rt.stops);
    text_add(&t, "rt2.size=%ux%u\n", g_rt.width, g_rt.height);
    text_add(&t, "rt2.traces=%llu\n", (unsigned long long)g_rt.traces);
    text_add(&t, "rt2.lit.frames=%llu\n", (unsigned long long)g_rt.litFrames);
    text_add(&t, "rt2.lit.skipped=%llu\n", (unsigned long long)g_rt.litSkipped);
    text_add(&t, "rt2.lit.size=%ux%u\n", g_rt.litW, g_rt.litH);
    text_add(&t, "rt2.records=%u\n", g_rt.lightRecords);
    text_add(&t, "rt2.cpu.event_us=%.1f\n", g_rt.event_us);
    text_add(&t, "rt2.meshes=%zu\n", g_rt.meshes.count);
    text_add(&t, "rt2.meshes.submitted=%llu\n", (unsigned long long)g_rt.meshesSubmitted);
    text_add(&t, "rt2.meshes.rejected=%llu\n", (unsigned long long)g_rt.meshesRejected);
    text_add(&t, "rt2.meshes.released=%llu\n", (unsigned long long)g_rt.meshesReleased);
    text_add(&t, "rt2.tris=%llu\n", (unsigned long long)tris);
    text_add(&t, "rt2.instances=%llu\n", (unsigned long long)live);
    text_add(&t, "rt2.instances.proxies=%llu\n", (unsigned long long)proxies);
    text_add(&t, "rt2.instances.pending=%llu\n", (unsigned long long)pending);
    text_add(&t, "rt2.instances.skinned=%llu\n", (unsigned long long)g_rt.skinnedInFrame);
    text_add(&t, "rt2.alpha.masks=%zu\n", g_rt.masks.count);
    text_add(&t, "rt2.alpha.instances=%llu\n", (unsigned long long)alpha);
    text_add(&t, "rt2.mat.count=%zu\n", g_rt.materials.count);
    text_add(&t, "rt2.mat.sets=%zu\n", g_rt.sets.count);
    text_add(&t, "rt2.mat.unknown=%llu\n", (unsigned long long)unknown);
    text_add(&t, "rt2.sway.instances=%llu\n", (unsigned long long)sway);
    text_add(&t, "rt2.skin.builds=%llu\n", (unsigned long long)g_rt.skinBuilds);
    text_add(&t, "rt2.skin.refits=%llu\n", (unsigned long long)g_rt.skinRefits);
    text_add(&t, "rt2.skin.refused=%llu\n", (unsigned long long)g_rt.skinRefused);
    text_add(&t, "rt2.skin.access_failed=%llu\n", (unsigned long long)g_rt.skinAccessFailed);
    text_add(&t, "rt2.mem.total_bytes=%llu\n", (unsigned long long)bytes);
    pthread_mutex_unlock(&g_lock);
    return text_out(&t, buf, cap);
}
