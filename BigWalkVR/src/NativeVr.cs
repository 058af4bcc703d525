/*
 * The native OpenVR bridge (BigWalkVR.Native) that OpenVrClient and VrRenderTestOverrides call,
 * and the blittable types it exchanges. Controller roles use OpenVR's numbers; the 3x4 pose matrix
 * is OpenVR's row-major HmdMatrix34_t with the translation in M3, M7 and M11. Calls that return an
 * int give 0 for success unless noted: the render-model poll and the component-pose lookup give
 * a negative error, 0 while pending, and a positive value when ready.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace BigWalkVR;

internal enum TrackedControllerRole
{
    LeftHand = 1,
    RightHand = 2
}

/// <summary>
/// The controller component whose pose GetControllerActionComponentPose looks up; the native side
/// takes these numbers.
/// </summary>
internal enum ControllerTooltipControl
{
    LeftTrigger = 0,
    RightJoystickClick = 1
}

internal struct HmdMatrix34
{
    internal float M0, M1, M2, M3;
    internal float M4, M5, M6, M7;
    internal float M8, M9, M10, M11;
}

internal struct VrFrameTiming
{
    internal uint FrameIndex;
    internal float AppCpuMs;
    internal float AppGpuMs;
    internal float ClientFrameIntervalMs;
    internal uint DroppedFrames;
}

/// <summary>
/// One render-model vertex as OpenVR gives it: position, normal and texture coordinate, in OpenVR's
/// right-handed space.
/// </summary>
internal struct NativeRenderModelVertex
{
    internal float PositionX, PositionY, PositionZ;
    internal float NormalX, NormalY, NormalZ;
    internal float U, V;
}

/// <summary>
/// Sizes of a ready render model, so the caller can allocate the arrays CopyControllerRenderModel
/// fills; the texture is TextureWidth * TextureHeight RGBA bytes.
/// </summary>
internal struct NativeRenderModelInfo
{
    internal int VertexCount;
    internal int IndexCount;
    internal int TextureWidth;
    internal int TextureHeight;
}

internal static class NativeVr
{
    private const string Library = "BigWalkVR.Native";

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int InitializeVr();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern float GetVerticalFieldOfView();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ShutdownVr();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int UpdateTracking();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void GetTrackedPose(uint deviceIndex, out TrackedDevicePose pose);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void GetRenderHeadPose(out TrackedDevicePose pose);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void GetControllerState(int role, out VrControllerState state);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void GetControllerRenderPose(int role, out TrackedDevicePose pose);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int GetControllerActionComponentPose(int control, out TrackedDevicePose pose);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int PollControllerRenderModel(int role, out NativeRenderModelInfo info);

    /// <summary>
    /// Copies the model that the last ready poll reported into arrays sized from its info.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int CopyControllerRenderModel(
        [Out] NativeRenderModelVertex[] vertices, [Out] ushort[] indices, [Out] byte[] texture);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int PulseHaptic(int role, float durationSeconds);

    /// <summary>
    /// Non-zero when timing is valid.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int GetLatestFrameTiming(out VrFrameTiming timing);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int BeginRenderDocCapture(string pathTemplate);

    /// <summary>
    /// Non-zero once the capture begun by BeginRenderDocCapture has finished.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int IsRenderDocCaptureComplete();

    /// <summary>
    /// Writes the capture's JSON summary into buffer, at most capacity bytes with the terminator.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int EndRenderDocCapture(StringBuilder buffer, uint capacity);
}
