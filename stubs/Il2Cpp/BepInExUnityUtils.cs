/*
 * Stand-in for BepInEx 6's BepInEx.Unity.IL2CPP.Utils namespace. The plug-in imports it but calls
 * nothing in it, so it only has to exist.
 */
namespace BepInEx.Unity.IL2CPP.Utils
{
    public static partial class MonoBehaviourExtensions
    {
    }
}
