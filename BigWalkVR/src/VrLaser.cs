/*
 * Adds a thin line renderer to a game object for drawing a pointer beam between two world
 * positions.
 */
using UnityEngine;

namespace BigWalkVR;

internal static class VrLaser
{
    internal static LineRenderer AddRenderer(GameObject root)
    {
        var line = new LineRenderer(root.AddComponent(Il2CppInterop.Runtime.Il2CppType.Of<LineRenderer>()).Pointer);
        line.useWorldSpace = true;
        line.positionCount = 2;
        line.startWidth = 0.01f;
        line.endWidth = 0.005f;
        line.numCapVertices = 4;
        // The highest order a short can hold, so the beam sorts above other renderers in its
        // layer.
        line.sortingOrder = short.MaxValue;
        return line;
    }
}
