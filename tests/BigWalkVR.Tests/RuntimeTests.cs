/*
 * The plugin's start and end as GameHost runs it: desktop mode, headset mode with the world
 * entered and left, the cases where XR must not start, quitting and unloading.
 */
using Xunit;

namespace BigWalkVR.Tests;

public class RuntimeTests
{
    /// <summary>
    /// First throws when no line matches, so a changed prefix or count fails the test here.
    /// </summary>
    private static string Line(GameHostRun run, string start) => run.Output.Split('\n').First(line => line.StartsWith(start));

    private static GameHostRun Run(IDictionary<string, string>? environment, params string[] arguments) => new GameHostRun().Run(environment, arguments);

    [Fact]
    public void DesktopModeInstallsOnlyThePlayerNetworkingAndDoesNoHeadsetWork()
    {
        var run = Run(null, "-bigwalkvr-non-vr", "--world", "10", "--frames", "40");
        Assert.Contains("[Info] Non-VR mode enabled with VR player networking.", run.Output);
        // The count is part of the prefix, so any change in the number of desktop patches makes
        // this lookup fail.
        var patches = Line(run, "[GameHost] 13 patched methods after load: ");
        // One target of each networking install: hands, the look sync and the version check.
        foreach(var target in new[] { "PlayerNetworking.UserCode_CmdPickUp__PlayerHeldInformation", "PlayerCharacter.LateUpdate", "HouseAuthenticator.OnAuthResponseMessage" })
            Assert.Contains(target, patches);
        Assert.Contains("[Game] PlayerCharacter.OnStartLocalPlayer Player 1", run.Output);
        Assert.DoesNotContain("[Headset]", run.Output);
        Assert.DoesNotContain("[Unity] XR", run.Output);
        Assert.Equal(0, run.ExitCode);
    }

    [Fact]
    public void TheWorldRigIsBuiltAroundThePlayerCameraFollowsTheHeadAndTheLocalPlayersStopLeavesTheWorld()
    {
        var run = new GameHostRun();
        // This is the first frame for the click lines built by MenuTests.Click. It is passed by
        // ref, so the helper may move it on.
        var click = 170;
        // The head starts at 1.7 m, moves 0.1 right and 0.2 forward with a 30 degree yaw over
        // frames 50 to 55, and returns to its start at 100.
        File.WriteAllText(Path.Combine(run.GameRoot, "input.txt"), "0 head 0 1.7 0\n50-55 head 0.1 1.7 0.2 yaw 30\n100 head 0 1.7 0\n" + MenuTests.Click(ref click, "right", -600, -20));
        // The calls file makes GameHost invoke members at set frames. IsWorld is probed at 59 and
        // at 152, on each side of the leave at 150, and the profile begun at 140 is ended at 160.
        File.WriteAllText(Path.Combine(run.GameRoot, "calls.txt"), "59 CameraCapture.get_IsWorld\n140 VrQualityPreset.BeginProfile RenderScale\n" +
            "140 VrPerformanceMonitor.BeginProfile\n152 CameraCapture.get_IsWorld\n160 VrPerformanceMonitor.EndProfile\n");
        run.Run(null, "-bigwalkvr-vr", "--world", "30", "--leave", "150", "--frames", "240", "--input", Path.Combine(run.GameRoot, "input.txt"),
            "--calls", Path.Combine(run.GameRoot, "calls.txt"));
        Assert.Contains("[Info] Captured world camera for VR: ready.", run.Output);
        // The rig puts the headset's starting point on the player camera, which stays off.
        var world = run.Output.IndexOf("[GameHost] world view: PlayerCamera off at (0.00, 1.60, 0.00), XR camera at (0.00, 1.60, 0.00) turned (0, 0, 0)");
        var turned = run.Output.IndexOf("XR camera at (0.10, 1.60, 0.20) turned (0, 30, 0)");
        var stop = run.Output.IndexOf("[Game] PlayerCharacter.OnStopClient Player 1");
        // IndexOf returns -1 when text is missing, so the "world > 0" check also requires the
        // world line to be present, and the rest fixes the order.
        Assert.True(world > 0 && turned > world && stop > turned);
        Assert.True(run.Output.IndexOf("crosshair hidden", world) > 0);
        Assert.DoesNotContain("crosshair shown", run.Output);
        // The is-var pattern captures the index inside the expression so it can be bounded by the
        // stop index.
        Assert.True(run.Output.IndexOf("call CameraCapture.get_IsWorld -> true") is var inWorld && inWorld > 0 && inWorld < stop);
        Assert.True(run.Output.IndexOf("call CameraCapture.get_IsWorld -> false") > stop);
        // The game saves and goes back to its main menu: the profile is put back, the HUD and the menu sky return, the
        // menus are laid out ahead of the head and clicked, and every frame reaches the headset.
        Assert.Contains("\"pipelineRenderScale\":0.75,", run.Output);
        Assert.True(run.Output.IndexOf("[Game] SaveManager.WriteCurrentSaveData") > stop);
        Assert.Contains("\"saveEvents\":[{\"elapsedSeconds\":", run.Output);
        // In the report 200 frames after entering the world, which comes after leaving, render
        // scale is back to the 1.00 baseline.
        Assert.Contains("[GameHost] view +200 quality: render scale 1.00 xr 1.00,", run.Output);
        Assert.Matches(@"view \+200 materials: [^\n]*; sky BigWalkVR Menu Sky,", run.Output);
        Assert.Contains("[GameHost] menu +180: crosshair hidden, menu camera off, BigWalkVR Rig/BigWalkVR XR Camera 0.00 1.70 0.00 yaw 0; overlays on [HUDCanvas]; laid out [TitleCanvas 1.50 0.00 1.20,", run.Output);
        Assert.True(run.Output.IndexOf("[Game] TitleMenu Settings") > stop);
        Assert.Contains("[Headset] OpenVR session ended after 240 frames", run.Output);
        Assert.DoesNotContain("OpenVR initialization failed", run.Output);
        // The preloader's crash monitor step is expected to throw PlatformNotSupportedException
        // here, so that one name is removed before searching for any other exception.
        Assert.DoesNotContain("Exception", run.Output.Replace("PlatformNotSupportedException", ""));
    }

