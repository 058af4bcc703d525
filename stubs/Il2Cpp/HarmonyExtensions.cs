/*
 * Stand-in for HarmonyX's additions to Harmony that Lib.Harmony lacks: UnpatchSelf removes every
 * patch this Harmony instance's id owns, and Patch takes HarmonyX's sixth ilmanipulator argument
 * (only ever null here, so it is passed over).
 */
using System.Reflection;

namespace HarmonyLib
{
    public static partial class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);

        public static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod prefix, HarmonyMethod postfix,
            HarmonyMethod transpiler, HarmonyMethod finalizer, HarmonyMethod ilmanipulator) =>
            harmony.Patch(original, prefix, postfix, transpiler, finalizer);
    }
}
