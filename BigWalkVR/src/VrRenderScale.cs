/*
 * Install adds a Harmony prefix to SettingsWardrobe.SetRenderScale that raises the incoming render
 * scale to at least 0.7 before the method runs.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace BigWalkVR;

internal static class VrRenderScale
{
    private const float Minimum = 0.7f;

    internal static void Install(Harmony harmony)
    {
        harmony.Patch(
            AccessTools.Method(typeof(SettingsWardrobe), "SetRenderScale"),
            prefix: new HarmonyMethod(typeof(VrRenderScale), nameof(Clamp)));
    }

    /// <summary>
    /// Harmony binds this ref parameter by name to SetRenderScale's argument and rewrites it, so
    /// 0.5 becomes 0.7 while 1.2 stays 1.2.
    /// </summary>
    private static void Clamp(ref float value)
    {
        value = Mathf.Max(value, Minimum);
    }
}