    [Fact]
    public void XrDoesNotStartWithoutDirect3D11OrForANetworkObserver()
    {
        // With the relaunched marker set and no -force-d3d11, no relaunch happens. The error line
        // checked below shows the game stays on Direct3D12.
        var direct3D12 = Run(new Dictionary<string, string> { ["BIGWALKVR_FORCE_D3D11_RELAUNCHED"] = "1" }, "-bigwalkvr-vr", "--frames", "10");
        var observer = Run(null, "-bigwalkvr-vr", "-force-d3d11", "-bigwalkvr-network-observer", "--frames", "10");
        Assert.Contains("[Error] Big Walk VR requires Direct3D 11, but the game is using Direct3D12.", direct3D12.Output);
        Assert.Contains("[Info] Network observer mode enabled without OpenVR rendering.", observer.Output);
        foreach(var run in new[] { direct3D12, observer })
        {
            // Both runs still install the same 52 patches. Only the XR start is held back.
            Assert.Contains("WorldManager.Start", Line(run, "[GameHost] 52 patched methods after load: "));
            Assert.DoesNotContain("XRDisplaySubsystem started", run.Output);
            Assert.DoesNotContain("[Headset]", run.Output);
        }
    }

    [Fact]
    public void QuittingDeletesTheSessionLockAndUnloadShutsDownOnceAndUnpatches()
    {
        var run = Run(null, "-bigwalkvr-vr", "-force-d3d11", "--frames", "20", "--unload");
        // After quitting, the session lock under UserData must be gone.
        Assert.False(File.Exists(Path.Combine(run.GameRoot, "UserData", "BigWalkVRInstaller", "GameSession.lock")));
        Assert.Contains("[GameHost] 67 patched methods before unload", run.Output);
        Assert.Contains("[GameHost] 0 patched methods after unload", run.Output);
        // The headset session ends before the patches are removed. The counts of 1 below show that
        // quitting and then unloading shut things down only once.
        Assert.True(run.Output.IndexOf("[Headset] OpenVR session ended") < run.Output.IndexOf("[GameHost] 0 patched methods after unload"));
        Assert.Equal(1, run.Count("[Headset] OpenVR session ended"));
        Assert.Equal(1, run.Count("[Unity] XRDisplaySubsystem stopped"));
        Assert.Equal(1, run.Count("[Info] Steam Audio spatialisation stopped."));
    }

    [Fact]
    public void AFailedStartRollsBackXrAndTheFramesGoOnWithoutARig()
    {
        var run = new GameHostRun();
        // The item-offsets file holds JSON null, which makes the start fail partway, after XR has
        // started.
        File.WriteAllText(Path.Combine(run.GameRoot, "offsets.json"), "null");
        run.Run(null, "-bigwalkvr-vr", "-force-d3d11", "--world", "10", "--frames", "30", "--item-offsets", Path.Combine(run.GameRoot, "offsets.json"));
        var stopped = run.Output.IndexOf("[Unity] XRDisplaySubsystem stopped");
        Assert.True(stopped > run.Output.IndexOf("[Unity] XRDisplaySubsystem started"));
        // XR is stopped before the error is logged, so the rollback runs ahead of the report. The
        // single stop shows it is not repeated at quit.
        Assert.True(run.Output.IndexOf("[Error] OpenVR initialization failed: Object reference not set") > stopped);
        Assert.Equal(1, run.Count("[Unity] XRDisplaySubsystem stopped"));
        // The frames go on with the game's own camera on and no XR camera.
        Assert.Contains("[GameHost] world view: PlayerCamera on at (0.00, 1.60, 0.00), no XR camera", run.Output);
        Assert.Contains("[GameHost] quit after 30 frames", run.Output);
    }
}
