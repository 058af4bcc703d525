/*
 * Decides from the command line, or failing that from running processes, whether the game starts
 * in VR and whether single-pass stereo routing is wanted. The preloader calls these checks at
 * several points while it starts up.
 */
using System.Diagnostics;

namespace BigWalkVR;

internal static class BigWalkVrLaunch
{
    internal const string VrArgument = "-bigwalkvr-vr";
    internal const string NonVrArgument = "-bigwalkvr-non-vr";
    internal const string MultipassArgument = "-bigwalkvr-multipass";

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this is true only in VR without the multipass
    /// flag, and then only with -bigwalkvr-spi-stereo or with none of the other four SPI flags; VR
    /// plus -bigwalkvr-spi-identity alone gives false.
    /// </summary>
    internal static bool IsSpiRoutingRequested(string[] arguments) => IsVrMode(arguments)
                                                                      && !HasArgument(arguments, MultipassArgument)
                                                                      && (HasArgument(arguments, "-bigwalkvr-spi-stereo")
                                                                      || !HasArgument(arguments, "-bigwalkvr-spi-hook-off")
                                                                      && !HasArgument(arguments, "-bigwalkvr-spi-identity")
                                                                      && !HasArgument(arguments, "-bigwalkvr-spi-pixel-lift")
                                                                      && !HasArgument(arguments, "-bigwalkvr-spi-pixel-repair"));

    internal static bool IsVrMode(string[] arguments)
    {
        // The VR flag wins even when the non-VR flag is also given; with neither flag, a running
        // vrserver process decides.
        if(HasArgument(arguments, VrArgument)) return true;
        if(HasArgument(arguments, NonVrArgument)) return false;
        return Process.GetProcessesByName("vrserver").Length > 0;
    }

    internal static bool HasArgument(string[] arguments, string expected) =>
        arguments.Any(argument => string.Equals(argument, expected, StringComparison.OrdinalIgnoreCase));
}
