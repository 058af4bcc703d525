/*
 * Lets players without the mod see where the headset player looks. The game itself replicates
 * each player's look through the local player's camera transform, and remote copies turn their
 * head toward it; the mod's own pose channel reaches only modded players. Update (every world
 * frame in the headset) stores the head's world rotation and writes it onto that transform, and
 * a postfix on PlayerCharacter.LateUpdate writes it again after the game's own camera update, so
 * the rotation the game sends is the head's. Reset drops it, and the game's own look takes over.
 * It is installed in both modes; without a headset Update never runs and the postfix does
 * nothing.
 */
using HarmonyLib;
using UnityEngine;

namespace BigWalkVR;

internal static class VrCompatibilityNetworking
{
    private static PlayerCharacter player;
    private static Quaternion headRotation;

    internal static void Install(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(PlayerCharacter), nameof(PlayerCharacter.LateUpdate)),
            postfix: new HarmonyMethod(typeof(VrCompatibilityNetworking), nameof(ApplyHeadRotation)));
    }

    internal static void Update(PlayerCharacter localPlayer, Quaternion headWorldRotation)
    {
        player = localPlayer;
        headRotation = headWorldRotation;
        ApplyHeadRotation(localPlayer);
    }

    internal static void Reset()
    {
        player = null;
    }

    private static void ApplyHeadRotation(PlayerCharacter __instance)
    {
        if (player == null || __instance != player) return;
        player.cameraTransform.rotation = headRotation;
    }
}
