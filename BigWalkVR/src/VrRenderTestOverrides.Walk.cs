/*
 * The walk profile's input and sampling. While BeginProfileWalk has it patched onto
 * Rewired.Player.GetAxis(int), ProfileWalkAxis pushes the move stick fully forward for the walk's
 * duration and samples the player's position once per frame, adding up the path length and the
 * largest distance from the start that EndProfileWalk reports.
 */
using UnityEngine;

namespace BigWalkVR;

public static partial class VrRenderTestOverrides
{
    private static void ProfileWalkAxis(int actionId, ref float __result)
    {
        if (walkProfilePlayer == null) return;
        if (walkProfileFrame != Time.frameCount)
        {
            walkProfileFrame = Time.frameCount;
            var position = walkProfilePlayer.transform.position;
            walkProfileDistance += Vector3.Distance(position, walkProfilePrevious);
            walkProfileMaxDisplacement = Mathf.Max(walkProfileMaxDisplacement,
                Vector3.Distance(position, walkProfileOrigin));
            walkProfilePrevious = position;
            walkProfileSamples++;
        }
        // After the duration the game's own input comes through again; sampling goes on until
        // EndProfileWalk so the stopping distance is counted.
        if (Time.realtimeSinceStartup - walkProfileStart >= walkProfileDuration) return;
        if (actionId == RewiredConsts.Action.moveY) __result = 1f;
        else if (actionId == RewiredConsts.Action.moveX) __result = 0f;
    }
}
