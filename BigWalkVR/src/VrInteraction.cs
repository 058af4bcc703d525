/*
 * Installs a Harmony postfix on Rewired's GetButton and, once per frame through Update, turns both
 * controllers into targets, visuals and trigger actions. Update reads the grab state from
 * VrGrabbing, asks FindTarget for each hand's nearest target, then draws lasers and bubbles and
 * passes each hand's trigger edge to UpdateHand. UpdateHand calls the game's player actions and
 * sets per-hand state: the pressed switch, its context and a use-held flag. The use-held flags are
 * static, because the GetButton postfix reads them to report Use as pressed. Initialize must run
 * before Update, and SetUnavailable resets all per-hand state so the next Update only re-seeds the
 * trigger state.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace BigWalkVR;

/// <summary>
/// Converts VR controller poses and trigger presses into world interactions.
/// Each hand looks for the nearest usable target around the controller: a
/// grabbable prop or player, a switch, a castable target, or a free prop home
/// for a carried prop. Pressing the trigger activates the target through the
/// game's own paths, and while a hand keeps such a use pressed the Use button
/// reads as held.
///
/// Each hand shows a bubble on its target, with a partial ring that fills as
/// the hold progresses, and a ray while distance grabbing. For a carried text
/// sign, holding the trigger for 0.5 seconds enters text editing.
/// </summary>
internal sealed class VrInteraction
{
    /// <summary>
    /// Called once. The postfix is static and reads only static flags, so it works the same
    /// whichever instance is updating.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        harmony.Patch(
            AccessTools.Method(typeof(Rewired.Player), nameof(Rewired.Player.GetButton), new[] { typeof(int) }),
            postfix: new HarmonyMethod(typeof(VrInteraction), nameof(AddVrUseButton)));
    }

    /// <summary>
    /// Creates the visuals' GameObjects under the rig. Update must not run before this, because
    /// SetPose on a bubble or laser uses objects created here.
    /// </summary>
    internal void Initialize(GameObject rig)
    {
        leftBubble.Initialize(rig);
        rightBubble.Initialize(rig);
        leftDistanceLaser.Initialize(rig);
        rightDistanceLaser.Initialize(rig);
    }

    /// <summary>
    /// Runs once per frame. The left hand is handled before the right, so the right hand sees a Use
    /// the left hand started this same frame and will not start its own.
    /// </summary>
    internal void Update(
        PlayerCharacter player,
        VrControllerState leftController,
        VrControllerState rightController,
        Transform rig,
        Vector3 headPosition,
        Quaternion headRotation,
        VrGrabbing grabbing)
    {
        // The world crosshair is cleared first, so the highlighter refresh below starts from an
        // empty crosshair each frame.
        player.highlighter.ClearWorldCrosshair();
        // Null when neither hand holds anything; the player-grab check below relies on this.
        var grabbedHand = grabbing.HoldingHand;

        // Refreshes the hover target and prompt. Grab-specific hover feedback
        // lives in VrGrabbing.
        player.highlighter.LateUpdate();

        var heldProp = grabbing.HeldProp;
        // The carried prop is tied to one hand, so only that hand's flag can be true.
        var leftHoldingProp = heldProp != null
            && grabbedHand == TrackedControllerRole.LeftHand;
        var rightHoldingProp = heldProp != null
            && grabbedHand == TrackedControllerRole.RightHand;
        var heldTextInput = heldProp != null
            && heldProp.GetComponent<PeckEffectTextInput>() != null;
        // Text input owns the trigger only on the hand that carries the sign.
        var leftTextInputHeld = leftHoldingProp && heldTextInput;
        var rightTextInputHeld = rightHoldingProp && heldTextInput;
        // A hand that holds another player looks for no further target.
        var leftHoldingPlayer = heldProp == null
            && grabbedHand == TrackedControllerRole.LeftHand;
        // No held prop while a hand is still recorded as grabbing means that hand holds a player.
        var rightHoldingPlayer = heldProp == null
            && grabbedHand == TrackedControllerRole.RightHand;
        // An invalid pose gives the origin, but FindTarget is skipped for that hand, so the origin
        // is never searched around.
        Vector3 leftPoint = leftController.PoseIsValid
            ? rig.TransformPoint(VrRenderer.GetPosition(leftController.Pose.DeviceToAbsoluteTracking))
            : Vector3.zero;
        Vector3 rightPoint = rightController.PoseIsValid
            ? rig.TransformPoint(VrRenderer.GetPosition(rightController.Pose.DeviceToAbsoluteTracking))
            : Vector3.zero;

        // Players can be grabbed only while neither hand holds a prop or a player.
        var allowPlayerGrab = !grabbedHand.HasValue;
        // A default target has a null Component, which the rest of the code reads as no target.
        var leftTarget = leftController.PoseIsValid && !leftHoldingPlayer
            ? FindTarget(player, heldProp, leftHoldingProp, allowPlayerGrab, leftPoint) : default;
        var rightTarget = rightController.PoseIsValid && !rightHoldingPlayer
            ? FindTarget(player, heldProp, rightHoldingProp, allowPlayerGrab, rightPoint) : default;

        // The ray is hidden while a switch or castable target is in reach, or while this hand
        // keeps Use held, so it does not compete with the press.
        SetDistanceLaser(leftDistanceLaser, grabbing.LeftDistanceGrab,
            IsUseTarget(leftTarget.Component) || leftUseHeld);
        SetDistanceLaser(rightDistanceLaser, grabbing.RightDistanceGrab,
            IsUseTarget(rightTarget.Component) || rightUseHeld);
        if (grabbing.LeftDistanceGrab.Target != null && !IsUseTarget(leftTarget.Component))
        {
            // Show the distance grab target unless a Use target is in reach
            // of the hand.
            leftTarget = new InteractionTarget(
                grabbing.LeftDistanceGrab.Target,
                grabbing.LeftDistanceGrab.End);
        }
        if (grabbing.RightDistanceGrab.Target != null && !IsUseTarget(rightTarget.Component))
        {
            // Show the distance grab target unless a Use target is in reach
            // of the hand.
            rightTarget = new InteractionTarget(
                grabbing.RightDistanceGrab.Target,
                grabbing.RightDistanceGrab.End);
        }

        var leftPressed = leftController.TriggerPressed;
        var rightPressed = rightController.TriggerPressed;
        // Sign-edit progress comes first; otherwise progress shows only when the bubble sits on
        // the player that VrGrabbing is timing. For example, a sign trigger held 0.25 s gives 0.25
        // / 0.5 = 0.5.
        var leftProgress = leftTextInputHeld
            ? GetSignEditProgress(leftSignEditStartTime, leftPressed)
            : leftTarget.Component == grabbing.LeftPlayerGrabTarget
                ? grabbing.LeftPlayerGrabProgress
                : 0f;
        var rightProgress = rightTextInputHeld
            ? GetSignEditProgress(rightSignEditStartTime, rightPressed)
            : rightTarget.Component == grabbing.RightPlayerGrabTarget
                ? grabbing.RightPlayerGrabProgress
                : 0f;

        // Draw the pose and hover state from this frame so input responds
        // without waiting for the game's normal highlight update.
        var leftBubbleTarget = leftTextInputHeld
            ? new InteractionTarget(heldProp, heldProp.GetCrosshairTransform().position)
            : leftTarget;
        // A text-input hand anchors its bubble on the carried sign itself; heldProp cannot be null
        // here because heldTextInput requires it.
        var rightBubbleTarget = rightTextInputHeld
            ? new InteractionTarget(heldProp, heldProp.GetCrosshairTransform().position)
            : rightTarget;

        // The trigger prompt depends on the hand's own target, not on the bubble target, so it
        // shows only when a player is the target.
        SetBubble(leftBubble, leftBubbleTarget, headPosition, headRotation, leftProgress, leftTarget.Component is PlayerCharacter);
        SetBubble(rightBubble, rightBubbleTarget, headPosition, headRotation, rightProgress, rightTarget.Component is PlayerCharacter);

        // The hand that started a distance grab skips UpdateHand until its trigger is released,
        // when the flag is cleared below.
        if (grabbing.DistanceGrabbedHand == TrackedControllerRole.LeftHand)
        {
            leftDistanceGrabTriggerConsumed = true;
        }
        else if (grabbing.DistanceGrabbedHand == TrackedControllerRole.RightHand)
        {
            rightDistanceGrabTriggerConsumed = true;
        }

        // False on the first frame after construction or after SetUnavailable.
        if (triggerStateInitialized)
        {
            if (!leftDistanceGrabTriggerConsumed)
            {
                UpdateHand(player, leftTarget, leftPressed, leftTriggerWasPressed,
                    leftHoldingProp, rightUseHeld, grabbing,
                    ref leftUseHeld, ref leftPressedSwitch, ref leftPressContext,
                    ref leftSignEditStartTime);
            }

            // If the left hand's update dropped the prop, for example through a pose drop or the
            // sign-edit drop, this frame's flags are stale. The reset also clears
            // triggerStateInitialized, and the early return skips storing trigger states.
            if (heldProp != null && grabbing.HeldProp == null)
            {
                SetUnavailable();
                return;
            }

            // The right hand receives leftUseHeld as it stands after the left update above.
            if (!rightDistanceGrabTriggerConsumed)
            {
                UpdateHand(player, rightTarget, rightPressed, rightTriggerWasPressed,
                    rightHoldingProp, leftUseHeld, grabbing,
                    ref rightUseHeld, ref rightPressedSwitch, ref rightPressContext,
                    ref rightSignEditStartTime);
            }

            if (heldProp != null && grabbing.HeldProp == null)
            {
                SetUnavailable();
                return;
            }
        }
        else
        {
            // The first frame only establishes the current trigger state, so
            // a trigger already held when input begins does not become a
            // surprise activation.
            triggerStateInitialized = true;
        }

        // Use-held is cleared only after UpdateHand has seen it, so the release branch there can
        // still release the switch on this frame.
        if (!leftPressed)
        {
            leftUseHeld = false;
            // A trigger press that started a distance grab does not also
            // become a Use until it is released.
            leftDistanceGrabTriggerConsumed = false;
            leftSignEditStartTime = -1f;
        }
        if (!rightPressed)
        {
            rightUseHeld = false;
            rightDistanceGrabTriggerConsumed = false;
            rightSignEditStartTime = -1f;
        }

        // Stored for the press and release edge tests on the next frame.
        leftTriggerWasPressed = leftPressed;
        rightTriggerWasPressed = rightPressed;
    }

    /// <summary>
    /// Besides hiding the visuals, this clears the static use-held flags, so GetButton stops
    /// reporting Use as held.
    /// </summary>
    internal void SetUnavailable()
    {
        leftBubble.SetUnavailable();
        rightBubble.SetUnavailable();
        leftDistanceLaser.SetUnavailable();
        rightDistanceLaser.SetUnavailable();
        leftTriggerWasPressed = false;
        rightTriggerWasPressed = false;
        leftPressedSwitch = null;
        rightPressedSwitch = null;
        leftPressContext = null;
        rightPressContext = null;
        leftUseHeld = false;
        rightUseHeld = false;
        leftDistanceGrabTriggerConsumed = false;
        rightDistanceGrabTriggerConsumed = false;
        leftSignEditStartTime = -1f;
        rightSignEditStartTime = -1f;
        triggerStateInitialized = false;
    }

    /// <summary>
    /// SetUnavailable still works after the objects are gone, because the visuals check their roots
    /// for null.
    /// </summary>
    internal void Destroy()
    {
        leftBubble.Destroy();
        rightBubble.Destroy();
        leftDistanceLaser.Destroy();
        rightDistanceLaser.Destroy();
        SetUnavailable();
    }

    /// <summary>
    /// The postfix only ever turns the result on, never off, so a real Use press still counts. It
    /// acts only while CameraCapture.IsWorld is true and only for the use action.
    /// </summary>
    static void AddVrUseButton(int actionId, ref bool __result)
    {
        if (CameraCapture.IsWorld && actionId == RewiredConsts.Action.use && (leftUseHeld || rightUseHeld))
        {
            __result = true;
        }
    }

    /// <summary>
    /// Keeps the best match by squared distance, starting from the reach bound of 0.3 × 0.3 = 0.09.
    /// A held-prop grab target comes first, then a player, then colliders around the hand or brush
    /// nozzle. A prop home is the fallback when a prop is carried and nothing else is found.
    /// </summary>
    static InteractionTarget FindTarget(
        PlayerCharacter player,
        Prop heldProp,
        bool holdingProp,
        bool allowPlayerGrab,
        Vector3 handPosition)
    {
        var result = default(InteractionTarget);
        // Compared against squared distances.
        var bestDistance = HandProximityRadius * HandProximityRadius;

        if (!holdingProp)
        {
            // The distance returned here replaces the reach bound without being compared against
            // it, so overlapping colliders must come closer to win.
            var propTarget = VrGrabbing.FindHeldPropGrabTarget(player, handPosition, out var propDistance);
            if (propTarget != null)
            {
                bestDistance = propDistance;
                result = new InteractionTarget(propTarget, propTarget.GetCrosshairTransform().position);
            }
            else if (allowPlayerGrab)
            {
                var playerTarget = VrGrabbing.FindPlayerGrabTarget(
                    player, handPosition, out var playerDistance);
                // Players are searched only when no held-prop target was found, and must still
                // beat the reach bound.
                if (playerTarget != null && playerDistance < bestDistance)
                {
                    bestDistance = playerDistance;
                    result = new InteractionTarget(playerTarget,
                        playerTarget.registry.grabCollider.transform.position);
                }
            }
        }

        // With a brush carried, switches and castable targets are searched around its particle
        // emitter instead of the hand; prop distances below are still measured from the hand.
        var brush = holdingProp ? heldProp.GetComponent<SalonBrush>() : null;
        var nozzlePosition = brush != null
            ? brush.onChangeParticle.transform.position
            : handPosition;
        // ~0 searches every layer, and trigger colliders are included so trigger-only switches and
        // targets are found.
        foreach (var collider in Physics.OverlapSphere(
            nozzlePosition, HandProximityRadius, ~0,
            QueryTriggerInteraction.Collide))
        {
            // The player's own colliders can occupy the hand volume. Never
            // interact with any descendant of the player.
            if (collider.GetComponentInParent<PlayerCharacter>(true) == player)
            {
                continue;
            }

            var prop = VrGrabbing.GetColliderProp(collider);
            if (prop != null)
            {
                // A collider that belongs to a prop never counts as a switch or target, because
                // every prop branch ends with continue.
                if (holdingProp || collider.isTrigger
                    || !VrGrabbing.CanGrabProp(player, prop)) continue;
                var distance = (collider.ClosestPoint(handPosition) - handPosition).sqrMagnitude;
                // A prop must be inside both the grace distance and the current best distance.
                if (distance < VrGrabbing.PropGrabGraceDistance * VrGrabbing.PropGrabGraceDistance && distance < bestDistance)
                {
                    bestDistance = distance;
                    result = new InteractionTarget(prop, prop.GetCrosshairTransform().position);
                }
                continue;
            }

            // With a prop in hand, a switch is checked before any castable
            // target on the same object.
            var peckSwitch = collider.GetComponentInParent<PeckSwitch>(true);
            // This branch ends in continue even when the switch is unsafe, so a castable target on
            // the same collider is not considered while holding a prop.
            if (holdingProp && peckSwitch != null)
            {
                var distance = (collider.ClosestPoint(nozzlePosition) - nozzlePosition).sqrMagnitude;
                if (player.decisions.IsSafeToUseSwitch(peckSwitch) && distance < bestDistance)
                {
                    bestDistance = distance;
                    result = new InteractionTarget(peckSwitch, peckSwitch.GetCrosshairTransform().position);
                }
                continue;
            }

            var target = collider.GetComponentInParent<CastableTarget>(true);
            if (target != null)
            {
                var distance = (collider.ClosestPoint(nozzlePosition) - nozzlePosition).sqrMagnitude;
                // An unsafe castable target does not continue, so the same collider still falls
                // through to the switch check below.
                if (player.decisions.IsSafeToUseCastableTarget(target, false))
                {
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        result = new InteractionTarget(target, target.GetCrosshairTransform().position);
                    }
                    continue;
                }
            }

            // Reached with an empty hand, or after an unsafe castable target.
            if (peckSwitch != null)
            {
                var distance = (collider.ClosestPoint(nozzlePosition) - nozzlePosition).sqrMagnitude;
                if (player.decisions.IsSafeToUseSwitch(peckSwitch) && distance < bestDistance)
                {
                    bestDistance = distance;
                    result = new InteractionTarget(peckSwitch, peckSwitch.GetCrosshairTransform().position);
                }
            }
        }

        // Placement is offered only when the search above found nothing.
        if (result.Component == null && holdingProp)
        {
            // With nothing else in reach, a carried prop can be placed in a
            // nearby free home.
            var home = FindPlacementTarget(player, heldProp);
            if (home != null)
            {
                return new InteractionTarget(home, home.transform.position);
            }
        }

        return result;
    }

    /// <summary>
    /// Finds the nearest active prop home, not part of the player, that the
    /// game considers safe to place the carried prop in, within the hand's
    /// reach of the prop.
    /// </summary>
    internal static PropHome FindPlacementTarget(PlayerCharacter player, Prop prop)
    {
        PropHome result = null;
        // Distances are measured from the carried prop, not from the hand, against the same bound
        // of 0.09.
        var bestDistance = HandProximityRadius * HandProximityRadius;
        foreach (var home in PropHome.allPropHomes)
        {
            if (!home.isActiveAndEnabled
                || home.GetComponentInParent<PlayerCharacter>(true) == player
                || !home.IsSafeToPlace(prop))
            {
                continue;
            }
            var distance = VrGrabbing.GetPropGrabDistanceSquared(
                prop, home.transform.position);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                result = home;
            }
        }
        return result;
    }

    /// <summary>
    /// Handles one hand's trigger in this order: finish a Use this hand holds, then act with a
    /// carried prop, then start a Use with an empty hand. Each path returns before the next one
    /// runs.
    /// </summary>
    static void UpdateHand(
        PlayerCharacter player,
        InteractionTarget target,
        bool pressed,
        bool wasPressed,
        bool holdingProp,
        bool otherUseHeld,
        VrGrabbing grabbing,
        ref bool useHeld,
        ref PeckSwitch pressedSwitch,
        ref PeckContext pressContext,
        ref float signEditStartTime)
    {
        // Only a hand that set useHeld reaches this branch. When it was set by sign editing or by
        // an outcome without a switch, pressedSwitch is null and ReleaseSwitch does nothing.
        if (!pressed && wasPressed && useHeld)
        {
            // Release a switch press begun on a valid target, even if the
            // hand has since moved out of reach.
            ReleaseSwitch(player, pressedSwitch, pressContext);
            pressedSwitch = null;
            pressContext = null;
            return;
        }

        if (holdingProp)
        {
            // Reads the prop from the game's hands rather than from VrGrabbing.
            var heldProp = player.hands.heldProp;
            // The full-view eyepiece overlay owns input until it is closed.
            // Do not let a trigger press underneath it use the held item as
            // well.
            if (VrViewTakeover.GetBinocularEffect(heldProp) != null)
            {
                return;
            }
            if (heldProp.GetComponent<PeckEffectTextInput>() != null)
            {
                // Holding the trigger for the delay enters the same
                // text-editing state as the flat game's Use button.
                if (!pressed || otherUseHeld)
                {
                    signEditStartTime = -1f;
                    return;
                }
                // After editing begins, useHeld stops it from being entered again until the
                // trigger is released.
                if (useHeld)
                {
                    return;
                }
                if (signEditStartTime < 0f)
                {
                    signEditStartTime = Time.unscaledTime;
                }
                // For example, a press starting at 10.0 s returns at 10.3 s and enters editing at
                // 10.5 s.
                if (Time.unscaledTime - signEditStartTime < SignEditHoldSeconds)
                {
                    return;
                }

                signEditStartTime = -1f;
                useHeld = true;
                // The use-held switch is triggered before the drop action. If the prop is dropped,
                // Update's HeldProp check resets all state.
                player.actions.ActionUseHeldSwitch();
                player.actions.ActionDropPropOrPlayer();
                return;
            }

            if (pressed && !wasPressed)
            {
                // A Use held by the other hand blocks this hand's press entirely.
                if (otherUseHeld) return;
                // A castable target or switch in reach is used with the held
                // prop, and its press/release lifecycle is then mirrored.
                if ((target.Component is CastableTarget || target.Component is PeckSwitch)
                    && ActivateHeldTarget(player, target, grabbing, out pressedSwitch))
                {
                    useHeld = true;
                    pressContext = new PeckContext(player, player.hands.heldProp);
                    return;
                }
                // Without a target in reach, the press goes to the carried prop's own switch.
                var heldSwitch = heldProp.useHeldSwitch;
                if (heldSwitch != null && heldSwitch.isNotBlocked)
                {
                    player.actions.ActionUseHeldSwitch();
                }
                else
                {
                    // Same as pressing Use without an available held switch.
                    player.actions.ActionDudUseHeld();
                }
            }
            else if (!pressed && wasPressed)
            {
                // The release mirrors a held-prop press that did not set useHeld; presses that did
                // are released by the first branch instead.
                player.actions.ActionUseHeldUpSwitch();
            }

            return;
        }

        // Requires a rising trigger edge while neither hand holds a Use.
        if (!useHeld && !otherUseHeld && pressed && !wasPressed
            && target.Component != null
            && Activate(player, target, grabbing, out pressedSwitch))
        {
            // Props and players are not activated; switches and castable
            // targets keep Use held until the trigger is released.
            useHeld = true;
            pressContext = new PeckContext(player, player.hands.heldProp);
        }
    }

    /// <summary>
    /// Outcomes are checked in list order, and the first one that matches wins.
    /// </summary>
    static CastableOutcome GetActivatedOutcome(
        PlayerCharacter player, CastableTarget target)
    {
        foreach (var outcome in target.outcomes)
        {
            if (outcome.MatchesConditions(player))
            {
                return outcome;
            }
        }

        // A target without a matching outcome is a content error and stays
        // visible as one.
        throw new InvalidOperationException(
            $"No matching outcome for {target.name}.");
    }

    /// <summary>
    /// Releases through the switch's upSwitch, then clears the decisions' held-down switch only if
    /// it still points at this switch, leaving any other held switch alone.
    /// </summary>
    static void ReleaseSwitch(PlayerCharacter player, PeckSwitch pressedSwitch, PeckContext pressContext)
    {
        if (pressedSwitch == null) return;

        if (pressedSwitch.upSwitch != null)
        {
            player.actions.ActionReleaseWorldSwitch(pressedSwitch.upSwitch, pressContext);
        }

        if (player.decisions.heldDownSwitch == pressedSwitch)
        {
            player.decisions.heldDownSwitch = null;
        }
    }

    /// <summary>
    /// Returns false for props and players, so the caller sets no Use. A castable target runs its
    /// matching outcome; any other component is cast to PeckSwitch.
    /// </summary>
    static bool Activate(
        PlayerCharacter player,
        InteractionTarget target,
        VrGrabbing grabbing,
        out PeckSwitch activatedSwitch)
    {
        if (target.Component is Prop || target.Component is PlayerCharacter)
        {
            // Props and players are grabbed, not activated.
            activatedSwitch = null;
            return false;
        }

        if (target.Component is CastableTarget castable)
        {
            var outcome = GetActivatedOutcome(player, castable);
            // The outcome is looked up here only to read its pose and switch; UseCastableTarget,
            // called through reflection, performs the use.
            var pose = outcome.playerPose;
            if (pose != null && pose.noHolding)
            {
                // A pose that allows no holding drops the carried prop first.
                if (grabbing.HeldProp != null)
                {
                    grabbing.DropForPose(player);
                }
            }
            // May be null when the outcome has no switch, and then the later release does nothing.
            activatedSwitch = outcome.peckSwitch;
            UseCastableTargetMethod.Invoke(player.decisions, new object[] { castable });
        }
        else
        {
            var peckSwitch = (PeckSwitch)target.Component;
            activatedSwitch = peckSwitch;
            UseCastSwitchMethod.Invoke(player.decisions, new object[] { peckSwitch });
        }
        return true;
    }

    /// <summary>
    /// Uses a target while a prop is held. A castable target is activated as
    /// usual; a switch is used through the game's world-switch action with
    /// the held prop as context.
    /// </summary>
    static bool ActivateHeldTarget(PlayerCharacter player, InteractionTarget target,
        VrGrabbing grabbing, out PeckSwitch activatedSwitch)
    {
        if (target.Component is CastableTarget)
        {
            return Activate(player, target, grabbing, out activatedSwitch);
        }

        // The caller passes only a castable target or a switch, so this cast sees only switches.
        var peckSwitch = (PeckSwitch)target.Component;
        activatedSwitch = peckSwitch;
        // The context pairs the player with the carried prop, so the switch is used with that
        // prop.
        var context = new PeckContext(player, player.hands.heldProp);
        player.actions.ActionUseWorldSwitch(context, peckSwitch);
        return true;
    }

    /// <summary>
    /// The two kinds of target that keep Use held, hide the distance ray and override the
    /// distance-grab bubble.
    /// </summary>
    static bool IsUseTarget(Component component)
    {
        return component is CastableTarget || component is PeckSwitch;
    }

    /// <summary>
    /// A start time of -1 means no timer, which gives 0. For example, 0.25 s after the start gives
    /// 0.5; the result stops at 1 after 0.5 s.
    /// </summary>
    static float GetSignEditProgress(float startTime, bool pressed)
    {
        return pressed && startTime >= 0f
            ? Mathf.Clamp01((Time.unscaledTime - startTime) / SignEditHoldSeconds)
            : 0f;
    }

    /// <summary>
    /// The ray turns from its idle color to its target color while the distance grab has a target.
    /// </summary>
    static void SetDistanceLaser(InteractionLaser laser, VrGrabbing.DistanceGrabState distanceGrab, bool suppressed)
    {
        if (distanceGrab.Active && !suppressed)
        {
            laser.SetPose(distanceGrab.Origin, distanceGrab.End, distanceGrab.Target != null);
        }
        else
        {
            laser.SetUnavailable();
        }
    }

    /// <summary>
    /// One bubble and one ray per hand, each created by Initialize and freed by Destroy.
    /// </summary>
    readonly InteractionBubble leftBubble = new("BigWalkVR Left Interaction Bubble", BubbleRadius, Color.white);
    readonly InteractionBubble rightBubble = new("BigWalkVR Right Interaction Bubble", BubbleRadius, Color.white);
    readonly InteractionLaser leftDistanceLaser = new("BigWalkVR Left Distance Grab Laser");
    readonly InteractionLaser rightDistanceLaser = new("BigWalkVR Right Distance Grab Laser");

    /// <summary>
    /// The method is found by name once, when the type is first used, and called on
    /// player.decisions.
    /// </summary>
    static readonly MethodInfo UseCastableTargetMethod =
        AccessTools.Method(typeof(PlayerDecisions), "UseCastableTarget");

    static readonly MethodInfo UseCastSwitchMethod =
        AccessTools.Method(typeof(PlayerDecisions), "UseCastSwitch");

    static void SetBubble(InteractionBubble bubble, InteractionTarget target,
        Vector3 headPosition, Quaternion headRotation, float progress,
        bool showTriggerPrompt)
    {
        if (target.Component == null)
        {
            bubble.SetUnavailable();
            return;
        }

        // If the head sits exactly on the point, the direction is zero and the bubble gets no
        // offset.
        var towardHead = (headPosition - target.Point).normalized;
        // The bubble takes the head's orientation, so it faces the player.
        // The small offset toward the head keeps it out of the target's
        // surface.
        bubble.SetPose(
            target.Point + towardHead * 0.01f,
            headRotation,
            progress,
            showTriggerPrompt);
    }

    static Material CreateOverlayMaterial(Color color)
    {
        // Alpha-blended, double-sided, without depth write, and always
        // passing the depth test.
        var material = new Material(Shader.Find("Hidden/Internal-Colored"));
        material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
        material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
        material.SetInt("_Cull", (int)CullMode.Off);
        material.SetInt("_ZWrite", 0);
        material.SetInt("unity_GUIZTestMode", (int)CompareFunction.Always);
        // Draw after the game's world renderers.
        material.renderQueue = 4000;
        material.color = color;
        return material;
    }

    /// <summary>
    /// The default value has a null Component, which callers treat as no target; Point is where the
    /// bubble is drawn.
    /// </summary>
    readonly struct InteractionTarget
    {
        internal readonly Component Component;
        internal readonly Vector3 Point;

        internal InteractionTarget(Component component, Vector3 point)
        {
            Component = component;
            Point = point;
        }
    }

    /// <summary>
    /// A two-point line on layer 31 under the rig, using its own overlay material, hidden until the
    /// first SetPose.
    /// </summary>
    sealed class InteractionLaser(string name)
    {
        static readonly Color IdleColor = new(1f, 1f, 1f, 0.18f);
        static readonly Color TargetColor = new(0.25f, 1f, 0.25f, 0.30f);
        GameObject root;
        LineRenderer line;
        Material material;

        internal void Initialize(GameObject rig)
        {
            root = new GameObject(name) { layer = 31 };
            root.transform.SetParent(rig.transform, false);
            line = VrLaser.AddRenderer(root);
            material = CreateOverlayMaterial(IdleColor);
            line.material = material;
            root.SetActive(false);
        }

        internal void SetPose(Vector3 start, Vector3 end, bool hasTarget)
        {
            line.SetPosition(0, start);
            line.SetPosition(1, end);
            // Both colors are semi-transparent, with alpha 0.18 when idle and 0.30 with a target.
            material.color = hasTarget ? TargetColor : IdleColor;
            root.SetActive(true);
        }

        internal void SetUnavailable()
        {
            if (root != null)
            {
                root.SetActive(false);
            }
        }

        /// <summary>
        /// The material is created here and must be destroyed separately; destroying the root also
        /// removes the line.
        /// </summary>
        internal void Destroy()
        {
            if (material != null) UnityEngine.Object.Destroy(material);
            if (root != null) UnityEngine.Object.Destroy(root);
            material = null;
            root = null;
            line = null;
        }
    }

    /// <summary>
    /// A closed ring of BubbleSegments points in local space, with a child progress arc and a
    /// TRIGGER label. Ring and arc share one material, which Destroy frees.
    /// </summary>
    sealed class InteractionBubble(string name, float radius, Color color)
    {
        GameObject root;
        GameObject progressRoot;
        GameObject triggerPromptRoot;
        LineRenderer line;
        LineRenderer progressLine;
        TextMesh triggerPrompt;
        Material material;

        internal void Initialize(GameObject rig)
        {
            root = new GameObject(name) { layer = 31 };
            root.transform.SetParent(rig.transform, false);
            line = root.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.loop = true;
            line.positionCount = BubbleSegments;
            line.startWidth = 0.008f;
            line.endWidth = 0.008f;
            line.numCapVertices = 4;
            line.sortingOrder = 32767;
            for (int point = 0; point < BubbleSegments; point++)
            {
                // Each step is 2π / 48, or 7.5 degrees, so point 12 lies at 90 degrees.
                var angle = point * Mathf.PI * 2f / BubbleSegments;
                line.SetPosition(point, new Vector3(
                    Mathf.Cos(angle), Mathf.Sin(angle), 0f) * radius);
            }
            material = CreateOverlayMaterial(color);
            line.material = material;
            progressRoot = new GameObject(name + " Progress") { layer = 31 };
            progressRoot.transform.SetParent(root.transform, false);
            progressLine = progressRoot.AddComponent<LineRenderer>();
            progressLine.useWorldSpace = false;
            progressLine.loop = false;
            progressLine.startWidth = 0.012f;
            progressLine.endWidth = 0.012f;
            progressLine.numCapVertices = 4;
            progressLine.sortingOrder = 32767;
            progressLine.material = material;
            progressRoot.SetActive(false);
            triggerPromptRoot = new GameObject(name + " Trigger Prompt") { layer = 31 };
            triggerPromptRoot.transform.SetParent(root.transform, false);
            triggerPrompt = triggerPromptRoot.AddComponent<TextMesh>();
            triggerPrompt.text = "TRIGGER";
            triggerPrompt.alignment = TextAlignment.Center;
            triggerPrompt.anchor = TextAnchor.MiddleCenter;
            triggerPrompt.fontSize = 32;
            triggerPrompt.characterSize = 0.004f;
            triggerPrompt.color = color;
            triggerPromptRoot.GetComponent<MeshRenderer>().sortingOrder = 32767;
            triggerPromptRoot.SetActive(false);
            root.SetActive(false);
        }

        internal void SetPose(Vector3 position, Quaternion rotation, float progress,
            bool showTriggerPrompt)
        {
            // The color is set again on each pose so the shared material stays at the bubble's
            // color.
            material.color = color;
            root.transform.SetPositionAndRotation(position, rotation);
            SetProgress(progress);
            triggerPromptRoot.SetActive(showTriggerPrompt);
            root.SetActive(true);
        }

        void SetProgress(float progress)
        {
            if (progress <= 0f)
            {
                progressRoot.SetActive(false);
                return;
            }

            // For example, progress 0.5 gives ceil(0.5 × 47) + 1 = 25 points; point 24 would sit
            // at 24/47 ≈ 0.51, so it is clamped to 0.5 and the arc ends exactly halfway.
            var filledSegments = Mathf.CeilToInt(progress * (BubbleSegments - 1)) + 1;
            progressLine.positionCount = filledSegments;
            for (int point = 0; point < filledSegments; point++)
            {
                // At progress 1 the last fraction is 47/47 = 1, and the arc closes back at the
                // top.
                var fraction = Mathf.Min(point / (float)(BubbleSegments - 1), progress);
                // The ring begins at the top and completes a clockwise
                // circuit as the progress reaches one.
                var angle = Mathf.PI / 2f - fraction * Mathf.PI * 2f;
                // The arc uses the BubbleRadius constant, not the constructor radius, at 0.72 ×
                // 0.06 = 0.0432, inside the outer ring.
                progressLine.SetPosition(point, new Vector3(
                    Mathf.Cos(angle), Mathf.Sin(angle), 0f) * (BubbleRadius * 0.72f));
            }
            progressRoot.SetActive(true);
        }

        internal void SetUnavailable()
        {
            if (root != null)
            {
                root.SetActive(false);
            }
        }

        internal void Destroy()
        {
            if (material != null) UnityEngine.Object.Destroy(material);
            if (root != null) UnityEngine.Object.Destroy(root);
            material = null;
            root = null;
            progressRoot = null;
            triggerPromptRoot = null;
            line = null;
            progressLine = null;
            triggerPrompt = null;
        }
    }

    /// <summary>
    /// Reach in world units; the search bounds use its square, 0.09.
    /// </summary>
    private const float HandProximityRadius = 0.3f;
    private const float SignEditHoldSeconds = 0.5f;

    const float BubbleRadius = 0.06f;
    const int BubbleSegments = 48;
    bool leftTriggerWasPressed;
    bool rightTriggerWasPressed;
    PeckSwitch leftPressedSwitch;
    PeckSwitch rightPressedSwitch;
    PeckContext leftPressContext;
    PeckContext rightPressContext;
    /// <summary>
    /// Static so the static GetButton postfix can read them; every instance shares them.
    /// </summary>
    static bool leftUseHeld;
    static bool rightUseHeld;
    /// <summary>
    /// Set for the hand that started a distance grab and cleared when its trigger is released, so
    /// that press never also becomes a Use.
    /// </summary>
    bool leftDistanceGrabTriggerConsumed;
    bool rightDistanceGrabTriggerConsumed;
    /// <summary>
    /// -1 means no sign-edit hold is being timed.
    /// </summary>
    float leftSignEditStartTime = -1f;
    float rightSignEditStartTime = -1f;
    /// <summary>
    /// Reset to false by SetUnavailable, so the next Update only records the trigger state and does
    /// not act on it.
    /// </summary>
    bool triggerStateInitialized;
}
