/*
 * Wraps the NativeXr entry points in an instance API, turning their integer status codes and out
 * parameters into exceptions, booleans and plain return values. UpdateTracking is the only call
 * that throws; the pose, controller and timing getters pass through whatever the native side
 * writes.
 */
using System;

namespace BigWalkVR;

internal sealed class OpenXrClient
{
    internal float VerticalFieldOfView => NativeXr.GetVerticalFieldOfView();
    internal bool SessionExiting => NativeXr.IsSessionExiting() != 0;

    internal void UpdateTracking()
    {
        // Any nonzero status counts as a failed sync.
        if (NativeXr.UpdateTracking() != 0)
            throw new InvalidOperationException("OpenXR input sync failed.");
    }

    internal TrackedDevicePose GetHeadPose()
    {
        NativeXr.GetHeadPose(out var pose);
        return pose;
    }

    internal TrackedDevicePose GetRenderHeadPose()
    {
        NativeXr.GetRenderHeadPose(out var pose);
        return pose;
    }

    internal VrControllerState GetControllerState(TrackedControllerRole role)
    {
        NativeXr.GetControllerState((int)role, out var state);
        return state;
    }

    /// <summary>
    /// A fixed pulse of 0.08 seconds on the right controller.
    /// </summary>
    internal void PulseRightHaptic() => PulseHaptic(TrackedControllerRole.RightHand, 0.08f);

    internal void PulseHaptic(TrackedControllerRole role, float durationSeconds) =>
        NativeXr.PulseHaptic((int)role, durationSeconds);

    /// <summary>
    /// Returns true only when the native call reports nonzero.
    /// </summary>
    internal bool GetLatestFrameTiming(out VrFrameTiming timing) =>
        NativeXr.GetLatestFrameTiming(out timing) != 0;

    internal UnityEngine.Rendering.CommandBuffer CreateGpuTimerCommands()
    {
        UnityEngine.Rendering.CommandBuffer commands = new() { name = "BigWalkVR GPU timer" };
        // The buffer only queues the native render event with event id 0; nothing runs until the
        // caller executes it or attaches it to a camera.
        commands.IssuePluginEvent(NativeXr.GetGpuTimerRenderEvent(), 0);
        return commands;
    }
}
