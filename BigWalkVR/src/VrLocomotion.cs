/*
 * Turns VR headset and controller state into game input for the local player. Harmony postfixes on
 * the Rewired axis and button queries add stick movement, sprint, crouch, sit, jump and menu
 * presses, but only while CameraCapture.IsWorld holds. A postfix on PlayerCharacter.FixedUpdate
 * turns the rigidbody to head yaw and moves it by physical head motion. Update must run once per
 * frame with fresh data: it records press edges, judges posture from head height and gathers
 * horizontal head motion in tracking space. SetTrackingToWorldRotation supplies the yaw that maps
 * tracking space to world space. While carried or seated, head motion is held as an offset
 * instead.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace BigWalkVR;

static class VrLocomotion
{
    /// <summary>
    /// Radial deadzone on the left stick. ApplyDeadzone rescales past it, so a tilt of 0.575
    /// becomes (0.575 - 0.15) / 0.85 = 0.5.
    /// </summary>
    const float JoystickDeadzone = 0.15f;
    const float SmoothTurnDeadzone = 0.5f;
    /// <summary>
    /// Snap turn fires once when the right stick's x reaches this size, and is re-armed only after
    /// the stick falls back below it.
    /// </summary>
    const float SnapTurnActivation = 0.7f;
    /// <summary>
    /// Heights below the calibrated standing head height. Sitting uses hysteresis: it starts 0.5
    /// below and ends only once the head rises above 0.45 below, so small bobbing near the line
    /// does not flicker.
    /// </summary>
    const float CrouchHeightThreshold = 0.25f;
    const float SittingHeightThreshold = 0.5f;
    const float SittingReleaseHeightThreshold = 0.45f;
    /// <summary>
    /// Radius used for both player colliders and for how far the head may drift while carried or
    /// seated.
    /// </summary>
    const float PlayerColliderRadius = 0.3f;
    const float CarriedRoomRadius = PlayerColliderRadius;
    const float SeatedPoseRoomRadius = PlayerColliderRadius;
    /// <summary>
    /// Stick movement expressed relative to the yaw of player.kernal; this is what gets added to
    /// the moveX and moveY axes.
    /// </summary>
    static Vector2 joystickMoveInput;
    /// <summary>
    /// Stick input turned by head yaw, still in tracking space.
    /// </summary>
    static Vector2 trackingMoveInput;
    /// <summary>
    /// Horizontal head motion in tracking space that has not yet been applied to the rigidbody;
    /// ApplyVrMovement consumes it.
    /// </summary>
    static Vector2 pendingRoomDisplacement;
    static Quaternion trackedHeadRotation = Quaternion.identity;
    static Quaternion desiredPlayerRotation = Quaternion.identity;
    static Quaternion trackingToWorldRotation = Quaternion.identity;
    static float turnInput;
    static bool snapTurnActive;
    static bool sprintEnabled;
    static bool leftJoystickWasPressed;
    static bool rightJoystickWasPressed;
    static bool crouchPressed;
    static bool crouchPressedThisFrame;
    static bool physicalSitActive;
    static bool sitInputPressed;
    static bool jumpPressed;
    static bool jumpPressedThisFrame;
    static bool jumpWasPressed;
    static bool menuPressedThisFrame;
    static bool menuWasPressed;
    static bool hasDesiredPlayerRotation;
    static bool movementSuppressed;
    static float calibratedHeadHeight;
    static bool hasCalibratedHeadHeight;
    static Vector3 previousHeadPosition;
    /// <summary>
    /// Tracking-space point that stands for the player body; it moves by the same amount as each
    /// displacement that is applied.
    /// </summary>
    static Vector3 trackingOrigin;
    static bool hasPreviousHeadPosition;
    static bool wasCarried;
    static bool carryEscapeRequested;
    /// <summary>
    /// Horizontal head position when the current carry began, and the head's offset from it since
    /// then.
    /// </summary>
    static Vector2 carriedHeadOrigin;
    static Vector2 carriedHeadOffset;
    static bool wasInSeatedPose;
    /// <summary>
    /// Head drift allowed while seated, clamped to SeatedPoseRoomRadius.
    /// </summary>
    static Vector2 seatedHeadOffset;
    /// <summary>
    /// Rigidbody that ConfigurePlayerPhysics has already set up. A different rigidbody gets set up
    /// again.
    /// </summary>
    static Rigidbody interpolatedRigidbody;

    internal static Vector3 TrackingOrigin => trackingOrigin;

    internal static void Install(Harmony harmony)
    {
        harmony.Patch(
            AccessTools.Method(typeof(Rewired.Player), nameof(Rewired.Player.GetAxis), [typeof(int)]),
            postfix: new HarmonyMethod(typeof(VrLocomotion), nameof(AddVrAxis))
        );
        harmony.Patch(
            AccessTools.Method(typeof(PlayerCharacter), nameof(PlayerCharacter.FixedUpdate)),
            postfix: new HarmonyMethod(typeof(VrLocomotion), nameof(ApplyVrMovement))
        );
        harmony.Patch(
            AccessTools.Method(typeof(Rewired.Player), nameof(Rewired.Player.GetButton), [typeof(int)]),
            postfix: new HarmonyMethod(typeof(VrLocomotion), nameof(AddVrButton))
        );
        harmony.Patch(
            AccessTools.Method(typeof(Rewired.Player), nameof(Rewired.Player.GetButtonDown), [typeof(int)]),
            postfix: new HarmonyMethod(typeof(VrLocomotion), nameof(AddVrButtonDown))
        );
        // The prefix stores the crouch-toggle setting in __state and the postfix restores it, so
        // the setting is overridden only for the length of UpdateLocal.
        harmony.Patch(
            AccessTools.Method(typeof(PlayerCroucher), nameof(PlayerCroucher.UpdateLocal)),
            prefix: new HarmonyMethod(typeof(VrLocomotion), nameof(ForceHoldCrouchSetting)),
            postfix: new HarmonyMethod(typeof(VrLocomotion), nameof(RestoreCrouchSetting))
        );
        harmony.Patch(
            AccessTools.Method(typeof(GlyphReplacer), nameof(GlyphReplacer.GetGlyphForMap)),
            prefix: new HarmonyMethod(typeof(VrLocomotion), nameof(UseControllerGlyph))
        );
        // These three getter patches make the game report a joystick as the active controller, and
        // keyboard and mouse as inactive, while in the world.
        harmony.Patch(
            AccessTools.PropertyGetter(typeof(ControllerSorter), nameof(ControllerSorter.activeControllerIsJoystick)),
            postfix: new HarmonyMethod(typeof(VrLocomotion), nameof(ForceJoystickController))
        );
        harmony.Patch(
            AccessTools.PropertyGetter(typeof(ControllerSorter), nameof(ControllerSorter.activeControllerIsKeyboard)),
            postfix: new HarmonyMethod(typeof(VrLocomotion), nameof(ForceNonJoystickControllerOff))
        );
        harmony.Patch(
            AccessTools.PropertyGetter(typeof(ControllerSorter), nameof(ControllerSorter.activeControllerIsMouse)),
            postfix: new HarmonyMethod(typeof(VrLocomotion), nameof(ForceNonJoystickControllerOff))
        );
    }

    /// <summary>
    /// Returns true on the frame the right stick is first clicked. That click also recalibrates
    /// standing height and re-centres the seated offset. Posture, carry and seat handling run
    /// before the suppression check, so they keep working while movement is suppressed.
    /// </summary>
    internal static bool Update(
        VrControllerState leftController,
        VrControllerState rightController,
        Vector3 headPosition,
        Quaternion headRotation,
        bool suppressMovement)
    {
        trackedHeadRotation = headRotation;
        movementSuppressed = suppressMovement;

        var rightJoystickPressed = rightController.StateIsValid && rightController.JoystickPressed;
        var rightJoystickPressedThisFrame = rightJoystickPressed && !rightJoystickWasPressed;
        rightJoystickWasPressed = rightJoystickPressed;
        UpdatePosture(WorldManager.localPlayerCharacter, headPosition.y, rightJoystickPressedThisFrame);
        UpdateCarriedRoomMovement(WorldManager.localPlayerCharacter, headPosition);
        UpdateSeatedPoseRoomMovement(WorldManager.localPlayerCharacter, headPosition, rightJoystickPressedThisFrame);
        // While suppressed, all motion is cleared and the baselines snap to the current head. Head
        // moves made during this time are therefore never applied afterwards. Previous-press flags
        // still follow the buttons, so a button held through suppression does not count as a fresh
        // press when suppression ends.
        if (suppressMovement)
        {
            joystickMoveInput = Vector2.zero;
            trackingMoveInput = Vector2.zero;
            pendingRoomDisplacement = Vector2.zero;
            previousHeadPosition = headPosition;
            trackingOrigin = headPosition;
            hasPreviousHeadPosition = true;
            turnInput = 0f;
            sprintEnabled = false;
            leftJoystickWasPressed = leftController.JoystickPressed;
            jumpPressed = false;
            jumpPressedThisFrame = false;
            jumpWasPressed = rightController.JumpPressed;
            UpdateMenuButton(leftController);
            hasDesiredPlayerRotation = false;
            ConfigurePlayerPhysics();
            return rightJoystickPressedThisFrame;
        }

        var movementInput = leftController.StateIsValid
            ? ApplyDeadzone(leftController.Joystick)
            : Vector2.zero;
        // Only the head's yaw is used, so looking up or down does not change the direction or
        // length of the stick input.
        var movementDirection = Quaternion.Euler(0f, headRotation.eulerAngles.y, 0f) * new Vector3(movementInput.x, 0f, movementInput.y);
        trackingMoveInput = new Vector2(movementDirection.x, movementDirection.z);
        turnInput = rightController.StateIsValid ? rightController.Joystick.x : 0f;

        var leftJoystickPressed = leftController.JoystickPressed;
        // Sprint latches when the left stick is clicked while moving, and clears once the stick is
        // back inside the deadzone.
        if (movementInput.sqrMagnitude == 0f)
        {
            sprintEnabled = false;
        }
        else if (leftJoystickPressed && !leftJoystickWasPressed)
        {
            sprintEnabled = true;
        }

        leftJoystickWasPressed = leftJoystickPressed;
        jumpPressed = rightController.JumpPressed;
        jumpPressedThisFrame = jumpPressed && !jumpWasPressed;
        jumpWasPressed = jumpPressed;
        UpdateMenuButton(leftController);
        AccumulateRoomMovement(headPosition);
        // A recentre click also makes the current head height the origin's height.
        if (rightJoystickPressedThisFrame)
        {
            trackingOrigin.y = headPosition.y;
        }
        // Runs after the stick input is refreshed, so joystickMoveInput and the desired rotation
        // reflect this frame.
        UpdateWorldMovementFrame();
        ConfigurePlayerPhysics();
        return rightJoystickPressedThisFrame;
    }

    /// <summary>
    /// Recomputes the world-space input right away so that a new rotation takes effect before the
    /// next Update, unless movement is suppressed.
    /// </summary>
    internal static void SetTrackingToWorldRotation(Quaternion rotation)
    {
        trackingToWorldRotation = rotation;
        if (!movementSuppressed)
        {
            UpdateWorldMovementFrame();
        }
    }

    /// <summary>
    /// Smooth mode returns degrees for this frame. For example, a stick x of 0.75 gives (0.75 -
    /// 0.5) / 0.5 = 0.5, multiplied by SmoothSpeed and by unscaled delta time. Snap mode returns
    /// ±SnapDegrees once for each push past 0.7, and 0 otherwise.
    /// </summary>
    internal static float ConsumeTurnDelta()
    {
        if (!VrSettingsMenu.SnapTurn)
        {
            return ApplyAxisDeadzone(turnInput, SmoothTurnDeadzone) *
                   VrSettingsMenu.SmoothSpeed * Time.unscaledDeltaTime;
        }

        if (Mathf.Abs(turnInput) < SnapTurnActivation)
        {
            snapTurnActive = false;
            return 0f;
        }

        if (snapTurnActive)
        {
            return 0f;
        }

        snapTurnActive = true;
        return Mathf.Sign(turnInput) * VrSettingsMenu.SnapDegrees;
    }

    internal static void Reset()
    {
        joystickMoveInput = Vector2.zero;
        trackingMoveInput = Vector2.zero;
        pendingRoomDisplacement = Vector2.zero;
        trackedHeadRotation = Quaternion.identity;
        desiredPlayerRotation = Quaternion.identity;
        turnInput = 0f;
        snapTurnActive = false;
        sprintEnabled = false;
        leftJoystickWasPressed = false;
        rightJoystickWasPressed = false;
        crouchPressed = false;
        crouchPressedThisFrame = false;
        physicalSitActive = false;
        sitInputPressed = false;
        jumpPressed = false;
        jumpPressedThisFrame = false;
        jumpWasPressed = false;
        menuPressedThisFrame = false;
        menuWasPressed = false;
        hasDesiredPlayerRotation = false;
        movementSuppressed = false;
        calibratedHeadHeight = 0f;
        hasCalibratedHeadHeight = false;
        previousHeadPosition = Vector3.zero;
        trackingOrigin = Vector3.zero;
        trackingToWorldRotation = Quaternion.identity;
        hasPreviousHeadPosition = false;
        wasCarried = false;
        carryEscapeRequested = false;
        carriedHeadOrigin = Vector2.zero;
        carriedHeadOffset = Vector2.zero;
        wasInSeatedPose = false;
        seatedHeadOffset = Vector2.zero;
        interpolatedRigidbody = null;
    }

    /// <summary>
    /// Sets menuPressedThisFrame only on the frame the left menu button goes from up to down.
    /// </summary>
    static void UpdateMenuButton(VrControllerState leftController)
    {
        var pressed = leftController.MenuPressed;
        menuPressedThisFrame = pressed && !menuWasPressed;
        menuWasPressed = pressed;
    }

    /// <summary>
    /// The first call, or a recalibration, takes the current head height as standing height.
    /// Example with 1.7 calibrated: crouch below 1.45, sit below 1.2, and stay seated until above
    /// 1.25.
    /// </summary>
    static void UpdatePosture(PlayerCharacter player, float headHeight, bool recalibrate)
    {
        if (!hasCalibratedHeadHeight || recalibrate)
        {
            calibratedHeadHeight = headHeight;
            hasCalibratedHeadHeight = true;
            crouchPressedThisFrame = false;
            crouchPressed = false;
            physicalSitActive = false;
            // Same rule as the line at the end, with physicalSitActive false: a sit press is
            // reported while the game still has the player sitting.
            sitInputPressed = player.sitter.isSittingCorrected;
            return;
        }

        var crouched = headHeight < calibratedHeadHeight - CrouchHeightThreshold;
        crouchPressedThisFrame = crouched && !crouchPressed;
        crouchPressed = crouched;
        var sittingThreshold = physicalSitActive
            ? SittingReleaseHeightThreshold
            : SittingHeightThreshold;
        physicalSitActive = headHeight < calibratedHeadHeight - sittingThreshold;
        // This is not edge-based. It stays true every frame until the game's sitting state matches
        // the physical posture.
        sitInputPressed = physicalSitActive != player.sitter.isSittingCorrected;
    }

    /// <summary>
    /// The first call only sets the baseline. Later calls add the horizontal change since the last
    /// call, and vertical motion is ignored.
    /// </summary>
    static void AccumulateRoomMovement(Vector3 headPosition)
    {
        if (!hasPreviousHeadPosition)
        {
            previousHeadPosition = headPosition;
            trackingOrigin = headPosition;
            hasPreviousHeadPosition = true;
            return;
        }

        var displacement = headPosition - previousHeadPosition;
        previousHeadPosition = headPosition;
        pendingRoomDisplacement += new Vector2(displacement.x, displacement.z);
    }

    /// <summary>
    /// While another player holds this one, head motion is tracked as an offset from where the
    /// carry began instead of moving the body. On release, the whole offset is added to the pending
    /// displacement, so the body catches up with the head.
    /// </summary>
    static void UpdateCarriedRoomMovement(PlayerCharacter player, Vector3 headPosition)
    {
        var carried = player.poser.playerHoldingMe != null;
        var horizontalHead = new Vector2(headPosition.x, headPosition.z);

        if (!carried)
        {
            if (wasCarried)
            {
                pendingRoomDisplacement += carriedHeadOffset;
            }

            wasCarried = false;
            carryEscapeRequested = false;
            carriedHeadOffset = Vector2.zero;
            return;
        }

        if (!wasCarried)
        {
            carriedHeadOrigin = horizontalHead;
            carriedHeadOffset = Vector2.zero;
            wasCarried = true;
        }
        else
        {
            carriedHeadOffset = horizontalHead - carriedHeadOrigin;
        }

        // The baseline is kept current, so AccumulateRoomMovement will not count carried motion a
        // second time.
        pendingRoomDisplacement = Vector2.zero;
        previousHeadPosition = headPosition;
        hasPreviousHeadPosition = true;
        // Once the head has moved more than 0.3 from its start (squared length over 0.09), the
        // pose is exited. This happens only once per carry.
        if (!carryEscapeRequested && carriedHeadOffset.sqrMagnitude > CarriedRoomRadius * CarriedRoomRadius)
        {
            carryEscapeRequested = true;
            player.actions.ActionExitPose();
        }
    }

    static void UpdateSeatedPoseRoomMovement(
        PlayerCharacter player,
        Vector3 headPosition,
        bool recenter)
    {
        // Counts as seated only when not carried and when the current pose is left by jumping.
        var seated = player.poser.playerHoldingMe == null &&
                     player.poser.currentPose != null &&
                     player.poser.currentPose.leaveWithJump;
        var horizontalHead = new Vector2(headPosition.x, headPosition.z);

        if (!seated)
        {
            if (wasInSeatedPose)
            {
                pendingRoomDisplacement += seatedHeadOffset;
            }

            wasInSeatedPose = false;
            seatedHeadOffset = Vector2.zero;
            return;
        }

        if (!wasInSeatedPose || recenter)
        {
            seatedHeadOffset = Vector2.zero;
            wasInSeatedPose = true;
        }
        else
        {
            // previousHeadPosition still holds the previous frame's head here, because this method
            // and the later steps of Update set it afterwards.
            var previousHorizontalHead = new Vector2(previousHeadPosition.x, previousHeadPosition.z);
            seatedHeadOffset = Vector2.ClampMagnitude(
                seatedHeadOffset + horizontalHead - previousHorizontalHead,
                SeatedPoseRoomRadius
            );
        }

        // The origin follows the head minus the clamped offset, so the head may lean up to 0.3
        // before it drags the origin. For example, an offset of (0.2, 0) plus 0.2 more along x
        // clamps to 0.3, leaving the origin 0.3 behind the head.
        var horizontalOrigin = horizontalHead - seatedHeadOffset;
        trackingOrigin.x = horizontalOrigin.x;
        trackingOrigin.z = horizontalOrigin.y;
        pendingRoomDisplacement = Vector2.zero;
        previousHeadPosition = headPosition;
        hasPreviousHeadPosition = true;
    }

    /// <summary>
    /// Maps the stick's tracking-space direction to world space and then to the kernal's yaw frame.
    /// The player's target rotation is the head's forward direction in world space, flattened onto
    /// the ground.
    /// </summary>
    static void UpdateWorldMovementFrame()
    {
        var player = WorldManager.localPlayerCharacter;
        if (player == null)
        {
            return;
        }

        var trackingMovement = new Vector3(trackingMoveInput.x, 0f, trackingMoveInput.y);
        var worldMovement = trackingToWorldRotation * trackingMovement;
        var movement = Quaternion.Inverse(Quaternion.Euler(0f, player.kernal.eulerAngles.y, 0f)) * worldMovement;
        joystickMoveInput = new Vector2(movement.x, movement.z);

        var headYaw = Quaternion.Euler(0f, trackedHeadRotation.eulerAngles.y, 0f);
        var trackingHeadForward = headYaw * Vector3.forward;
        var worldHeadForward = Vector3.ProjectOnPlane(
            trackingToWorldRotation * trackingHeadForward,
            Vector3.up
        );
        // A near-vertical forward vector gives no usable yaw, so the previous target rotation is
        // kept.
        if (worldHeadForward.sqrMagnitude > 0.0001f)
        {
            desiredPlayerRotation = Quaternion.LookRotation(worldHeadForward, Vector3.up);
            hasDesiredPlayerRotation = true;
        }
    }

    /// <summary>
    /// Runs once for each rigidbody. It turns on interpolation, zeroes the game's crouch and sit
    /// camera offsets, and sets both colliders to 0.3 radius.
    /// </summary>
    static void ConfigurePlayerPhysics()
    {
        if (WorldManager.localPlayerCharacter == null)
        {
            return;
        }

        var player = WorldManager.localPlayerCharacter;
        if (interpolatedRigidbody == player.rb)
        {
            return;
        }

        player.rb.interpolation = RigidbodyInterpolation.Interpolate;
        player.croucher.crouchCameraOffset = 0f;
        player.sitter.cameraOffset = Vector3.zero;
        player.collision.bodyCollider.radius = PlayerColliderRadius;
        player.collision.footCollider.radius = PlayerColliderRadius;
        interpolatedRigidbody = player.rb;
    }

    /// <summary>
    /// Runs after the game's physics step for the local player only. Pending head motion is zeroed
    /// when applied, so each bit of motion moves the body once, however many fixed steps run in a
    /// frame. The origin shifts by the same tracking-space amount.
    /// </summary>
    static void ApplyVrMovement(PlayerCharacter __instance)
    {
        if (__instance != WorldManager.localPlayerCharacter)
        {
            return;
        }

        // While carried, head motion is dropped here; UpdateCarriedRoomMovement keeps it as an
        // offset instead.
        if (__instance.poser.playerHoldingMe != null)
        {
            pendingRoomDisplacement = Vector2.zero;
            return;
        }

        if (hasDesiredPlayerRotation)
        {
            __instance.rb.MoveRotation(desiredPlayerRotation);
        }

        if (pendingRoomDisplacement.sqrMagnitude == 0f)
        {
            return;
        }

        var roomDisplacement = pendingRoomDisplacement;
        pendingRoomDisplacement = Vector2.zero;

        var worldDisplacement = trackingToWorldRotation * new Vector3(
            roomDisplacement.x,
            0f,
            roomDisplacement.y
        );
        __instance.rb.position += worldDisplacement;
        trackingOrigin.x += roomDisplacement.x;
        trackingOrigin.z += roomDisplacement.y;
    }

    /// <summary>
    /// Returns zero up to the deadzone. Beyond it, the direction is kept and the length is rescaled
    /// from 0 to 1.
    /// </summary>
    internal static Vector2 ApplyDeadzone(Vector2 input)
    {
        var magnitude = input.magnitude;
        if (magnitude <= JoystickDeadzone)
        {
            return Vector2.zero;
        }

        return input.normalized * ((magnitude - JoystickDeadzone) / (1f - JoystickDeadzone));
    }

    /// <summary>
    /// Same rescale as ApplyDeadzone, but on one axis with a chosen deadzone.
    /// </summary>
    internal static float ApplyAxisDeadzone(float input, float deadzone)
    {
        var magnitude = Mathf.Abs(input);
        if (magnitude <= deadzone)
        {
            return 0f;
        }

        return Mathf.Sign(input) * ((magnitude - deadzone) / (1f - deadzone));
    }

    /// <summary>
    /// Can only set the result to true; it never clears a real button press. &amp;&amp; binds
    /// tighter than ||, so each action is paired with its own flag.
    /// </summary>
    static void AddVrButton(int actionId, ref bool __result)
    {
        if (!CameraCapture.IsWorld)
        {
            return;
        }

        if (actionId == RewiredConsts.Action.sprint && sprintEnabled ||
            actionId == RewiredConsts.Action.crouch && crouchPressed ||
            actionId == RewiredConsts.Action.jump && jumpPressed)
        {
            __result = true;
        }
    }

    static void ForceHoldCrouchSetting(out int __state)
    {
        __state = SettingsWardrobe.toggleCrouchHanger.value;
        SettingsWardrobe.toggleCrouchHanger.value = 0;
    }

    static void RestoreCrouchSetting(int __state)
    {
        SettingsWardrobe.toggleCrouchHanger.value = __state;
    }

    /// <summary>
    /// Reports down-edges for crouch, jump and menu. sitInputPressed counts as down on every frame
    /// the postures disagree. The menu press answers both start and UICancel.
    /// </summary>
    static void AddVrButtonDown(int actionId, ref bool __result)
    {
        if (!CameraCapture.IsWorld)
        {
            return;
        }

        if (actionId == RewiredConsts.Action.crouch && crouchPressedThisFrame ||
            actionId == RewiredConsts.Action.sit && sitInputPressed ||
            actionId == RewiredConsts.Action.jump && jumpPressedThisFrame ||
            (actionId == RewiredConsts.Action.start ||
             actionId == RewiredConsts.Action.UICancel) && menuPressedThisFrame)
        {
            __result = true;
        }
    }

    /// <summary>
    /// VR movement is added to whatever the real axis reports, then clamped, so 0.8 + 0.5 gives 1.
    /// </summary>
    static void AddVrAxis(int actionId, ref float __result)
    {
        if (!CameraCapture.IsWorld)
        {
            return;
        }

        if (actionId == RewiredConsts.Action.moveX)
        {
            __result = Mathf.Clamp(__result + joystickMoveInput.x, -1f, 1f);
        }
        else if (actionId == RewiredConsts.Action.moveY)
        {
            __result = Mathf.Clamp(__result + joystickMoveInput.y, -1f, 1f);
        }
    }

    /// <summary>
    /// Harmony prefix. Returning false skips the original method and uses the PlayStation glyph.
    /// Actions with no mapping, or calls outside the world, return true so the original method
    /// runs.
    /// </summary>
    static bool UseControllerGlyph(Rewired.ActionElementMap map, ref GlyphText __result)
    {
        if (!CameraCapture.IsWorld)
        {
            return true;
        }

        var buttonType = GetControllerButton(map.actionId);
        if (buttonType == GlyphButtonType.None)
        {
            return true;
        }

        __result = DevSettings.currentSettings.controllerGlyphSet.GetGamepadGlyph(
            GlyphControllerType.PlayStation,
            buttonType
        );
        return false;
    }

    /// <summary>
    /// Maps each action to the controller button whose glyph is shown for it, or None for actions
    /// with no mapping.
    /// </summary>
    static GlyphButtonType GetControllerButton(int actionId)
    {
        if (actionId == RewiredConsts.Action.moveX ||
            actionId == RewiredConsts.Action.moveY ||
            actionId == RewiredConsts.Action.UIHorizontal ||
            actionId == RewiredConsts.Action.UIVertical)
        {
            return GlyphButtonType.LeftStick;
        }

        if (actionId == RewiredConsts.Action.stickLookX ||
            actionId == RewiredConsts.Action.stickLookY ||
            actionId == RewiredConsts.Action.UIScroll)
        {
            return GlyphButtonType.RightStick;
        }

        if (actionId == RewiredConsts.Action.jump ||
            actionId == RewiredConsts.Action.UISubmit ||
            actionId == RewiredConsts.Action.select ||
            actionId == RewiredConsts.Action.TextSubmit)
        {
            return GlyphButtonType.ButtonSouth;
        }

        if (actionId == RewiredConsts.Action.crouch ||
            actionId == RewiredConsts.Action.UICancel ||
            actionId == RewiredConsts.Action.TextCancel)
        {
            return GlyphButtonType.ButtonEast;
        }

        if (actionId == RewiredConsts.Action.use)
        {
            return GlyphButtonType.L1;
        }

        if (actionId == RewiredConsts.Action.drop)
        {
            return GlyphButtonType.R1;
        }

        if (actionId == RewiredConsts.Action.sprint)
        {
            return GlyphButtonType.LeftStickButton;
        }

        if (actionId == RewiredConsts.Action.waveLeft)
        {
            return GlyphButtonType.L2;
        }

        if (actionId == RewiredConsts.Action.waveRight)
        {
            return GlyphButtonType.R2;
        }

        if (actionId == RewiredConsts.Action.sit ||
            actionId == RewiredConsts.Action.Center3)
        {
            return GlyphButtonType.RightStickButton;
        }

        if (actionId == RewiredConsts.Action.mute)
        {
            return GlyphButtonType.ButtonWest;
        }

        if (actionId == RewiredConsts.Action.textChat)
        {
            return GlyphButtonType.ButtonNorth;
        }

        if (actionId == RewiredConsts.Action.start)
        {
            return GlyphButtonType.Start;
        }

        return GlyphButtonType.None;
    }

    static void ForceJoystickController(ref bool __result)
    {
        if (CameraCapture.IsWorld)
        {
            __result = true;
        }
    }

    static void ForceNonJoystickControllerOff(ref bool __result)
    {
        if (CameraCapture.IsWorld)
        {
            __result = false;
        }
    }

}
