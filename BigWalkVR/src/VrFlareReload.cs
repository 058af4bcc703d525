/*
 * Harmony patches that delay a pecked timer's expiry while it is the held one. A peck on the held
 * timer while it has time left marks it. Once it runs out, its OccasionalUpdate is skipped until
 * its prop is picked up or Complete runs that update once. Reset drops all tracking.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace BigWalkVR;

internal static class VrFlareReload
{
    internal static void Install(Harmony harmony)
    {
        harmony.Patch(
            AccessTools.Method(typeof(PeckEffectTimer), nameof(PeckEffectTimer.Peck)),
            postfix: new HarmonyMethod(typeof(VrFlareReload), nameof(TrackPeckedTimer)));
        harmony.Patch(
            AccessTools.Method(typeof(PeckEffectTimer), nameof(PeckEffectTimer.OccasionalUpdate)),
            prefix: new HarmonyMethod(typeof(VrFlareReload), nameof(WaitForFlick)));
        harmony.Patch(
            AccessTools.Method(typeof(PlayerHands), nameof(PlayerHands.PickUp), new[] { typeof(Prop), typeof(bool) }),
            postfix: new HarmonyMethod(typeof(VrFlareReload), nameof(CompleteOnPickup)));
    }

    internal static void SetHeldTimer(PeckEffectTimer timer)
    {
        heldTimer = timer;
    }

    internal static bool IsWaiting(PeckEffectTimer timer)
    {
        return waitingTimers.Contains(timer);
    }

    internal static void Complete(PeckEffectTimer timer)
    {
        // Marking the timer lets WaitForFlick pass this call through to the original update; the
        // finally block clears the mark and both sets even if the update throws.
        completingTimer = timer;
        try
        {
            timer.OccasionalUpdate();
        }
        finally
        {
            completingTimer = null;
            reloadTimers.Remove(timer);
            waitingTimers.Remove(timer);
        }
    }

    internal static void Reset()
    {
        heldTimer = null;
        completingTimer = null;
        reloadTimers.Clear();
        waitingTimers.Clear();
    }

    private static readonly HashSet<PeckEffectTimer> reloadTimers = new();
    private static readonly HashSet<PeckEffectTimer> waitingTimers = new();
    private static PeckEffectTimer heldTimer;
    private static PeckEffectTimer completingTimer;

    private static void TrackPeckedTimer(PeckEffectTimer __instance)
    {
        // Pecks on any other timer, or on one already at zero, are ignored; a new peck also ends
        // an earlier wait.
        if (__instance != heldTimer || __instance.GetTimeRemaining() <= 0f)
            return;

        reloadTimers.Add(__instance);
        waitingTimers.Remove(__instance);
    }

    private static bool WaitForFlick(PeckEffectTimer __instance)
    {
        if (__instance == completingTimer || !reloadTimers.Contains(__instance) || __instance.GetTimeRemaining() > 0f)
            return true;

        // A tracked timer that expires after being let go runs its normal update and stops being
        // tracked.
        if (__instance != heldTimer)
        {
            reloadTimers.Remove(__instance);
            waitingTimers.Remove(__instance);
            return true;
        }

        // Returning false skips the original update, so the expiry stays pending for as long as
        // the timer is held.
        waitingTimers.Add(__instance);
        return false;
    }

    private static void CompleteOnPickup(Prop prop)
    {
        // Inactive children are searched too. A prop without a timer gives null, which is never in
        // reloadTimers.
        PeckEffectTimer timer = prop.GetComponentInChildren<PeckEffectTimer>(true);
        if (!reloadTimers.Contains(timer) || timer.GetTimeRemaining() > 0f)
            return;

        Complete(timer);
    }
}
