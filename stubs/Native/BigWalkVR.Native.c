/*
 * Stand-in for BigWalkVR.Native, the plugin's native OpenVR bridge and D3D11 SPI hook library. It
 * answers the plugin's and the preloader's exports from the headset state in headset.h: an OpenVR
 * session (InitializeVr fails with the error the host set), poses and controller states copied
 * from the host's live values on each UpdateTracking, a box render model per hand that stays
 * pending for the host-set number of polls, component poses once that hand's model is ready,
 * haptic pulses (recorded), frame timing measured on the process clocks, RenderDoc capture
 * bookkeeping (no RenderDoc here: a capture completes on the next tracked frame and reports its
 * frame span), and the SPI settings and packet pool (there is no Direct3D to hook, so installing
 * the hooks only records the settings). Host* exports let GameHost and the tests set the headset.
 * Each call that changes the session prints one "[Headset]" line.
 */
#include <stdarg.h>
#include <time.h>
#include "headset.h"

#define ERROR_NOT_INITIALIZED 110
#define ERROR_INVALID_DEVICE 9
#define MODEL_ERROR_INVALID_ARG 300

static const char *role_name(int role) { return role == LEFT_HAND ? "left" : "right"; }
static int is_hand(int role) { return role == LEFT_HAND || role == RIGHT_HAND; }

static void say(const char *format, ...)
{
    va_list arguments;
    va_start(arguments, format);
    printf("[Headset] ");
    vprintf(format, arguments);
    printf("\n");
    fflush(stdout);
    va_end(arguments);
}

static double seconds(clockid_t clock)
{
    struct timespec now;
    clock_gettime(clock, &now);
    return now.tv_sec + now.tv_nsec / 1e9;
}

EXPORT int InitializeVr(void)
{
    Headset *h = headset();
    if (h->init_error)
    {
        say("OpenVR initialization failed with error %d", h->init_error);
        return h->init_error;
    }
    h->initialized = 1;
    say("OpenVR session started, vertical field of view %.0f degrees", h->vertical_fov_degrees);
    return 0;
}

EXPORT float GetVerticalFieldOfView(void) { return headset()->vertical_fov_degrees; }

EXPORT void ShutdownVr(void)
{
    Headset *h = headset();
    h->initialized = 0;
    memset(h->tracked, 0, sizeof h->tracked);
    say("OpenVR session ended after %u frames; SPI packets queued %llu, returned %llu", h->frame_index, h->spi_queued, h->spi_consumed);
}

EXPORT int UpdateTracking(void)
{
    Headset *h = headset();
    if (!h->initialized) return ERROR_NOT_INITIALIZED;
    memcpy(h->tracked, h->live, sizeof h->tracked);
    double now = seconds(CLOCK_MONOTONIC), cpu = seconds(CLOCK_PROCESS_CPUTIME_ID);
    if (h->frame_index > 0)
    {
        h->interval_ms = (float)((now - h->last_time) * 1000);
        h->cpu_ms = (float)((cpu - h->last_cpu) * 1000);
        /* At 90 Hz every whole refresh beyond the first that the frame took is a dropped frame. */
        int refreshes = (int)(h->interval_ms / (1000.0f / 90));
        h->dropped_frames = refreshes > 1 ? refreshes - 1 : 0;
    }
    h->last_time = now;
    h->last_cpu = cpu;
    h->frame_index++;
    return 0;
}

static void read_pose(const ControllerState *states, unsigned device, TrackedPose *pose)
{
    memset(pose, 0, sizeof *pose);
    if (headset()->initialized && device <= RIGHT_HAND) *pose = states[device].pose;
}

EXPORT void GetTrackedPose(unsigned device, TrackedPose *pose) { read_pose(headset()->tracked, device, pose); }
EXPORT void GetRenderHeadPose(TrackedPose *pose) { read_pose(headset()->live, HEAD, pose); }

EXPORT void GetControllerRenderPose(int role, TrackedPose *pose)
{
    read_pose(headset()->live, is_hand(role) ? (unsigned)role : 99, pose);
}

EXPORT void GetControllerState(int role, ControllerState *state)
{
    Headset *h = headset();
    memset(state, 0, sizeof *state);
    if (!h->initialized || !is_hand(role)) return;
    *state = h->tracked[role];
    state->valid = 1;
}

/* The trigger component sits under the left controller's front, the stick on the right
   controller's top; both poses are in the controller's own (OpenVR) space. */
EXPORT int GetControllerActionComponentPose(int control, TrackedPose *pose)
{
    Headset *h = headset();
    memset(pose, 0, sizeof *pose);
    if (!h->initialized) return -ERROR_NOT_INITIALIZED;
    if (control != 0 && control != 1) return -MODEL_ERROR_INVALID_ARG;
    int role = control == 0 ? LEFT_HAND : RIGHT_HAND;
    if (!h->model_ready[role]) return 0;
    pose->m[0] = pose->m[5] = pose->m[10] = 1;
    pose->m[7] = control == 0 ? -0.025f : 0.025f;
    pose->m[11] = control == 0 ? -0.05f : -0.03f;
    pose->valid = 1;
    return 1;
}

