/*
 * The menus in the headset, run through GameHost with headset input files: start-up shows the main
 * menu through the XR camera, the auto-continue file, menu capture, pointers, keyboard, sign text,
 * settings, the game's render scale and the cursor in game mode; then the rules they rest on, in
 * process. Menus are laid out 1.5 m ahead of the head (0, 1.7, 0), 1.2 m wide for 1920 canvas
 * units; the keyboard hangs 0.72 m lower, 1.15 m wide for 1100 units. GameHost's menu report prints
 * what is laid out.
 */
using GameHost;
using UnityEngine;
using Xunit;

namespace BigWalkVR.Tests;

/// <summary>
/// Each fact starts GameHost in headset mode with a scripted input file and checks what it prints;
/// the helpers below write that script, where a line gives a frame or a range of frames and then a
/// pose or a held button.
/// </summary>
public class MenuTests
{
    // Headset input aiming a hand at a point of the menus (canvas units from the centre) or the keyboard.
    internal static string Aim(string hand, float x, float y, bool keyboard = false)
    {
        // The ray starts at the hand's rest position from the first line RunVr writes; any hand
        // name other than "left" starts from the right hand.
        var from = new Vector3(hand == "left" ? -0.2f : 0.2f, 1.1f, 0.3f);
        // Metres per canvas unit: 1.2 / 1920 = 0.000625 for the menus and 1.15 / 1100 ≈ 0.00105
        // for the keyboard.
        var scale = keyboard ? 1.15f / 1100f : 1.2f / 1920f;
        // The target is the canvas point placed 1.5 m ahead, centred at head height 1.7 m or at
        // 0.98 m for the keyboard (0.72 m lower); subtracting the start gives the aim direction.
        // For the right hand at the menu centre: (0, 1.7, 1.5) − (0.2, 1.1, 0.3) = (−0.2, 0.6,
        // 1.2).
        var to = new Vector3(x * scale, (keyboard ? 0.98f : 1.7f) + y * scale, 1.5f) - from;
        // Pitch is the elevation over the horizontal length, negated because the script counts
        // looking up as negative: (−0.2, 0.6, 1.2) has horizontal length 1.217, and atan2(0.6,
        // 1.217) ≈ 26.3° is written as pitch −26.3.
        var pitch = -MathF.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg;
        // Yaw is atan2(x, z), so the same direction gives about −9.46°; invariant formatting keeps
        // a dot as the decimal separator whatever the machine's culture, and the y and z written
        // are those of from.
        return FormattableString.Invariant($"{hand} {from.x} 1.1 0.3 yaw {MathF.Atan2(to.x, to.z) * Mathf.Rad2Deg:F3} pitch {pitch:F3}");
    }

    // Aims at frame, pulls the trigger for three frames and releases it; the next click goes 6 frames on.
    internal static string Click(ref int frame, string hand, float x, float y, bool keyboard = false) =>
        $"{frame} {Aim(hand, x, y, keyboard)}\n{frame + 1}-{(frame += 6) - 3} {hand} trigger\n";

    /// <summary>
    /// Clicks each key on the keyboard in order, threading frame through Click so every key takes
    /// six frames; no keys give an empty string and leave frame unchanged.
    /// </summary>
    internal static string Type(ref int frame, string hand, params string[] keys)
    {
        var input = "";
        foreach (var (x, y) in keys.Select(Key)) input += Click(ref frame, hand, x, y, true);
        return input;
    }

    /// <summary>
    /// Maps a key name to keyboard canvas units. The digit row and the QWERTY row share one string,
    /// so index % 10 is the column and index / 10 the row, keys 98 units apart and rows 90 apart: Q
    /// has index 10 and gives (−441, 85), 7 has index 6 and gives (147, 175). The A row starts 49
    /// units, half a key, further right at −392, and the last case serves Z to M on the row at −95.
    /// </summary>
    private static (float X, float Y) Key(string key) => key switch
    {
        "SHIFT" => (-438, -95), "BACKSPACE" => (418, -95), "CANCEL" => (-380, -205), "SPACE" => (0, -205), "DONE" => (380, -205),
        _ when "1234567890QWERTYUIOP".IndexOf(key) is var index and >= 0 => (-441 + 98 * (index % 10), 175 - 90 * (index / 10)),
        _ when "ASDFGHJKL".IndexOf(key) is var index and >= 0 => (-392 + 98 * index, -5),
        _ => (-314 + 98 * "ZXCVBNM".IndexOf(key), -95)
    };

