/*
 * Drives VR hand interaction each frame: Update reads both controllers, turns their tracking-space
 * poses into world poses through the rig, and runs a per-hand decision that starts a player grab
 * (trigger held near a player), a distance grab (trigger beam plus grip press) or a near pickup
 * (grip near a prop). While something is held, Update keeps the prop on the hand, handles passing
 * it to the other hand, cowbell shakes and flare reload flicks, and on grip release either places
 * it or throws it with velocity averaged over recent frames. ApplyTrackedPose re-poses the held
 * prop from separately supplied controller state without advancing the cannonball lag. Static
 * Harmony postfixes reapply a thrown prop's release pose and report the local player as raised
 * while holding. Per-item grip offsets load from a JSON file beside the assembly, and a
 * command-line switch replaces the whole flow with a self-test that grabs, renders and releases
 * sample props.
 */
using BepInEx.Unity.IL2CPP.UnityEngine;
using HarmonyLib;
using Il2CppInterop.Runtime;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;

namespace BigWalkVR;

/// <summary>
/// One instance owns all grab state for the local player; the pending-release fields are static
/// because the Harmony postfixes that read them are static methods with no instance.
/// </summary>
internal sealed class VrGrabbing
{
    /// <summary>
    /// Reach for a near grab and for the other hand taking a held prop, in metres; the code
    /// compares squared distances, so 0.1 becomes 0.01.
    /// </summary>
    internal const float PropGrabGraceDistance = 0.1f;
    /// <summary>
    /// Reach to another player's grab collider; compared squared, 0.3 becomes 0.09.
    /// </summary>
    internal const float PlayerGrabRadius = 0.3f;
    /// <summary>
    /// The same player must stay the target for this long before the pickup fires;
    /// GetPlayerGrabProgress reports the fraction.
    /// </summary>
    private const float PlayerGrabHoldSeconds = 0.1f;
    private const float DistanceGrabMaximumDistance = 1f;
    private const float ReleaseVelocityMultiplier = 0.75f;
    /// <summary>
    /// Rate of the exponential follow used for cannonball props; UpdateHeldPose traces one frame of
    /// it.
    /// </summary>
    private const float CannonBallLagSpeed = 4f;
    /// <summary>
    /// Size of each VelocityHistory ring buffer, so throws and gestures average the last three
    /// frame-to-frame velocities.
    /// </summary>
    private const int ReleaseVelocityFrameCount = 3;
    /// <summary>
    /// A shake fires when averaged hand speed reaches either 1.25 m/s or 6 rad/s, at most once per
    /// 0.18 s.
    /// </summary>
    private const float CowbellShakeLinearSpeed = 1.25f;
    private const float CowbellShakeAngularSpeed = 6f;
    private const float CowbellShakeCooldownSeconds = 0.18f;
    /// <summary>
    /// Flare reload needs upward hand speed first to drop below the arm speed, then to reach the
    /// flick speed, both in m/s along the tracking-space y axis.
    /// </summary>
    private const float FlareReloadFlickSpeed = 1.5625f;
    private const float FlareReloadArmSpeed = 0.35f;
    private const float PoseDropHapticSeconds = 0.5f;
    /// <summary>
    /// Read once by the constructor and rewritten whole when a calibration is saved; it lives in
    /// the folder of this assembly.
    /// </summary>
    private const string OffsetFileName = "BigWalkVR.ItemOffsets.json";

    /// <summary>
    /// Set by ReleaseHeldProp only when the custom throw message was sent, and read by
    /// ApplyReleasePose; any other prop, or any call after pendingReleaseEndTime, is left
    /// untouched.
    /// </summary>
    private static Prop pendingReleaseProp;
    private static Vector3 pendingReleasePosition;
    private static Quaternion pendingReleaseRotation;
    private static Vector3 pendingReleaseVelocity;
    private static Vector3 pendingReleaseAngularVelocity;
    /// <summary>
    /// Unscaled time half a second after the release; Update clears pendingReleaseProp once it
    /// passes.
    /// </summary>
    private static float pendingReleaseEndTime;

