/*
 * Forwards info, warning and error messages to a BepInEx ManualLogSource; Initialize must run
 * first, because the other methods use the stored source directly.
 */
using BepInEx.Logging;

namespace BigWalkVR;

static class VrLog
{
    static ManualLogSource source;

    internal static void Initialize(ManualLogSource logSource)
    {
        source = logSource;
    }

    internal static void Info(object value)
    {
        source.LogInfo(value);
    }

    internal static void Warning(object value)
    {
        source.LogWarning(value);
    }

    internal static void Error(object value)
    {
        source.LogError(value);
    }
}