    /// <summary>
    /// Writes headset.txt into the run's game root and starts GameHost in headset mode for the
    /// given number of frames; passing a run reuses its game root and so whatever an earlier start
    /// saved there.
    /// </summary>
    internal static GameHostRun RunVr(string input, int frames, GameHostRun? run = null, params string[] arguments)
    {
        run ??= new GameHostRun();
        var path = Path.Combine(run.GameRoot, "headset.txt");
        // Frame 0 puts the head and both hands at the rest pose that Aim's ray origins assume; the
        // caller's lines follow it.
        File.WriteAllText(path, "0 head 0 1.7 0 | left -0.2 1.1 0.3 | right 0.2 1.1 0.3\n" + input);
        return run.Run(null, new[] { "-bigwalkvr-vr", "-force-d3d11", "--frames", frames.ToString(), "--input", path }.Concat(arguments).ToArray());
    }

    [Fact]
    public void HeadsetStartShowsTheMenuThroughTheXrCameraFollowingTheHead()
    {
        // The head turns over frames 40 to 100, so at the +30 report the XR camera still faces yaw
        // 0 and by +90 it has turned with the head, while the menu camera stays off.
        var run = RunVr("40-100 head 0 1.7 0 yaw 0..60\n", 90);
        Assert.DoesNotContain("OpenVR initialization failed", run.Output);
        Assert.Contains("[Info] VR renderer initialized", run.Output);
        Assert.Contains("[Info] Steam Audio spatialisation started", run.Output);
        Assert.Contains("[GameHost] menu +30: crosshair hidden, menu camera off, BigWalkVR Rig/BigWalkVR XR Camera 0.00 1.70 0.00 yaw 0;", run.Output);
        Assert.Contains("[GameHost] menu +90: crosshair hidden, menu camera off, BigWalkVR Rig/BigWalkVR XR Camera 0.00 1.70 0.00 yaw 48;", run.Output);
    }

    [Fact]
    public void MenusAreCapturedAheadOfTheHeadAndThePauseMenuClosesAfterWalkingAway()
    {
        // The left menu button is pressed at frame 70 and the left stick held forward from 100 to
        // 250, walking the player away while the pause menu is open.
        var run = RunVr("70 left menu\n100-250 left stick=0,1\n", 260, null, "--world", "35");
        // Before the world, every menu canvas is laid out 1.5 m ahead at head height and 1.2 m
        // wide, while the HUD stays an overlay.
        Assert.Contains("overlays on [HUDCanvas]; laid out [TitleCanvas 1.50 0.00 1.20, SettingsCanvas 1.50 0.00 1.20, " +
            "HostMenu_Select 1.50 0.00 1.20, PasswordCanvas 1.50 0.00 1.20, MicCheckCanvas 1.50 0.00 1.20]", run.Output);
        // [^\n]* keeps each match inside one report line, so the laid-out list belongs to the
        // report of that frame.
        Assert.Matches(@"menu \+60: [^\n]*overlays on \[\]; laid out \[\];", run.Output);
        // After the press at 70 only the pause canvas is laid out, at 1.25 m rather than 1.5 m.
        Assert.Matches(@"menu \+90: [^\n]*overlays on \[\]; laid out \[PauseCanvas 1\.25 0\.00 1\.20\];", run.Output);
        // Walking away closes the pause menu exactly once through the game's own CloseMenu, and by
        // +240 nothing is laid out.
        Assert.Equal(1, run.Count("[Game] WorldMenuManager.CloseMenu pause"));
        Assert.Matches(@"menu \+240: [^\n]*overlays on \[\]; laid out \[\];", run.Output);
        // At quit the rig is gone and the game's canvases are left as overlays.
        Assert.Contains("menu at quit: crosshair hidden, menu camera none, no rig; overlays on [HUDCanvas PauseCanvas ArmHudCanvas SignCanvas]; laid out [];", run.Output);
    }

