/*
 * Turns each hand's position relative to its shoulder into a gesture state, and sends two
 * networking flags for that state only when they change. Update reads both controller poses
 * through the rig and stores each result in a per-side setter. Holding a prop forces that hand to
 * Up, an invalid pose gives Neutral, and Reset makes the next update resend both flags.
 */
using System;
using UnityEngine;

namespace BigWalkVR;

internal sealed class VrGestureNetworking
{
    /// <summary>
    /// Up needs 0.25 units of rise above the shoulder, while Forward and Outward need 0.35. An
    /// active gesture holds until its own score drops 0.05 below its threshold.
    /// </summary>
    private const float GestureEnterDistance = 0.25f;
    private const float HorizontalGestureEnterDistance = 0.35f;
    private const float GestureHysteresis = 0.05f;

    /// <summary>
    /// Last state sent per hand; the default Unknown makes the first update send both flags.
    /// </summary>
    private GestureState leftState;
    private GestureState rightState;

    internal void Update(PlayerCharacter player, VrControllerState leftController, VrControllerState rightController, Transform rig, TrackedControllerRole? holdingHand)
    {
        // The last argument flips local x for the left hand, so that outward reach counts as
        // positive on both sides.
        GestureState leftState = GetState(
            leftController,
            rig,
            player.arms.leftArmLimbSpline.startTransform.position,
            this.leftState,
            holdingHand == TrackedControllerRole.LeftHand,
            -1f);

        GestureState rightState = GetState(
            rightController,
            rig,
            player.arms.rightArmLimbSpline.startTransform.position,
            this.rightState,
            holdingHand == TrackedControllerRole.RightHand,
            1f);

        SetLeftState(player.playerNetworking, leftState);
        SetRightState(player.playerNetworking, rightState);
    }

    internal void Reset()
    {
        leftState = GestureState.Unknown;
        rightState = GestureState.Unknown;
    }

    private static GestureState GetState(VrControllerState controller, Transform rig, Vector3 shoulderPosition, GestureState previousState, bool isHoldingProp, float side)
    {
        if (!controller.PoseIsValid)
            return GestureState.Neutral;

        if (isHoldingProp)
            return GestureState.Up;

        // The pose goes to world space through the rig, and its offset from the shoulder is then
        // read back in the rig's own axes.
        Vector3 handPosition = rig.TransformPoint(VrRenderer.GetPosition(controller.Pose.DeviceToAbsoluteTracking));
        Vector3 localOffset = rig.InverseTransformDirection(handPosition - shoulderPosition);

        float forwardDistance = localOffset.z;
        float outwardDistance = localOffset.x * side;
        float upwardDistance = localOffset.y;

        // The largest of the three scores wins, and ties go to Forward, then Outward.
        GestureState bestState = GestureState.Forward;
        float bestDistance = forwardDistance;

        if (outwardDistance > bestDistance)
        {
            bestState = GestureState.Outward;
            bestDistance = outwardDistance;
        }

        if (upwardDistance > bestDistance)
        {
            bestState = GestureState.Up;
            bestDistance = upwardDistance;
        }

        float enterDistance = GetEnterDistance(bestState);
        bool enterGesture = bestDistance >= enterDistance;

        if (previousState != GestureState.Unknown && previousState != GestureState.Neutral)
        {
            float previousDistance = GetScore(previousState, forwardDistance, outwardDistance, upwardDistance);
            float previousEnterDistance = GetEnterDistance(previousState);

            // Say the previous state is Forward, with forward at 0.32 and up at 0.36. Up would
            // enter, but 0.32 ≥ 0.30 and 0.37 ≥ 0.36, so Forward is kept.
            if (previousDistance >= previousEnterDistance - GestureHysteresis && (!enterGesture || previousDistance + GestureHysteresis >= bestDistance))
                return previousState;
        }

        return enterGesture ? bestState : GestureState.Neutral;
    }

    private static float GetEnterDistance(GestureState state)
    {
        return state == GestureState.Up ? GestureEnterDistance : HorizontalGestureEnterDistance;
    }

    private static float GetScore(GestureState state, float forward, float outward, float up)
    {
        if (state == GestureState.Forward)
            return forward;

        if (state == GestureState.Outward)
            return outward;

        return up;
    }

    private void SetLeftState(PlayerNetworking networking, GestureState state)
    {
        if (state == leftState)
            return;

        SetState(state, leftState, networking.CmdSetGestureLeftWave, networking.CmdSetGestureLeftPoint);
        leftState = state;
    }

    private void SetRightState(PlayerNetworking networking, GestureState state)
    {
        if (state == rightState)
            return;

        SetState(state, rightState, networking.CmdSetGestureRightWave, networking.CmdSetGestureRightPoint);
        rightState = state;
    }

    private static void SetState(GestureState state, GestureState previousState, Action<bool> setWave, Action<bool> setPoint)
    {
        // Up sets only the wave flag, Forward only the point flag, Outward both and Neutral
        // neither.
        bool leftWave = state == GestureState.Up || state == GestureState.Outward;
        bool rightWave = state == GestureState.Forward || state == GestureState.Outward;
        bool previousLeftWave = previousState == GestureState.Up || previousState == GestureState.Outward;
        bool previousRightWave = previousState == GestureState.Forward || previousState == GestureState.Outward;

        // Only changed flags are sent, except after Unknown, when both are sent.
        if (previousState == GestureState.Unknown || leftWave != previousLeftWave)
            setWave(leftWave);

        if (previousState == GestureState.Unknown || rightWave != previousRightWave)
            setPoint(rightWave);
    }

    internal enum GestureState
    {
        Unknown,
        Neutral,
        Forward,
        Outward,
        Up
    }
}
