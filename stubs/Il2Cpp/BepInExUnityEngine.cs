/*
 * Stand-in for BepInEx 6's BepInEx.Unity.IL2CPP.UnityEngine namespace (its Input helpers).
 * VrGrabbing imports it but calls nothing in it, so it only has to exist.
 */
namespace BepInEx.Unity.IL2CPP.UnityEngine
{
    public static partial class Input
    {
    }
}