    [Fact]
    public void PointerClicksTheButtonUnderItAndMovesToTheHandWhoseTriggerIsPulled()
    {
        // The right-hand click runs from frame 10 to 15; then the left hand aims at frame 20 and
        // presses from 21 to 23 by hand.
        var frame = 10;
        var input = Click(ref frame, "right", -600, 220) + $"20 {Aim("left", 650, -460)}\n21-23 left trigger\n";
        // Jumping to 36 keeps the hand-written press apart from the counted left click and puts
        // that click after the +30 report, which the order check relies on; the click and the two
        // keys then bring frame to 54.
        frame = 36;
        input += Click(ref frame, "left", 650, -460) + Type(ref frame, "left", "7", "DONE");
        var run = RunVr(input, frame + 2);
        // The press that moves the pointer to the left hand clicks nothing; the next one does.
        Assert.True(run.Output.IndexOf("[Game] MicCheckMenu.ActionContinue") > run.Output.IndexOf("[GameHost] menu +30"));
        // Exactly one continue: the press at 21 to 23 only moved the pointer.
        Assert.Equal(1, run.Count("[Game] MicCheckMenu.ActionContinue"));
        // The keyboard now answers the left hand, so its typed 7 reaches the field.
        Assert.Contains("[Game] RoomCodeField submitted '7'", run.Output);
    }

    [Fact]
    public void KeyboardTypesIntoTheFieldWithinItsLimitAndSubmitsOrCancels()
    {
        var frame = 10;
        // SHIFT works as a toggle: on for H, off again for I, giving "Hi"; BACKSPACE removes the
        // X, and the field's limit drops the 5, which would be a seventh character, leaving "Hi2
        // 34".
        var input = Click(ref frame, "right", -600, 220) + Type(ref frame, "right", "SHIFT", "H", "SHIFT", "I", "2", "SPACE", "X", "BACKSPACE", "3", "4", "5");
        // DONE submits; clicking the field again and pressing CANCEL then ends a second edit
        // without a submit.
        input += Type(ref frame, "right", "DONE") + Click(ref frame, "right", -600, 220) + Type(ref frame, "right", "CANCEL");
        var run = RunVr(input, frame + 2);
        Assert.Equal(1, run.Count("[Game] RoomCodeField submitted 'Hi2 34'"));
        // Both DONE and CANCEL end an edit, and the cancelled edit still holds the text typed
        // before.
        Assert.Equal(2, run.Count("[Game] RoomCodeField edit ended 'Hi2 34'"));
        // The keyboard is laid out 1.5 m ahead, 0.72 m below the menus and 1.15 m wide.
        Assert.Contains("BigWalkVR Keyboard 1.50 -0.72 1.15", run.Output);
    }

    [Fact]
    public void WritingOnASignTypesOnItsOwnCanvasAndClosesThroughTheGame()
    {
        // The world's sign lies at (0.6, 1, 0.6); the head's tracking origin is 0.1 m above the player's eyes.
        var frame = 150;
        // The right hand goes to the sign at frame 40, grips from 45 to 130 and holds the trigger
        // from 60 to 140; typing starts at 150, after both are released.
        var input = "40 right 0.6 1.1 0.6\n45-130 right grip\n60-140 right trigger\n"
            + Type(ref frame, "right", "SPACE", "W", "O", "R", "L", "D", "1", "2", "3", "4", "5", "DONE");
        // A second grip and trigger on the sign reopen it, with the same offsets as the first:
        // grip 5 to 85 and trigger 15 to 95 frames after the last key.
        input += $"{frame} right 0.6 1.1 0.6\n{frame + 5}-{frame + 85} right grip\n{frame + 15}-{frame + 95} right trigger\n";
        // Adding 105 starts the CANCEL click ten frames after the second trigger is released.
        frame += 105;
        var run = RunVr(input + Type(ref frame, "right", "CANCEL"), frame + 2, null, "--world", "5");
        // While the sign is open, its own canvas and the keyboard are the only canvases laid out.
        Assert.Contains("laid out [SignTextInput 1.50 0.00 1.20, BigWalkVR Keyboard 1.50 -0.72 1.15]", run.Output);
        // The sign already reads Hello; typing " world12345" leaves "Hello world1234", the 5 not
        // fitting in the sign field.
        Assert.Contains("[Game] PeckEffectTextInput.SetSignTextClosed Sign submit True: 'Hello world1234'", run.Output);
        // CANCEL closes the sign through the game with submit False and leaves the submitted text
        // in place.
        Assert.Contains("[Game] PeckEffectTextInput.SetSignTextClosed Sign submit False: 'Hello world1234'", run.Output);
    }

