/*
 * Holds the version string used by the preloader's plugin attribute.
 */
namespace BigWalkVR;

internal static class BigWalkVrVersion
{
    internal const string Value = "1.2.5";
}
