/*
 * The headset view's jobs: each runs through GameHost in headset mode (dev camera, controller
 * tooltips, tracked arms, render pipeline fixes, stereo shader data, frame timing, quality
 * baseline, idle tracking, menu sky and sky reset), then the rules they rest on run in process
 * against the native headset stand-in: dev camera hand, tracking and mode switching, a tooltip
 * load error, arm reach, frame index and percentile rules, when the occlusion material is
 * replaced, what restarts idle tracking, and the stereo screen-to-world pixel mapping.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.XR;
using Xunit;

namespace BigWalkVR.Tests;

// One long headset world run (single pass instanced, handheld dev camera, foliage fading off, a
// grab with offset calibration, a quality profile) beside a short multipass one with default settings.
public sealed class ViewRuns
{
    /// <summary>
    /// Each property is one GameHost process with its own game root, run once in the constructor.
    /// </summary>
    internal GameHostRun Headset { get; } = new();
    internal GameHostRun Multipass { get; } = new();

    /// <summary>
    /// The multipass run goes on a worker task while the long headset run blocks. Wait rethrows any
    /// failure from the task.
    /// </summary>
    public ViewRuns()
    {
        // Only the headset run gets a config file: dev camera mode 1 and foliage dithering
        // disabled. The multipass run keeps default settings.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Headset.GameRoot, "BepInEx", "config")).FullName, "com.circuit.bigwalkvr.cfg"),
            "[BigWalkVR]\nDevCameraMode = 1\nDisableFoliageDithering = true\n");
        // Both hands are tracked from frame 0. The left is lost over frames 300 to 302, the right
        // moves to (0, 1.1, 0.6) at 600, grips from 610 to 900, and calibrates at 650 and 750.
        File.WriteAllText(Path.Combine(Headset.GameRoot, "input.txt"),
            "0 head 0 1.7 0 | left -0.2 1.1 0.3 | right 0.2 1.1 0.3\n300-302 left lost\n600 right 0 1.1 0.6\n610-900 right grip\n650 right calibrate\n750 right calibrate\n");
        // The profile begun at frame 10 comes before the world at 20 and is expected to throw. The
        // one at 400 runs inside the world.
        File.WriteAllText(Path.Combine(Headset.GameRoot, "calls.txt"), "10 VrQualityPreset.BeginProfile Preset\n400 VrQualityPreset.BeginProfile Preset\n");
        // Both runs ask for the spi render mode. The multipass run's extra flag makes it log the
        // multipass or explicit-diagnostic mode instead.
        var spi = new Dictionary<string, string> { ["BIGWALKVR_RENDER_MODE"] = "spi" };
        var multipass = Task.Run(() => Multipass.Run(spi, "-bigwalkvr-vr", "-force-d3d11", "-bigwalkvr-multipass", "--world", "20", "--frames", "150"));
        Headset.Run(spi, "-bigwalkvr-vr", "-force-d3d11", "--world", "20", "--frames", "1950", "--input", Path.Combine(Headset.GameRoot, "input.txt"),
            "--calls", Path.Combine(Headset.GameRoot, "calls.txt"));
        multipass.Wait();
    }

    /// <summary>
    /// This returns the text after the first ": " of the first matching report line. The split
    /// count of 2 keeps later colons, and TrimEnd drops a carriage return.
    /// </summary>
    internal static string Report(GameHostRun run, string part) =>
        run.Output.Split('\n').First(line => line.StartsWith($"[GameHost] view {part}: ")).Split(": ", 2)[1].TrimEnd('\r');
}

/// <summary>
/// The class fixture builds one ViewRuns for all tests in this class, so the two long runs happen
/// once.
/// </summary>
public class ViewRunTests(ViewRuns runs) : IClassFixture<ViewRuns>
{
    private string Headset(string part) => ViewRuns.Report(runs.Headset, part);

    [Fact]
    public void DevCameraRendersTheRightHandsViewToPreviewAndDesktopAndHandsTheMirrorBack()
    {
        // The right hand at (0.2, 1.1, 0.3) gives a camera at (0.20, 1.12, 0.34). After it moves
        // to (0, 1.1, 0.6) the same +0.02 up and +0.04 forward gives (0.00, 1.12, 0.64).
        Assert.EndsWith("dev camera (0.20, 1.12, 0.34) fov 60.0, preview on, desktop on", Headset("+100 body"));
        Assert.EndsWith("dev camera (0.00, 1.12, 0.64) fov 60.0, preview on, desktop on", Headset("+700 body"));
        // Blit mode -6 is set once while the dev camera runs. Mode 0 is restored only after the
        // last report at +1900.
        Assert.Equal(1, runs.Headset.Count("[Unity] XR mirror view blit mode -6"));
        Assert.True(runs.Headset.Output.IndexOf("[Unity] XR mirror view blit mode 0") > runs.Headset.Output.IndexOf("[GameHost] view +1900"));
        Assert.EndsWith("dev camera off, desktop off", ViewRuns.Report(runs.Multipass, "+100 body"));
        Assert.Equal(0, runs.Multipass.Count("XR mirror view"));
    }

    [Fact]
    public void TooltipsShowForTwentySecondsWithTheArmsHiddenAndTheCalibrationModelWhileCalibrating()
    {
        // Each hand's model loads once, even though the left controller drops out for three
        // frames.
        Assert.Equal((1, 1), (runs.Headset.Count("[Headset] render model ready for the left hand"), runs.Headset.Count("[Headset] render model ready for the right hand")));
        Assert.Contains("arms hidden; tooltip models L on R on, callouts on; calibration model none", Headset("+100 body"));
        // The left controller was lost for three frames at 300 and its model is back.
        Assert.Contains("arms hidden; tooltip models L on R on, callouts on; calibration model on", Headset("+700 body"));
        // Across the two calibrate presses the calibration model goes from none to on to off.
        Assert.Contains("arms hidden; tooltip models L on R on, callouts on; calibration model off", Headset("+1700 body"));
        Assert.Contains("arms shown; tooltip models L off R off, callouts off", Headset("+1900 body"));
    }

    [Fact]
    public void RenderPipelineMakesGlassTransparentLitStopsFoliageFadingOnRequestAndKeepsTheOcclusionShader()
    {
        // Both runs convert the same glass materials. Only the run with dithering disabled loses
        // the TVE_DITHER keywords and the Birch fade, and only that run refreshes the flora
        // templates.
        const string glass = "hhGlass_window Universal Render Pipeline/Lit alpha 0.18 queue 3000, hhGlass_maproomWater Universal Render Pipeline/Lit alpha 0.45 queue 3000 bump BrushedMetalNormal; ";
        Assert.StartsWith(glass + "Birch Leaves keywords [], Birch Impostor keywords []; LODs Birch no fade, House cross-fade animated; occlusion Assets/XrOcclusionMesh.shader", Headset("+1900 materials"));
        Assert.StartsWith(glass + "Birch Leaves keywords [TVE_DITHER TVE_DITHER_SHADOW], Birch Impostor keywords [TVE_DITHER TVE_DITHER_SHADOW]; LODs Birch cross-fade animated",
            ViewRuns.Report(runs.Multipass, "+100 materials"));
        Assert.Equal((1, 0), (runs.Headset.Count("[Game] FloraSystem.RefreshTemplates"), runs.Multipass.Count("[Game] FloraSystem.RefreshTemplates")));
    }

    [Fact]
    public void StereoDataIsQueuedAndReturnedForEveryXrRenderOnlyInSinglePassInstancedMode()
    {
        Assert.Contains("[Info] Rendering mode: single pass instanced.", runs.Headset.Output);
        // 1950 is the frame count of the headset run, so one stereo packet is queued and returned
        // for each frame.
        Assert.Contains("SPI packets queued 1950, returned 1950", runs.Headset.Output);
        Assert.Contains("[Unity] CommandBuffer BigWalkVR eye constants released", runs.Headset.Output);
        Assert.DoesNotContain("[Error]", runs.Headset.Output);
        Assert.Contains("[Info] Rendering mode: multipass or explicit SPI diagnostic.", runs.Multipass.Output);
        // Without single pass instanced rendering, no packets are queued at all.
        Assert.Contains("SPI packets queued 0, returned 0", runs.Multipass.Output);
    }

    [Fact]
    public void FrameTimingLogsOneSummaryAfterNinetyWarmUpFramesAndFourHundredFiftySamples()
    {
        var output = runs.Headset.Output;
        Assert.Equal(1, runs.Headset.Count("[Info] VR performance: app CPU p50 "));
        // The summary is logged once, between the +500 and +600 reports, after 90 warm-up frames
        // and 450 samples, which is 540 sampled frames.
        Assert.InRange(output.IndexOf("[Info] VR performance:"), output.IndexOf("[GameHost] view +500 body"), output.IndexOf("[GameHost] view +600 body"));
        Assert.Matches(@"app GPU p50 0\.00 ms, p95 0\.00 ms; frame interval p95 [0-9.]+ ms; dropped [0-9]+/450\.", output);
    }

    [Fact]
    public void QualityBaselineIsCapturedOnceTheWorldXrCameraExistsAndRestoredOnLeaving()
    {
        var output = runs.Headset.Output;
        // The frame-10 profile comes before any world rig exists, so it throws and leaves nothing
        // captured.
        Assert.Contains("[GameHost] call VrQualityPreset.BeginProfile threw System.InvalidOperationException: A populated World XR rig is required", output);
        // The baseline is captured once, even though two profiles are begun.
        Assert.Equal(1, runs.Headset.Count("[Info] Captured quality baseline with 1 Flora shadow templates."));
        Assert.True(output.IndexOf("[Info] Captured world camera for VR") < output.IndexOf("[Info] Captured quality baseline"));
        const string baseline = "render scale 1.00 xr 1.00, shadows 2048 x1, post False High, SSAO True, glass pass False, water 384/7/2, enviro High Clouds, flora density 1.00, LOD bias 1.00, flora shadows 150/150";
        Assert.Equal(baseline, Headset("+100 quality"));
        // These are the lowered settings from the profile begun at frame 400.
        Assert.Equal("render scale 0.75 xr 0.75, shadows 1024 x2, post False Low, SSAO False, glass pass False, water 256/4/4, enviro Low Clouds, flora density 0.50, LOD bias 0.75, flora shadows 50/150",
            Headset("+500 quality"));
        // At quit every baseline value is back, and post processing is reported as "-".
        Assert.Equal(baseline.Replace("post False High", "post -"), Headset("at quit quality"));
    }

    [Fact]
    public void TrackedArmsReachTheControllersAndRemotePlayersSeeThemPosedTheSameWay()
    {
        // Binding port 0 makes the system pick a free loopback port. It is read and released so
        // the host run can listen on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
        listener.Stop();
        var (host, joiner) = (new GameHostRun(), new GameHostRun());
        // Over frames 100 to 200 the left hand rises from 1.1 to 1.5 and moves forward from 0.3 to
        // 0.6.
        File.WriteAllText(Path.Combine(host.GameRoot, "input.txt"), "0 head 0 1.7 0 | left -0.2 1.1 0.3 | right 0.2 1.1 0.3\n100-200 left -0.2 1.1..1.5 0.3..0.6\n");
        // The host runs in VR on a worker task while the joiner runs without VR in the foreground.
        // Wait rethrows host failures.
        var hosting = Task.Run(() => host.Run(null, "-bigwalkvr-vr", "-force-d3d11", "--host", port, "--world", "20", "--frames", "500", "--input", Path.Combine(host.GameRoot, "input.txt")));
        joiner.Run(null, "--join", port, "--world", "40", "--frames", "450");
        hosting.Wait();
        // The host's own report and the joiner's view of remote Player 1 must both hold these
        // hands and elbows.
        const string arms = "hands L (-0.20, 1.40, 0.60) R (0.20, 1.00, 0.30), elbows L (-0.42, 1.35, 0.30) R (0.44, 1.15, 0.15)";
        Assert.Contains(arms + ", local L (-0.20, 1.40, 0.60) R (0.20, 1.00, 0.30)", ViewRuns.Report(host, "+300 body"));
        Assert.EndsWith("remote Player 1 " + arms, ViewRuns.Report(joiner, "+400 body"));
    }

    [Fact]
    public void AStillHeadsetPlayerIsLoggedIdleAfterTwoMinutesAndActiveAgainOnInput()
    {
        // Half-second frames; the head drifts 1 cm, under the 2 cm that counts as moving.
        var run = new GameHostRun();
        // The trigger at frame 300 comes (300 − 20) × 0.5 s = 140 s after the --world frame, which
        // matches the 140 s in the expected line.
        File.WriteAllText(Path.Combine(run.GameRoot, "input.txt"), "0 head 0 1.7 0 | left -0.2 1.1 0.3 | right 0.2 1.1 0.3\n30-250 head 0 1.7..1.71 0\n300 right trigger\n");
        run.Run(null, "-bigwalkvr-vr", "-force-d3d11", "--frame-seconds", "0.5", "--world", "20", "--frames", "310", "--input", Path.Combine(run.GameRoot, "input.txt"));
        Assert.Equal((1, 1), (run.Count("[Info] Headset player idle for 120 s."), run.Count("[Info] Headset player active again after 140 s.")));
        // The idle line comes after the +200 report.
        Assert.True(run.Output.IndexOf("idle for 120 s") > run.Output.IndexOf("[GameHost] view +200 body"));
    }

    [Fact]
    public void MenusShowTheMenuSkyAndTheWorldFadesFromBlackToItsOwnSkyOnceStable()
    {
        var output = runs.Headset.Output;
        // Before the world, the XR camera clears to the menu sky.
        Assert.Contains("[GameHost] view menu sky: BigWalkVR Menu Sky, XR camera clears Skybox", output);
        // At +100 the XR camera clears to a solid colour while the world fades in from black. By
        // +500 it clears to the sky again.
        Assert.EndsWith("sky Enviro Sky, XR camera clears SolidColor", Headset("+100 materials"));
        Assert.EndsWith("sky Enviro Sky, XR camera clears Skybox", Headset("+500 materials"));
        // The stable message must fall between the reset message and the +500 report.
        Assert.InRange(output.IndexOf("[Info] Initial sky reset is stable after six XR camera renders."),
            output.IndexOf("[Info] Initial sky reset restored both cameras to skybox"), output.IndexOf("[GameHost] view +500 body"));
    }
}

/// <summary>
/// Tests in one xUnit collection never run in parallel, so only one test at a time uses the native
/// library's shared state.
/// </summary>
[Collection("Native headset")]
public class ViewTests
{
    /// <summary>
    /// These flags reach the private static and instance members that the tests read and set by
    /// reflection.
    /// </summary>
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    private readonly OpenVrClient client = new();
    /// <summary>
    /// The second argument is BepInEx's saveOnInit, set to false so binding entries writes nothing
    /// to the temp file at creation.
    /// </summary>
    private readonly ConfigFile config = new(Path.GetTempFileName(), false);

    /// <summary>
    /// xUnit builds a new instance for each test, so the native state is reset and the client
    /// reinitialised and tracked before every test.
    /// </summary>
    public ViewTests()
    {
        VrLog.Initialize(new BepInEx.Logging.ManualLogSource("ViewTests"));
        HostReset();
        client.Initialize();
        client.UpdateTracking();
    }

    /// <summary>
    /// The bound entry is written into VrSettingsMenu's private static field of the same name, so
    /// the code under test reads this value.
    /// </summary>
    private ConfigEntry<T> Setting<T>(string field, T value)
    {
        var entry = config.Bind("BigWalkVR", field, value, field);
        entry.Value = value;
        typeof(VrSettingsMenu).GetField(field, Private)!.SetValue(null, entry);
        return entry;
    }

    /// <summary>
    /// Vectors count as equal within 1 mm.
    /// </summary>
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
        // The starting blit mode -3 is checked again once the dev camera is switched off.
        display.SetPreferredMirrorBlitMode(-3);
        var rig = new GameObject("dev rig");
        // The rig sits at x = 5, so hand positions show up shifted by 5 in world space.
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
        // In mode 1 with the left hand chosen, the capture's parent sits at rig x 5 − 0.2 = 4.8.
        // The field of view becomes 90, not the source's 100 or the first-person 75.
        Near(new Vector3(4.8f, 1.22f, 0.34f), capture.transform.parent.position);
        Assert.Equal((90f, -6), (capture.fieldOfView, display.GetPreferredMirrorBlitMode()));
        // Bit 30 is cleared in the capture camera's culling mask and set in the head camera's.
        Assert.Equal(0, capture.cullingMask & 1 << 30);
        Assert.NotEqual(0, head.cullingMask & 1 << 30);
        // An invalid left pose turns the capture camera off on the next update.
        left.Pose.Valid = 0;
        camera.Update(source, head, left, right, rig.transform, false);
        Assert.False(capture.gameObject.activeInHierarchy);

        // In mode 2 the capture sits on the head and uses firstPersonFov. Changing that setting
        // takes effect on the next update.
        mode.Value = 2;
        camera.Update(source, head, left, right, rig.transform, false);
        Assert.True(capture.gameObject.activeInHierarchy);
        Near(head.transform.position, capture.transform.position);
        Assert.Equal((75f, -6), (capture.fieldOfView, display.GetPreferredMirrorBlitMode()));
        fieldOfView.Value = 80;
        camera.Update(source, head, left, right, rig.transform, false);
        Assert.Equal(80f, capture.fieldOfView);
        // Mode 0 puts back the blit mode found at start and turns the capture off.
        mode.Value = 0;
        camera.Update(source, head, left, right, rig.transform, false);
        Assert.Equal(-3, display.GetPreferredMirrorBlitMode());
        Assert.False(capture.gameObject.activeInHierarchy);
        camera.Destroy();
    }

    [Fact]
    public void ATooltipModelLoadErrorTurnsTheDisplayOffAndShowsTheArmsForThatPlayer()
    {
        // This sets a render model error for role 1 before the first update.
        HostSetRenderModel(1, 0, 301);
        var player = PlayerCharacter.Create("tooltip player", Vector3.zero, Quaternion.identity);
        var rig = new GameObject("tooltip rig").transform;
        var tooltips = new VrControllerTooltips(client);
        tooltips.Update(player, rig, Quaternion.identity, true);
        Assert.False(player.arms.leftArmLimbSpline.meshRenderer.forceRenderingOff);
        Assert.False(player.arms.localRightHand.GetComponentsInChildren<Renderer>(true).Any(renderer => renderer.forceRenderingOff));
        // Clearing the error later does not bring the tooltips back: the rig gets no children and
        // the arms stay visible.
        HostSetRenderModel(1, 0, 0);
        tooltips.Update(player, rig, Quaternion.identity, true);
        Assert.Equal(0, rig.childCount);
        Assert.False(player.arms.rightArmLimbSpline.meshRenderer.forceRenderingOff);
        tooltips.Destroy();
        UnityEngine.Object.DestroyImmediate(player.gameObject);
        UnityEngine.Object.DestroyImmediate(rig.gameObject);
    }

    [Fact]
    public void ArmsReachAtMostOneMetreAndBendTheElbowLessTheFurtherTheHand()
    {
        var player = PlayerCharacter.Create("arm player", new Vector3(3, 0, 0), Quaternion.identity);
        var arm = player.arms.rightArmLimbSpline;
        var shoulder = VrRenderer.GetShoulderSource(arm);
        // The hand target is 3 m ahead, beyond reach.
        VrRenderer.PositionArm(player, arm, shoulder, shoulder.position + new Vector3(0.06f, 0.05f, 3), Quaternion.identity, 1, false);
        var proxy = arm.startTransform.position;
        // The arm starts at a proxy 0.06 right and 0.05 up from the shoulder.
        Near(new Vector3(0.06f, 0.05f, 0), proxy - shoulder.position);
        // The hand is clamped to 1 m from the proxy.
        Near(proxy + new Vector3(0, 0, 1), arm.endTransform.position);
        var outward = new Vector3(1, -0.5f, 0).normalized;
        // At full reach the elbow bends only 0.025 m out along the right-and-down direction.
        Near(proxy + new Vector3(0, 0, 0.5f) + outward * 0.025f, arm.handleTransform.position);

        // At 0.5 m the hand is reached exactly.
        VrRenderer.PositionArm(player, arm, VrRenderer.GetShoulderSource(arm), proxy + new Vector3(0, 0, 0.5f), Quaternion.identity, 1, false);
        Near(proxy + new Vector3(0, 0, 0.5f), arm.endTransform.position);
        // At 0.5 m the elbow sits 0.375 m from both ends: sqrt(0.375² − 0.25²) ≈ 0.28 m out from
        // the midpoint.
        Near(proxy + new Vector3(0, 0, 0.25f) + outward * Mathf.Sqrt(0.375f * 0.375f - 0.25f * 0.25f), arm.handleTransform.position);
        // Positioning the arm does not change which shoulder transform it is measured from.
        Assert.Equal(shoulder, VrRenderer.GetShoulderSource(arm));
    }

    [Fact]
    public void FrameTimingSkipsRepeatedFrameIndicesAndUsesNearestRankPercentiles()
    {
        var monitor = new VrPerformanceMonitor();
        int Count(string field) => (int)typeof(VrPerformanceMonitor).GetField(field, Private)!.GetValue(monitor)!;
        // The second sample sees the same frame index because tracking was not updated in between,
        // so it is skipped and warm-up stays at 1.
        monitor.Sample(client);
        monitor.Sample(client);
        Assert.Equal(1, Count("warmupCount"));
        // 89 more warm-up frames reach 90, and then 450 samples fill the window and trigger the
        // single report.
        for(var frame = 0; frame < 89 + 450; frame++)
        {
            client.UpdateTracking();
            monitor.Sample(client);
        }
        Assert.Equal((90, 450, true), (Count("warmupCount"), Count("sampleCount"), (bool)typeof(VrPerformanceMonitor).GetField("reported", Private)!.GetValue(monitor)!));
        var percentile = typeof(VrPerformanceMonitor).GetMethod("Percentile", Private)!;
        var samples = Enumerable.Range(0, 450).Select(value => (float)value).ToArray();
        // Nearest rank over 0 to 449: ceil(0.5 × 450) = 225 gives index 224, and ceil(0.95 × 450)
        // = 428 gives index 427.
        Assert.Equal((224f, 427f), ((float)percentile.Invoke(null, new object[] { samples, 0.5f })!, (float)percentile.Invoke(null, new object[] { samples, 0.95f })!));
    }

    [Fact]
    public void TheOcclusionMaterialIsReplacedOnlyWhenItLosesTheLoadedShader()
    {
        // The shader is read from the asset bundle at the test assembly's own path and stored as
        // the pipeline's loaded occlusion shader.
        var shader = AssetBundle.LoadFromFile(typeof(ViewTests).Assembly.Location).LoadAsset<Shader>("Assets/XrOcclusionMesh.shader");
        typeof(XrRenderPipeline).GetField("occlusionShader", Private)!.SetValue(null, shader);
        // A Lit material lacks the loaded shader, so the first call replaces it. The second call
        // keeps the same instance.
        XRSystem.s_OcclusionMeshMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        XrRenderPipeline.UpdateOcclusionMeshShader();
        var material = XRSystem.s_OcclusionMeshMaterial;
        Assert.Equal(shader, material.shader);
        XrRenderPipeline.UpdateOcclusionMeshShader();
        Assert.Same(material, XRSystem.s_OcclusionMeshMaterial);
    }

    [Fact]
    public void ActivityCountsAHandMovedTwoCentimetresAndRestartsAfterAReset()
    {
        var activity = new VrActivity();
        var player = PlayerCharacter.Create("idle player", Vector3.zero, Quaternion.identity);
        var left = client.GetControllerState(TrackedControllerRole.LeftHand);
        // Each call moves Time.unscaledTime forward by the given seconds through reflection,
        // updates once and returns the private idle flag.
        bool IdleAfter(float seconds)
        {
            typeof(Time).GetProperty(nameof(Time.unscaledTime))!.SetValue(null, Time.unscaledTime + seconds);
            activity.Update(player, Vector3.up, Quaternion.identity, left, default);
            return (bool)typeof(VrActivity).GetField("idle", Private)!.GetValue(activity)!;
        }
        IdleAfter(0);
        // The hand moves 3 cm, over the 2 cm threshold. The update at t = 100 sees the move, so at
        // t = 120 only 20 s have passed, and at t = 221 it is 121 s.
        left.Pose.DeviceToAbsoluteTracking.M3 += 0.03f;
        // With ||, the second call runs only when the first returns false, and that is what the
        // assert needs.
        Assert.False(IdleAfter(100) || IdleAfter(20));
        Assert.True(IdleAfter(101));
        // After Reset the next update starts the count again: 119 s is not idle and 121 s is.
        activity.Reset();
        Assert.False(IdleAfter(0) || IdleAfter(119));
        Assert.True(IdleAfter(2));
    }

    [Fact]
    public void StereoScreenToWorldTakesTopLeftPixelsUnderTheFlippedGpuProjection()
    {
        var requested = typeof(VrStereoShaderState).GetProperty(nameof(VrStereoShaderState.IsRequested), Private)!;
        // The private setter is used to request stereo data, and the request is cleared at the end
        // so later tests start without it.
        requested.SetValue(null, true);
        var state = new VrStereoShaderState();
        var camera = new GameObject("stereo camera").AddComponent<Camera>();
        state.Update(camera, default);
        // This maps 200 by 100 pixels with the origin at the top left, so y = 0 is the top row.
        Assert.True(VrStereoShaderState.TryGetScreenToWorld(camera, 200, 100, out var left, out _));
        // The top row's middle lies above the view's centre and the left column's middle to its left.
        var (top, side, centre) = (left.MultiplyPoint(new Vector3(100, 0, 0.5f)), left.MultiplyPoint(new Vector3(0, 50, 0.5f)), left.MultiplyPoint(new Vector3(100, 50, 0.5f)));
        Assert.True(top.y > centre.y && side.x < centre.x, $"top {top}, left {side}, centre {centre}");
        state.Shutdown();
        requested.SetValue(null, false);
        UnityEngine.Object.DestroyImmediate(camera.gameObject);
    }

    /// <summary>
    /// These native entry points reset the host state and set a role's render model pending flag
    /// and error.
    /// </summary>
    [DllImport("BigWalkVR.Native")] private static extern void HostReset();
    [DllImport("BigWalkVR.Native")] private static extern void HostSetRenderModel(int role, int pending, int error);
}