    [Fact]
    public void SettingsRowsChangeSaveAndComeBackAtTheNextStart()
    {
        var frame = 10;
        // The first click opens Settings, as in the render scale test below; the later ones pick
        // the category and change the rows checked in the saved config.
        var input = Click(ref frame, "right", -600, -20) + Click(ref frame, "right", -700, -100) + Click(ref frame, "right", 150, 330)
            + Click(ref frame, "right", 450, 220) + Click(ref frame, "right", 400, 110) + Click(ref frame, "right", 380, 0)
            + Click(ref frame, "right", 150, -110);
        var run = RunVr(input, frame + 2);
        Assert.Contains("[Game] SettingsMenu.SwapToCatagory BigWalkVR Settings", run.Output);
        // The plugin's BepInEx config file in the run's game root holds the changed values once
        // the run ends.
        var config = File.ReadAllText(Path.Combine(run.GameRoot, "BepInEx", "config", "com.circuit.bigwalkvr.cfg"));
        foreach (var setting in new[] { "SnapTurn = True", "SnapTurnDegrees = 60", "SmoothTurnSpeed = 195", "DevCameraMode = 1", "LeftHandCamera = True" })
            Assert.Contains(setting, config);
        // The handheld camera's rows join the category only once the handheld camera is chosen.
        Assert.Equal((2, 1, 0), (run.Count("SetNavigation 101"), run.Count("SetNavigation 105"), run.Count("SetNavigation 107")));

        // A second start on the same game root reads that saved config: the rows show 60° and
        // 195°/s, and the pause menu gains the VR settings and the controls list.
        var again = RunVr("", 40, new GameHostRun(run.GameRoot), "--world", "5");
        Assert.Contains("[Game] LocalizedText.Change 60°", again.Output);
        Assert.Contains("[Game] LocalizedText.Change 195°/s", again.Output);
        Assert.Contains("[Info] Added VR settings to the pause menu.", again.Output);
        Assert.Contains("pause controls [Reset height, Grab, Use / distance grab, Crouch / sit]", again.Output);
    }

    [Fact]
    public void GameRenderScaleBelowTheMinimumIsRaisedAndHigherOnesPass()
    {
        // Settings, then the render scale row's right arrow (0.75) and left arrow (0.5).
        var frame = 10;
        // The right arrow's 0.75 passes unchanged; the left arrow's 0.5 lies below the minimum and
        // reaches the game as 0.7.
        var run = RunVr(Click(ref frame, "right", -600, -20) + Click(ref frame, "right", 450, 220) + Click(ref frame, "right", 150, 220), frame + 2);
        // Only SettingsWardrobe lines are compared, in the order printed, so an extra or reordered
        // SetRenderScale fails.
        Assert.Equal(new[] { "[Game] SettingsWardrobe.SetRenderScale 0.75", "[Game] SettingsWardrobe.SetRenderScale 0.7" },
            run.Output.Split('\n').Where(line => line.StartsWith("[Game] SettingsWardrobe")));
    }

    [Fact]
    public void EnteringGameModeFreesTheCursor()
    {
        // The "\n" between the two lines requires the cursor to be freed on the very next printed
        // line after the switch to game mode.
        var run = RunVr("", 10, null, "--world", "5");
        Assert.Contains("[Game] WorldManager.SetToGameMode\n[Game] CursorManager.SetFree\n", run.Output);
    }
}

// The menu rules in process, on menus built with GameHost's UI helpers.
[Collection("Native headset")]
public class MenuRuleTests
{
    /// <summary>
    /// xUnit builds a new instance for every fact, so each one starts with VrLog bound to this log
    /// source.
    /// </summary>
    public MenuRuleTests() => VrLog.Initialize(new BepInEx.Logging.ManualLogSource("MenuRuleTests"));

    /// <summary>
    /// Builds a world-space canvas at depth z that uses the given camera.
    /// </summary>
    private static Canvas WorldCanvas(string name, Camera camera, float z, int sortingOrder = 0)
    {
        var canvas = MenuScene.CanvasAt(name, null, sortingOrder);
        (canvas.renderMode, canvas.worldCamera) = (RenderMode.WorldSpace, camera);
        canvas.transform.position = new Vector3(0f, 0f, z);
        // A scale of 0.001 makes one canvas unit a millimetre, so a button at x = 300 sits 0.3 m
        // to the right.
        canvas.transform.localScale = Vector3.one * 0.001f;
        return canvas;
    }