/* A 5 x 4 x 14 cm box: four vertices per face with the face's normal, and a 2 x 2 texture tinted
   per hand. */
typedef struct { float position[3], normal[3], uv[2]; } Vertex;
#define MODEL_VERTICES 24
#define MODEL_INDICES 36
#define MODEL_TEXTURE 2

static void build_model(int role, Vertex *vertices, uint16_t *indices, uint8_t *texture)
{
    static const float half[3] = { 0.025f, 0.02f, 0.07f };
    for (int face = 0; face < 6; face++)
    {
        int axis = face / 2, u = (axis + 1) % 3, v = (axis + 2) % 3;
        float sign = face % 2 ? -1.0f : 1.0f;
        for (int corner = 0; corner < 4; corner++)
        {
            Vertex *vertex = &vertices[face * 4 + corner];
            float cu = corner & 1 ? 1.0f : -1.0f, cv = corner & 2 ? 1.0f : -1.0f;
            memset(vertex, 0, sizeof *vertex);
            vertex->position[axis] = sign * half[axis];
            vertex->position[u] = sign * cu * half[u];
            vertex->position[v] = cv * half[v];
            vertex->normal[axis] = sign;
            vertex->uv[0] = corner & 1;
            vertex->uv[1] = corner >> 1;
        }
        /* Clockwise seen from outside, as OpenVR winds its triangles. */
        static const int quad[6] = { 0, 3, 1, 0, 2, 3 };
        for (int i = 0; i < 6; i++) indices[face * 6 + i] = (uint16_t)(face * 4 + quad[i]);
    }
    for (int pixel = 0; pixel < MODEL_TEXTURE * MODEL_TEXTURE; pixel++)
    {
        uint8_t shade = (pixel + pixel / MODEL_TEXTURE) % 2 ? 200 : 60;
        uint8_t *rgba = texture + pixel * 4;
        rgba[0] = role == LEFT_HAND ? 40 : shade;
        rgba[1] = shade;
        rgba[2] = role == LEFT_HAND ? shade : 40;
        rgba[3] = 255;
    }
}

typedef struct { int vertex_count, index_count, texture_width, texture_height; } ModelInfo;

EXPORT int PollControllerRenderModel(int role, ModelInfo *info)
{
    Headset *h = headset();
    memset(info, 0, sizeof *info);
    if (!h->initialized) return -ERROR_NOT_INITIALIZED;
    if (!is_hand(role)) return -MODEL_ERROR_INVALID_ARG;
    if (h->model_error[role]) return -h->model_error[role];
    if (!h->model_ready[role])
    {
        if (h->model_pending[role]-- > 0) return 0;
        h->model_ready[role] = 1;
        say("render model ready for the %s hand (%d vertices)", role_name(role), MODEL_VERTICES);
    }
    h->copy_role = role;
    info->vertex_count = MODEL_VERTICES;
    info->index_count = MODEL_INDICES;
    info->texture_width = info->texture_height = MODEL_TEXTURE;
    return 1;
}

EXPORT int CopyControllerRenderModel(Vertex *vertices, uint16_t *indices, uint8_t *texture)
{
    Headset *h = headset();
    if (!is_hand(h->copy_role)) return MODEL_ERROR_INVALID_ARG;
    build_model(h->copy_role, vertices, indices, texture);
    return 0;
}

EXPORT int PulseHaptic(int role, float duration_seconds)
{
    Headset *h = headset();
    if (!h->initialized) return ERROR_NOT_INITIALIZED;
    if (!is_hand(role)) return ERROR_INVALID_DEVICE;
    h->haptic_count[role]++;
    h->haptic_seconds[role] = duration_seconds;
    say("haptic pulse %s %.3f s", role_name(role), duration_seconds);
    return 0;
}

typedef struct { unsigned frame_index; float cpu_ms, gpu_ms, interval_ms; unsigned dropped_frames; } FrameTiming;

EXPORT int GetLatestFrameTiming(FrameTiming *timing)
{
    Headset *h = headset();
    memset(timing, 0, sizeof *timing);
    if (!h->initialized || h->frame_index == 0) return 0;
    timing->frame_index = h->frame_index;
    timing->cpu_ms = h->cpu_ms;
    timing->interval_ms = h->interval_ms;
    timing->dropped_frames = h->dropped_frames;
    return 1;
}

EXPORT int BeginRenderDocCapture(const char *path_template)
{
    Headset *h = headset();
    if (h->capture_active || !path_template || strlen(path_template) >= sizeof h->capture_template) return 1;
    strcpy(h->capture_template, path_template);
    h->capture_first_frame = h->frame_index;
    h->capture_active = 1;
    say("RenderDoc capture begun at frame %u: %s", h->frame_index, path_template);
    return 0;
}

EXPORT int IsRenderDocCaptureComplete(void)
{
    Headset *h = headset();
    return h->capture_active && h->frame_index > h->capture_first_frame;
}

