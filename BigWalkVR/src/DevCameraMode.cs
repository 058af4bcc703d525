/*
 * The dev (spectator) camera's modes, stored as an int in the config: 0 off, 1 held in a hand,
 * 2 following the head.
 */
namespace BigWalkVR;

internal enum DevCameraMode
{
    Off = 0,
    Handheld = 1,
    FirstPerson = 2,
}