    [Fact]
    public void CapturedCanvasesGetTheirStateBackOnCloseAndReset()
    {
        // Disabling every existing camera leaves the cameras made later in this test as the only
        // enabled ones for the fallback checked at the end.
        foreach (var camera in Resources.FindObjectsOfTypeAll<Camera>()) camera.enabled = false;
        var (hud, pause) = (MenuScene.CanvasAt("Hud", null), MenuScene.CanvasAt("Pause", null));
        var inactive = new GameObject("Managers");
        inactive.SetActive(false);
        var world = inactive.AddComponent<WorldManager>();
        world.playerCameraReferences.playerCamera = new GameObject("Player Camera").AddComponent<Camera>();
        world.playerCameraReferences.playerCamera.enabled = false;
        var manager = inactive.AddComponent<WorldMenuManager>();
        manager.pauseMenuHost = MenuScene.Rect("Host Pause", pause.transform, 0, 0, 100, 100).AddComponent<PauseMenu>();
        // Capturing the world switches off both screen canvases.
        CameraCapture.CaptureWorld(world);
        Assert.False(hud.enabled || pause.enabled);
        // Without a server the client's pause menu is the current one, and there is none.
        CameraCapture.CaptureWorldMenu(manager);
        // Nothing is captured and no world menu counts as open.
        Assert.False(CameraCapture.IsWorldMenuOpen || CameraCapture.Canvases.Count > 0);
        manager.pauseMenuClient = manager.pauseMenuHost;
        // Once the client's pause menu is set, capturing enables its canvas and marks the world
        // menu open.
        CameraCapture.CaptureWorldMenu(manager);
        Assert.True(pause.enabled && CameraCapture.IsWorldMenuOpen);
        (pause.renderMode, pause.worldCamera) = (RenderMode.WorldSpace, world.playerCameraReferences.playerCamera);
        // Mode, camera, scale and position are changed so the restore below has something to put
        // back.
        pause.transform.localScale = Vector3.one * 0.001f;
        pause.transform.position = Vector3.forward;
        // Restoring returns the pause canvas to its state when captured: disabled by CaptureWorld,
        // screen-space overlay, no camera, unit scale, at the origin.
        CameraCapture.RestoreWorldMenu();
        Assert.Equal((false, RenderMode.ScreenSpaceOverlay, (Camera?)null, Vector3.one, Vector3.zero),
            (pause.enabled, pause.renderMode, pause.worldCamera, pause.transform.localScale, pause.transform.position));
        // Reset re-enables both canvases, their state before CaptureWorld.
        CameraCapture.Reset();
        Assert.True(hud.enabled && pause.enabled);
        // Outside the world a canvas with no captured camera takes the first enabled one but the XR camera.
        new GameObject("BigWalkVR XR Camera").AddComponent<Camera>();
        // The XR camera was created first, yet the menu camera is the one expected.
        var menuCamera = new GameObject("Menu Camera").AddComponent<Camera>();
        CameraCapture.AddOverlayCanvas(hud);
        // Update picks the camera for the overlay canvas, which Current then reports.
        CameraCapture.Update();
        Assert.Equal(menuCamera, CameraCapture.Current);
        CameraCapture.Reset();
    }

