/*
 * Reads launch flags to choose headset or desktop mode and whether single-pass stereo routing
 * applies. The VR flag wins; otherwise headset mode needs no non-VR flag and a running vrserver
 * process. Flags match case-insensitively.
 */
using System.Linq;

namespace BigWalkVR;

internal static class BigWalkVrLaunch
{
    internal const string VrArgument = "-bigwalkvr-vr";
    internal const string NonVrArgument = "-bigwalkvr-non-vr";
    internal const string MultipassArgument = "-bigwalkvr-multipass";

    /// <summary>
    /// Routing needs headset mode and no multipass flag; the stereo flag then forces it on,
    /// otherwise any of the four other flags turns it off.
    /// </summary>
    internal static bool IsSpiRoutingRequested(string[] arguments) =>
        IsVrMode(arguments) &&
        !HasArgument(arguments, MultipassArgument) &&
        (HasArgument(arguments, "-bigwalkvr-spi-stereo") ||
         !HasArgument(arguments, "-bigwalkvr-spi-hook-off") &&
         !HasArgument(arguments, "-bigwalkvr-spi-identity") &&
         !HasArgument(arguments, "-bigwalkvr-spi-pixel-lift") &&
         !HasArgument(arguments, "-bigwalkvr-spi-pixel-repair"));

    internal static bool IsVrMode(string[] arguments) =>
        HasArgument(arguments, VrArgument) ||
        !HasArgument(arguments, NonVrArgument) &&
        System.Diagnostics.Process.GetProcessesByName("vrserver").Length != 0;

    internal static bool HasArgument(string[] arguments, string expected) =>
        arguments.Any(argument => string.Equals(argument, expected,
            System.StringComparison.OrdinalIgnoreCase));
}