    private readonly OpenVrClient openVr;
    private readonly string offsetFilePath;
    /// <summary>
    /// Saved offsets keyed by GetItemKey; a completed calibration adds or replaces one entry.
    /// </summary>
    private readonly Dictionary<string, ItemOffset> itemOffsets;
    private readonly HandMotion leftMotion = new();
    private readonly HandMotion rightMotion = new();
    /// <summary>
    /// World-space player body velocity, added to the hand velocity on a throw so a moving player's
    /// throws carry their motion.
    /// </summary>
    private readonly VelocityHistory playerVelocityHistory = new();
    private readonly JsonSerializerOptions jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };
    /// <summary>
    /// Non-null only when the regression command-line switch is present, in which case Update and
    /// ApplyTrackedPose hand control entirely to it.
    /// </summary>
    private readonly GrabRegressionProbe regressionProbe;

    private Prop heldProp;
    /// <summary>
    /// Smoothed pose that cannonball props follow instead of the live hand; set to the hand pose at
    /// grab time so the lag starts without a jump.
    /// </summary>
    private HandPose laggedHoldingPose;
    private bool cannonBallLagActive;
    private CowbellAudio heldCowbell;
    private PeckEffectTimer heldFlareTimer;
    /// <summary>
    /// A held player and a held prop are exclusive: every grab path checks that both are null
    /// first.
    /// </summary>
    private PlayerCharacter heldPlayer;
    /// <summary>
    /// Player currently hovered with a trigger, per hand; a change of target restarts that hand's
    /// start time.
    /// </summary>
    private PlayerCharacter leftPlayerGrabTarget;
    private PlayerCharacter rightPlayerGrabTarget;
    private float leftPlayerGrabStartTime;
    private float rightPlayerGrabStartTime;
    private GrabMode grabMode;
    /// <summary>
    /// Grab point in the prop's unscaled local space; UpdateHeldPose multiplies it by lossyScale
    /// and puts that point on the hand.
    /// </summary>
    private Vector3 grabPointLocalPosition;
    /// <summary>
    /// Prop rotation relative to the hand, applied as hand rotation times this offset.
    /// </summary>
    private Quaternion heldRotationOffset;
    /// <summary>
    /// Keeps its last value after a release; HoldingHand returns null in that case, so read it only
    /// while something is held.
    /// </summary>
    private TrackedControllerRole holdingHand;
    /// <summary>
    /// Grip states from the previous Update, used to find a press edge for distance grabs and
    /// transfers and a release edge for drops.
    /// </summary>
    private bool leftGripWasPressed;
    private bool rightGripWasPressed;
    /// <summary>
    /// Set when the hand lost its prop without the grip being released; blocks new grabs with that
    /// hand until its grip is let go once.
    /// </summary>
    private bool leftGrabSuppressed;
    private bool rightGrabSuppressed;
    /// <summary>
    /// False after construction or Reset; the first Update only records grip states, so a grip
    /// already held does not count as a fresh press.
    /// </summary>
    private bool gripStateInitialized;
    private bool calibratingOffset;
    private bool calibrateOffsetWasPressed;
    private float nextCowbellShakeTime;
    /// <summary>
    /// True once upward hand speed has dropped low enough; a flick completes a reload only after
    /// this.
    /// </summary>
    private bool flareReloadFlickArmed;
    /// <summary>
    /// Kinematic flag from before calibration froze the prop, restored when calibration ends or the
    /// prop is cleared.
    /// </summary>
    private bool calibrationWasKinematic;
    private Vector3 calibrationPosition;
    private Quaternion calibrationRotation;
    private Vector3 calibrationGrasperPosition;
    private Quaternion calibrationGrasperRotation;
    private DistanceGrabState leftDistanceGrab;
    private DistanceGrabState rightDistanceGrab;
    /// <summary>
    /// Last poses seen by Update, so DropForPose can release without controller state of its own.
    /// </summary>
    private HandPose latestLeftHandPose;
    private HandPose latestRightHandPose;
    private Quaternion latestTrackingToWorldRotation;

    /// <summary>
    /// Null when neither a prop nor a player is held, which hides the stale holdingHand value.
    /// </summary>
    internal TrackedControllerRole? HoldingHand =>
        heldProp != null || heldPlayer != null ? holdingHand : null;

    /// <summary>
    /// Set only on the frame a distance grab starts; Update resets it to null at the start of every
    /// frame.
    /// </summary>
    internal TrackedControllerRole? DistanceGrabbedHand { get; private set; }
    internal Prop HeldProp => heldProp;
    internal DistanceGrabState LeftDistanceGrab => leftDistanceGrab;
    internal DistanceGrabState RightDistanceGrab => rightDistanceGrab;
    internal PlayerCharacter LeftPlayerGrabTarget => leftPlayerGrabTarget;
    internal PlayerCharacter RightPlayerGrabTarget => rightPlayerGrabTarget;

    /// <summary>
    /// 0 with no target, rising to 1 over PlayerGrabHoldSeconds while the same target is kept.
    /// </summary>
    internal float LeftPlayerGrabProgress
        => GetPlayerGrabProgress(leftPlayerGrabTarget, leftPlayerGrabStartTime);

    internal float RightPlayerGrabProgress
        => GetPlayerGrabProgress(rightPlayerGrabTarget, rightPlayerGrabStartTime);

    internal bool IsCalibrating => calibratingOffset;

    /// <summary>
    /// The out values are always written, but the result is true only for the hand holding a
    /// cannonball prop, so callers should use them only then.
    /// </summary>
    internal bool TryGetLaggedHoldingPose(
        TrackedControllerRole hand,
        out Vector3 position,
        out Quaternion rotation)
    {
        position = laggedHoldingPose.Position;
        rotation = laggedHoldingPose.Rotation;
        return cannonBallLagActive && holdingHand == hand;
    }

    /// <summary>
    /// The offset file must already exist beside the assembly: File.ReadAllText throws if it is
    /// missing, and a JSON error from Deserialize also ends construction.
    /// </summary>
    internal VrGrabbing(OpenVrClient openVr)
    {
        this.openVr = openVr;
        offsetFilePath = Path.Combine(
            Path.GetDirectoryName(typeof(VrGrabbing).Assembly.Location),
            OffsetFileName);
        itemOffsets = JsonSerializer.Deserialize<ItemOffsetFile>(
            File.ReadAllText(offsetFilePath),
            jsonOptions).Items;
        // An exact argument match turns on the self-test; with it no real controller input is
        // processed.
        if (System.Environment.GetCommandLineArgs().Contains("-bigwalkvr-grab-regression"))
            regressionProbe = new();
    }

    /// <summary>
    /// Must run once before play so the static postfixes take effect; both patches look up game
    /// members by name and signature.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        // Postfix on SetDropped(PlayerCharacter, Vector3, Vector3) so ApplyReleasePose runs after
        // the game sets up a dropped prop.
        harmony.Patch(
            AccessTools.Method(typeof(Prop), "SetDropped", new[]
            {
                typeof(PlayerCharacter),
                typeof(Vector3),
                typeof(Vector3)
            }),
            postfix: new HarmonyMethod(
                typeof(VrGrabbing),
                nameof(ApplyReleasePose)));
        // Postfix on the isHoldingRaised getter so TreatVrHeldPropAsRaised can override its
        // result.
        harmony.Patch(
            AccessTools.PropertyGetter(
                typeof(PlayerGestures),
                nameof(PlayerGestures.isHoldingRaised)),
            postfix: new HarmonyMethod(
                typeof(VrGrabbing),
                nameof(TreatVrHeldPropAsRaised)));
        VrFlareReload.Install(harmony);
    }

    /// <summary>
    /// Runs once per frame with both controller states and the tracking rig; every grab, hold,
    /// transfer and release decision starts here.
    /// </summary>
    internal void Update(
        PlayerCharacter player,
        VrControllerState leftController,
        VrControllerState rightController,
        Transform rig)
    {
        if (regressionProbe != null)
        {
            regressionProbe.Update(this, player);
            return;
        }

        // Ends the release window so a later, unrelated SetDropped on the same prop is not
        // overwritten.
        if (Time.unscaledTime > pendingReleaseEndTime)
            pendingReleaseProp = null;

        // Both poses are computed every frame even when untracked, so later checks rely on IsValid
        // rather than null.
        HandPose leftHandPose = GetHandPose(leftController, rig);
        HandPose rightHandPose = GetHandPose(rightController, rig);
        latestLeftHandPose = leftHandPose;
        latestRightHandPose = rightHandPose;
        // The rig rotation turns tracking-space hand velocity into world space when DropForPose
        // throws later.
        latestTrackingToWorldRotation = rig.rotation;
        playerVelocityHistory.Add(player.rb.linearVelocity);
        // An untracked pose resets the hand's motion history so velocities never bridge a tracking
        // gap.
        if (leftHandPose.IsValid)
            leftMotion.Add(leftHandPose.LocalPosition, leftHandPose.LocalRotation, Time.unscaledTime);
        else
            leftMotion.Reset();
        if (rightHandPose.IsValid)
            rightMotion.Add(rightHandPose.LocalPosition, rightHandPose.LocalRotation, Time.unscaledTime);
        else
            rightMotion.Reset();

        // Player grabs need empty hands and a trigger near a player that is no farther than any
        // grabbable prop.
        bool leftPlayerGrabInput = heldProp == null
            && heldPlayer == null
            && CanGrabPlayerWithTrigger(player, leftHandPose, leftController.TriggerPressed);
        bool rightPlayerGrabInput = heldProp == null
            && heldPlayer == null
            && CanGrabPlayerWithTrigger(player, rightHandPose, rightController.TriggerPressed);

        // Cleared each frame so consumers see a value only on the frame a distance grab begins.
        DistanceGrabbedHand = null;
        // Beams are searched only with both hands empty and no camera canvas open; a trigger
        // already claimed for a player grab does not also cast a beam.
        if (heldProp == null && heldPlayer == null && CameraCapture.Canvases.Count == 0)
        {
            leftDistanceGrab = FindDistanceGrabTarget(
                player,
                leftHandPose,
                leftController.TriggerPressed && !leftPlayerGrabInput);
            rightDistanceGrab = FindDistanceGrabTarget(
                player,
                rightHandPose,
                rightController.TriggerPressed && !rightPlayerGrabInput);
        }
        else
        {
            // Default states have Active false, so no beam is reported while holding or with a
            // canvas open.
            leftDistanceGrab = default;
            rightDistanceGrab = default;
        }

        bool leftGripPressed = leftController.GripPressed;
        bool rightGripPressed = rightController.GripPressed;
        // Releasing the grip ends suppression; keeping it held keeps the hand blocked even if a
        // prop comes within reach.
        if (!leftGripPressed)
            leftGrabSuppressed = false;
        if (!rightGripPressed)
            rightGrabSuppressed = false;

        // Priming frame: the next frame compares against these values, so a grip held at start is
        // not seen as newly pressed.
        if (!gripStateInitialized)
        {
            leftGripWasPressed = leftGripPressed;
            rightGripWasPressed = rightGripPressed;
            gripStateInitialized = true;
            return;
        }

        // A held player is kept only while the holding hand's trigger stays down; grips are
        // ignored here.
        if (heldPlayer != null)
        {
            bool holdingTriggerPressed = holdingHand == TrackedControllerRole.LeftHand
                ? leftController.TriggerPressed
                : rightController.TriggerPressed;
            if (!holdingTriggerPressed)
            {
                // The game is told to drop before local state clears, so both agree the player is
                // free.
                player.actions.ActionDropPlayer();
                ClearHeldPlayer();
            }
        }
        else if (heldProp == null)
        {
            // Suppressed hands cannot start near or distance grabs.
            bool leftGrabPressed = leftGripPressed && !leftGrabSuppressed;
            bool rightGrabPressed = rightGripPressed && !rightGrabSuppressed;

            // The left hand is checked first and the right only when the left did not pick up a
            // player, so one frame grabs at most one thing; playerGrabInput here is the
            // trigger-based player input.
            UpdatePlayerGrab(
                player,
                leftHandPose,
                leftPlayerGrabInput,
                TrackedControllerRole.LeftHand,
                ref leftPlayerGrabTarget,
                ref leftPlayerGrabStartTime);
            if (heldPlayer == null)
            {
                UpdatePlayerGrab(
                    player,
                    rightHandPose,
                    rightPlayerGrabInput,
                    TrackedControllerRole.RightHand,
                    ref rightPlayerGrabTarget,
                    ref rightPlayerGrabStartTime);
            }

            // Per hand: a hovered player target blocks prop grabs, a press-edge distance grab
            // comes next, and otherwise the nearest prop in reach is taken; TryPickUp has no edge
            // check, so holding the grip and moving near a prop grabs it once in reach.
            if (heldPlayer == null && leftGrabPressed && leftHandPose.IsValid
                && leftPlayerGrabTarget == null
                && !TryDistanceGrab(
                    player,
                    leftDistanceGrab,
                    leftHandPose,
                    TrackedControllerRole.LeftHand,
                    leftGripWasPressed))
                TryPickUp(player, leftHandPose, TrackedControllerRole.LeftHand);
            // The extra heldProp check stops the right hand from grabbing after the left already
            // took a prop this frame.
            if (heldPlayer == null && heldProp == null && rightGrabPressed && rightHandPose.IsValid
                && rightPlayerGrabTarget == null
                && !TryDistanceGrab(
                    player,
                    rightDistanceGrab,
                    rightHandPose,
                    TrackedControllerRole.RightHand,
                    rightGripWasPressed))
                TryPickUp(player, rightHandPose, TrackedControllerRole.RightHand);
        }
        else if (player.hands.heldProp != heldProp)
        {
            // The game took the held prop for another reason, such as a grab target breaking
            // or pocket inventory changing. Never drop an object we did not visibly release.
            SuppressHoldingHand();
            ClearHeldProp();
        }
        else
        {
            // Every per-hand value is picked through holdingHand so the rest of the block is
            // written once for either hand.
            HandPose holdPose = holdingHand == TrackedControllerRole.LeftHand
                ? leftHandPose
                : rightHandPose;
            HandPose otherPose = holdingHand == TrackedControllerRole.LeftHand
                ? rightHandPose
                : leftHandPose;
            TrackedControllerRole otherHand = holdingHand == TrackedControllerRole.LeftHand
                ? TrackedControllerRole.RightHand
                : TrackedControllerRole.LeftHand;
            bool holdGripPressed = holdingHand == TrackedControllerRole.LeftHand
                ? leftGripPressed
                : rightGripPressed;
            bool holdGripWasPressed = holdingHand == TrackedControllerRole.LeftHand
                ? leftGripWasPressed
                : rightGripWasPressed;
            bool otherGripPressed = holdingHand == TrackedControllerRole.LeftHand
                ? rightGripPressed
                : leftGripPressed;
            bool otherGripWasPressed = holdingHand == TrackedControllerRole.LeftHand
                ? rightGripWasPressed
                : leftGripWasPressed;
            bool otherGrabSuppressed = holdingHand == TrackedControllerRole.LeftHand
                ? rightGrabSuppressed
                : leftGrabSuppressed;
            // A press of the calibrate button freezes the held prop; the next saves the hand's grip.
            bool calibratePressed = rightController.CalibrateOffsetPressed && holdingHand == TrackedControllerRole.RightHand;
            if (calibratePressed && !calibrateOffsetWasPressed && holdPose.IsValid)
            {
                if (calibratingOffset) CompleteOffsetCalibration(player, holdPose);
                else BeginOffsetCalibration(player);
            }
            // A transfer needs a press edge on the other hand within 0.1 m of any enabled solid
            // collider of the held prop; e.g. 0.08 m gives 0.0064 < 0.01 and the prop changes
            // hands.
            if (otherGripPressed && !otherGrabSuppressed && !otherGripWasPressed
                && otherPose.IsValid
                && GetPropGrabDistanceSquared(heldProp, otherPose.Position)
                    < PropGrabGraceDistance * PropGrabGraceDistance)
                TransferGrab(player, otherPose, otherHand);
            else
            {
                HandMotion holdMotion = holdingHand == TrackedControllerRole.LeftHand
                    ? leftMotion
                    : rightMotion;
                // Gestures run before the pose update and drop, so a shake or flick on the release
                // frame still counts.
                UpdateCowbellShake(player, holdMotion);
                UpdateFlareReload(holdMotion);
                // With tracking lost the prop stays where it was last placed instead of jumping.
                if (holdPose.IsValid && !calibratingOffset)
                    UpdateHeldPose(player, holdPose);
                // Only a release edge drops, so a grip seen released on both frames does nothing.
                if (!holdGripPressed && holdGripWasPressed)
                    Drop(player, holdPose, rig.rotation);
            }
        }

        // Stored on every path that gets here, including transfers and drops, so edges are always
        // measured frame to frame.
        leftGripWasPressed = leftGripPressed;
        rightGripWasPressed = rightGripPressed;
        calibrateOffsetWasPressed = rightController.CalibrateOffsetPressed;
    }

    /// <summary>
    /// Repositions the held prop from controller state passed in apart from Update, without
    /// advancing the cannonball lag, so the lag moves once per Update however often this runs.
    /// </summary>
    internal void ApplyTrackedPose(
        PlayerCharacter player,
        VrControllerState leftController,
        VrControllerState rightController,
        Transform rig)
    {
        if (regressionProbe != null)
        {
            regressionProbe.ApplyTrackedPose(this, player);
            return;
        }

        if (heldProp == null)
            return;

        // Only the holding hand's controller matters; its pose is recomputed rather than taken
        // from the cached latest poses.
        VrControllerState heldController = holdingHand == TrackedControllerRole.LeftHand
            ? leftController
            : rightController;
        HandPose holdPose = GetHandPose(heldController, rig);
        // An untracked pose leaves the prop at its last placed pose.
        if (!holdPose.IsValid)
            return;
        // During calibration the prop and graspers are pinned to their frozen pose instead of
        // following the hand.
        if (calibratingOffset)
        {
            UpdateCalibrationPose(player);
            return;
        }
        UpdateHeldPose(player, holdPose, advanceCannonBallLag: false);
    }

    /// <summary>
    /// Releases the held prop using the poses cached by the last Update and pulses the holding hand
    /// for half a second; it expects a held prop, since Drop reads heldProp, and suppresses the
    /// hand so a grip still down does not grab again at once.
    /// </summary>
    internal void DropForPose(PlayerCharacter player)
    {
        TrackedControllerRole hand = holdingHand;
        HandPose holdPose = hand == TrackedControllerRole.LeftHand
            ? latestLeftHandPose
            : latestRightHandPose;
        SuppressHoldingHand();
        Drop(player, holdPose, latestTrackingToWorldRotation);
        openVr.PulseHaptic(hand, PoseDropHapticSeconds);
    }

    /// <summary>
    /// Returns to the just-constructed state; with gripStateInitialized false the next Update is a
    /// priming frame, and the static release window is cleared too.
    /// </summary>
    internal void Reset()
    {
        ClearHeldProp();
        ClearHeldPlayer();
        leftGripWasPressed = false;
        rightGripWasPressed = false;
        leftGrabSuppressed = false;
        rightGrabSuppressed = false;
        gripStateInitialized = false;
        leftMotion.Reset();
        rightMotion.Reset();
        playerVelocityHistory.Reset();
        leftDistanceGrab = default;
        rightDistanceGrab = default;
        latestLeftHandPose = default;
        latestRightHandPose = default;
        latestTrackingToWorldRotation = Quaternion.identity;
        DistanceGrabbedHand = null;
        pendingReleaseProp = null;
        VrFlareReload.Reset();
    }

    /// <summary>
    /// The SetDropped postfix; Harmony passes the patched prop as __instance.
    /// </summary>
    private static void ApplyReleasePose(Prop __instance)
    {
        // The game enables physics, gravity, and collisions after its pickup/drop
        // timers expire. Re-apply the exact release transform after it.
        if (__instance != pendingReleaseProp
            || Time.unscaledTime > pendingReleaseEndTime)
            return;

        // Position, rotation and both velocities come from the snapshot taken in ReleaseHeldProp.
        __instance.rb.position = pendingReleasePosition;
        __instance.rb.rotation = pendingReleaseRotation;
        __instance.rb.linearVelocity = pendingReleaseVelocity;
        __instance.rb.angularVelocity = pendingReleaseAngularVelocity;
    }

    /// <summary>
    /// Forces the getter to true for the local player while a prop is held or during the
    /// half-second release window; other players' gestures keep the game's value.
    /// </summary>
    private static void TreatVrHeldPropAsRaised(PlayerGestures __instance, ref bool __result)
    {
        PlayerCharacter local = WorldManager.localPlayerCharacter;
        if (local != null && local.gestures == __instance
            && (local.hands.heldProp != null || pendingReleaseProp != null))
            __result = true;
    }

    /// <summary>
    /// Returns null when no Prop is found among the collider's parents, inactive ones included.
    /// </summary>
    internal static Prop GetColliderProp(Collider collider)
    {
        // Use the physical collider owner, not the logical PropHome.thisProp.
        // Pinned props have a wrapper prop whose authored collider list is null.
        PropHome home = collider.GetComponentInParent<PropHome>(true);
        // The pinned prop is chosen only when the hit collider is one of its own colliders; any
        // other collider under the home falls through to the nearest parent Prop.
        if (home != null && home.pinnedProp != null
            && home.pinnedProp.propColliders.Contains(collider))
            return home.pinnedProp;

        return collider.GetComponentInParent<Prop>(true);
    }

    /// <summary>
    /// Squared distance from the hand to the closest point on any enabled, non-trigger collider of
    /// the prop; positive infinity when none qualifies, so every reach test fails for such a prop.
    /// </summary>
    internal static float GetPropGrabDistanceSquared(Prop prop, Vector3 handPosition)
    {
        // Score the full prop, not only its current closest collider. This keeps a
        // second hand selection continuous on large props.
        float closestDistance = float.PositiveInfinity;
        foreach (Collider collider in prop.propColliders)
        {
            if (!collider.enabled || collider.isTrigger)
                continue;

            // ClosestPoint returns the hand position itself when the hand is inside the collider,
            // giving zero.
            float distanceSquared = (collider.ClosestPoint(handPosition) - handPosition)
                .sqrMagnitude;
            if (distanceSquared < closestDistance)
                closestDistance = distanceSquared;
        }

        return closestDistance;
    }

    /// <summary>
    /// A prop is grabbable when it is active, the game's pickup check accepts it, a gourd box's
    /// switch is in its required state, and neither its home nor any home above it is one of the
    /// player's pockets.
    /// </summary>
    internal static bool CanGrabProp(PlayerCharacter player, Prop prop)
    {
        if (!prop.isActiveAndEnabled
            || !player.hands.IsSafeToPickUp(prop))
            return false;

        PropHome home = prop.currentHome;
        // For this named home the sibling switch's current state must equal its specific state,
        // otherwise the gourd cannot be taken.
        if (home != null && home.name == "BoxGourdHome")
        {
            PeckSwitch gourdSwitch = home.transform.parent
                .GetComponentInChildren<PeckSwitch>(true);
            if (gourdSwitch.trackedStateSystem.currentPeckContext.state
                != gourdSwitch.specificState)
                return false;
        }

        // Walks outward through nested homes via parentProp, so a prop inside another prop that
        // sits in a pocket is excluded too.
        for (; home != null; home = home.parentProp?.currentHome)
        {
            if (home == player.registry.blindfoldPocket
                || home == player.registry.backpackPocket
                || home == player.registry.holsterPocket)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Finds the nearest prop another player is holding within PropGrabGraceDistance and its
    /// squared distance; with none it returns null and the threshold 0.01.
    /// </summary>
    internal static Prop FindHeldPropGrabTarget(
        PlayerCharacter player,
        Vector3 handPosition,
        out float closestDistance)
    {
        // Search the other player's actual hold state rather than only their grab collider.
        Prop closestProp = null;
        // Starting at the squared reach means only candidates strictly closer than 0.1 m can win.
        closestDistance = PropGrabGraceDistance * PropGrabGraceDistance;

        foreach (PlayerCharacter otherPlayer in PlayerCharacter.allPlayerCharacters)
        {
            // The local player's own held prop is never a target here.
            Prop heldProp = otherPlayer == player ? null : otherPlayer.hands.heldProp;
            if (heldProp == null || !CanGrabProp(player, heldProp))
                continue;

            float distanceSquared = GetPropGrabDistanceSquared(heldProp, handPosition);
            if (distanceSquared < closestDistance)
            {
                closestProp = heldProp;
                closestDistance = distanceSquared;
            }
        }

        return closestProp;
    }

    /// <summary>
    /// Combines props in other players' hands with free ones; the held-prop distance becomes the
    /// bar, so a free prop must be strictly closer and ties go to the held prop.
    /// </summary>
    private static Prop FindPropGrabTarget(
        PlayerCharacter player,
        Vector3 handPosition,
        out float closestDistance)
    {
        Prop closestProp = FindHeldPropGrabTarget(player, handPosition, out closestDistance);

        // All layers are queried with trigger colliders ignored; the sphere radius matches the
        // squared threshold already in closestDistance.
        foreach (Collider collider in Physics.OverlapSphere(
                     handPosition,
                     PropGrabGraceDistance,
                     -1,
                     QueryTriggerInteraction.Ignore))
        {
            Prop prop = GetColliderProp(collider);
            if (prop == null || !CanGrabProp(player, prop))
                continue;

            // Here distance is measured to the overlapping collider only, not the whole prop.
            float distanceSquared = (collider.ClosestPoint(handPosition) - handPosition)
                .sqrMagnitude;
            if (distanceSquared < closestDistance)
            {
                closestDistance = distanceSquared;
                closestProp = prop;
            }
        }

        return closestProp;
    }

    /// <summary>
    /// True when the trigger is down on a tracked hand and a player is in reach no farther than the
    /// nearest grabbable prop; e.g. a player at squared 0.004 beats a prop at 0.006, while a prop
    /// at 0.003 wins and the trigger goes to the beam instead.
    /// </summary>
    private static bool CanGrabPlayerWithTrigger(
        PlayerCharacter player,
        HandPose handPose,
        bool triggerPressed)
    {
        if (!triggerPressed || !handPose.IsValid)
            return false;

        PlayerCharacter playerTarget = FindPlayerGrabTarget(
            player,
            handPose.Position,
            out float playerDistance);
        Prop propTarget = FindPropGrabTarget(
            player,
            handPose.Position,
            out float propDistance);

        return playerTarget != null && (propTarget == null || playerDistance <= propDistance);
    }

    /// <summary>
    /// Nearest other active player whose grab collider is within 0.3 m; returns null and 0.09 when
    /// none is.
    /// </summary>
    internal static PlayerCharacter FindPlayerGrabTarget(
        PlayerCharacter player,
        Vector3 handPosition,
        out float closestDistance)
    {
        PlayerCharacter closestPlayer = null;
        closestDistance = PlayerGrabRadius * PlayerGrabRadius;

        foreach (PlayerCharacter candidate in PlayerCharacter.allPlayerCharacters)
        {
            Collider collider = candidate.registry.grabCollider;
            if (candidate == player || !candidate.isActiveAndEnabled || !collider.enabled)
                continue;

            float distanceSquared = (collider.ClosestPoint(handPosition) - handPosition)
                .sqrMagnitude;
            if (distanceSquared < closestDistance)
            {
                closestDistance = distanceSquared;
                closestPlayer = candidate;
            }
        }

        return closestPlayer;
    }

    /// <summary>
    /// Tracks how long one hand has pointed at the same player and picks them up after
    /// PlayerGrabHoldSeconds; any change of target, including to null, restarts the timer.
    /// </summary>
    private void UpdatePlayerGrab(
        PlayerCharacter player,
        HandPose handPose,
        bool playerGrabInput,
        TrackedControllerRole hand,
        ref PlayerCharacter target,
        ref float startTime)
    {
        PlayerCharacter nextTarget = playerGrabInput && handPose.IsValid
            ? FindPlayerGrabTarget(player, handPose.Position, out _)
            : null;
        if (nextTarget != target)
        {
            target = nextTarget;
            startTime = Time.unscaledTime;
        }

        // Example: target set at 10.00 s; at 10.05 s, 0.05 < 0.1 and nothing happens; at 10.10 s
        // the pickup runs.
        if (target == null || Time.unscaledTime - startTime < PlayerGrabHoldSeconds)
            return;

        // heldPlayer and holdingHand are set before the action so the rest of this Update sees a
        // held player and skips the right hand and prop grabs.
        heldPlayer = target;
        holdingHand = hand;
        player.actions.ActionPickUpPlayer(heldPlayer);
        ClearPlayerGrabTargets();
    }

    /// <summary>
    /// Example: 0.05 s into a 0.1 s hold gives 0.5; anything past the hold clamps to 1.
    /// </summary>
    private static float GetPlayerGrabProgress(PlayerCharacter target, float startTime)
        => target == null
            ? 0f
            : Mathf.Clamp01((Time.unscaledTime - startTime) / PlayerGrabHoldSeconds);

    /// <summary>
    /// Both hands are cleared, so a pickup by one hand also drops the other hand's pending target.
    /// </summary>
    private void ClearPlayerGrabTargets()
    {
        leftPlayerGrabTarget = null;
        rightPlayerGrabTarget = null;
        leftPlayerGrabStartTime = 0f;
        rightPlayerGrabStartTime = 0f;
    }

    private void ClearHeldPlayer()
    {
        heldPlayer = null;
        ClearPlayerGrabTargets();
    }

    /// <summary>
    /// Blocks further grabs with the hand that was holding until its grip is released.
    /// </summary>
    private void SuppressHoldingHand()
    {
        if (holdingHand == TrackedControllerRole.LeftHand)
            leftGrabSuppressed = true;
        else
            rightGrabSuppressed = true;
    }

    /// <summary>
    /// Uses the prop's held switch when the holding hand moves fast enough; needs a cowbell
    /// component, an unblocked switch and an expired cooldown.
    /// </summary>
    private void UpdateCowbellShake(PlayerCharacter player, HandMotion motion)
    {
        if (heldCowbell == null || !heldProp.useHeldSwitch.isNotBlocked
            || Time.unscaledTime < nextCowbellShakeTime)
            return;

        // Velocities are averaged in tracking space; only magnitudes are compared, so the rig's
        // rotation does not matter.
        Vector3 linearVelocity = motion.GetAverageVelocity();
        Vector3 angularVelocity = motion.GetAverageAngularVelocity();
        // Either speed alone is enough: 1.3 m/s with no rotation fires, as does 7 rad/s while the
        // hand stays in place.
        if (linearVelocity.magnitude < CowbellShakeLinearSpeed
            && angularVelocity.magnitude < CowbellShakeAngularSpeed)
            return;

        player.actions.ActionUseHeldSwitch();
        // With 0.18 s of cooldown, a continuous shake fires at most about five or six times a
        // second.
        nextCowbellShakeTime = Time.unscaledTime + CowbellShakeCooldownSeconds;
    }

    /// <summary>
    /// Two-step flick for a flare gun waiting to reload: arm once upward speed is below 0.35 m/s,
    /// then complete when it reaches 1.5625 m/s; leaving the waiting state disarms it.
    /// </summary>
    private void UpdateFlareReload(HandMotion motion)
    {
        if (heldFlareTimer == null || !VrFlareReload.IsWaiting(heldFlareTimer))
        {
            flareReloadFlickArmed = false;
            return;
        }

        float upwardVelocity = motion.GetAverageVelocity().y;
        if (!flareReloadFlickArmed)
        {
            // Arming returns at once, so a hand already moving up fast when reloading begins must
            // slow first and one ongoing motion cannot both arm and fire.
            flareReloadFlickArmed = upwardVelocity < FlareReloadArmSpeed;
            return;
        }

        if (upwardVelocity < FlareReloadFlickSpeed)
            return;

        VrFlareReload.Complete(heldFlareTimer);
        // Disarmed after completing, so the next reload needs a new slow-then-flick.
        flareReloadFlickArmed = false;
    }

    /// <summary>
    /// Casts a beam up to 1 m along the controller's forward axis; with the trigger down on a
    /// tracked hand it always returns an active state, with or without a target, so the beam can be
    /// shown.
    /// </summary>
    private static DistanceGrabState FindDistanceGrabTarget(
        PlayerCharacter player,
        HandPose handPose,
        bool triggerPressed)
    {
        if (!triggerPressed || !handPose.IsValid)
            return default;

        var ray = new Ray(handPose.Position, handPose.Rotation * Vector3.forward);
        RaycastHit hit = default;
        var closestDistance = DistanceGrabMaximumDistance;
        // RaycastAll returns hits in no set order, so the nearest is picked here, skipping
        // colliders that belong to the local player's own character.
        foreach (RaycastHit candidate in Physics.RaycastAll(
                     ray,
                     DistanceGrabMaximumDistance,
                     -1,
                     QueryTriggerInteraction.Ignore))
        {
            if (candidate.collider.GetComponentInParent<PlayerCharacter>(true) == player
                || candidate.distance >= closestDistance)
                continue;

            hit = candidate;
            closestDistance = candidate.distance;
        }

        // With no hit closestDistance stays at 1, so the beam ends 1 m out.
        Vector3 beamEnd = ray.GetPoint(closestDistance);
        Prop target = hit.collider == null ? null : GetColliderProp(hit.collider);
        // A hit on something that cannot be grabbed still stops the beam but yields no target.
        if (target != null && !CanGrabProp(player, target))
            target = null;

        return new(true, target, handPose.Position, beamEnd);
    }

    /// <summary>
    /// Starts a grab on the beam target on a grip press edge; returning false lets Update fall back
    /// to a near pickup.
    /// </summary>
    private bool TryDistanceGrab(
        PlayerCharacter player,
        DistanceGrabState distanceGrab,
        HandPose handPose,
        TrackedControllerRole hand,
        bool gripWasPressed)
    {
        // A normal up→down grip pull owns the prop. Distance only starts a new grab.
        if (gripWasPressed || distanceGrab.Target == null)
            return false;

        // The beam's end point is the grabbed point, so a free grab puts the spot that was pointed
        // at under the hand.
        BeginGrab(player, distanceGrab.Target, handPose, hand, distanceGrab.End);
        DistanceGrabbedHand = hand;
        // Both beams are cleared so none is reported for the rest of the frame.
        leftDistanceGrab = default;
        rightDistanceGrab = default;
        return true;
    }

    /// <summary>
    /// Near grab: takes the nearest reachable prop and uses the hand position as the grab point;
    /// does nothing when none is in reach.
    /// </summary>
    private void TryPickUp(
        PlayerCharacter player,
        HandPose handPose,
        TrackedControllerRole hand)
    {
        Prop closest = FindPropGrabTarget(player, handPose.Position, out _);
        if (closest == null)
            return;

        BeginGrab(player, closest, handPose, hand, handPose.Position);
    }

    /// <summary>
    /// Records how the prop sits in the hand, hands it to the game, caches per-item helpers and
    /// snaps it to the hand. Offsets are read from the prop's pose before ActionPickUpProp, and
    /// holdingHand is set before UpdateHeldPose reads it.
    /// </summary>
    private void BeginGrab(
        PlayerCharacter player,
        Prop prop,
        HandPose handPose,
        TrackedControllerRole hand,
        Vector3 grabbedPoint)
    {
        // Preserve the wrist's hold angle.
        heldRotationOffset = Quaternion.Inverse(handPose.Rotation) * prop.rb.rotation;

        string itemKey = GetItemKey(prop);
        // A saved offset wins over both other modes and replaces the wrist-angle offset just
        // computed.
        if (itemOffsets.TryGetValue(itemKey, out ItemOffset offset))
        {
            grabMode = GrabMode.Saved;
            grabPointLocalPosition = ToVector3(offset.GrabPointLocalPosition);
            heldRotationOffset = ToQuaternion(offset.HeldRotationOffset);
            // Saved offsets are applied as stored for the right hand and mirrored for the left.
            if (hand == TrackedControllerRole.LeftHand)
                heldRotationOffset = MirrorRotationAcrossX(heldRotationOffset);
        }
        else
        {
            // Authored mode holds the prop at its customCrosshairPoint, free mode at the grabbed
            // point; both are stored in the local space of the prop's rb transform, which
            // InverseTransformPoint returns with scale removed.
            grabMode = prop.customCrosshairPoint != null
                ? GrabMode.Authored
                : GrabMode.Free;
            grabPointLocalPosition = grabMode == GrabMode.Authored
                ? prop.rb.transform.InverseTransformPoint(
                    prop.customCrosshairPoint.position)
                : prop.rb.transform.InverseTransformPoint(grabbedPoint);
        }

        player.actions.ActionPickUpProp(prop, handPose.Position);
        heldProp = prop;
        // Cannonball props follow a lagged copy of the hand, starting exactly at the hand.
        cannonBallLagActive = heldProp.MatchesGroup(PropGroup.cannonBall);
        laggedHoldingPose = handPose;
        // Prop templates keep sound/effect children inactive, and GetComponentInChildren
        // skips inactive children. Flare Gun clicking therefore needs includeInactive.
        heldCowbell = heldProp.GetComponentInChildren<CowbellAudio>(true);
        // Only props whose name starts with this prefix get a flare timer; null for the rest also
        // turns off the reload gesture.
        heldFlareTimer = heldProp.name.StartsWith("FlareGunProp")
            ? heldProp.GetComponentInChildren<PeckEffectTimer>(true)
            : null;
        VrFlareReload.SetHeldTimer(heldFlareTimer);
        holdingHand = hand;
        UpdateHeldPose(player, handPose);
    }

    /// <summary>
    /// Moves the held prop to the other hand by dropping it through the game and grabbing it again,
    /// so offsets are recomputed for the new hand: a saved offset is mirrored anew, and a free grab
    /// uses the new hand position as its grab point.
    /// </summary>
    private void TransferGrab(
        PlayerCharacter player,
        HandPose handPose,
        TrackedControllerRole hand)
    {
        Prop prop = heldProp;
        player.actions.ActionDropPropOrPlayer();
        ClearHeldProp();
        BeginGrab(player, prop, handPose, hand, handPose.Position);
    }

    /// <summary>
    /// Places the graspers and the prop so the grab point lands on the displayed hand pose; Update
    /// calls it with lag advancing and ApplyTrackedPose without.
    /// </summary>
    private void UpdateHeldPose(
        PlayerCharacter player,
        HandPose handPose,
        bool advanceCannonBallLag = true)
    {
        if (cannonBallLagActive && advanceCannonBallLag)
        {
            // Frame-rate independent smoothing: at 90 frames per second dt is about 0.0111, exp(-4
            // × 0.0111) is about 0.957, so the lagged pose closes about 4.3% of the gap each
            // frame.
            float followAmount = 1f -
                Mathf.Exp(-CannonBallLagSpeed * Time.unscaledDeltaTime);
            laggedHoldingPose = new(
                Vector3.Lerp(
                    laggedHoldingPose.LocalPosition,
                    handPose.LocalPosition,
                    followAmount),
                Quaternion.Slerp(
                    laggedHoldingPose.LocalRotation,
                    handPose.LocalRotation,
                    followAmount),
                Vector3.Lerp(
                    laggedHoldingPose.Position,
                    handPose.Position,
                    followAmount),
                Quaternion.Slerp(
                    laggedHoldingPose.Rotation,
                    handPose.Rotation,
                    followAmount));
        }
        HandPose displayedPose = cannonBallLagActive ? laggedHoldingPose : handPose;

        // The game's normal player-hand physics pulls held props toward grasperGuide,
        // whereas the state sent over the network is read from grasper. Move both.
        player.hands.grasperGuide.SetPositionAndRotation(
            displayedPose.Position,
            displayedPose.Rotation);
        player.hands.grasper.SetPositionAndRotation(
            displayedPose.Position,
            displayedPose.Rotation);

        // Example: unscaled grab point (0, 0, 0.1), lossyScale 2 and identity rotation give an
        // offset of (0, 0, 0.2); with the hand at (0, 1, 0) the prop origin goes to (0, 1, -0.2).
        Quaternion rotation = displayedPose.Rotation * heldRotationOffset;
        Vector3 scaledLocalOffset = Vector3.Scale(
            grabPointLocalPosition,
            heldProp.rb.transform.lossyScale);
        Vector3 position = displayedPose.Position - rotation * scaledLocalOffset;

        // The prop is otherwise kinematic, so setting the kernal every physics step is
        // the clean equivalent of holding the item. Setting logical target poses also
        // makes the normal network identity/pose serializer send this item to the host.
        heldProp.kernal.SetPositionAndRotation(position, rotation);
        // Zeroing the local pose keeps the prop transform exactly on its kernal parent, which the
        // self-test checks.
        heldProp.transform.SetLocalPositionAndRotation(
            Vector3.zero,
            Quaternion.identity);
        // The rb pose is set to the same values given to the kernal.
        heldProp.rb.rotation = rotation;
        heldProp.rb.position = position;
    }

    /// <summary>
    /// Freezes the held prop where it is, snapshots its kernal and the grasper, and forces it
    /// kinematic, so the hand can move to the wanted grip before CompleteOffsetCalibration measures
    /// it.
    /// </summary>
    private void BeginOffsetCalibration(PlayerCharacter player)
    {
        calibrationPosition = heldProp.kernal.position;
        calibrationRotation = heldProp.kernal.rotation;
        calibrationGrasperPosition = player.hands.grasper.position;
        calibrationGrasperRotation = player.hands.grasper.rotation;
        calibrationWasKinematic = heldProp.rb.isKinematic;
        // The previous isKinematic value is kept so ClearHeldProp or CompleteOffsetCalibration can
        // restore it.
        heldProp.rb.isKinematic = true;
        calibratingOffset = true;
        openVr.PulseRightHaptic();
        UpdateCalibrationPose(player);
        VrLog.Info($"Started grab offset calibration for {GetItemKey(heldProp)}.");
    }

    /// <summary>
    /// Reapplies the frozen poses on every tracked-pose pass and zeroes both velocities, so nothing
    /// drifts while calibrating.
    /// </summary>
    private void UpdateCalibrationPose(PlayerCharacter player)
    {
        player.hands.grasperGuide.SetPositionAndRotation(
            calibrationGrasperPosition,
            calibrationGrasperRotation);
        player.hands.grasper.SetPositionAndRotation(
            calibrationGrasperPosition,
            calibrationGrasperRotation);
        heldProp.kernal.SetPositionAndRotation(
            calibrationPosition,
            calibrationRotation);
        heldProp.transform.SetLocalPositionAndRotation(
            Vector3.zero,
            Quaternion.identity);
        heldProp.rb.position = calibrationPosition;
        heldProp.rb.rotation = calibrationRotation;
        heldProp.rb.linearVelocity = Vector3.zero;
        heldProp.rb.angularVelocity = Vector3.zero;
    }

    /// <summary>
    /// Saves the current hand pose relative to the frozen prop as this item's offset, writes every
    /// offset back to the file, then resumes normal holding.
    /// </summary>
    private void CompleteOffsetCalibration(
        PlayerCharacter player,
        HandPose handPose)
    {
        // Expresses the hand position in the frozen prop's rotation frame, still scaled; dividing
        // by lossyScale gives the unscaled form UpdateHeldPose expects, e.g. a rotated offset of
        // (0, 0, 0.2) with scale 2 stores (0, 0, 0.1).
        Vector3 rootLocalPoint = Quaternion.Inverse(calibrationRotation)
            * (handPose.Position - calibrationPosition);
        Vector3 scale = heldProp.rb.transform.lossyScale;
        grabPointLocalPosition = new(
            rootLocalPoint.x / scale.x,
            rootLocalPoint.y / scale.y,
            rootLocalPoint.z / scale.z);
        // Same formula as BeginGrab, so hand rotation times this offset gives back the frozen
        // rotation.
        heldRotationOffset = Quaternion.Inverse(handPose.Rotation) * calibrationRotation;

        string itemKey = GetItemKey(heldProp);
        itemOffsets[itemKey] = new()
        {
            GrabPointLocalPosition = ToArray(grabPointLocalPosition),
            HeldRotationOffset = ToArray(heldRotationOffset)
        };
        // The whole dictionary is rewritten camel-cased and indented; an I/O exception here
        // propagates before the kinematic flag and calibration state are restored.
        File.WriteAllText(
            offsetFilePath,
            JsonSerializer.Serialize(new ItemOffsetFile
            {
                Items = itemOffsets
            }, jsonOptions));
        heldProp.rb.isKinematic = calibrationWasKinematic;
        calibratingOffset = false;
        UpdateHeldPose(player, handPose);
        VrLog.Info($"Saved grab offset for {itemKey} to {OffsetFileName}.");
    }

    /// <summary>
    /// Placing into a nearby home comes before throwing; a placed prop gets no release velocity.
    /// </summary>
    private void Drop(
        PlayerCharacter player,
        HandPose handPose,
        Quaternion trackingToWorldRotation)
    {
        PropHome placementTarget =
            VrInteraction.FindPlacementTarget(player, heldProp);
        if (placementTarget != null)
        {
            player.actions.ActionPlaceInHome(heldProp, placementTarget);
            ClearHeldProp();
            return;
        }

        ReleaseHeldProp(player, handPose, trackingToWorldRotation);
    }

    /// <summary>
    /// Throws the held prop: combines averaged player and hand velocity, sends the custom throw
    /// message, records the release for the SetDropped postfix, then issues the game's pickup
    /// command with a throw pose.
    /// </summary>
    private void ReleaseHeldProp(
        PlayerCharacter player,
        HandPose handPose,
        Quaternion trackingToWorldRotation)
    {
        HandMotion motion = holdingHand == TrackedControllerRole.LeftHand
            ? leftMotion
            : rightMotion;

        // Player velocity is already in world space; hand velocity is measured in tracking space
        // and rotated into world space by the rig rotation.
        Vector3 playerVelocity = playerVelocityHistory.GetAverageVelocity();
        Vector3 handVelocity = trackingToWorldRotation * motion.GetAverageVelocity();
        float maximumThrowSpeed = VrHandNetworking.GetMaximumThrowSpeed(player, heldProp);
        // Example: player (1, 0, 0) plus hand (0, 2, 0) times 0.75 gives (0.75, 1.5, 0), about
        // 1.68 m/s, then clamped to the prop's maximum throw speed.
        Vector3 velocity = Vector3.ClampMagnitude(
            (playerVelocity + handVelocity) * ReleaseVelocityMultiplier,
            maximumThrowSpeed);
        Vector3 angularVelocity = Vector3.ClampMagnitude(
            trackingToWorldRotation * motion.GetAverageAngularVelocity(),
            heldProp.rb.maxAngularVelocity);
        // Below 0.01 m/s, which is 0.0001 squared, the velocity gives no usable direction, so the
        // hand's rotation is used instead.
        Quaternion throwDirection = velocity.sqrMagnitude > 0.0001f
            ? Quaternion.LookRotation(velocity)
            : handPose.Rotation;

        // Vanilla stores release charge as 0-1.
        float maximumReleaseSpeed = player.tunings.throwSettings.maxForce
            * heldProp.launchMultiplier;
        // Example: 1.68 m/s against a maximum of 10 gives a charge of about 0.168; faster throws
        // clamp to 1.
        float normalizedChargeFromVelocity =
            Mathf.Clamp01(velocity.magnitude / maximumReleaseSpeed);

        // Snapshot the thrown pose before PlayerHands.Drop() consumes and clears it.
        Vector3 releasePosition = heldProp.rb.position;
        Quaternion releaseRotation = heldProp.rb.rotation;

        // Takes the next action number from the game's counter, so the custom message and the game
        // command share one number.
        int actionNumber = ++player.actions.heldActionNumber;

        // BepInEx/HarmonyX prefix failures can be swallowed by the game's thread
        // wrapper, so send our patched event before the original command.
        pendingReleaseProp = VrHandNetworking.TrySendThrow(
                player,
                heldProp,
                actionNumber,
                releasePosition,
                releaseRotation,
                velocity,
                angularVelocity)
            ? heldProp
            : null;
        // The snapshot is stored even when the send failed; ApplyReleasePose still does nothing
        // then, because pendingReleaseProp is null.
        pendingReleasePosition = releasePosition;
        pendingReleaseRotation = releaseRotation;
        pendingReleaseVelocity = velocity;
        pendingReleaseAngularVelocity = angularVelocity;
        pendingReleaseEndTime = Time.unscaledTime + 0.5f;

        PlayerHeldInformation release = PlayerHeldInformation.ThrowInfo(
            normalizedChargeFromVelocity,
            releasePosition,
            throwDirection);
        // ActionDropProp() captures the next number before network processing can
        // use that number internally. Set our dequeued number after creating the
        // pose, then let the predictive drop consume it.
        release.actionNumber = actionNumber;
        // The command goes to the server; with predictive drop the same release is also applied
        // locally at once.
        player.playerNetworking.CmdPickUp(release);
        if (player.actions.predictiveDrop)
            player.hands.Drop(release);
        // Local state clears last, after the game has been given the prop.
        ClearHeldProp();
    }

    /// <summary>
    /// Forgets the held prop and every per-item helper; if a calibration was running the prop's
    /// kinematic flag is restored first, while the reference still exists.
    /// </summary>
    private void ClearHeldProp()
    {
        if (heldProp != null && calibratingOffset)
            heldProp.rb.isKinematic = calibrationWasKinematic;
        heldProp = null;
        laggedHoldingPose = default;
        cannonBallLagActive = false;
        heldCowbell = null;
        heldFlareTimer = null;
        VrFlareReload.SetHeldTimer(null);
        nextCowbellShakeTime = 0f;
        flareReloadFlickArmed = false;
        grabMode = GrabMode.Free;
        grabPointLocalPosition = Vector3.zero;
        calibratingOffset = false;
    }

    /// <summary>
    /// Key for saved offsets: the asset id as eight lowercase hex digits plus the name with the
    /// clone suffix removed, e.g. asset id 255 and name Lantern(Clone) give 000000ff:Lantern.
    /// </summary>
    internal static string GetItemKey(Prop prop)
    {
        string assetId = $"{prop.networkIdentity.assetId:x8}";
        string name = prop.name.Replace("(Clone)", "").Trim();
        return $"{assetId}:{name}";
    }

    /// <summary>
    /// Arrays hold x, y, z and, for quaternions, w, matching the JSON layout; the readers expect at
    /// least three or four elements.
    /// </summary>
    private static float[] ToArray(Vector3 value) => new[] { value.x, value.y, value.z };

    private static float[] ToArray(Quaternion value) => new[] { value.x, value.y, value.z, value.w };

    private static Vector3 ToVector3(float[] value) => new(value[0], value[1], value[2]);

    private static Quaternion ToQuaternion(float[] value)
        => new(value[0], value[1], value[2], value[3]);

    /// <summary>
    /// Negating y and z mirrors the rotation through the plane perpendicular to X, turning a
    /// right-hand grip into its left-hand mirror; e.g. a 90° turn about Y becomes a -90° turn.
    /// </summary>
    private static Quaternion MirrorRotationAcrossX(Quaternion rotation)
        => new(rotation.x, -rotation.y, -rotation.z, rotation.w);

    /// <summary>
    /// An untracked controller gives the default pose, whose IsValid is false; otherwise the
    /// tracking-space pose is kept as the local values and carried into world space through the
    /// rig.
    /// </summary>
    private static HandPose GetHandPose(VrControllerState controller, Transform rig)
    {
        if (!controller.PoseIsValid)
            return default;

        Vector3 localPosition = VrRenderer.GetPosition(controller.Pose.DeviceToAbsoluteTracking);
        Quaternion localRotation = VrRenderer.GetRotation(controller.Pose.DeviceToAbsoluteTracking);
        return new(
            localPosition,
            localRotation,
            rig.TransformPoint(localPosition),
            rig.rotation * localRotation);
    }

    /// <summary>
    /// Tracking-space and world forms of one hand pose; only the constructor sets IsValid, so
    /// default(HandPose) always means no tracking.
    /// </summary>
    private readonly struct HandPose
    {
        internal readonly Vector3 LocalPosition;
        internal readonly Quaternion LocalRotation;
        internal readonly Vector3 Position;
        internal readonly Quaternion Rotation;
        internal readonly bool IsValid;

        internal HandPose(
            Vector3 localPosition,
            Quaternion localRotation,
            Vector3 position,
            Quaternion rotation)
        {
            LocalPosition = localPosition;
            LocalRotation = localRotation;
            Position = position;
            Rotation = rotation;
            IsValid = true;
        }
    }

    /// <summary>
    /// Beam state for one hand: Active means the trigger was down on a tracked hand, Target may
    /// still be null, and Origin and End bound the beam.
    /// </summary>
    internal readonly struct DistanceGrabState
    {
        internal readonly bool Active;
        internal readonly Prop Target;
        internal readonly Vector3 Origin;
        internal readonly Vector3 End;

        internal DistanceGrabState(bool active, Prop target, Vector3 origin, Vector3 end)
        {
            Active = active;
            Target = target;
            Origin = origin;
            End = end;
        }
    }

    /// <summary>
    /// Turns successive poses of one hand into linear and angular velocities, each averaged over
    /// the last three samples.
    /// </summary>
    private sealed class HandMotion
    {
        private readonly VelocityHistory velocityHistory = new();
        private readonly VelocityHistory angularVelocityHistory = new();
        private Vector3 previousPosition;
        private Quaternion previousRotation;
        private float previousTime;
        private bool hasPreviousPose;

        internal void Add(Vector3 position, Quaternion rotation, float time)
        {
            // The first sample after construction or Reset only primes the previous pose.
            if (hasPreviousPose)
            {
                float deltaTime = time - previousTime;
                velocityHistory.Add((position - previousPosition) / deltaTime);

                Quaternion deltaRotation = rotation * Quaternion.Inverse(previousRotation);
                // ToAngleAxis gives 0 to 360 degrees; values above 180 become the shorter opposite
                // turn, e.g. 350° becomes -10°, so a small backward twist is not read as a large
                // forward one.
                deltaRotation.ToAngleAxis(out float angle, out Vector3 axis);
                if (angle > 180f)
                    angle -= 360f;
                // Example: 10° between samples 0.02 s apart gives 0.1745 / 0.02, about 8.7 rad/s
                // about the axis.
                angularVelocityHistory.Add(axis * (angle * Mathf.Deg2Rad / deltaTime));
            }

            previousPosition = position;
            previousRotation = rotation;
            previousTime = time;
            hasPreviousPose = true;
        }

        internal Vector3 GetAverageVelocity() => velocityHistory.GetAverageVelocity();

        internal Vector3 GetAverageAngularVelocity()
            => angularVelocityHistory.GetAverageVelocity();

        /// <summary>
        /// Previous pose values stay but are ignored until the next Add primes them again.
        /// </summary>
        internal void Reset()
        {
            velocityHistory.Reset();
            angularVelocityHistory.Reset();
            hasPreviousPose = false;
        }
    }

    /// <summary>
    /// Fixed ring buffer of ReleaseVelocityFrameCount vectors.
    /// </summary>
    private sealed class VelocityHistory
    {
        private readonly Vector3[] velocities = new Vector3[ReleaseVelocityFrameCount];
        private int velocityCount;
        private int nextVelocityIndex;

        internal void Add(Vector3 velocity)
        {
            // Overwrites the oldest slot once full; e.g. the fourth sample lands in slot 0.
            velocities[nextVelocityIndex] = velocity;
            nextVelocityIndex = (nextVelocityIndex + 1) % ReleaseVelocityFrameCount;
            velocityCount = Mathf.Min(velocityCount + 1, ReleaseVelocityFrameCount);
        }

        /// <summary>
        /// Averages only filled slots and returns zero when empty; slots fill from index 0, so the
        /// first velocityCount slots are always the stored ones.
        /// </summary>
        internal Vector3 GetAverageVelocity()
        {
            if (velocityCount == 0)
                return Vector3.zero;

            Vector3 sum = Vector3.zero;
            for (int index = 0; index < velocityCount; index++)
                sum += velocities[index];
            return sum / velocityCount;
        }

        /// <summary>
        /// Old values stay in the array but are not read until overwritten.
        /// </summary>
        internal void Reset()
        {
            velocityCount = 0;
            nextVelocityIndex = 0;
        }
    }

    /// <summary>
    /// How BeginGrab chose the grab point: at the grabbed point, at the prop's crosshair point, or
    /// from the offset file.
    /// </summary>
    private enum GrabMode
    {
        Free,
        Authored,
        Saved
    }

    // Passing -bigwalkvr-grab-regression exercises the grab → render → release path
    // for saved-right, saved-left, authored, and free props.
    private sealed class GrabRegressionProbe
    {
        /// <summary>
        /// Allowed error: one millimetre and 0.1 degrees.
        /// </summary>
        private const float PositionTolerance = 0.001f;
        private const float RotationTolerance = 0.1f;

        /// <summary>
        /// Filled once, two seconds after start; the saved prop appears twice, once per hand.
        /// </summary>
        private readonly List<RegressionCase> cases = new();
        private float startTime;
        private float nextCaseTime;
        private int caseIndex;
        private HandPose handPose;
        private Vector3 expectedPosition;
        private Quaternion expectedRotation;
        /// <summary>
        /// awaitingRender is set after a grab; ApplyTrackedPose sets renderVerified once the
        /// rendered pose checks out, and only then does Update release.
        /// </summary>
        private bool awaitingRender;
        private bool renderVerified;
        private bool complete;

        /// <summary>
        /// Steps one case at a time: wait a frame to record the start, wait two seconds, choose
        /// cases, then for each case grab, wait for a verified render, release and check, and pause
        /// half a second before the next.
        /// </summary>
        internal void Update(VrGrabbing grabbing, PlayerCharacter player)
        {
            if (complete)
                return;
            if (startTime == 0f)
            {
                startTime = Time.unscaledTime;
                return;
            }
            if (cases.Count == 0)
            {
                if (Time.unscaledTime - startTime < 2f)
                    return;
                FindCases(grabbing, player);
            }

            if (awaitingRender)
            {
                if (!renderVerified)
                    return;
                Prop releasedProp = grabbing.heldProp;
                // The probe bypasses the normal Update, so the motion histories stay empty and the
                // release carries zero velocity.
                grabbing.ReleaseHeldProp(player, handPose, Quaternion.identity);
                // The release must leave the prop where it was held, within tolerance.
                AssertPosition(
                    "released prop",
                    releasedProp.rb.position,
                    expectedPosition);
                AssertRotation(
                    "released prop",
                    releasedProp.rb.rotation,
                    expectedRotation);
                VrLog.Info(
                    $"Grab regression case passed through release: {cases[caseIndex].Name}.");
                awaitingRender = false;
                renderVerified = false;
                nextCaseTime = Time.unscaledTime + 0.5f;
                caseIndex++;
                if (caseIndex == cases.Count)
                {
                    complete = true;
                    VrLog.Info(
                        "Grab regression test passed: saved right, saved left mirror, authored point, and free grab matched through render and release.");
                }
                return;
            }
            if (Time.unscaledTime < nextCaseTime)
                return;

            RegressionCase grabCase = cases[caseIndex];
            Vector3 propPosition = grabCase.Prop.rb.position;
            Quaternion propRotation = grabCase.Prop.rb.rotation;
            // Free case: the hand sits 0.08 m along the prop's right axis with the prop's own
            // rotation, so the computed grab keeps the prop where it is.
            if (grabCase.Mode == GrabMode.Free)
            {
                handPose = new(
                    Vector3.zero,
                    Quaternion.identity,
                    propPosition + propRotation * Vector3.right * 0.08f,
                    propRotation);
            }
            else
            {
                // Other cases: the hand is 0.25 m above the prop at a fixed tilted rotation, so
                // the offset math alone decides where the prop goes.
                handPose = new(
                    Vector3.zero,
                    Quaternion.identity,
                    propPosition + Vector3.up * 0.25f,
                    Quaternion.Euler(15f, 70f, -20f));
            }
            grabbing.BeginGrab(
                player,
                grabCase.Prop,
                handPose,
                grabCase.Hand,
                handPose.Position);
            // Each case must land in its intended mode, which checks the saved, authored and free
            // choice in BeginGrab.
            if (grabbing.grabMode != grabCase.Mode)
                throw new System.InvalidOperationException(
                    $"Grab regression expected {grabCase.Mode} mode but selected {grabbing.grabMode} for {grabCase.Prop.name}.");
            // Expected pose repeats the UpdateHeldPose formula without lag.
            expectedRotation = handPose.Rotation * grabbing.heldRotationOffset;
            Vector3 scaledLocalOffset = Vector3.Scale(
                grabbing.grabPointLocalPosition,
                grabbing.heldProp.rb.transform.lossyScale);
            expectedPosition = handPose.Position
                - expectedRotation * scaledLocalOffset;
            // For a free grab the expectation is the starting pose: the rotation offset is
            // identity and the grab point is the hand, so the formula gives the same pose.
            if (grabCase.Mode == GrabMode.Free)
            {
                expectedPosition = propPosition;
                expectedRotation = propRotation;
            }
            awaitingRender = true;
        }

        /// <summary>
        /// Checks the rendered pose for the current case: rb and kernal match the expected pose and
        /// the prop sits at zero under its kernal.
        /// </summary>
        internal void ApplyTrackedPose(VrGrabbing grabbing, PlayerCharacter player)
        {
            if (!awaitingRender || grabbing.heldProp == null)
                return;

            grabbing.UpdateHeldPose(player, handPose);
            Prop prop = grabbing.heldProp;
            AssertPosition("prop", prop.rb.position, expectedPosition);
            AssertRotation("prop", prop.rb.rotation, expectedRotation);
            AssertPosition("kernal", prop.kernal.position, expectedPosition);
            AssertRotation("kernal", prop.kernal.rotation, expectedRotation);
            if (prop.transform.parent != prop.kernal)
                throw new System.InvalidOperationException(
                    "Grab regression prop was not parented under its held kernal.");
            AssertPosition("prop local", prop.transform.localPosition, Vector3.zero);
            AssertRotation(
                "prop local",
                prop.transform.localRotation,
                Quaternion.identity);

            // Unity's parent-transform sync would put this child wholly under its
            // kernal even if the visual draw pose were wrong. Serialize from that
            // dirty post-sync state, then require a clean pass on the next frame.
            Vector3 kernalPosition = prop.kernal.localPosition;
            // The kernal's local pose is saved, both transforms are moved to (1, 1, 1), and
            // ApplyHeldPropPose must restore the expected rb pose from the saved values alone.
            Quaternion kernalRotation = prop.kernal.localRotation;
            prop.kernal.SetLocalPositionAndRotation(Vector3.one, Quaternion.identity);
            prop.transform.SetLocalPositionAndRotation(Vector3.one, Quaternion.identity);
            VrHandNetworking.ApplyHeldPropPose(prop, kernalPosition, kernalRotation);
            AssertPosition("networked prop", prop.rb.position, expectedPosition);
            AssertRotation("networked prop", prop.rb.rotation, expectedRotation);

            // Last check: the configured grab point, taken through the scaled transform, must land
            // on the hand.
            Vector3 configuredGrabPoint = prop.rb.transform.TransformPoint(
                grabbing.grabPointLocalPosition);
            AssertPosition("grab point", configuredGrabPoint, handPose.Position);

            renderVerified = true;
        }

        /// <summary>
        /// Picks the first eligible prop of each kind; a prop with a saved offset counts only as
        /// saved, and a missing kind throws.
        /// </summary>
        private void FindCases(VrGrabbing grabbing, PlayerCharacter player)
        {
            Prop saved = null;
            Prop authored = null;
            Prop free = null;
            foreach (Prop prop in Prop.allProps)
            {
                if (!prop.isActiveAndEnabled || !player.hands.IsSafeToPickUp(prop))
                    continue;

                bool hasSavedOffset = grabbing.itemOffsets.ContainsKey(GetItemKey(prop));
                if (saved == null && hasSavedOffset)
                    saved = prop;
                else if (authored == null && !hasSavedOffset
                    && prop.customCrosshairPoint != null)
                    authored = prop;
                else if (free == null && !hasSavedOffset
                    && prop.customCrosshairPoint == null)
                    free = prop;
            }

            if (saved == null || authored == null || free == null)
                throw new System.InvalidOperationException(
                    "Grab regression requires active saved-offset, authored-point, and free-grab props in the test world.");

            cases.Add(new("saved right", saved, TrackedControllerRole.RightHand, GrabMode.Saved));
            cases.Add(new("saved left mirror", saved, TrackedControllerRole.LeftHand, GrabMode.Saved));
            cases.Add(new("authored point", authored, TrackedControllerRole.RightHand, GrabMode.Authored));
            cases.Add(new("free grab", free, TrackedControllerRole.RightHand, GrabMode.Free));
            VrLog.Info(
                $"Grab regression selected saved={saved.name}, authored={authored.name}, free={free.name}.");
        }

        /// <summary>
        /// Throws with the distance in metres when it exceeds the tolerance.
        /// </summary>
        private static void AssertPosition(
            string label,
            Vector3 actual,
            Vector3 expected)
        {
            float error = Vector3.Distance(actual, expected);
            if (error > PositionTolerance)
                throw new System.InvalidOperationException(
                    $"Grab regression {label} position error was {error:F6} m.");
        }

        /// <summary>
        /// Quaternion.Angle gives the smallest angle between the rotations, so q and -q compare
        /// equal.
        /// </summary>
        private static void AssertRotation(
            string label,
            Quaternion actual,
            Quaternion expected)
        {
            float error = Quaternion.Angle(actual, expected);
            if (error > RotationTolerance)
                throw new System.InvalidOperationException(
                    $"Grab regression {label} rotation error was {error:F4} degrees.");
        }

        private readonly struct RegressionCase
        {
            internal readonly string Name;
            internal readonly Prop Prop;
            internal readonly TrackedControllerRole Hand;
            internal readonly GrabMode Mode;

            internal RegressionCase(
                string name,
                Prop prop,
                TrackedControllerRole hand,
                GrabMode mode)
            {
                Name = name;
                Prop = prop;
                Hand = hand;
                Mode = mode;
            }
        }
    }

    /// <summary>
    /// Root of the offset file; with camel-case naming it reads as items, each entry holding
    /// grabPointLocalPosition [x, y, z] and heldRotationOffset [x, y, z, w].
    /// </summary>
    private sealed class ItemOffsetFile
    {
        public Dictionary<string, ItemOffset> Items { get; set; } = new();
    }

    private sealed class ItemOffset
    {
        public float[] GrabPointLocalPosition { get; set; }
        public float[] HeldRotationOffset { get; set; }
    }
}
