/*
 * The OpenVR client the plugin reads the headset through (over NativeVr), the controller render
 * model it loads, and the blittable pose and controller-state structs. Moved unchanged out of
 * BigWalkVR.OlderCopies.cs, which holds older copies of other classes and is left out of the build.
 */
using System;

namespace BigWalkVR
{
    /// <summary>
    /// Turns NativeVr's integer results into exceptions or bools for the calls that report errors,
    /// and passes the pose and state getters' structs through exactly as the native side wrote
    /// them.
    /// </summary>
    internal sealed class OpenVrClient
    {
        public const int HmdDeviceIndex = 0;
        /// <summary>
        /// Set only after a successful InitializeVr, so Shutdown calls ShutdownVr once per
        /// successful start and does nothing before a start or on a second call.
        /// </summary>
        private bool initialized;

        internal float VerticalFieldOfView { get; private set; }

        internal void Initialize()
        {
            var error = NativeVr.InitializeVr();
            // Throwing here leaves initialized false, so a later Shutdown skips the native
            // shutdown.
            if (error != 0)
                throw new InvalidOperationException($"Native OpenVR initialization failed with error {error}.");
            // Read once per start; until Initialize succeeds the property keeps its default of 0.
            VerticalFieldOfView = NativeVr.GetVerticalFieldOfView();
            initialized = true;
        }

        internal void Shutdown()
        {
            if (!initialized) return;
            NativeVr.ShutdownVr();
            initialized = false;
        }

        internal void UpdateTracking()
        {
            var error = NativeVr.UpdateTracking();
            // Any non-zero native result counts as failure and is thrown to the caller.
            if (error != 0)
                throw new InvalidOperationException($"OpenVR tracking update failed with error {error}.");
        }

        internal TrackedDevicePose GetTrackedPose(uint deviceIndex)
        {
            // The pose carries its own Valid flag, which nothing here checks.
            NativeVr.GetTrackedPose(deviceIndex, out var pose);
            return pose;
        }

        internal TrackedDevicePose GetRenderHeadPose()
        {
            NativeVr.GetRenderHeadPose(out var pose);
            return pose;
        }

        internal VrControllerState GetControllerState(TrackedControllerRole role)
        {
            NativeVr.GetControllerState((int)role, out var state);
            return state;
        }

        internal TrackedDevicePose GetControllerRenderPose(TrackedControllerRole role)
        {
            NativeVr.GetControllerRenderPose((int)role, out var pose);
            return pose;
        }

        internal int GetControllerActionComponentPose(
            ControllerTooltipControl control, out TrackedDevicePose pose)
        {
            // The native status is returned unchanged: negative for an error, 0 while pending, and
            // positive once pose is filled.
            return NativeVr.GetControllerActionComponentPose((int)control, out pose);
        }

        internal bool TryLoadControllerRenderModel(
            TrackedControllerRole role, out ControllerRenderModelData model, out int error)
        {
            var status = NativeVr.PollControllerRenderModel((int)role, out var info);
            // Only negative statuses become errors. For example, 0 (pending) gives error 0 and
            // false, so the caller can poll again, while -3 gives error -3 and false.
            error = status < 0 ? status : 0;
            if (status <= 0)
            {
                model = null;
                return false;
            }
            var vertices = new NativeRenderModelVertex[info.VertexCount];
            var indices = new ushort[info.IndexCount];
            // Four bytes per RGBA pixel, so a 1024 by 1024 texture needs 4,194,304 bytes.
            var texture = new byte[info.TextureWidth * info.TextureHeight * 4];
            // This must follow the ready poll, because the native copy uses the model that poll
            // reported and writes into arrays sized from its info.
            NativeVr.CopyControllerRenderModel(vertices, indices, texture);
            model = new ControllerRenderModelData(vertices, indices, texture,
                info.TextureWidth, info.TextureHeight);
            return true;
        }

        internal void PulseRightHaptic()
        {
            // A fixed 0.08 s pulse on the right controller.
            PulseHaptic(TrackedControllerRole.RightHand, 0.08f);
        }

        internal void PulseHaptic(TrackedControllerRole role, float durationSeconds)
        {
            var error = NativeVr.PulseHaptic((int)role, durationSeconds);
            if (error != 0)
                throw new InvalidOperationException($"SteamVR haptic failed with error {error}.");
        }

        internal bool GetLatestFrameTiming(out VrFrameTiming timing)
        {
            // Native returns non-zero when the timing is valid, and that is mapped to true.
            return NativeVr.GetLatestFrameTiming(out timing) != 0;
        }
    }
}
namespace BigWalkVR
{
    /// <summary>
    /// Holds references to the arrays the native copy filled, with no copies made; readonly fixes
    /// the references, not the array contents.
    /// </summary>
    internal sealed class ControllerRenderModelData
    {
        internal readonly NativeRenderModelVertex[] Vertices;
        internal readonly ushort[] Indices;
        internal readonly byte[] Texture;
        internal readonly int TextureWidth;
        internal readonly int TextureHeight;

        internal ControllerRenderModelData(
            NativeRenderModelVertex[] vertices, ushort[] indices,
            byte[] texture, int textureWidth, int textureHeight)
        {
            Vertices = vertices;
            Indices = indices;
            Texture = texture;
            TextureWidth = textureWidth;
            TextureHeight = textureHeight;
        }
    }
}
namespace BigWalkVR
{
    /// <summary>
    /// Filled through native out parameters by memory layout, so the field order and types must
    /// stay in step with the native struct.
    /// </summary>
    internal struct TrackedDevicePose
    {
        internal HmdMatrix34 DeviceToAbsoluteTracking;
        internal int Valid;

        internal bool PoseIsValid => Valid != 0;
    }

    /// <summary>
    /// The flags are ints, with non-zero meaning true, so the struct stays blittable; the bool
    /// properties below do the conversion.
    /// </summary>
    internal struct VrControllerState
    {
        internal TrackedDevicePose Pose;
        internal float Trigger;
        internal int TriggerPressActive;
        internal float JoystickX;
        internal float JoystickY;
        internal int Valid;
        internal int GripActive;
        internal int JoystickClickActive;
        internal int JumpActive;
        internal int CalibrateOffsetActive;
        internal int MenuActive;

        internal bool PoseIsValid => Pose.PoseIsValid;
        internal bool StateIsValid => Valid != 0;
        internal bool TriggerPressed => TriggerPressActive != 0;
        internal bool GripPressed => GripActive != 0;
        internal bool JoystickPressed => JoystickClickActive != 0;
        internal bool JumpPressed => JumpActive != 0;
        internal bool CalibrateOffsetPressed => CalibrateOffsetActive != 0;
        internal bool MenuPressed => MenuActive != 0;
        /// <summary>
        /// VrActivity counts a squared magnitude above 0.25, a stick pushed past half its length,
        /// as input.
        /// </summary>
        internal UnityEngine.Vector2 Joystick => new UnityEngine.Vector2(JoystickX, JoystickY);
    }
}