    [Fact]
    public void PointerClicksOnReleaseOverThePressedTargetPreferringTheTopCanvas()
    {
        var camera = new GameObject("Pointer Camera").AddComponent<Camera>();
        // The menu lies 2 m ahead of a pointer at the origin, so A spans −0.4 to −0.2 m and B 0.2
        // to 0.4 m.
        var menu = WorldCanvas("Menu", camera, 2f);
        var clicks = new List<string>();
        MenuScene.ButtonAt("A", menu.transform, "A", -300, 0, 200, 200, "Test", () => clicks.Add("A"));
        MenuScene.ButtonAt("B", menu.transform, "B", 300, 0, 200, 200, "Test", () => clicks.Add("B"));
        // A canvas drawn over the menu, farther away and without a raycaster of its own, covers A.
        var top = WorldCanvas("Top", camera, 3f, 10);
        UnityEngine.Object.DestroyImmediate(top.GetComponent<UnityEngine.UI.GraphicRaycaster>());
        // C sits at x = −0.45 m on the canvas 3 m away; the ray through A's centre, direction
        // (−0.3, 0, 2), reaches z = 3 at x = −0.45, so one ray crosses both A and C.
        MenuScene.ButtonAt("C", top.transform, "C", -450, 0, 200, 200, "Test", () => clicks.Add("C"));
        CameraCapture.AddOverlayCanvas(top);
        var pointer = new VrUiPointer(-100, Color.cyan);
        var clicked = new List<string>();
        pointer.Clicked += target => clicked.Add(target.name);
        pointer.Initialize(new GameObject("Rig"), "Pointer", 5);
        // Each call aims from the origin toward (x, 0, 2), hitting B at x = 0.3 and A, with C
        // behind it, at x = −0.3.
        void Point(float x, bool trigger) => pointer.Update(Vector3.zero, Quaternion.LookRotation(new Vector3(x, 0f, 2f)), camera, menu, trigger);
        // Pressed over B and released over A: no click, since the release is off the pressed
        // target.
        Point(0.3f, true);
        Point(-0.3f, false);
        // Pressed and released over A: C is clicked, the top canvas winning over the nearer menu.
        Point(-0.3f, true);
        Point(-0.3f, false);
        // Pressed and released over B: B is clicked.
        Point(0.3f, true);
        Point(0.3f, false);
        // A press followed by SetUnavailable gives no click on the release.
        Point(0.3f, true);
        pointer.SetUnavailable();
        Point(0.3f, false);
        Assert.Equal(new[] { "C", "B" }, clicks);
        // The Clicked event reports the same targets in the same order as the buttons' own
        // actions.
        Assert.Equal(clicks, clicked);
        // The platform keyboard stays shut for fields on the pointer's canvases only.
        var harmony = new HarmonyLib.Harmony("MenuRuleTests");
        // The patches are removed again before the asserts, so later tests in the collection run
        // unpatched.
        VrUiPointer.Install(harmony);
        var headsetField = MenuScene.FieldAt("Headset Field", menu.transform, 0, 300, 200, 80, 0);
        var desktopField = MenuScene.FieldAt("Desktop Field", MenuScene.CanvasAt("Desktop", null).transform, 0, 0, 200, 80, 0);
        headsetField.OpenVirtualInputField();
        desktopField.OpenVirtualInputField();
        harmony.UnpatchAll(harmony.Id);
        // The field on the pointer's menu canvas stays unfocused, while the one on a canvas the
        // pointer doesn't use focuses as usual.
        Assert.Equal((false, true), (headsetField.isFocused, desktopField.isFocused));
        // Destroy and Reset leave no pointer or captured canvas behind for the next test.
        pointer.Destroy();
        CameraCapture.Reset();
    }

    [Fact]
    public void SignSessionKeepsTheGameFromClosingItAndPutsThePanelBack()
    {
        var harmony = new HarmonyLib.Harmony("MenuRuleTests");
        VrSignTextInput.Install(harmony);
        var canvas = MenuScene.CanvasAt("Sign Canvas", null);
        // The title takes sibling index 0, so the panel starts at index 1, which the last
        // assertion expects back.
        MenuScene.Rect("Title", canvas.transform, 0, 200, 100, 50);
        var panel = MenuScene.ImageAt("Sign Panel", canvas.transform, 0, 0, 800, 300).gameObject;
        var input = panel.AddComponent<SignTextInput>();
        input.inputField = MenuScene.FieldAt("Sign Field", panel.transform, 0, 0, 700, 80, 30);
        panel.SetActive(false);
        var sign = new GameObject("Sign").AddComponent<PeckEffectTextInput>();
        // Pecking the sign starts the session: the panel is taken to the scene root, resized to
        // 580 × 600 and given a canvas of its own, the only one captured, and its field becomes
        // the active one.
        sign.Peck(new PeckContext(null!, null!));
        var rect = panel.GetComponent<RectTransform>();
        Assert.Equal(((Transform?)null, new Vector2(580f, 600f)), (rect.parent, rect.sizeDelta));
        Assert.Equal(panel.GetComponent<Canvas>(), Assert.Single(CameraCapture.Canvases));
        Assert.True(VrSignTextInput.ActiveField == input.inputField);
        // The game can neither close the sign nor open the platform keyboard for its field.
        sign.SetSignTextClosed(true);
        input.inputField.OpenVirtualInputField();
        // The sign still counts as inputting, the panel stays shown and the field never takes
        // focus.
        Assert.True(sign.isInputting && panel.activeSelf && !input.inputField.isFocused);
        // Cancel ends the session: the panel is hidden, nothing stays captured, and it goes back
        // under its canvas at index 1 with its 800 × 300 size.
        VrSignTextInput.Cancel();
        harmony.UnpatchAll(harmony.Id);
        Assert.False(sign.isInputting || panel.activeSelf || VrSignTextInput.ActiveField != null || CameraCapture.Canvases.Count > 0);
        Assert.Equal((canvas.transform, 1, new Vector2(800f, 300f)), (rect.parent, rect.GetSiblingIndex(), rect.sizeDelta));
    }

