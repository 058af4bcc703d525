/*
 * The test-driver API's jobs, each made by GameHost's --calls driver in headset mode in the world:
 * camera overrides, capture poses, walk and yaw sweeps, identity capture, RenderDoc capture, shader
 * audit and the profiles; then the rules they rest on: refusals, rollback of a failed pose, layer
 * and isolation checks, a failed identity capture, and the profiles' refusals.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace BigWalkVR.Tests;

/// <summary>
/// Each test writes a calls file and an input file, runs GameHost for a fixed number of frames, and
/// reads results back from the log and the files the calls write.
/// </summary>
public class DriverTests
{
    /// <summary>
    /// This is the object name the camera's "show" lines use.
    /// </summary>
    private const string Camera = "BigWalkVR XR Camera";

    /// <summary>
    /// A frame-0 pose (head at 1.7 m, hands at 1.1 m) always comes first, and extra input lines are
    /// appended after it. Passing an existing run lets a test prepare its game root before the
    /// drive.
    /// </summary>
    private static GameHostRun Drive(string calls, int frames, string input = "", GameHostRun? run = null)
    {
        run ??= new GameHostRun();
        File.WriteAllText(Path.Combine(run.GameRoot, "calls.txt"), calls);
        File.WriteAllText(Path.Combine(run.GameRoot, "input.txt"), "0 head 0 1.7 0 | left -0.2 1.1 0.3 | right 0.2 1.1 0.3\n" + input);
        return run.Run(null, "-bigwalkvr-vr", "-force-d3d11", "--world", "30", "--frames", frames.ToString(), "--input", Path.Combine(run.GameRoot, "input.txt"), "--calls", Path.Combine(run.GameRoot, "calls.txt"));
    }

    // Each "show" line of the object: x, y, z, pitch, yaw, roll, seconds.
    private static float[][] Shows(GameHostRun run, string name) =>
        Regex.Matches(run.Output, $@"show {name} at \((\S+), (\S+), (\S+)\) turned \((\S+), (\S+), (\S+)\) time (\S+)")
            .Select(match => match.Groups.Values.Skip(1).Select(group => float.Parse(group.Value, CultureInfo.InvariantCulture)).ToArray()).ToArray();

    /// <summary>
    /// This takes the index-th logged result of the call, either the returned value after "-&gt; "
    /// or the exception after "threw ". TrimEnd strips a trailing '\r', because '.' stops at '\n'
    /// but still matches a carriage return.
    /// </summary>
    private static string Result(GameHostRun run, string call, int index = 0) =>
        Regex.Matches(run.Output, $@"\[GameHost\] call {call} (-> |threw )(.*)")[index].Groups[2].Value.TrimEnd('\r');

    /// <summary>
    /// Zip stops at the shorter array, so expected may give only a prefix, for example a position
    /// without rotation or time.
    /// </summary>
    private static void Near(float[] expected, float[] actual, float tolerance = 0.01f) =>
        Assert.All(expected.Zip(actual), pair => Assert.InRange(pair.Second, pair.First - tolerance, pair.First + tolerance));

    [Fact]
    public void OverridesReplaceTheTrackedHeadRotationAndTheCameraPosition()
    {
        // Overrides set at frame 55 show at 57, and the clears at 58 restore the tracked pose by
        // 60. The frame-50 input turns the head to yaw 30.
        var run = Drive($"55 show {Camera}\n55 VrRenderTestOverrides.SetHeadRotationEuler 10 90 0\n55 VrRenderTestOverrides.SetWorldPosition 1 2 3\n" +
            $"57 show {Camera}\n58 VrRenderTestOverrides.ClearHeadRotation\n58 VrRenderTestOverrides.ClearWorldPosition\n60 show {Camera}\n", 62, "50 head 0 1.7 0 yaw 30");
        var shows = Shows(run, Camera);
        Near([0f, 1.6f, 0f, 0f, 30f, 0f], shows[0]);
        Near([1f, 2f, 3f, 10f, 90f, 0f], shows[1]);
        // Only the first six values are compared because the seventh is the time, which differs
        // between the two shows.
        Near(shows[0][..6], shows[2][..6]);
    }

    [Fact]
    public void CapturePosesStageThePlayerAndCameraAtTheirLandmarksAndRestore()
    {
        // There are nineteen poses, and each one is staged, shown and ended before the next
        // begins.
        var poses = "MusicGarden Interaction Tooltips ShaderEffect FlareSmoke Beacon BeaconOccluded DreamBlur DreamClear DreamBlink RiverWater MapRoom MapRoomLit Underwater WaterSurface WaterAbove Buoy BuoyFar BuoyTorch".Split(' ');
        // Pose i begins at frame 60+4i, shows at 62+4i and ends at 63+4i. For i = 18 that gives
        // 132, 134 and 135, all before the final show at 140. The inventory is written at 55,
        // before any pose.
        var calls = "55 VrShaderAudit.WriteInventory inventory.json\n" + string.Concat(poses.Select((pose, index) =>
            $"{60 + 4 * index} VrRenderTestOverrides.BeginCapturePose {pose}\n{62 + 4 * index} show {Camera}\n{62 + 4 * index} show Player 1\n{63 + 4 * index} VrRenderTestOverrides.EndCapturePose\n"));
        var run = Drive(calls + "140 show Player 1\n", 141);
        var landmarks = Enumerable.Range(0, poses.Length).Select(index => Result(run, "VrRenderTestOverrides.BeginCapturePose", index)).ToArray();
        // The expected landmarks are ten Music Garden, one intro gourd, two MapRoom and six
        // Boardwalk, which makes nineteen, one per pose in order.
        Assert.Equal(Enumerable.Repeat("\"Music Garden\"", 10).Concat(new[] { "\"002 Intro Gourd Monument\"", "\"720 MapRoom\"", "\"720 MapRoom\"" })
            .Concat(Enumerable.Repeat("\"002b Boardwalk\"", 6)), landmarks);
        Assert.Equal(poses.Length, run.Count("call VrRenderTestOverrides.EndCapturePose -> true"));
        Assert.Equal(poses.Length, run.Count("[Info] Capture pose snapshot restored and verified."));
        var camera = Shows(run, Camera);
        var player = Shows(run, "Player 1");
        // Player shows 0 and 18 are the first and last poses, and show 19 at frame 140 finds the
        // player restored to the origin.
        Near([40f, 2f, 60f], player[0]);
        Near([-250f, 1f, -600f], player[18]);
        Near([0f, 0f, 0f], player[19]);
        Near([40f, 3.6f, 60f, 0f, 30f, 0f], camera[0]);
        // Camera indices follow the pose list: 5 Beacon, 10 RiverWater, 11 MapRoom, 13 Underwater,
        // 14 WaterSurface and 17 BuoyFar.
        Near([350.3f, 76.2f, -481.1f, 0f, 45f], camera[5]);
        Near([-304f, 2.2f, -676f, 15f, 0f], camera[10]);
        Near([120f, 11.6f, -40f, 0f, -180f], camera[11]);
        Near([-310f, -1.5f, -650f], camera[13]);
        Near([-310f, 0f, -650f, 0f, 0f, 60f], camera[14]);
        Near([-330f, 9.5f, -700f], camera[17]);
        Assert.Contains("[Info] Interaction capture cloned the actual laser and bubble", run.Output);
        Assert.Contains("[Info] Flare smoke capture particles: BigWalkVR Flare Smoke Capture=1, Flare Sparks=0.", run.Output);
        Assert.Contains("[Info] Beacon capture copied LobbyFlareMesh at (461.87, 126.91, -447.67), occluded: True.", run.Output);
        Assert.Contains("[Info] MapRoom test lamps activated: 9; door/puzzle state unchanged.", run.Output);
        Assert.Contains("[Info] MapRoom test lamps restored and verified: 9.", run.Output);
        Assert.Contains("[Info] Torch test owner restored and verified.", run.Output);
    }

    [Fact]
    public void WalkSweepWalksThePoseForwardAndYawSweepTurnsTheViewAtItsRate()
    {
        // The walk runs from frame 42 to 87 inside the MusicGarden pose. The yaw sweep starts at
        // 90 and the camera is shown at 100 and at 200 while it runs, then once more after it
        // ends.
        var run = Drive("41 VrRenderTestOverrides.BeginCapturePose MusicGarden\n42 VrRenderTestOverrides.BeginProfileWalk 60\n87 show Player 1\n87 VrRenderTestOverrides.EndProfileWalk\n" +
            $"88 VrRenderTestOverrides.EndCapturePose\n90 VrRenderTestOverrides.BeginProfileYawSweep 30\n100 show {Camera}\n200 show {Camera}\n201 VrRenderTestOverrides.EndProfileYawSweep\n205 show {Camera}\n", 206);
        var walk = Regex.Match(Result(run, "VrRenderTestOverrides.EndProfileWalk"), @"\{""samples"":(\d+),""distance"":(\S+),""maxDisplacement"":(\S+),""restored"":true\}");
        Assert.InRange(int.Parse(walk.Groups[1].Value), 20, 30);
        Assert.InRange(float.Parse(walk.Groups[2].Value, CultureInfo.InvariantCulture), 1f, 1.3f);
        // Distance equal to maximum displacement means the walk went in a straight line.
        Assert.Equal(walk.Groups[2].Value, walk.Groups[3].Value);
        // MusicGarden stages the player at z 60, so walking 1 to 1.3 m leaves it at z 61 to 61.3.
        Assert.InRange(Shows(run, "Player 1")[0][2], 61f, 61.3f);
        Assert.Equal("true", Result(run, "VrRenderTestOverrides.EndCapturePose"));
        var yaw = Shows(run, Camera);
        // Adding 540, taking mod 360 and subtracting 180 wraps the yaw change into [-180, 180).
        // For example, 350° to 10° gives (10 - 350 + 540) % 360 - 180 = 20. Dividing by the
        // elapsed seconds must give the requested 30 degrees per second.
        Assert.InRange(((yaw[1][4] - yaw[0][4] + 540f) % 360f - 180f) / (yaw[1][6] - yaw[0][6]), 29f, 31f);
        Near([0f, 1.6f, 0f, 0f, 0f, 0f], yaw[2]);
    }

    [Fact]
    public void IdentityCaptureWritesTwoBlankFramesOfEachViewAndItsManifestThenRestoresTheOverride()
    {
        // The capture is asked for at 140, reported active at 141 and finished by 160.
        var run = Drive("140 VrRenderTestOverrides.BeginIdentityControlCapture identity\n141 VrSettingsMenu.get_IdentityCaptureActive\n160 VrSettingsMenu.get_IdentityCaptureActive\n", 161);
        var folder = Path.Combine(run.GameRoot, "identity");
        foreach (var image in new[] { "dev-camera-0", "dev-camera-1", "desktop-mirror-0", "desktop-mirror-1" })
        {
            var bytes = File.ReadAllBytes(Path.Combine(folder, image + ".ppm"));
            // The header "P6\n1920 1080\n255\n" is exactly 17 bytes, followed by 1920 × 1080 × 3 =
            // 6,220,800 bytes of RGB.
            Assert.Equal("P6\n1920 1080\n255\n", System.Text.Encoding.ASCII.GetString(bytes, 0, 17));
            Assert.Equal(17 + 1920 * 1080 * 3, bytes.Length);
            // No index outside zero means every pixel byte is black.
            Assert.True(bytes.AsSpan(17).IndexOfAnyExcept((byte)0) < 0);
        }
        Assert.Equal("{\"frames\":2,\"devWidth\":1920,\"devHeight\":1080,\"desktopWidth\":1920,\"desktopHeight\":1080,\"renderPostProcessing\":false,\"dithering\":false,\"deterministicScene\":true,\"shader\":\"Universal Render Pipeline/Lit\",\"rendererCount\":3}",
            File.ReadAllText(Path.Combine(folder, "capture.json")));
        Assert.False(File.Exists(Path.Combine(folder, "capture-error.txt")));
        Assert.Equal(("true", "false"), (Result(run, "VrSettingsMenu.get_IdentityCaptureActive"), Result(run, "VrSettingsMenu.get_IdentityCaptureActive", 1)));
        Assert.Contains("[Info] Identity control dev camera settings restored: postProcessing=False, dithering=True", run.Output);
    }

    [Fact]
    public void RenderDocCaptureCompletesThroughTheHeadsetWithTheIndirectDrawControl()
    {
        // Both calls go in frame 100, and the completion file records frames 100 to 101.
        var run = Drive("100 VrRenderTestOverrides.BeginRenderDocCapture capture\n100 VrRenderTestOverrides.IssueRenderDocIndirectDrawControl\n", 103);
        Assert.Equal("null", Result(run, "VrRenderTestOverrides.IssueRenderDocIndirectDrawControl"));
        Assert.Contains("[Info] RenderDoc capture complete: capture", run.Output);
        Assert.Equal("{\"template\":\"capture\",\"firstFrame\":100,\"lastFrame\":101}", File.ReadAllText(Path.Combine(run.GameRoot, "capture.complete")));
    }

    [Fact]
    public void ShaderAuditWritesTheInventoryAndProbesTheIsolatedEffect()
    {
        var run = Drive("50 VrShaderAudit.WriteInventory inventory.json\n50 VrShaderAudit.set_SelectedEffect 1\n50 VrShaderAudit.set_EffectTime 0.5\n" +
            "51 VrRenderTestOverrides.BeginCapturePose ShaderEffect\n52 VrShaderAudit.WriteProbe probe.json\n53 VrRenderTestOverrides.EndCapturePose\n", 54);
        // The inventory call returns 3, and the inventory file then lists effect 1 as chimney
        // smoke with two owners.
        Assert.Equal("3", Result(run, "VrShaderAudit.WriteInventory"));
        var inventory = File.ReadAllText(Path.Combine(run.GameRoot, "inventory.json"));
        Assert.StartsWith("{\"schemaVersion\":1,\"owners\":[{\"path\":", inventory);
        Assert.Contains("{\"index\":1,\"label\":\"Effect001\",\"key\":\"Particles/Smoke|Chimney Smoke|_FADING_ON,_SOFTPARTICLES_ON|Billboard\",\"source\":\"/Cottage/Chimney Smoke\",\"shader\":\"Particles/Smoke\",\"material\":\"Chimney Smoke\",\"owners\":[\"/Cottage/Chimney Smoke\",\"/Lighthouse/Chimney Smoke\"]}", inventory);
        // The probe renders effect 1 at time 0.5 on isolation layer 29 and counts 16 particles,
        // all from the capture system.
        Assert.Equal("{\"index\":1,\"time\":0.5,\"source\":\"/Cottage/Chimney Smoke\",\"key\":\"Particles/Smoke|Chimney Smoke|_FADING_ON,_SOFTPARTICLES_ON|Billboard\",\"isolationLayer\":29,\"shader\":\"Particles/Smoke\",\"material\":\"Chimney Smoke\",\"particleCount\":16,\"systems\":[{\"name\":\"BigWalkVR Shader Effect Capture\",\"count\":16}]}",
            File.ReadAllText(Path.Combine(run.GameRoot, "probe.json")));
        Assert.Equal("true", Result(run, "VrRenderTestOverrides.EndCapturePose"));
    }

    [Fact]
    public void ProfilesRunThroughTheDriverAndRestoreEachQualityToggle()
    {
        // Each of the eleven toggles begins at frame 141+2i and ends one frame later. The last,
        // VeryLow at i = 10, begins at 161 and ends at 162, before both profiles end at 170.
        var toggles = "RenderScale Shadows PostProcessing Crest Enviro Flora Preset None Glass Low VeryLow".Split(' ');
        var run = Drive("140 VrCpuProfile.Begin\n140 VrPerformanceMonitor.BeginProfile\n" + string.Concat(toggles.Select((toggle, index) =>
            $"{141 + 2 * index} VrQualityPreset.BeginProfile {toggle}\n{142 + 2 * index} VrQualityPreset.EndProfile\n")) +
            "170 VrPerformanceMonitor.EndProfile\n170 VrCpuProfile.End\n", 171);
        // From frame 140 to 170 the CPU profile records 30 frames, with one VrRenderer.RenderFrame
        // call each.
        Assert.Matches(@"^\{""frames"":30,""restored"":true,""observerCalibration"":\{""calls"":1024,.*""name"":""VrRenderer.RenderFrame"",""calls"":30,", Result(run, "VrCpuProfile.End"));
        Assert.Matches(@"^\{""count"":30,.*""hooks"":\[\{""name"":""pixel rule lookup"",""calls"":0,""totalMs"":0\},", Result(run, "VrPerformanceMonitor.EndProfile"));
        // Index 6 is the Preset toggle, applied at quality level 3.
        Assert.Matches(@"^\{""toggle"":""Preset"",""state"":""applied"",""qualityLevel"":3,.*""shadowResolution"":1024,""shadowCascades"":2,.*""floraShadowMaximum"":50,", Result(run, "VrQualityPreset.BeginProfile", 6));
        Assert.Contains("\"toggle\":\"VeryLow\",\"state\":\"applied\",\"qualityLevel\":0,", Result(run, "VrQualityPreset.BeginProfile", 10));
        // Each EndProfile result names its own toggle and reports quality level 3 restored.
        Assert.All(toggles.Select((toggle, index) => Result(run, "VrQualityPreset.EndProfile", index)), (result, index) =>
            Assert.StartsWith($"{{\"toggle\":\"{toggles[index]}\",\"state\":\"restored\",\"qualityLevel\":3,", result));
    }

    [Fact]
    public void PoseAndSweepCallsRefuseWithoutOrOverAnActiveOne()
    {
        // Frame 50 has a walk and an end with no pose active, then an unknown pose. At 51 MapRoom
        // succeeds, so MusicGarden and a second yaw sweep are refused. The end at 52 closes
        // MapRoom.
        var run = Drive("50 VrRenderTestOverrides.BeginProfileWalk 5\n50 VrRenderTestOverrides.EndCapturePose\n50 VrRenderTestOverrides.BeginCapturePose Summit\n" +
            "51 VrRenderTestOverrides.BeginCapturePose MapRoom\n51 VrRenderTestOverrides.BeginCapturePose MusicGarden\n51 VrRenderTestOverrides.BeginProfileYawSweep 10\n" +
            "51 VrRenderTestOverrides.BeginProfileYawSweep 10\n52 VrRenderTestOverrides.EndCapturePose\n", 53);
        Assert.Equal("System.InvalidOperationException: Walking requires an active capture pose and no existing walk profile.", Result(run, "VrRenderTestOverrides.BeginProfileWalk"));
        // Ending with no pose returns false, and ending the MapRoom pose returns true.
        Assert.Equal(("false", "true"), (Result(run, "VrRenderTestOverrides.EndCapturePose"), Result(run, "VrRenderTestOverrides.EndCapturePose", 1)));
        // Call 0 is Summit and call 2 is MusicGarden, since call 1, MapRoom, succeeded.
        Assert.Equal("System.ArgumentException: Unknown capture pose. (Parameter 'pose')", Result(run, "VrRenderTestOverrides.BeginCapturePose"));
        Assert.Equal("System.InvalidOperationException: A capture pose is already active.", Result(run, "VrRenderTestOverrides.BeginCapturePose", 2));
        Assert.Equal("System.InvalidOperationException: A yaw profile is already active.", Result(run, "VrRenderTestOverrides.BeginProfileYawSweep", 1));
        // Only the MapRoom end restores a snapshot, and the refused calls never took one.
        Assert.Equal(1, run.Count("Capture pose snapshot restored and verified."));
    }

    [Fact]
    public void AFailedPoseRollsBackAndTheAuditKeepsLayer29ToItsIsolatedEffect()
    {
        // The frame-50 ShaderEffect pose comes before any inventory is written and is the call
        // that throws. MapRoom at 51 is then the active pose for the probe at 52. The second
        // ShaderEffect pose, at 53, follows an inventory.
        var run = Drive("50 VrRenderTestOverrides.BeginCapturePose ShaderEffect\n51 show Player 1\n51 VrRenderTestOverrides.BeginCapturePose MapRoom\n" +
            "52 VrShaderAudit.WriteProbe probe.json\n52 VrRenderTestOverrides.EndCapturePose\n53 VrShaderAudit.WriteInventory inventory.json\n" +
            "53 VrRenderTestOverrides.BeginCapturePose ShaderEffect\n54 VrShaderAudit.WriteInventory again.json\n54 VrRenderTestOverrides.EndCapturePose\n", 55);
        // The failed pose puts the snapshot back before it throws, leaving the player where it was.
        HandsTests.InOrder(run, "[Info] Capture pose snapshot restored and verified.", "[GameHost] call VrRenderTestOverrides.BeginCapturePose threw ");
        Near([0f, 0f, 0f], Shows(run, "Player 1")[0]);
        Assert.Equal("\"720 MapRoom\"", Result(run, "VrRenderTestOverrides.BeginCapturePose", 1));
        Assert.Equal("System.InvalidOperationException: Shader effect camera is not isolated.", Result(run, "VrShaderAudit.WriteProbe"));
        Assert.Equal("System.InvalidOperationException: Shader audit layer is occupied.", Result(run, "VrShaderAudit.WriteInventory", 1));
        // Neither refused write leaves a file behind.
        Assert.False(File.Exists(Path.Combine(run.GameRoot, "again.json")) || File.Exists(Path.Combine(run.GameRoot, "probe.json")));
        // Three restores are expected: the failed pose's rollback, the end at 52 and the end at
        // 54.
        Assert.Equal(3, run.Count("Capture pose snapshot restored and verified."));
    }

    [Fact]
    public void AFailedIdentityCaptureWritesItsErrorAndACanceledOneNothingBothRestoringTheOverride()
    {
        var run = new GameHostRun();
        // A directory named like the first image makes writing that image fail.
        Directory.CreateDirectory(Path.Combine(run.GameRoot, "failed", "dev-camera-0.ppm"));
        // A folder that can't be made (a file is in its place) leaves no capture armed for the next Begin.
        File.WriteAllText(Path.Combine(run.GameRoot, "taken"), "");
        run = Drive("140 VrRenderTestOverrides.CancelIdentityControlCapture\n140 VrRenderTestOverrides.BeginIdentityControlCapture canceled\n" +
            "140 VrRenderTestOverrides.BeginIdentityControlCapture canceled\n141 VrRenderTestOverrides.CancelIdentityControlCapture\n" +
            "145 VrRenderTestOverrides.BeginIdentityControlCapture taken\n150 VrRenderTestOverrides.BeginIdentityControlCapture failed\n" +
            "170 VrSettingsMenu.get_IdentityCaptureActive\n", 171, "", run);
        // The second Begin at frame 140 is refused because the first is still active.
        Assert.Equal("System.InvalidOperationException: An identity-control capture is already active.", Result(run, "VrRenderTestOverrides.BeginIdentityControlCapture", 1));
        // The cancel at 140 comes before any capture exists, so only the cancel at 141 logs a
        // restore.
        Assert.Equal(1, run.Count("[Info] Identity control 2D capture canceled and runtime state restored."));
        Assert.Empty(Directory.GetFiles(Path.Combine(run.GameRoot, "canceled")));
        // GetFiles lists only files, so the blocking directory isn't counted, and the error text
        // is the only file written.
        Assert.Equal(new[] { "capture-error.txt" }, Directory.GetFiles(Path.Combine(run.GameRoot, "failed")).Select(Path.GetFileName));
        Assert.Contains("dev-camera-0.ppm", File.ReadAllText(Path.Combine(run.GameRoot, "failed", "capture-error.txt")));
        Assert.Contains("[Error] Identity control 2D capture failed: System.UnauthorizedAccessException", run.Output);
        // By frame 170 neither failure has left a capture active.
        Assert.Equal("false", Result(run, "VrSettingsMenu.get_IdentityCaptureActive"));
    }

    [Fact]
    public void RenderDocRefusesASecondCaptureAndTheControlNeedsItsShader()
    {
        // In process no driver has brought the control's shader.
        Assert.Equal("The RenderDoc indirect-draw control shader is not loaded.", Assert.Throws<InvalidOperationException>(VrRenderTestOverrides.IssueRenderDocIndirectDrawControl).Message);
        // In the driver the control call at frame 10 returns null. Of the two captures begun at
        // 100, only the first completes.
        var run = Drive("10 VrRenderTestOverrides.IssueRenderDocIndirectDrawControl\n100 VrRenderTestOverrides.BeginRenderDocCapture first\n" +
            "100 VrRenderTestOverrides.BeginRenderDocCapture second\n", 103);
        Assert.Equal("null", Result(run, "VrRenderTestOverrides.IssueRenderDocIndirectDrawControl"));
        Assert.Equal("System.InvalidOperationException: Could not begin the RenderDoc capture: 1.", Result(run, "VrRenderTestOverrides.BeginRenderDocCapture", 1));
        Assert.Equal(1, run.Count("[Info] RenderDoc capture complete: "));
        Assert.True(File.Exists(Path.Combine(run.GameRoot, "first.complete")));
    }

    [Fact]
    public void ProfilesRefuseWithoutABaselineOrSamplesAndWhileActive()
    {
        // The calls file is not in frame order, and each assertion picks its call by order of
        // appearance in the log. The native timing profile started at 10 has no samples at 20. At
        // 140, None is accepted, so Glass is refused as a second active profile. The CPU profile
        // runs from 140 to 145.
        var run = Drive("10 VrPerformanceMonitor.BeginProfile\n20 VrPerformanceMonitor.EndProfile\n35 VrQualityPreset.BeginProfile Shadows\n" +
            "140 VrQualityPreset.EndProfile\n140 VrQualityPreset.BeginProfile Sharpness\n140 VrQualityPreset.BeginProfile None\n140 VrQualityPreset.BeginProfile Glass\n" +
            "140 VrPerformanceMonitor.EndProfile\n140 VrPerformanceMonitor.BeginProfile\n140 VrPerformanceMonitor.BeginProfile\n141 VrPerformanceMonitor.CancelProfile\n" +
            "142 VrPerformanceMonitor.EndProfile\n140 VrCpuProfile.Begin\n140 VrCpuProfile.Begin\n145 VrCpuProfile.End\n", 146);
        // The shape of the calls shows that this failed End also closes the profile, because the
        // End at 140 then finds none active.
        Assert.Equal("System.InvalidOperationException: OpenVR returned no timing samples.", Result(run, "VrPerformanceMonitor.EndProfile"));
        // At frame 35 the World XR rig is not yet populated, while at 140 BeginProfile None
        // succeeds.
        Assert.Equal("System.InvalidOperationException: A populated World XR rig is required for quality profiling.", Result(run, "VrQualityPreset.BeginProfile"));
        Assert.Equal("System.InvalidOperationException: No quality profile is active.", Result(run, "VrQualityPreset.EndProfile"));
        Assert.StartsWith("System.ArgumentException: Requested value 'Sharpness' was not found.", Result(run, "VrQualityPreset.BeginProfile", 1));
        Assert.Equal("System.InvalidOperationException: Quality profile None is already active.", Result(run, "VrQualityPreset.BeginProfile", 3));
        Assert.Equal("System.InvalidOperationException: No native timing profile is active.", Result(run, "VrPerformanceMonitor.EndProfile", 1));
        Assert.Equal("System.InvalidOperationException: A native timing profile is already active.", Result(run, "VrPerformanceMonitor.BeginProfile", 2));
        Assert.Equal("System.InvalidOperationException: No native timing profile is active.", Result(run, "VrPerformanceMonitor.EndProfile", 2));
        Assert.Equal("System.InvalidOperationException: CPU profile is already active.", Result(run, "VrCpuProfile.Begin", 1));
        // From frame 140 to 145 the CPU profile records five frames and restores state.
        Assert.StartsWith("{\"frames\":5,\"restored\":true,", Result(run, "VrCpuProfile.End"));
    }
}
