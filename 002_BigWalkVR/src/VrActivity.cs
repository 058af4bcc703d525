/*
 * Tracks whether the headset player is physically active in the world. Moving the head or a hand
 * beyond small thresholds from where it was last active, or using any controller input, counts
 * as activity. After two minutes without any, the player is logged as idle, and the next activity
 * logs the return. While the player is active, Windows is asked to keep the system and display
 * awake, because a headset session sends no desktop input and the PC would otherwise go to sleep
 * mid-game. Reset, run outside the world and without a player, ends tracking and drops the
 * request.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace BigWalkVR;

internal sealed class VrActivity
{
    private const float IdleSeconds = 120f;
    private const float MoveThreshold = 0.02f;
    private const float TurnThreshold = 3f;
    private const uint ContinuousState = 0x80000000;
    private const uint SystemRequired = 0x1;
    private const uint DisplayRequired = 0x2;
    private PlayerCharacter player;
    private Vector3 headPosition;
    private Quaternion headRotation = Quaternion.identity;
    private Vector3 leftPosition;
    private Vector3 rightPosition;
    private float lastActiveTime;
    private bool idle;
    private bool keepingAwake;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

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
            VrLog.Info($"Headset player idle for {IdleSeconds:F0} s; the PC may sleep again.");
        }
        SetKeepAwake(!idle);
    }

    internal void Reset()
    {
        SetKeepAwake(false);
        player = null;
        idle = false;
    }

    private static bool HasInput(VrControllerState controller) =>
        controller.StateIsValid && (controller.TriggerPressed || controller.GripPressed
            || controller.JoystickPressed || controller.JumpPressed || controller.MenuPressed
            || controller.Joystick.sqrMagnitude > 0.25f);

    /// <summary>
    /// Only changes are passed on; the request holds on the main thread until it is changed.
    /// Other systems have no such call, so there it only tracks.
    /// </summary>
    private void SetKeepAwake(bool awake)
    {
        if (awake == keepingAwake) return;
        keepingAwake = awake;
        if (OperatingSystem.IsWindows())
            SetThreadExecutionState(awake ? ContinuousState | SystemRequired | DisplayRequired : ContinuousState);
    }
}
