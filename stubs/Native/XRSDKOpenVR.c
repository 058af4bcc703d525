/*
 * Stand-in for XRSDKOpenVR, Unity's OpenVR XR provider with the BigWalkVR_GetEyeRenderData export,
 * reading the headset in headset.h. Each eye gets Unity's symmetric perspective for the headset's
 * vertical field of view (0.9 as wide per eye) and a pose half the IPD to its side of the head.
 * GetHeadPose is the provider's head tracking that Unity's InputTracking stand-in reads: the live
 * head pose in Unity's space.
 */
#include <math.h>
#include "headset.h"

#define EYE_ASPECT 0.9f

/* projection: 16 row-major floats; pose: eye position xyz and rotation xyzw in head space. */
EXPORT int BigWalkVR_GetEyeRenderData(int eye, float near_clip, float far_clip, float *projection, float *pose)
{
    Headset *h = headset();
    if (h->init_error || (eye != 0 && eye != 1) || far_clip <= near_clip) return 0;
    float tan_vertical = tanf(h->vertical_fov_degrees * 0.5f * (float)M_PI / 180);
    memset(projection, 0, 16 * sizeof *projection);
    projection[0] = 1 / (tan_vertical * EYE_ASPECT);
    projection[5] = 1 / tan_vertical;
    projection[10] = -(far_clip + near_clip) / (far_clip - near_clip);
    projection[11] = -2 * far_clip * near_clip / (far_clip - near_clip);
    projection[14] = -1;
    memset(pose, 0, 7 * sizeof *pose);
    pose[0] = (eye == 0 ? -0.5f : 0.5f) * h->ipd;
    pose[6] = 1;
    return 1;
}

/* pose: position xyz and rotation xyzw; returns 0 when the head is not tracked. */
EXPORT int GetHeadPose(float *pose)
{
    Headset *h = headset();
    memcpy(pose, h->position[HEAD], 3 * sizeof *pose);
    memcpy(pose + 3, h->rotation[HEAD], 4 * sizeof *pose);
    return h->live[HEAD].pose.valid;
}