EXPORT int EndRenderDocCapture(char *buffer, unsigned capacity)
{
    Headset *h = headset();
    if (!h->capture_active) return 1;
    h->capture_active = 0;
    int length = snprintf(buffer, capacity, "{\"template\":\"%s\",\"firstFrame\":%u,\"lastFrame\":%u}",
        h->capture_template, h->capture_first_frame, h->frame_index);
    say("RenderDoc capture ended at frame %u: %s", h->frame_index, h->capture_template);
    return length < 0 || (unsigned)length >= capacity ? 2 : 0;
}

EXPORT void SetSpiPixelLift(int enabled) { headset()->spi_lift = enabled; }
EXPORT void SetSpiPixelRepair(int enabled) { headset()->spi_repair = enabled; }
EXPORT void SetSpiIdentityControl(int enabled) { headset()->spi_identity = enabled; }
EXPORT void SetSpiHookProfiling(int enabled) { headset()->spi_profiling = enabled; }

EXPORT int InitializeSpiHooks(void)
{
    Headset *h = headset();
    h->spi_hooks = 1;
    say("SPI hooks recorded, nothing to hook without Direct3D (pixel lift %d, repair %d)", h->spi_lift, h->spi_repair);
    return 0;
}

/* No hook runs without Direct3D, so every hook's time and call count stay zero. */
EXPORT void GetSpiHookProfile(double *milliseconds, unsigned long long *calls)
{
    memset(milliseconds, 0, SPI_HOOK_COUNT * sizeof *milliseconds);
    memset(calls, 0, SPI_HOOK_COUNT * sizeof *calls);
}

EXPORT SpiPacket *QueueSpiFrame(const float *remap, const float *offsets, const float *matrices)
{
    Headset *h = headset();
    for (int i = 0; i < SPI_POOL_SIZE; i++)
    {
        SpiPacket *packet = &h->spi_pool[i];
        if (packet->busy) continue;
        memcpy(packet->remap, remap, sizeof packet->remap);
        memcpy(packet->offsets, offsets, sizeof packet->offsets);
        memcpy(packet->matrices, matrices, sizeof packet->matrices);
        packet->busy = 1;
        h->spi_queued++;
        return packet;
    }
    return NULL;
}

/* Unity's render thread calls this for each issued packet; it returns the packet to the pool. */
static void spi_frame_event(int event_id, void *data)
{
    (void)event_id;
    if (!data) return;
    ((SpiPacket *)data)->busy = 0;
    headset()->spi_consumed++;
}

EXPORT void *GetSpiFrameRenderEvent(void) { return (void *)spi_frame_event; }

/* Host exports: GameHost's headset input and the tests drive the headset through these. */

EXPORT void HostReset(void) { headset_defaults(headset()); }
EXPORT void HostSetInitError(int error) { headset()->init_error = error; }

/* Device 0 is the head, 1 and 2 the hands; position in metres and rotation as a quaternion, both
   in Unity's tracking space. The pose keeps its tracked flag. */
EXPORT void HostSetPose(int device, float x, float y, float z, float qx, float qy, float qz, float qw)
{
    if (device < HEAD || device > RIGHT_HAND) return;
    const float p[3] = { x, y, z }, q[4] = { qx, qy, qz, qw };
    Headset *h = headset();
    set_pose(h, device, p, q, h->live[device].pose.valid);
}

EXPORT void HostSetTracked(int device, int tracked)
{
    if (device >= HEAD && device <= RIGHT_HAND) headset()->live[device].pose.valid = tracked != 0;
}

/* Buttons: 1 grip, 2 stick click, 4 jump, 8 calibrate offset, 16 menu; the trigger counts as
   pressed from half travel, as SteamVR's default click threshold does. */
EXPORT void HostSetController(int role, float trigger, float stick_x, float stick_y, int buttons)
{
    if (!is_hand(role)) return;
    ControllerState *state = &headset()->live[role];
    state->trigger = trigger;
    state->trigger_press = trigger >= 0.5f;
    state->stick_x = stick_x;
    state->stick_y = stick_y;
    state->grip = (buttons & 1) != 0;
    state->stick_click = (buttons & 2) != 0;
    state->jump = (buttons & 4) != 0;
    state->calibrate = (buttons & 8) != 0;
    state->menu = (buttons & 16) != 0;
}

/* The next loads of that hand's model answer pending for `pending` polls and then ready, or, with
   a non-zero OpenVR render-model error, fail with its negative. */
EXPORT void HostSetRenderModel(int role, int pending, int error)
{
    if (!is_hand(role)) return;
    Headset *h = headset();
    h->model_pending[role] = pending;
    h->model_error[role] = error;
    h->model_ready[role] = 0;
}

/* Returns how many pulses the hand received and the last one's length. */
EXPORT int HostGetHaptics(int role, float *last_seconds)
{
    Headset *h = headset();
    if (!is_hand(role)) return 0;
    *last_seconds = h->haptic_seconds[role];
    return h->haptic_count[role];
}
