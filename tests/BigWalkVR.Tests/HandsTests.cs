/*
 * The hands in the world, driven through GameHost by headset input files: grabbing near and at a
 * distance, holding with saved, authored and free grips, passing, placing, throwing, carrying
 * another player, the cowbell and flare gestures, using switches, targets and held props, sign
 * editing, grip calibration and the grab self-test, the binocular and telescope view, walking,
 * turning, posture and escaping a carry; then the rules these rest on, in process.
 * World layout (WorldScene.World.cs): the player stands at the origin facing +z; a hand at
 * tracking (x, y, z) is at world (x, y - 0.1, z); the props stand in a row at y 1, z 0.6.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using UnityEngine;
using Xunit;

namespace BigWalkVR.Tests;

/// <summary>
/// End-to-end tests: each one starts GameHost in VR mode on world 10 with a generated headset input
/// script and checks its printed log. Script lines start with a frame or a frame range and then
/// name a device with its values. Judged by the throw test's numbers, a from..to value moves across
/// its range at 90 frames a second.
/// </summary>
public class HandsTests
{
    /// <summary>
    /// Frame 0 puts the head at 1.7 m and both hands at tracking (±0.2, 1.1, 0.3), which is world
    /// (±0.2, 1.0, 0.3). It is put before every script, so each run starts from the same pose.
    /// </summary>
    private const string Rest = "0 head 0 1.7 0 | left -0.2 1.1 0.3 | right 0.2 1.1 0.3\n";

    /// <summary>
    /// Uses a fresh temporary game folder, so no offsets, config or saved files carry over from
    /// another run.
    /// </summary>
    internal static GameHostRun World(string input, int frames, string? offsets = null, params string[] more) => World(new GameHostRun(), input, frames, offsets, more);

    /// <summary>
    /// The input script and any offsets file are written into the run's game folder. The extra
    /// arguments go after the fixed ones, and the run passes no environment overrides.
    /// </summary>
    internal static GameHostRun World(GameHostRun run, string input, int frames, string? offsets = null, params string[] more)
    {
        var arguments = new List<string> { "-bigwalkvr-vr", "-force-d3d11", "--world", "10", "--frames", frames.ToString(), "--input", Path.Combine(run.GameRoot, "input.txt") };
        // The input path has to be the last element at this point: arguments[^1] is the file the
        // script is written to.
        File.WriteAllText(arguments[^1], Rest + input);
        if(offsets != null)
        {
            File.WriteAllText(Path.Combine(run.GameRoot, "offsets.json"), offsets);
            arguments.AddRange(new[] { "--item-offsets", Path.Combine(run.GameRoot, "offsets.json") });
        }
        return run.Run(null, arguments.Concat(more).ToArray());
    }

    /// <summary>
    /// Binding port 0 on loopback lets the system pick an unused port. The listener is stopped so
    /// that the hosting GameHost can bind that port itself.
    /// </summary>
    private static string FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
        listener.Stop();
        return port;
    }

    // Each text must appear after the one before it.
    internal static void InOrder(GameHostRun run, params string[] texts)
    {
        // The search resumes after the end of the previous match. A text listed twice therefore
        // needs two separate occurrences, and matches may not overlap.
        var at = 0;
        foreach(var text in texts)
        {
            var next = run.Output.IndexOf(text, at, StringComparison.Ordinal);
            Assert.True(next >= 0, $"Missing (in this order): {text}\n{run.Output}");
            at = next + text.Length;
        }
        // A run fails if it logged that VR rendering stopped, even when every text was found.
        Assert.DoesNotContain("VR rendering stopped", run.Output);
    }

    [Fact]
    public void AGripInReachTakesAPropButNotOneFromTheOwnPocket()
    {
        // The first grip happens where the log shows the Pocket Watch placed in the holster
        // pocket, and it must not take the watch. The second grip sweeps the hand along x 0 from z
        // 0.2 to 0.6 and takes the Apple once it is in reach, with the hand at world z 0.46.
        var run = World("20-40 right 0.25 1.0 0.0 grip\n41 right 0.2 1.1 0.3\n45-70 right 0 1.1 0.2..0.6 grip\n", 80);
        Assert.DoesNotContain("ActionPickUpProp Pocket Watch", run.Output);
        InOrder(run, "[Game] PlayerActions.ActionPlaceInHome Pocket Watch in HolsterPocket", "[Game] PlayerActions.ActionPickUpProp Apple",
            "[Game] PlayerHands.PickUp Apple by Player 1 (predicted)", "[GameHost] holding Apple at (0.00, 1.00, 0.46)");
    }

    [Fact]
    public void TheTriggerCastsABeamAndAGripPressTakesThePropItHits()
    {
        // Pitch -90 aims the beam straight up, 1 m from the hand to y 2.0, hitting nothing. Back
        // at rest the beam runs forward and stops on the Mug at z 0.55. A grip while the trigger
        // is held takes the Mug to the hand at (0, 0, 0.05).
        var run = World("12-16 right 0.2 1.1 0.3 pitch -90 trigger\n18 right 0.2 1.1 0.3\n20-40 right trigger\n30-40 right grip\n", 60);
        InOrder(run, "[GameHost] right beam from (0.20, 1.00, 0.30) to (0.20, 2.00, 0.30) on nothing",
            "[GameHost] right beam from (0.20, 1.00, 0.30) to (0.20, 1.00, 0.55) on a target", "[Game] PlayerActions.ActionPickUpProp Mug",
            "[GameHost] right beam off", "[GameHost] holding Mug at (0.20, 1.00, 0.30), prop in hand at (0.00, 0.00, 0.05) turned (0, 0, 0)");
    }

    [Fact]
    public void AHeldPropSitsBySavedOffsetMirroredForTheLeftHandElseByItsAuthoredPointElseWhereGrabbed()
    {
        // Five holds in turn: the right hand takes the Mug with its saved offset, then the left
        // hand takes it with the offset mirrored. The Lantern uses its authored point, and the
        // Apple is held where it was grabbed. The final lift of 0.2 m keeps the same free offset.
        var run = World("15 right 0.2 1.1 0.6\n20-35 right grip\n38 right 0.2 1.1 0.3\n39 left 0.1 1.1 0.6\n40-55 left grip\n58 left -0.2 1.1 0.3\n" +
            "59 right -0.2 1.1 0.6\n60-75 right grip\n78 right 0 1.1 0.55\n80-95 right grip\n85-90 right 0 1.1..1.3 0.55\n", 100,
            "{\"items\":{\"458b6fd0:Mug\":{\"grabPointLocalPosition\":[0,0,0.1],\"heldRotationOffset\":[0,0.7071068,0,0.7071068]}}}");
        // The saved grip point (0, 0, 0.1) turned 90 degrees about y becomes (0.1, 0, 0), and
        // taken from the hand it gives (-0.10, 0, 0). The left hand's mirror flips x and the turn.
        InOrder(run, "holding Mug at (0.20, 1.00, 0.60), prop in hand at (-0.10, 0.00, 0.00) turned (0, 90, 0)",
            "holding Mug at (0.10, 1.00, 0.60), prop in hand at (0.10, 0.00, 0.00) turned (0, -90, 0)",
            "holding Lantern at (-0.20, 1.00, 0.60), prop in hand at (0.00, -0.08, 0.00) turned (0, 0, 0)",
            "holding Apple at (0.00, 1.00, 0.55), prop in hand at (0.00, 0.00, 0.05) turned (0, 0, 0)",
            "holding Apple at (0.00, 1.20, 0.55), prop in hand at (0.00, 0.00, 0.05) turned (0, 0, 0)");
    }

    [Fact]
    public void TheOtherHandTakesTheHeldPropAndLettingGoNearAFreeHomePlacesIt()
    {
        // The left hand grips 0.1 m past the Apple while the right still holds it. The right hand
        // lets go first and the left then picks it up, 0.05 m behind its grip. Carried to world
        // (0.5, 1.3, 0.1) and let go at frame 60, the Apple goes into the Shelf Home.
        var run = World("15 right 0 1.1 0.55\n20-60 right grip\n29 left 0 1.1 0.65\n30-60 left grip\n40-50 left 0..0.5 1.1..1.4 0.65..0.1\n", 70);
        InOrder(run, "holding Apple at (0.00, 1.00, 0.55), prop in hand at (0.00, 0.00, 0.05)", "[Game] PlayerActions.ActionDropPropOrPlayer Apple",
            "[Game] PlayerActions.ActionPickUpProp Apple", "holding Apple at (0.00, 1.00, 0.65), prop in hand at (0.00, 0.00, -0.05)",
            "holding Apple at (0.50, 1.30, 0.10)", "[Game] PlayerActions.ActionPlaceInHome Apple in Shelf Home", "[GameHost] holding nothing");
        // Placing in a home counts as no throw, so no throw charge may be logged.
        Assert.DoesNotContain("(throw charge", run.Output);
    }

    [Fact]
    public void LettingGoThrowsWithTheHandsVelocityClampedToTheThrowLimit()
    {
        // 1.8 m/s up gives 1.35 m/s; 22.5 m/s forward is held to 10 m/s (12 m/s maximum force). The body's own
        // velocity is added: none from a still hand once a jump has landed, the walk's from a hand carried along.
        var run = World("15 right 0 1.1 0.55\n20-40 right grip\n35-45 right 0 1.1..1.3 0.55\n48 right 0.2 1.1 0.55\n50-60 right grip\n55-65 right 0.2 1.1 0.55..3.05\n" +
            "70 right 0.2 1.1 0.3 jump\n130 left -0.2 1.1 0.55\n135-150 left grip\n160-175 left grip\n160-180 left stick=0,1\n", 190);
        // The Lantern is let go twice by the left hand: once while the body stands still after the
        // landing, and once while the left stick walks forward. That gives z 1.00 and 1.88 m/s.
        // Lifting 0.2 m over 10 frames is 1.8 m/s. Moving 2.5 m over 10 frames is 22.5 m/s.
        InOrder(run, "[Game] PlayerHands.Drop Apple by Player 1 (throw charge 0.11)", "velocity (0.00, 1.35, 0.00)",
            "[Game] PlayerHands.Drop Mug by Player 1 (throw charge 0.83)", "velocity (0.00, 0.00, 10.00)", "[Game] PlayerMover landed Player 1",
            "[Game] Prop.SetDropped Lantern at (-0.20, 0.92, 0.55) velocity (0.00, 0.00, 0.00)", "[Game] PlayerMover walking Player 1",
            "[Game] Prop.SetDropped Lantern at (-0.20, 0.92, 1.00) velocity (0.00, 0.00, 1.88)");
    }

    [Fact]
    public void TheTriggerNearAnotherPlayersGrabColliderCarriesThemUntilLetGo()
    {
        // The joining GameHost runs without VR on its own task for 330 frames. The host is started
        // afterwards on the same port.
        var port = FreePort();
        // The joining player stands 1 m to the right; its grab collider is at (1, 1.2, 0).
        var other = Task.Run(() => new GameHostRun().Run(null, "-bigwalkvr-non-vr", "--join", port, "--world", "10", "--frames", "330"));
        // The hand at tracking (0.8, 1.3, 0.1) is world (0.8, 1.2, 0.1), about 0.22 m from the
        // collider's centre. Frames 150 to 200 hold the trigger, and letting go drops the carried
        // player.
        var run = World("100 right 0.8 1.3 0.1\n150-200 right trigger\n", 450, null, "--host", port);
        // The joining run is waited on before its output is read; Result below then returns at
        // once.
        other.Wait();
        InOrder(run, "[Mirror] Server: player Player 2", "right beam off, TRIGGER prompt", "[Game] PlayerActions.ActionPickUpPlayer Player 2",
            "[Game] PlayerActions.ActionDropPlayer Player 1");
        Assert.Contains("[Game] PlayerActions.ActionPlaceInHome Pocket Watch", other.Result.Output);
    }

    [Fact]
    public void ShakingTheCowbellRingsItAndAnEmptyFlareGunWaitsForAFlickOrANewPickup()
    {
        // The Cowbell is shaken 0.24 m sideways in four frames. The flare gun is gripped from
        // frame 70, triggered at frames 80 and 280, and raised slowly and then quickly between
        // those presses. The left hand grips it again near the end.
        var run = World("15 right -0.6 1.1 0.55\n20-60 right grip\n40-44 right -0.6..-0.84 1.1 0.55\n66 right -0.4 1.1 0.55\n70-400 right grip\n80 right trigger\n" +
            "200-210 right -0.4 1.1..1.15 0.55\n230-234 right -0.4 1.15..1.4 0.55\n250 right -0.4 1.1 0.55\n280 right trigger\n380-400 left -0.4 1.1 0.6 grip\n", 410);
        // A single shake within one grip must ring exactly once.
        Assert.Equal(1, run.Count("[Game] PlayerActions.ActionUseHeldSwitch Cowbell"));
        InOrder(run, "holding Cowbell at (-0.60, 1.00, 0.55)", "[Game] CowbellAudio.PlayShakeSound Cowbell",
            // The timer ends a second after the peck; a slow lift a second later still finds it waiting.
            "[Game] PeckEffectTimer.Peck Flare Timer for 1 s", "holding FlareGunProp at (-0.40, 1.05, 0.55)", "[Game] PeckEffectTimer.OccasionalUpdate Flare Timer finished",
            "[Game] PeckEffectTimer.Peck Flare Timer for 1 s", "[Game] PlayerActions.ActionPickUpProp FlareGunProp", "[Game] PeckEffectTimer.OccasionalUpdate Flare Timer finished");
        // Each of the two pecks starts a one-second timer, so two finishes are expected.
        Assert.Equal(2, run.Count("Flare Timer finished"));
    }

    [Fact]
    public void TheTriggerUsesSwitchesAndTargetsWithAnEmptyOrAFullHandAndTheHeldPropItself()
    {
        // The right hand at world (0.6, 1.2, -0.4) reaches the Lamp Switch, and the left at world
        // (-0.6, 0.7, 0) reaches the Bench. The same spots are then triggered with the Apple held,
        // the Apple is used at rest, and the Cowbell is used at the end.
        var run = World("20-30 right 0.6 1.3 -0.4\n22-26 right trigger\n35 right 0.2 1.1 0.3\n40-50 left -0.6 0.8 0 | left trigger\n55 left -0.2 1.1 0.3\n" +
            "58 right 0 1.1 0.55\n60-140 right grip\n70-80 right 0.6 1.3 -0.4\n72-75 right trigger\n85 right 0.2 1.1 0.3\n88-90 right trigger\n" +
            "100 right -0.55 0.8 0\n110-112 right trigger\n150 right -0.6 1.1 0.55\n160-180 right grip\n170 right trigger\n", 190);
        InOrder(run, "[Game] PlayerDecisions.UseCastSwitch Lamp Switch", "[Game] PeckSwitch.Peck Lamp Switch state 1",
            "[Game] PlayerActions.ActionReleaseWorldSwitch Lamp Switch Up", "[Game] PlayerDecisions.UseCastableTarget Bench", "[Game] PeckSwitch.Peck Bench Seat",
            "holding Apple at (0.60, 1.20, -0.40)", "[Game] PlayerActions.ActionUseWorldSwitch Lamp Switch", "[Game] PlayerActions.ActionReleaseWorldSwitch Lamp Switch Up",
            "[Game] PlayerActions.ActionDudUseHeld Apple", "[Game] PlayerActions.ActionUseHeldUpSwitch Apple",
            // The bench's pose takes no prop: the apple is let go before sitting.
            "[Game] PlayerHands.Drop Apple", "[Game] PlayerDecisions.UseCastableTarget Bench",
            "[Game] PlayerActions.ActionUseHeldSwitch Cowbell", "[Game] CowbellAudio.PlayShakeSound Cowbell");
        // Once the Apple is held, the lamp is used through ActionUseWorldSwitch instead, so only
        // the empty-hand press logs a cast switch use.
        Assert.Equal(1, run.Count("UseCastSwitch Lamp Switch"));
    }

    [Fact]
    public void HoldingTheTriggerOnAHeldSignStartsEditing()
    {
        // The calls file tells GameHost to show the named object at frame 70, while the 60-frame
        // trigger hold is under way.
        var run = new GameHostRun();
        File.WriteAllText(Path.Combine(run.GameRoot, "calls.txt"), "70 show BigWalkVR Right Interaction Bubble Progress\n");
        // The 5-frame trigger press at 30 to 35 comes before the long hold at 50 to 110. The Sign
        // drops when the grip ends at frame 120.
        World(run, "15 right 0.6 1.1 0.55\n20-120 right grip\n30-35 right trigger\n40 right 0.61 1.1 0.55\n50-110 right trigger\n", 130, null, "--calls", Path.Combine(run.GameRoot, "calls.txt"));
        // The hold-progress ring fills on the sign until editing starts.
        InOrder(run, "holding Sign at (0.61, 1.00, 0.55)", "[GameHost] show BigWalkVR Right Interaction Bubble Progress at",
            "[Game] PlayerActions.ActionUseHeldSwitch Sign", "[Game] PeckEffectTextInput.Peck Sign", "[Game] PlayerActions.ActionDropPropOrPlayer Sign");
        // One long hold starts exactly one edit, and the short press neither edits nor counts as a
        // dud use.
        Assert.Equal(1, run.Count("PeckEffectTextInput.Peck Sign"));
        Assert.DoesNotContain("ActionDudUseHeld", run.Output);
    }

    [Fact]
    public void TheCalibrateButtonFreezesTheHeldPropAndSavesTheNewGripToTheOffsetsFile()
    {
        // Calibration is the right hand's: the left controller's button and a prop in the left hand start none.
        var run = World("15 right 0.2 1.1 0.55\n20-120 right grip\n30 left calibrate\n40 right calibrate\n45 right 0.25 1.1 0.6 yaw 90\n70 right calibrate\n" +
            "125 left -0.2 1.1 0.6\n130-160 left grip\n150 right calibrate\n", 170);
        // Calibrate starts at frame 40 and the Mug stays frozen in place. The hand then moves and
        // turns 90 degrees, and the second press at frame 70 saves the new grip. That grip shows
        // at once as a -90 degree turn.
        InOrder(run, "holding Mug at (0.20, 1.00, 0.55), prop in hand at (0.00, 0.00, 0.05)", "[Info] Started grab offset calibration for 458b6fd0:Mug.",
            "[Info] Saved grab offset for 458b6fd0:Mug to BigWalkVR.ItemOffsets.json.",
            "holding Mug at (0.25, 1.00, 0.60), prop in hand at (0.00, 0.00, -0.05) turned (0, -90, 0)", "holding Lantern at (-0.20, 1.00, 0.60)");
        Assert.Equal(1, run.Count("Started grab offset calibration"));
        // The saved offsets land in BepInEx/plugins/BigWalkVR under the run's game folder.
        using var file = JsonDocument.Parse(File.ReadAllText(Path.Combine(run.GameRoot, "BepInEx", "plugins", "BigWalkVR", "BigWalkVR.ItemOffsets.json")));
        var mug = file.RootElement.GetProperty("items").GetProperty("458b6fd0:Mug");
        float[] Read(string name) => mug.GetProperty(name).EnumerateArray().Select(value => value.GetSingle()).ToArray();
        // Floats read back from JSON are compared within 1e-4.
        Assert.Equal(new[] { 0.05f, 0f, 0f }, Read("grabPointLocalPosition"), (a, b) => Math.Abs(a - b) < 1e-4f);
        Assert.Equal(new[] { 0f, -0.7071f, 0f, 0.7071f }, Read("heldRotationOffset"), (a, b) => Math.Abs(a - b) < 1e-4f);
    }

    [Fact]
    public void TheGrabSelfTestRunsItsFourCasesAndStopsWithoutThePropsItNeeds()
    {
        // The offsets give the Mug a saved grip, so the self-test picks it for the saved case. It
        // runs all four cases with no input script beyond the rest pose.
        var run = World("", 450, "{\"items\":{\"458b6fd0:Mug\":{\"grabPointLocalPosition\":[0,0,0.1],\"heldRotationOffset\":[0,0.7071068,0,0.7071068]}}}",
            "-bigwalkvr-grab-regression");
        InOrder(run, "[Info] Grab regression selected saved=Mug, authored=Lantern, free=Cowbell.", "case passed through release: saved right.",
            "case passed through release: saved left mirror.", "case passed through release: authored point.", "case passed through release: free grab.",
            "[Info] Grab regression test passed");
        // A fresh game folder and no offsets file leave no saved grip. The self-test then throws,
        // and VR rendering stops.
        var missing = World("", 250, null, "-bigwalkvr-grab-regression");
        Assert.Contains("VR rendering stopped after failure: System.InvalidOperationException: Grab regression requires active saved-offset", missing.Output);
    }

    [Fact]
    public void BinocularsAtTheEyesShowTheZoomedLensViewAndATelescopeTakesTheViewPansInItsRangeAndLeavesOnTheTrigger()
    {
        // The Binoculars are raised to world (0, 1.6, -0.02) at the eyes and the trigger is
        // pressed there. They are lowered again by frame 65. The right hand then triggers the
        // Telescope at world (-0.6, 1.4, 0.4), the left stick pans it, and the left trigger
        // leaves.
        var run = World("15 right 0.4 1.1 0.55\n20-70 right grip\n30-40 right 0.4..0 1.1..1.7 0.55..-0.02\n45-50 right trigger\n55-65 right 0..0.2 1.7..1.1 -0.02..0.3\n" +
            "80 right -0.6 1.5 0.4\n85-90 right trigger\n95-200 left stick=1,0\n205-210 left trigger\n", 220);
        // At the eyes the view is two lenses at 25 degrees and the held Binoculars are hidden. The
        // Telescope's view has one lens and pans from yaw 30 to 40.
        InOrder(run, "[Game] PlayerActions.ActionPickUpProp Binoculars", "[Game] PlayerHead.PlayTelescopeMoveSound",
            "[GameHost] optical view from (0.00, 1.60, 0.03) turned (0, 0, 0), field of view 25, lenses 2",
            "holding Binoculars at (0.00, 1.60, -0.02), prop in hand at (0.00, 0.00, 0.05) turned (0, 0, 0), hidden", "[Game] PlayerHead.StopTelescopeMoveSound",
            "[GameHost] optical view off", "[Game] PeckEffectTelescope.SetActiveFor Telescope View True",
            "[GameHost] optical view from (0.00, 1.60, 0.00) turned (5, 30, 0), field of view 25, lenses 1", "turned (5, 40, 0)",
            "[Game] PlayerActions.ActionExitPose", "[Game] PeckEffectTelescope.SetActiveFor Telescope View False", "[GameHost] optical view off");
        // Raised binoculars take no use, the game's masks stay off, and the telescope's stick pans 10 degrees at most and walks nowhere.
        foreach(var text in new[] { "ActionUseHeldSwitch Binoculars", "[Game] WorldMenuManager.Set", "turned (5, 41, 0)", "PlayerMover walking" }) Assert.DoesNotContain(text, run.Output);
    }

    [Fact]
    public void TheSticksWalkWhereTheHeadLooksSprintAndSnapTurnAsSetAndTheHeadStepsCrouchesSitsAndRecalibrates()
    {
        // The config file is written before the run so the plugin reads snap turning at 30
        // degrees.
        var run = new GameHostRun();
        Directory.CreateDirectory(Path.Combine(run.GameRoot, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(run.GameRoot, "BepInEx", "config", "com.circuit.bigwalkvr.cfg"), "[BigWalkVR]\nSnapTurn = true\nSnapTurnDegrees = 30\n");
        // The head turns to yaw 90 and the left stick then walks along world +x. The stick click
        // at 45 sprints and the head steps 0.3 m. The right stick is pushed twice, then a jump
        // follows. The head drops to 1.1 m and rises to only 1.22 m. The right stick click comes
        // at 175 and the menu at 182.
        World(run, "20-30 head 0 1.7 0 yaw 0..90\n35-44 left stick=0,1\n45 left stick=0,1 stickclick\n46-54 left stick=0,1\n60-69 head 0..0.3 1.7 0 yaw 90\n" +
            "75-80 right stick=1,0\n85-90 right stick=1,0\n95 right jump\n100-110 head 0.3 1.7..1.1 0 yaw 90\n111-113 head 0.3 1.1..1.22 0 yaw 90\n" +
            "175 right stickclick\n182 left menu\n", 195);
        InOrder(run, "[Game] PlayerMover walking Player 1", "PlayerCamera off at (0.25, 1.60, 0.00)", "[Game] PlayerMover sprinting Player 1",
            "PlayerCamera off at (0.85, 1.60, 0.00)", "[Game] PlayerMover stopped Player 1",
            // A step in the room carries the body along; each push of the right stick turns 30 degrees once.
            "PlayerCamera off at (1.15, 1.60, 0.00), XR camera at (1.15, 1.60, 0.00) turned (0, 90, 0)", "turned (0, 120, 0)", "turned (0, 150, 0)",
            "[Game] PlayerMover jump Player 1", "[Game] PlayerCroucher.UpdateLocal crouching True", "[Game] PlayerMover sitting True",
            // Recalibrating at the seated height stands the player up again (the game's crouch toggle runs as hold).
            "[Headset] haptic pulse right", "XR camera at (1.15, 1.60, 0.00)", "crouching False", "sitting False", "[Game] WorldMenuManager.OpenMenu pause");
        // Two pushes held for several frames each turn twice: from 90 to 120 and then 150, never
        // 180.
        Assert.DoesNotContain("turned (0, 180, 0)", run.Output);
        // Rising to 1.22 m does not stand the player up; only the recalibration does, once.
        Assert.Equal(1, run.Count("sitting False"));
    }

    [Fact]
    public void ACarriedPlayerGetsFreeByWalkingAwayInTheRoom()
    {
        // The carried player joins with its own VR script and moves its head 0.4 m sideways
        // between frames 230 and 260. Result waits for this task.
        var port = FreePort();
        var carried = Task.Run(() => World("230-260 head 0..0.4 1.7 0\n", 300, null, "--join", port));
        // The trigger is held from frame 150 to 380, past the carried run's 300 frames.
        var carrier = World("100 right 0.8 1.3 0.1\n150-380 right trigger\n", 400, null, "--host", port);
        InOrder(carrier, "[Game] PlayerActions.ActionPickUpPlayer Player 2", "[Game] PlayerNetworking.CmdSetHolder Player 2 held by Player 1");
        // While carried the body stays where it is; past 0.3 m the head leaves the carry and the body catches up.
        InOrder(carried.Result, "PlayerCamera off at (1.00, 1.60, 0.00), XR camera at (1.2", "[Game] PlayerActions.ActionExitPose carried",
            "[Game] PlayerNetworking.CmdSetHolder Player 2 held by nobody by Player 2", "PlayerCamera off at (1.3");
    }
}

// The hands' rules in process, beside the other tests that use the engine stand-in's objects.
[Collection("Native headset")]
public class HandsRuleTests : IDisposable
{
    /// <summary>
    /// The root objects of everything a test creates; Dispose destroys them.
    /// </summary>
    private readonly List<GameObject> made = new();
    /// <summary>
    /// Two players created 1 m apart along x, fresh for each test.
    /// </summary>
    private readonly PlayerCharacter player, other;

    /// <summary>
    /// xUnit builds a new instance for each test, so the logger and both players are set up again
    /// every time.
    /// </summary>
    public HandsRuleTests()
    {
        VrLog.Initialize(new BepInEx.Logging.ManualLogSource("HandsRuleTests"));
        player = Made(PlayerCharacter.Create("Local", At(0f, 0f, 0f), Quaternion.identity));
        other = Made(PlayerCharacter.Create("Other", At(1f, 0f, 0f), Quaternion.identity));
    }

    // Away from what other tests leave in the scene.
    private static Vector3 At(float x, float y, float z) => new Vector3(x + 40f, y, z + 40f);

    /// <summary>
    /// The root's game object is recorded, so objects parented under it go with it.
    /// </summary>
    private T Made<T>(T component) where T : Component
    {
        made.Add(component.transform.root.gameObject);
        return component;
    }

    /// <summary>
    /// global:: is needed because this method's name hides the Prop type.
    /// </summary>
    private Prop Prop(string name, Vector3 at) => Made(global::Prop.Create(name, at));

    /// <summary>
    /// A home with a parent is not recorded: destroying the parent's root removes it. The world
    /// position is set after parenting.
    /// </summary>
    private PropHome Home(string name, Vector3 at, Transform? parent = null)
    {
        var home = new GameObject(name).AddComponent<PropHome>();
        home.transform.SetParent(parent, false);
        home.transform.position = at;
        return parent == null ? Made(home) : home;
    }

    /// <summary>
    /// After destruction, the static registries of props, homes and players are pruned of entries
    /// that compare equal to null, so the next test does not find them.
    /// </summary>
    public void Dispose()
    {
        foreach(var root in made) UnityEngine.Object.DestroyImmediate(root);
        global::Prop.allProps.RemoveAll(prop => prop == null);
        PropHome.allPropHomes.RemoveAll(home => home == null);
        PlayerCharacter.allPlayerCharacters.RemoveAll(character => character == null);
    }

    [Fact]
    public void PropsInTheOwnPocketsOrInsideAPropThereOrInAClosedGourdBoxCannotBeTaken()
    {
        // The coin lies in a home inside the Bag. It can be taken while the Bag is loose, but not
        // once the Bag is in the player's own holster pocket. The Apple in the other player's
        // backpack can be taken by the player but not by its owner.
        var apple = Prop("Apple", At(0f, 1f, 0.5f));
        var coin = Prop("Coin", At(0f, 0f, 0f));
        var bag = Prop("Bag", At(0f, 0f, 0f));
        var inBag = Home("Bag Inside", At(0f, 0f, 0f), bag.transform);
        inBag.parentProp = bag;
        player.actions.ActionPlaceInHome(coin, inBag);
        Assert.True(VrGrabbing.CanGrabProp(player, coin));
        player.actions.ActionPlaceInHome(bag, player.registry.holsterPocket);
        player.actions.ActionPlaceInHome(apple, other.registry.backpackPocket);
        Assert.False(VrGrabbing.CanGrabProp(player, coin));
        Assert.False(VrGrabbing.CanGrabProp(player, bag));
        Assert.True(VrGrabbing.CanGrabProp(player, apple));
        Assert.False(VrGrabbing.CanGrabProp(other, apple));
        var box = Made(new GameObject("Gourd Box").transform);
        var boxSwitch = new GameObject("Lid").AddComponent<PeckSwitch>();
        boxSwitch.transform.SetParent(box, false);
        var gourd = Prop("Gourd", At(0f, 0f, 0f));
        // The Gourd sits in a home under the box, and the box's Lid switch keeps it from being
        // taken. It can be taken only after the lid's tracked state is set to the lid's
        // specificState, and never once its object is inactive.
        player.actions.ActionPlaceInHome(gourd, Home("BoxGourdHome", At(0f, 0f, 0f), box));
        Assert.False(VrGrabbing.CanGrabProp(player, gourd));
        boxSwitch.trackedStateSystem.currentPeckContext.state = boxSwitch.specificState;
        Assert.True(VrGrabbing.CanGrabProp(player, gourd));
        gourd.gameObject.SetActive(false);
        Assert.False(VrGrabbing.CanGrabProp(player, gourd));
    }

    [Fact]
    public void ReachCountsSolidEnabledCollidersAndFindsPropsInOtherHandsOnly()
    {
        var mug = Prop("Mug", At(0f, 1f, 0.5f));
        // The hand is 0.1 m from the Mug's centre. A squared distance of 0.0025 means 0.05 m, so
        // the distance is measured from the collider and not from the centre. Precision is 5
        // decimals.
        Assert.Equal(0.0025f, VrGrabbing.GetPropGrabDistanceSquared(mug, At(0f, 1f, 0.6f)), 5);
        // Held by the other player, the Mug is found from 0.08 m but not from 0.16 m. It is never
        // found by its own holder.
        other.hands.PickUp(mug, false);
        Assert.Same(mug, VrGrabbing.FindHeldPropGrabTarget(player, At(0f, 1f, 0.58f), out _));
        Assert.Null(VrGrabbing.FindHeldPropGrabTarget(player, At(0f, 1f, 0.66f), out _));
        Assert.Null(VrGrabbing.FindHeldPropGrabTarget(other, At(0f, 1f, 0.58f), out _));
        // A trigger collider gives an infinite distance, and a disabled collider finds nothing.
        mug.propColliders[0].isTrigger = true;
        Assert.Equal(float.PositiveInfinity, VrGrabbing.GetPropGrabDistanceSquared(mug, At(0f, 1f, 0.5f)));
        mug.propColliders[0].isTrigger = false;
        mug.propColliders[0].enabled = false;
        Assert.Null(VrGrabbing.FindHeldPropGrabTarget(player, At(0f, 1f, 0.5f), out _));
    }

    [Fact]
    public void ATriggerTakesTheNearestOtherPlayerInReachUnlessAPropIsCloser()
    {
        // HandPose and CanGrabPlayerWithTrigger are private, so both are reached by reflection.
        // The pose gets the same position and identity rotation for both of its pairs.
        var pose = typeof(VrGrabbing).GetNestedType("HandPose", BindingFlags.NonPublic)!;
        var canGrab = typeof(VrGrabbing).GetMethod("CanGrabPlayerWithTrigger", BindingFlags.NonPublic | BindingFlags.Static)!;
        bool Trigger(Vector3 hand, bool pressed = true) => (bool)canGrab.Invoke(null, new[] { player, Activator.CreateInstance(pose,
            BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { hand, Quaternion.identity, hand, Quaternion.identity }, null), pressed })!;
        // The other player's grab collider: a 0.3 m trigger sphere at (1, 1.2, 0).
        Assert.Same(other, VrGrabbing.FindPlayerGrabTarget(player, At(0.5f, 1.2f, 0f), out var distance));
        // The hand is 0.5 m from the sphere's centre and 0.2 m from its 0.3 m surface. The result
        // is that distance squared: 0.04.
        Assert.Equal(0.04f, distance, 4);
        // From 0.7 m away, 0.4 m outside the surface, no player is found; a player also never
        // finds itself.
        Assert.Null(VrGrabbing.FindPlayerGrabTarget(player, At(0.3f, 1.2f, 0f), out _));
        Assert.Null(VrGrabbing.FindPlayerGrabTarget(other, At(0.9f, 1.2f, 0f), out _));
        // Only a pressed trigger takes a player in reach.
        Assert.True(Trigger(At(0.65f, 1.2f, 0f)));
        Assert.False(Trigger(At(0.65f, 1.2f, 0f), false));
        // A Ball placed 0.06 m from the hand is closer than the player, so the trigger no longer
        // takes the player.
        Prop("Ball", At(0.65f, 1.2f, 0.06f));
        Assert.False(Trigger(At(0.65f, 1.2f, 0f)));
        // With the grab collider disabled, the player is not found even from 0.1 m.
        other.registry.grabCollider.enabled = false;
        Assert.Null(VrGrabbing.FindPlayerGrabTarget(player, At(0.9f, 1.2f, 0f), out _));
    }

    [Fact]
    public void ACarriedPropGoesToTheNearestFreeHomeInReachThatIsNotTheOwnPocket()
    {
        // The Near home is 0.2 m from the Apple and the Far home is 0.4 m away.
        var apple = Prop("Apple", At(0f, 1f, 0.5f));
        var near = Home("Near", At(0f, 1f, 0.7f));
        Home("Far", At(0f, 1f, 0.9f));
        Assert.Same(near, VrInteraction.FindPlacementTarget(player, apple));
        near.pinnedProp = Prop("Pear", At(0f, 0f, 0f));
        // When Near is taken, Far is not chosen instead, so 0.4 m is out of reach here.
        Assert.Null(VrInteraction.FindPlacementTarget(player, apple));
        // The Apple moved behind this player, near the player's own pocket, finds no target. A
        // Plum behind the other player goes into that player's backpack pocket.
        apple.kernal.position = At(0f, 1.2f, -0.25f);
        Assert.Null(VrInteraction.FindPlacementTarget(player, apple));
        Assert.Same(other.registry.backpackPocket, VrInteraction.FindPlacementTarget(player, Prop("Plum", At(1f, 1.2f, -0.25f))));
    }

    [Fact]
    public void TheRightStickTurnsSmoothlyPastHalfwayAtTheSetSpeedUnlessSnapTurnIsSet()
    {
        // The settings are bound in a throwaway config file. Reflection then puts them into
        // VrSettingsMenu's private static fields, which VrLocomotion reads.
        var config = new BepInEx.Configuration.ConfigFile(Path.GetTempFileName(), false);
        var snap = config.Bind("BigWalkVR", "SnapTurn", false, "");
        foreach(var (field, entry) in new (string, object)[] { ("snapTurn", snap), ("snapDegrees", config.Bind("BigWalkVR", "SnapTurnDegrees", 30, "")),
                     ("smoothSpeed", config.Bind("BigWalkVR", "SmoothTurnSpeed", 90, "")) })
            typeof(VrSettingsMenu).GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, entry);
        // The stick value is written straight into VrLocomotion's private turnInput, and each
        // ConsumeTurnDelta call reads one frame's turn.
        var stick = typeof(VrLocomotion).GetField("turnInput", BindingFlags.NonPublic | BindingFlags.Static)!;
        float Turn(float x)
        {
            stick.SetValue(null, x);
            return MathF.Round(VrLocomotion.ConsumeTurnDelta(), 3);
        }
        // Frames of 0.01 s: 90 degrees a second is 0.9 a frame at full tilt.
        EngineLoop.Step(0.01f);
        // At 0.01 s frames, full tilt turns 0.9 degrees. Tilt up to halfway gives nothing, and
        // beyond that it is scaled: 0.75 gives (0.75 - 0.5) / 0.5 = 0.5 of 0.9, which is 0.45,
        // with the sign kept.
        Assert.Equal((0f, -0.45f, 0.9f), (Turn(0.5f), Turn(-0.75f), Turn(1f)));
        snap.Value = true;
        // With snap turning set, the first frame at full tilt turns 30 degrees. The next frame
        // with the stick still held turns nothing.
        Assert.Equal((30f, 0f), (Turn(1f), Turn(1f)));
        // The static turn state is cleared so later tests start from zero.
        VrLocomotion.Reset();
    }

    [Fact]
    public void OffsetKeysDropTheCloneSuffixAndTheLeftHandMirrorsTheRotation()
    {
        // The "(Clone)" suffix is dropped from the name, and asset id 255 is written as eight hex
        // digits in front of it.
        var lantern = Prop("Lantern(Clone)", At(0f, 0f, 0f));
        lantern.networkIdentity.assetId = 255;
        Assert.Equal("000000ff:Lantern", VrGrabbing.GetItemKey(lantern));
        // The mirror negates the y and z Euler angles: (0, 90, 30) becomes (0, -90, -30).
        var mirror = typeof(VrGrabbing).GetMethod("MirrorRotationAcrossX", BindingFlags.NonPublic | BindingFlags.Static)!;
        var mirrored = (Quaternion)mirror.Invoke(null, new object[] { Quaternion.Euler(0f, 90f, 30f) })!;
        Assert.True(Quaternion.Angle(Quaternion.Euler(0f, -90f, -30f), mirrored) < 0.01f);
    }
}
