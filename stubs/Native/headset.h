/*
 * Stand-in for the SteamVR runtime behind BigWalkVR.Native and XRSDKOpenVR: the one headset state
 * both libraries read. The game folder holds several copies of BigWalkVR.Native (the preloader's
 * BigWalkVR.Native.dll, the plugin's and the host's libBigWalkVR.Native.so); Windows would load
 * one module for them all, Linux loads each path apart. So the first copy loaded in a process
 * allocates the state and publishes its address in BIGWALKVR_HEADSET_STATE (with the process id
 * and the struct size), and every later copy in that process uses the same state.
 */
#ifndef BIGWALKVR_HEADSET_H
#define BIGWALKVR_HEADSET_H

#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
#define HEAD 0
#define LEFT_HAND 1
#define RIGHT_HAND 2
#define SPI_POOL_SIZE 64
#define SPI_HOOK_COUNT 9

/* OpenVR's HmdMatrix34_t plus the validity flag; the layout of the plugin's TrackedDevicePose. */
typedef struct { float m[12]; int valid; } TrackedPose;

/* The layout of the plugin's VrControllerState. */
typedef struct
{
    TrackedPose pose;
    float trigger;
    int trigger_press;
    float stick_x, stick_y;
    int valid, grip, stick_click, jump, calibrate, menu;
} ControllerState;

typedef struct { float remap[32], offsets[8], matrices[96]; int busy; } SpiPacket;

typedef struct
{
    int initialized, init_error;
    float vertical_fov_degrees, ipd;
    /* Index 0 is the head, 1 and 2 the hands. live is what the host sets; tracked is the copy
       UpdateTracking takes, as WaitGetPoses does. rotation keeps each live pose's Unity quaternion. */
    ControllerState live[3], tracked[3];
    float position[3][3], rotation[3][4];
    /* Per hand: polls left to answer pending, a render-model error to report, and readiness. */
    int model_pending[3], model_error[3], model_ready[3], copy_role;
    int haptic_count[3];
    float haptic_seconds[3];
    unsigned frame_index, dropped_frames;
    float cpu_ms, interval_ms;
    double last_time, last_cpu;
    int capture_active;
    unsigned capture_first_frame;
    char capture_template[512];
    int spi_lift, spi_repair, spi_hooks, spi_identity, spi_profiling;
    unsigned long long spi_queued, spi_consumed;
    SpiPacket spi_pool[SPI_POOL_SIZE];
} Headset;

/* Host poses are in Unity's space (x right, y up, z forward); OpenVR's z points back, so z and the
   quaternion's x and y change sign before the rotation matrix is built. */
static void set_pose(Headset *h, int device, const float p[3], const float q[4], int valid)
{
    float n = q[0] * q[0] + q[1] * q[1] + q[2] * q[2] + q[3] * q[3];
    float s = n > 0 ? 1.0f / __builtin_sqrtf(n) : 0;
    float x = -q[0] * s, y = -q[1] * s, z = q[2] * s, w = n > 0 ? q[3] * s : 1;
    float *m = h->live[device].pose.m;
    m[0] = 1 - 2 * (y * y + z * z); m[1] = 2 * (x * y - z * w); m[2] = 2 * (x * z + y * w); m[3] = p[0];
    m[4] = 2 * (x * y + z * w); m[5] = 1 - 2 * (x * x + z * z); m[6] = 2 * (y * z - x * w); m[7] = p[1];
    m[8] = 2 * (x * z - y * w); m[9] = 2 * (y * z + x * w); m[10] = 1 - 2 * (x * x + y * y); m[11] = -p[2];
    h->live[device].pose.valid = valid;
    memcpy(h->position[device], p, sizeof h->position[device]);
    h->rotation[device][0] = -x; h->rotation[device][1] = -y; h->rotation[device][2] = z; h->rotation[device][3] = w;
}

/* A headset standing at 1.7 m looking along +z with both controllers held in front, every model
   loading for two polls; nothing started, pressed, pulsed or captured. */
static void headset_defaults(Headset *h)
{
    static const float identity[4] = { 0, 0, 0, 1 };
    static const float places[3][3] = { { 0, 1.7f, 0 }, { -0.2f, 1.1f, 0.3f }, { 0.2f, 1.1f, 0.3f } };
    memset(h, 0, sizeof *h);
    h->vertical_fov_degrees = 100;
    h->ipd = 0.064f;
    for (int device = HEAD; device <= RIGHT_HAND; device++)
    {
        set_pose(h, device, places[device], identity, 1);
        h->model_pending[device] = 2;
    }
}

static Headset *headset(void)
{
    static Headset *state;
    if (state) return state;
    char expected[64], published[64];
    const char *shared = getenv("BIGWALKVR_HEADSET_STATE");
    snprintf(expected, sizeof expected, "%d:%zu:", (int)getpid(), sizeof(Headset));
    if (shared && strncmp(shared, expected, strlen(expected)) == 0)
        return state = (Headset *)(uintptr_t)strtoull(shared + strlen(expected), NULL, 16);
    state = calloc(1, sizeof(Headset));
    headset_defaults(state);
    snprintf(published, sizeof published, "%s%llx", expected, (unsigned long long)(uintptr_t)state);
    setenv("BIGWALKVR_HEADSET_STATE", published, 1);
    return state;
}

#endif
