/*
 * The headset layer's rules, driven through the native headset stand-in's Host exports: native
 * error codes become exceptions or results, render models and component poses answer error,
 * pending and ready, the controller model builds once its model is ready, and Unity XR starts and
 * stops over the provider.
 */
using System.Runtime.InteropServices;
using UnityEngine;
using Xunit;

namespace BigWalkVR.Tests;

/// <summary>
/// Shares the "Native headset" collection with HandsRuleTests, so the two classes never run at the
/// same time.
/// </summary>
[Collection("Native headset")]
public class HeadsetTests
{
    /// <summary>
    /// A new client for each test instance; each test shuts it down itself.
    /// </summary>
    private readonly OpenVrClient client = new();

    public HeadsetTests()
    {
        VrLog.Initialize(new BepInEx.Logging.ManualLogSource("HeadsetTests"));
        HostReset();
    }

    [Fact]
    public void NativeErrorCodesBecomeExceptions()
    {
        // Before Initialize succeeds, calls into the client throw.
        Assert.Throws<InvalidOperationException>(client.UpdateTracking);
        Assert.Throws<InvalidOperationException>(client.PulseRightHaptic);
        HostSetInitError(108);
        Assert.Contains("error 108", Assert.Throws<InvalidOperationException>(client.Initialize).Message);
        client.Shutdown();

        HostSetInitError(0);
        client.Initialize();
        // Role 3 is rejected. The right pulse is counted under role 2, once, and lasts 0.08 s.
        Assert.Throws<InvalidOperationException>(() => client.PulseHaptic((TrackedControllerRole)3, 0.1f));
        client.PulseRightHaptic();
        Assert.Equal(1, HostGetHaptics(2, out var seconds));
        Assert.Equal(0.08f, seconds);
        client.Shutdown();
        // After Shutdown the client throws again, just as before Initialize.
        Assert.Throws<InvalidOperationException>(client.UpdateTracking);
    }

    [Fact]
    public void RenderModelsAndComponentPosesAnswerErrorPendingAndReady()
    {
        client.Initialize();
        // Role 1 reports error 301, which comes back as -301.
        HostSetRenderModel(1, 0, 301);
        Assert.False(client.TryLoadControllerRenderModel(TrackedControllerRole.LeftHand, out _, out var error));
        Assert.Equal(-301, error);

        // Role 2 is pending for one load: until then the component pose answers 0, and the load
        // fails with error 0 and no model. The next load succeeds, and the pose then answers 1 and
        // is valid.
        HostSetRenderModel(2, 1, 0);
        Assert.Equal(0, client.GetControllerActionComponentPose(ControllerTooltipControl.RightJoystickClick, out _));
        Assert.False(client.TryLoadControllerRenderModel(TrackedControllerRole.RightHand, out var model, out error));
        Assert.Equal((0, null), (error, model));
        Assert.True(client.TryLoadControllerRenderModel(TrackedControllerRole.RightHand, out model, out error));
        Assert.Equal(1, client.GetControllerActionComponentPose(ControllerTooltipControl.RightJoystickClick, out var pose));
        Assert.True(pose.PoseIsValid);
        // An unknown control value answers negative.
        Assert.True(client.GetControllerActionComponentPose((ControllerTooltipControl)7, out _) < 0);
        client.Shutdown();
    }

    [Fact]
    public void ControllerModelBuildsUnderTheRigOnceReadyAndKeepsALoadError()
    {
        client.Initialize();
        var rig = new GameObject("rig").transform;
        HostSetRenderModel(2, 1, 0);
        var right = new SteamVrControllerModel(client, TrackedControllerRole.RightHand, "right model");
        // The first Update sees the model pending and builds nothing; the second builds it under
        // the rig.
        right.Update(true, rig);
        Assert.False(right.IsReady);
        Assert.Equal(0, right.LoadError);
        right.Update(true, rig);
        Assert.True(right.IsReady);
        Assert.Equal(rig, right.Transform!.parent);
        // With an identity rotation, the tracked pose becomes the model's local position
        // unchanged.
        HostSetPose(2, 0.5f, 1, 0.25f, 0, 0, 0, 1);
        Assert.True(right.ApplyTrackedPose(true));
        Assert.Equal(new Vector3(0.5f, 1, 0.25f), right.Transform.localPosition);
        right.Destroy();

        HostSetRenderModel(1, 0, 301);
        var left = new SteamVrControllerModel(client, TrackedControllerRole.LeftHand, "left model");
        left.Update(true, rig);
        HostSetRenderModel(1, 0, 0);
        left.Update(true, rig);
        Assert.Equal((false, -301), (left.IsReady, left.LoadError));
        client.Shutdown();
    }

    [Fact]
    public void UnityXrStartsDisplayAndInputOverTheProviderAndStopsTwice()
    {
        var runtime = new UnityXrRuntime();
        runtime.Initialize();
        var display = runtime.Display!;
        Assert.True(display.running);
        runtime.Shutdown();
        // The second Shutdown must not throw, and the display stays stopped.
        runtime.Shutdown();
        Assert.False(display.running);
    }

    [DllImport("BigWalkVR.Native")] private static extern void HostReset();
    [DllImport("BigWalkVR.Native")] private static extern void HostSetInitError(int error);
    [DllImport("BigWalkVR.Native")] private static extern void HostSetPose(int device, float x, float y, float z, float qx, float qy, float qz, float qw);
    [DllImport("BigWalkVR.Native")] private static extern void HostSetRenderModel(int role, int pending, int error);
    [DllImport("BigWalkVR.Native")] private static extern int HostGetHaptics(int role, out float lastSeconds);
}