    [Fact]
    public void SnapDegreesStopAtTheEndsGameRowsKeepTheirOwnActionsAndCameraRowsFollowTheMode()
    {
        // A fresh temporary file backs the plugin's settings, so its existence shows whether a
        // save happened.
        var path = Path.GetTempFileName();
        var harmony = new HarmonyLib.Harmony("MenuRuleTests");
        VrSettingsMenu.Install(new BepInEx.Configuration.ConfigFile(path, false), harmony);
        var inactive = new GameObject("Main Menu");
        inactive.SetActive(false);
        // The settings menu is assigned while Main Menu is inactive, so it is in place when the
        // object is activated on the next line.
        var menu = inactive.AddComponent<MainMenuManager>().settingsMenu = MenuScene.BuildSettingsMenu(MenuScene.CanvasAt("Settings", null).transform, true);
        inactive.SetActive(true);
        // The plugin's category is found by name among all categories, inactive ones included.
        var category = menu.GetComponentsInChildren<SettingsCatagory>(true).Single(category => category.name == "BigWalkVR Settings");
        SettingsRow Row(int type) => category.GetComponentsInChildren<SettingsRow>(true).Single(row => (int)row.settingsType == type);
        // Cycling by 2 reaches the top of the snap-turn range; deleting the file afterwards lets
        // the assertion see whether the following cycle writes it again.
        Row(102).ActionCycle(2);
        File.Delete(path);
        Row(102).ActionCycle(1);
        // At 90 a further step changes nothing, disables the right arrow and writes no file.
        Assert.Equal((90, false, false), (VrSettingsMenu.SnapDegrees, Row(102).rightButton.interactable, File.Exists(path)));
        // A step of −9 stops at 15 instead of passing it, and the left arrow is disabled.
        Row(102).ActionCycle(-9);
        Assert.Equal((15, false), (VrSettingsMenu.SnapDegrees, Row(102).leftButton.interactable));
        // The game's first row still cycles through its own values.
        menu.catagoryGraphics.rows[0].ActionCycle(1);
        Assert.Equal(1, menu.catagoryGraphics.rows[0].valueIndex);
        // Choosing option 2 of row 104 takes row 105 out of the category and shows row 107, giving
        // the row order 101 to 104, 107, 108.
        Row(104).ActionSelect(2);
        Assert.Equal(new[] { 101, 102, 103, 104, 107, 108 }, category.rows.Select(row => (int)row.settingsType));
        Assert.Equal((false, true), (Row(105).gameObject.activeSelf, Row(107).gameObject.activeSelf));
        // Moving row 107's slider to 100 sets the first-person field of view and saves it as
        // FirstPersonFov.
        Row(107).slider.value = 100f;
        harmony.UnpatchAll(harmony.Id);
        Assert.Equal(100, VrSettingsMenu.FirstPersonFieldOfView);
        Assert.Contains("FirstPersonFov = 100", File.ReadAllText(path));
    }
}

[Collection("Auto continue")]
public class MenuAutoContinueTests
{
    [Fact]
    public void AutoContinueFileIsDeletedAtLoadAndContinuesTheMicrophoneCheckOnce()
    {
        // The run starts with the auto-continue file in place; FlagLeft false shows the file was
        // gone after the run.
        var run = new GameHostRun().RunAutoContinued("-bigwalkvr-vr", "-force-d3d11", "--frames", "20");
        Assert.False(run.FlagLeft);
        // The microphone check is continued and logged once only.
        Assert.Equal(1, run.Count("[Game] MicCheckMenu.ActionContinue"));
        Assert.Equal(1, run.Count("[Info] Automatically continued past the microphone check menu."));
    }
}

// Every GameHost start in headset mode reads and deletes the auto-continue file, so its tests run alone.
[CollectionDefinition("Auto continue", DisableParallelization = true)]
public class AutoContinueCollection
{
}
