/*
 * The headset view's jobs: each runs through GameHost in headset mode (dev camera, controller
 * tooltips, tracked arms, render pipeline fixes, stereo shader data, frame timing, quality
 * baseline), then the rules they rest on run in process against the native headset stand-in: dev
 * camera hand, tracking and mode switching, a tooltip load error, arm reach, frame index and
 * percentile rules.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.XR;
using Xunit;

namespace BigWalkVR.Tests;

[Collection("Native headset")]
public class ViewTests
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    private readonly OpenVrClient client = new();
    private readonly ConfigFile config = new(Path.GetTempFileName(), false);

    public ViewTests()
    {
        VrLog.Initialize(new BepInEx.Logging.ManualLogSource("ViewTests"));
        HostReset();
        client.Initialize();
        client.UpdateTracking();
    }

    private ConfigEntry<T> Setting<T>(string field, T value)
    {
        var entry = config.Bind("BigWalkVR", field, value, field);
        entry.Value = value;
        typeof(VrSettingsMenu).GetField(field, Private)!.SetValue(null, entry);
        return entry;
    }

    private static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 0.001f, $"expected {expected}, got {actual}");

    [Fact]
    public void DevCameraFollowsTheChosenHandHidesWhenItIsLostAndSwitchingModesRestoresTheMirror()
    {
        var mode = Setting("cameraMode", 1);
        Setting("leftHandCamera", true);
        Setting("cameraStabilization", 50);
        var fieldOfView = Setting("firstPersonFov", 75);
        Setting("firstPersonSmoothing", 30);
        var display = new XRDisplaySubsystem();
        display.SetPreferredMirrorBlitMode(-3);
        var rig = new GameObject("dev rig");
        rig.transform.position = new Vector3(5, 0, 0);
        var source = new GameObject("source").AddComponent<Camera>();
        source.gameObject.AddComponent<UniversalAdditionalCameraData>();
        source.fieldOfView = 100;
        var head = new GameObject("head").AddComponent<Camera>();
        head.transform.SetParent(rig.transform, false);
        head.transform.localPosition = new Vector3(0, 1.7f, 0);
        var camera = new VrDevCamera(display);
        camera.Initialize(rig, true);
        var capture = rig.GetComponentsInChildren<Camera>(true).Single(c => c.name == "BigWalkVR Dev Capture Camera");
        var left = client.GetControllerState(TrackedControllerRole.LeftHand);
        var right = client.GetControllerState(TrackedControllerRole.RightHand);

        camera.Update(source, head, left, right, rig.transform, false);
        Near(new Vector3(4.8f, 1.22f, 0.34f), capture.transform.parent.position);
        Assert.Equal((90f, -6), (capture.fieldOfView, display.GetPreferredMirrorBlitMode()));
        Assert.Equal(0, capture.cullingMask & 1 << 30);
        Assert.NotEqual(0, head.cullingMask & 1 << 30);
        left.Pose.Valid = 0;
        camera.Update(source, head, left, right, rig.transform, false);
        Assert.False(capture.gameObject.activeInHierarchy);

        mode.Value = 2;
        camera.Update(source, head, left, right, rig.transform, false);
        Assert.True(capture.gameObject.activeInHierarchy);
        Near(head.transform.position, capture.transform.position);
        Assert.Equal((75f, -6), (capture.fieldOfView, display.GetPreferredMirrorBlitMode()));
        fieldOfView.Value = 80;
        camera.Update(source, head, left, right, rig.transform, false);
        Assert.Equal(80f, capture.fieldOfView);
        mode.Value = 0;
        camera.Update(source, head, left, right, rig.transform, false);
        Assert.Equal(-3, display.GetPreferredMirrorBlitMode());
        Assert.False(capture.gameObject.activeInHierarchy);
        camera.Destroy();
    }

    [Fact]
    public void ATooltipModelLoadErrorTurnsTheDisplayOffAndShowsTheArmsForThatPlayer()
    {
        HostSetRenderModel(1, 0, 301);
        var player = PlayerCharacter.Create("tooltip player", Vector3.zero, Quaternion.identity);
        var rig = new GameObject("tooltip rig").transform;
        var tooltips = new VrControllerTooltips(client);
        tooltips.Update(player, rig, Quaternion.identity, true);
        Assert.False(player.arms.leftArmLimbSpline.meshRenderer.forceRenderingOff);
        Assert.False(player.arms.localRightHand.GetComponentsInChildren<Renderer>(true).Any(renderer => renderer.forceRenderingOff));
        HostSetRenderModel(1, 0, 0);
        tooltips.Update(player, rig, Quaternion.identity, true);
        Assert.Equal(0, rig.childCount);
        Assert.False(player.arms.rightArmLimbSpline.meshRenderer.forceRenderingOff);
        tooltips.Destroy();
    }

    [Fact]
    public void ArmsReachAtMostOneMetreAndBendTheElbowLessTheFurtherTheHand()
    {
        var player = PlayerCharacter.Create("arm player", new Vector3(3, 0, 0), Quaternion.identity);
        var arm = player.arms.rightArmLimbSpline;
        var shoulder = VrRenderer.GetShoulderSource(arm);
        VrRenderer.PositionArm(player, arm, shoulder, shoulder.position + new Vector3(0.06f, 0.05f, 3), Quaternion.identity, 1, false);
        var proxy = arm.startTransform.position;
        Near(new Vector3(0.06f, 0.05f, 0), proxy - shoulder.position);
        Near(proxy + new Vector3(0, 0, 1), arm.endTransform.position);
        var outward = new Vector3(1, -0.5f, 0).normalized;
        Near(proxy + new Vector3(0, 0, 0.5f) + outward * 0.025f, arm.handleTransform.position);

        VrRenderer.PositionArm(player, arm, VrRenderer.GetShoulderSource(arm), proxy + new Vector3(0, 0, 0.5f), Quaternion.identity, 1, false);
        Near(proxy + new Vector3(0, 0, 0.5f), arm.endTransform.position);
        Near(proxy + new Vector3(0, 0, 0.25f) + outward * Mathf.Sqrt(0.375f * 0.375f - 0.25f * 0.25f), arm.handleTransform.position);
        Assert.Equal(shoulder, VrRenderer.GetShoulderSource(arm));
    }

    [Fact]
    public void FrameTimingSkipsRepeatedFrameIndicesAndUsesNearestRankPercentiles()
    {
        var monitor = new VrPerformanceMonitor();
        int Count(string field) => (int)typeof(VrPerformanceMonitor).GetField(field, Private)!.GetValue(monitor)!;
        monitor.Sample(client);
        monitor.Sample(client);
        Assert.Equal(1, Count("warmupCount"));
        for(var frame = 0; frame < 89 + 450; frame++)
        {
            client.UpdateTracking();
            monitor.Sample(client);
        }
        Assert.Equal((90, 450, true), (Count("warmupCount"), Count("sampleCount"), (bool)typeof(VrPerformanceMonitor).GetField("reported", Private)!.GetValue(monitor)!));
        var percentile = typeof(VrPerformanceMonitor).GetMethod("Percentile", Private)!;
        var samples = Enumerable.Range(0, 450).Select(value => (float)value).ToArray();
        Assert.Equal((224f, 427f), ((float)percentile.Invoke(null, new object[] { samples, 0.5f })!, (float)percentile.Invoke(null, new object[] { samples, 0.95f })!));
    }

    [DllImport("BigWalkVR.Native")] private static extern void HostReset();
    [DllImport("BigWalkVR.Native")] private static extern void HostSetRenderModel(int role, int pending, int error);
}
