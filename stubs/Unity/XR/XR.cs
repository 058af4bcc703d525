/*
 * Stand-in for Unity's XR subsystems (UnityEngine.SubsystemManager, IntegratedSubsystem and
 * UnityEngine.XR's display and input subsystems, InputTracking, XRSettings). SubsystemManager
 * lists the OpenVR display and input descriptors when the XR provider library (XRSDKOpenVR) can be
 * loaded, as Unity registers a provider plugin's subsystems at start. InputTracking reads the head
 * pose from that provider while an input subsystem runs; otherwise it answers zero and identity.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine.XR;

namespace UnityEngine
{
    public abstract partial class IntegratedSubsystem
    {
        internal static readonly List<IntegratedSubsystem> Running = new List<IntegratedSubsystem>();

        public bool running => Running.Contains(this);

        public void Start()
        {
            if (running) return;
            Running.Add(this);
            Console.WriteLine($"[Unity] {GetType().Name} started");
        }

        public void Stop()
        {
            if (Running.Remove(this)) Console.WriteLine($"[Unity] {GetType().Name} stopped");
        }

        public void Destroy() => Stop();
    }

    public abstract partial class IntegratedSubsystemDescriptor
    {
        public string id { get; internal set; }
    }

    public static partial class SubsystemManager
    {
        private static List<IntegratedSubsystemDescriptor> descriptors;

        public static void GetSubsystemDescriptors<T>(Il2CppSystem.Collections.Generic.List<T> result)
            where T : IntegratedSubsystemDescriptor
        {
            if (descriptors == null)
            {
                descriptors = new List<IntegratedSubsystemDescriptor>();
                if (NativeLibrary.TryLoad("XRSDKOpenVR", typeof(SubsystemManager).Assembly, null, out _))
                {
                    descriptors.Add(new XRDisplaySubsystemDescriptor { id = "OpenVR Display" });
                    descriptors.Add(new XRInputSubsystemDescriptor { id = "OpenVR Input" });
                }
            }
            foreach (var descriptor in descriptors)
                if (descriptor is T match) result.Add(match);
        }
    }
}

namespace UnityEngine.XR
{
    public partial class XRDisplaySubsystemDescriptor : IntegratedSubsystemDescriptor
    {
        public XRDisplaySubsystem Create() => new XRDisplaySubsystem();
    }

    public partial class XRInputSubsystemDescriptor : IntegratedSubsystemDescriptor
    {
        public XRInputSubsystem Create() => new XRInputSubsystem();
    }

    public partial class XRDisplaySubsystem : IntegratedSubsystem
    {
        private int mirrorBlitMode;

        public int GetPreferredMirrorBlitMode() => mirrorBlitMode;

        public void SetPreferredMirrorBlitMode(int blitMode)
        {
            if (blitMode != mirrorBlitMode) Console.WriteLine($"[Unity] XR mirror view blit mode {blitMode}");
            mirrorBlitMode = blitMode;
        }
    }

    public partial class XRInputSubsystem : IntegratedSubsystem
    {
    }

    public enum XRNode
    {
        LeftEye,
        RightEye,
        CenterEye,
        Head,
        LeftHand,
        RightHand,
        GameController,
        TrackingReference,
        HardwareTracker
    }

    public static partial class InputTracking
    {
        [DllImport("XRSDKOpenVR")]
        private static extern int GetHeadPose([Out] float[] pose);

        public static Vector3 GetLocalPosition(XRNode node)
        {
            var pose = ReadPose(node);
            return pose == null ? Vector3.zero : new Vector3(pose[0], pose[1], pose[2]);
        }

        public static Quaternion GetLocalRotation(XRNode node)
        {
            var pose = ReadPose(node);
            return pose == null ? Quaternion.identity : new Quaternion(pose[3], pose[4], pose[5], pose[6]);
        }

        // The provider tracks only the head here; other nodes, and every node while no input
        // subsystem runs or the head is untracked, have no pose.
        private static float[] ReadPose(XRNode node)
        {
            var pose = new float[7];
            var tracking = IntegratedSubsystem.Running.Exists(subsystem => subsystem is XRInputSubsystem);
            return tracking && node == XRNode.Head && GetHeadPose(pose) != 0 ? pose : null;
        }
    }

    public static partial class XRSettings
    {
        public static float eyeTextureResolutionScale { get; set; } = 1f;
    }
}
