/*
 * Tracks whether the headset player is physically active in the world. Moving the head or a hand
 * beyond small thresholds from where it was last active, or using any controller input, counts
 * as activity. After two minutes without any, the player is logged as idle, and the next activity
 * logs the return. Reset, run outside the world and without a player, ends tracking.
 */
using System;
using UnityEngine;

namespace BigWalkVR;

internal sealed class VrActivity
{
    private const float IdleSeconds = 120f;
    private const float MoveThreshold = 0.02f;
    private const float TurnThreshold = 3f;
    private PlayerCharacter player;
    private Vector3 headPosition;
    private Quaternion headRotation = Quaternion.identity;
    private Vector3 leftPosition;
    private Vector3 rightPosition;
    private float lastActiveTime;
    private bool idle;

    /// <summary>
    /// Poses are in tracking space. Each is compared with the pose at the last activity, so slow
    /// drift adds up until it counts, while tracking jitter of a headset put down does not.
    /// </summary>
    internal void Update(PlayerCharacter currentPlayer, Vector3 head, Quaternion headRot,
        VrControllerState left, VrControllerState right)
    {
        var now = Time.unscaledTime;
        var leftHand = left.PoseIsValid ? VrRenderer.GetPosition(left.Pose.DeviceToAbsoluteTracking) : leftPosition;
        var rightHand = right.PoseIsValid ? VrRenderer.GetPosition(right.Pose.DeviceToAbsoluteTracking) : rightPosition;
        var active = player != currentPlayer
            || Vector3.Distance(head, headPosition) > MoveThreshold
            || Quaternion.Angle(headRot, headRotation) > TurnThreshold
            || Vector3.Distance(leftHand, leftPosition) > MoveThreshold
            || Vector3.Distance(rightHand, rightPosition) > MoveThreshold
            || HasInput(left) || HasInput(right);
        if (active)
        {
            if (idle) VrLog.Info($"Headset player active again after {now - lastActiveTime:F0} s.");
            player = currentPlayer;
            headPosition = head;
            headRotation = headRot;
            leftPosition = leftHand;
            rightPosition = rightHand;
            lastActiveTime = now;
            idle = false;
        }
        else if (!idle && now - lastActiveTime >= IdleSeconds)
        {
            idle = true;
            VrLog.Info($"Headset player idle for {IdleSeconds:F0} s.");
        }
    }

    internal void Reset()
    {
        player = null;
        idle = false;
    }

    private static bool HasInput(VrControllerState controller) =>
        controller.StateIsValid && (controller.TriggerPressed || controller.GripPressed
            || controller.JoystickPressed || controller.JumpPressed || controller.MenuPressed
            || controller.CalibrateOffsetPressed
            || controller.Joystick.sqrMagnitude > 0.25f);
}
