/*
 * Runs the VR view every frame. RenderFrame follows the camera that CameraCapture reports and
 * rebuilds the rig whenever that camera changes. It reads the head and controller poses from
 * OpenVR, places the rig so that tracking space lines up with the game camera, and then passes the
 * poses to locomotion, arms, grabbing, interaction, networking, menus, pointers and the keyboard.
 * UpdateCameraBeforeRender applies the poses again just before rendering, using the controller
 * states that RenderFrame cached. DestroyRig puts every per-rig field back to its starting value,
 * so the next CreateRig starts clean.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MA.Flora;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using UnityEngine.XR;
using Object = UnityEngine.Object;

namespace BigWalkVR;

internal sealed class VrRenderer
{
    /// <summary>
    /// UpdateInitialSkyReset finds the XR camera by this name, so it must match the GameObject name
    /// that CreateRig gives the camera.
    /// </summary>
    private const string XrCameraName = "BigWalkVR XR Camera";
    private const int XrListenerPriority = 101;
    /// <summary>
    /// Arm solving: the hand is kept within MaximumArmLength of the shoulder, TwoBoneArmLength is
    /// the combined length of the two segments used to work out the elbow bend, and
    /// MinimumElbowBend keeps a small bend when the arm is fully straight.
    /// </summary>
    private const float MaximumArmLength = 1f;
    private const float TwoBoneArmLength = 0.75f;
    private const float MinimumElbowBend = 0.025f;
    private const float MenuDistance = 1.5f;
    private const float PauseMenuDistance = 1.25f;
    /// <summary>
    /// An open pause menu closes once the player has moved this far horizontally from where it
    /// opened.
    /// </summary>
    private const float PauseMenuAutoCloseDistance = 2f;
    /// <summary>
    /// Shoulder offsets from the shoulder bone. The Local values apply to the local arm spline and
    /// the Remote values to the world arm spline.
    /// </summary>
    private const float RemoteShoulderWidth = 0.06f;
    private const float RemoteShoulderHeight = 0.05f;
    private const float LocalShoulderWidth = 0.08f;
    private const float LocalShoulderHeight = 0.13f;
    private const float LocalShoulderBackOffset = 0.12f;
    /// <summary>
    /// Marks the shoulder proxies that GetShoulderProxy creates. GetShoulderSource uses the prefix
    /// to find the real shoulder bone behind a proxy.
    /// </summary>
    private const string ShoulderProxyPrefix = "BigWalkVR Shoulder";

    private readonly OpenVrClient openVr = new();
    private readonly VrUiPointer leftPointer = new(-100, Color.cyan);
    private readonly VrUiPointer rightPointer = new(-101, Color.magenta);
    private readonly VrInteraction interaction = new();
    private readonly VrGrabbing grabbing;
    private readonly VrViewTakeover viewTakeover = new();
    private readonly VrDevCamera devCamera;
    private readonly VrGestureNetworking gestureNetworking = new();
    private readonly VrPerformanceMonitor performanceMonitor = new();
    private readonly VrActivity activity = new();
    private readonly VrKeyboard keyboard = new();
    /// <summary>
    /// The canvases that were last placed in world space. Each frame this list is compared with
    /// CameraCapture.Canvases to detect menu changes.
    /// </summary>
    private readonly List<Canvas> menuCanvases = [];
    private Camera sourceCamera;
    /// <summary>
    /// Held in a field so Shutdown can remove the same delegate from beginCameraRendering.
    /// </summary>
    private Il2CppSystem.Action<ScriptableRenderContext, Camera> beforeRenderCallback;
    private GameObject rig;
    private Camera xrCamera;
    private ListenerMover xrListenerMover;
    private Shader menuSkyShader;
    private Material menuSkyMaterial;
    private Material previousSkybox;
    /// <summary>
    /// True only while the menu sky replaces RenderSettings.skybox, so RestoreMenuSky never
    /// overwrites a skybox it did not swap.
    /// </summary>
    private bool menuSkyActive;
    private Camera pointerCamera;
    private Vector2 pauseMenuPlayerOrigin;
    private bool hasPauseMenuPlayerOrigin;
    private bool sourceCameraWasEnabled;
    /// <summary>
    /// State for the one-time black-then-skybox reset in UpdateInitialSkyReset, counted in unscaled
    /// seconds.
    /// </summary>
    private bool skyResetBlack;
    private bool skyResetComplete;
    private float skyResetRestoreTime;
    private bool pointersInitialized;
    /// <summary>
    /// Set at the end of every RenderFrame that got a valid head pose. The next frame uses it to
    /// log the first submission once and to allow pointer updates.
    /// </summary>
    private bool hasScheduledFrame;
    private bool hasConfirmedSubmission;
    /// <summary>
    /// Only one hand drives the menu pointer, starting with the right. The WasPressed flags hold
    /// the trigger states of the previous frame so a new press can be detected.
    /// </summary>
    private TrackedControllerRole activePointerRole = TrackedControllerRole.RightHand;
    private bool leftTriggerWasPressed;
    private bool rightTriggerWasPressed;
    private bool suppressTriggerUntilRelease;
    /// <summary>
    /// pendingKeyboardField is opened on the next UpdateKeyboard call. keyboardField is the field
    /// the keyboard is currently editing.
    /// </summary>
    private TMP_InputField pendingKeyboardField;
    private TMP_InputField keyboardField;
    private Vector3 trackingOrigin;
    private bool hasTrackingOrigin;
    /// <summary>
    /// The player and yaw that originYaw was computed for. A different player, or a change between
    /// no player and a player, triggers a recompute.
    /// </summary>
    private PlayerCharacter originPlayer;
    private float originYaw;
    private bool hasOriginYaw;
    private readonly SteamVrControllerModel calibrationControllerModel;
    private readonly VrControllerTooltips controllerTooltips;
    /// <summary>
    /// Controller states from the last RenderFrame, read later by ApplyTrackedPoses in the
    /// before-render callback. They are set to default outside the world.
    /// </summary>
    private VrControllerState latestLeftController;
    private VrControllerState latestRightController;

    internal VrRenderer(XRDisplaySubsystem display)
    {
        grabbing = new VrGrabbing(openVr);
        devCamera = new VrDevCamera(display);
        calibrationControllerModel = new SteamVrControllerModel(
            openVr,
            TrackedControllerRole.RightHand,
            "BigWalkVR Calibration Controller");
        controllerTooltips = new VrControllerTooltips(openVr);
        // A click from either pointer is checked for an input field, which queues the keyboard.
        leftPointer.Clicked += OpenKeyboardForTarget;
        rightPointer.Clicked += OpenKeyboardForTarget;
    }

    public void RenderFrame()
    {
        // Runs before the camera check, so a queued keyboard still opens or closes while no camera
        // is captured.
        UpdateKeyboard();

        var current = CameraCapture.Current;
        if (current == null)
        {
            return;
        }

        // This is true on the first frame and whenever the capture switches cameras. CreateRig
        // sets sourceCamera, so it runs once per change.
        if (sourceCamera != current)
        {
            CreateRig(current);
        }

        XrRenderPipeline.UpdateOcclusionMeshShader();
        XrRenderPipeline.UpdateGlassMaterials();
        // Disabled again every frame so that only the XR camera renders the view. DestroyRig
        // restores the enabled state saved in CreateRig.
        sourceCamera.enabled = false;
        // hasScheduledFrame means an earlier RenderFrame for this rig completed, so this message
        // is logged once per rig.
        if (hasScheduledFrame && !hasConfirmedSubmission)
        {
            hasConfirmedSubmission = true;
            VrLog.Info("First stereo frame submitted to SteamVR through Unity XR.");
        }
        openVr.UpdateTracking();

        // OpenVR device index 0 is the headset. Without a valid pose the frame stops here and the
        // rig keeps its last placement.
        var headPose = openVr.GetTrackedPose(0u);
        if (!headPose.PoseIsValid)
        {
            return;
        }

        var headPosition = GetPosition(headPose.DeviceToAbsoluteTracking);
        var headRotation = GetRotation(headPose.DeviceToAbsoluteTracking);
        var leftController = default(VrControllerState);
        var rightController = default(VrControllerState);
        if (CameraCapture.IsWorld)
        {
            leftController = openVr.GetControllerState(TrackedControllerRole.LeftHand);
            rightController = openVr.GetControllerState(TrackedControllerRole.RightHand);
            latestLeftController = leftController;
            latestRightController = rightController;
            var turnInputActive = false;
            // With a local player, locomotion owns the tracking origin and it is copied every
            // frame. Without one, the first head position is kept as the origin.
            if (WorldManager.localPlayerCharacter != null)
            {
                turnInputActive = VrLocomotion.Update(
                    leftController,
                    rightController,
                    headPosition,
                    headRotation,
                    viewTakeover.FixedViewActive);
                trackingOrigin = VrLocomotion.TrackingOrigin;
                hasTrackingOrigin = true;
                if (turnInputActive)
                {
                    openVr.PulseRightHaptic();
                }
            }
            else
            {
                VrLocomotion.Reset();
                InitializeTrackingOrigin(headPosition);
            }
        }
        else
        {
            latestLeftController = default;
            latestRightController = default;
            VrLocomotion.Reset();
            InitializeTrackingOrigin(headPosition);
        }
        // Sets the rig so that the tracking-space point trackingOrigin lands on the game camera.
        // For example, with trackingOrigin (0,0,1), a yaw of 90° and the camera at (10,2,5), the
        // rotated origin is (1,0,0), so the rig goes to (9,2,5).
        var originRotation = UpdateOriginRotation(headRotation);
        VrLocomotion.SetTrackingToWorldRotation(originRotation);
        rig.transform.SetPositionAndRotation(
            sourceCamera.transform.position - originRotation * trackingOrigin,
            originRotation);
        // Runs after the rig is placed. Its CopyFrom resets the XR camera from the game camera
        // every frame before the VR overrides are applied.
        ConfigureXrCamera(headPosition, headRotation);
        UpdateInitialSkyReset();
        UpdateAudioListener();
        if (!CameraCapture.IsWorld)
        {
            MenuChimeSpatializer.Update(xrCamera.transform);
        }
        if (CameraCapture.IsWorld)
        {
            if (WorldManager.localPlayerCharacter != null)
            {
                var player = WorldManager.localPlayerCharacter;
                activity.Update(player, headPosition, headRotation, leftController, rightController);
                UpdateTrackedHands(leftController, rightController);
                // cameraPosition and cameraRotation are the head pose in world space, made from
                // tracking space through the rig.
                var cameraPosition = rig.transform.TransformPoint(headPosition);
                var cameraRotation = rig.transform.rotation * headRotation;
                controllerTooltips.Update(
                    player,
                    rig.transform,
                    cameraRotation,
                    leftController.PoseIsValid && rightController.PoseIsValid);
                grabbing.Update(player, leftController, rightController, rig.transform);
                VrCompatibilityNetworking.Update(player, cameraRotation);
                // Pointing at the world is turned off while a view takeover is active or any
                // captured menu canvas is open.
                if (viewTakeover.Update(
                    grabbing.HeldProp,
                    cameraPosition,
                    sourceCamera,
                    xrCamera,
                    leftController.StateIsValid ? leftController.Joystick : Vector2.zero,
                    leftController.TriggerPressed || rightController.TriggerPressed)
                    || CameraCapture.Canvases.Count > 0)
                {
                    interaction.SetUnavailable();
                }
                else
                {
                    interaction.Update(
                        player,
                        leftController,
                        rightController,
                        rig.transform,
                        cameraPosition,
                        cameraRotation,
                        grabbing);
                }
                UpdateNetworkPose(player, cameraRotation, leftController, rightController);
                gestureNetworking.Update(
                    player,
                    leftController,
                    rightController,
                    rig.transform,
                    grabbing.HoldingHand);
            }
            else
            {
                activity.Reset();
                grabbing.Reset();
                viewTakeover.Reset();
                gestureNetworking.Reset();
                VrCompatibilityNetworking.Reset();
                controllerTooltips.Reset();
                interaction.SetUnavailable();
            }
        }
        else
        {
            activity.Reset();
            grabbing.Reset();
            viewTakeover.Reset();
            gestureNetworking.Reset();
            VrCompatibilityNetworking.Reset();
            controllerTooltips.Reset();
            interaction.SetUnavailable();
        }
        if (CameraCapture.IsWorld && WorldManager.localPlayerCharacter != null)
        {
            devCamera.Update(
                sourceCamera,
                xrCamera,
                leftController,
                rightController,
                rig.transform,
                CameraCapture.Canvases.Count > 0);
        }
        else
        {
            devCamera.Reset();
        }
        calibrationControllerModel.Update(grabbing.IsCalibrating, rig.transform);
        UpdateWorldSpaceMenus(headPose.DeviceToAbsoluteTracking);
        // Pointers are updated only when a previous frame has completed and menus are placed,
        // because UpdatePointer reads menuCanvases[0].
        if (hasScheduledFrame && menuCanvases.Count > 0)
        {
            UpdatePointers();
        }
        if (CameraCapture.IsWorld)
        {
            performanceMonitor.Sample(openVr);
        }
        hasScheduledFrame = true;
    }

    internal void ExitWorld()
    {
        controllerTooltips.Reset();
    }

    /// <summary>
    /// Runs for every camera through URP's beginCameraRendering. Mirror cameras and dev-camera
    /// captures get the tracked poses again. The XR camera also takes the latest head pose from
    /// Unity XR input, so that it reflects the head as late as possible.
    /// </summary>
    private void UpdateCameraBeforeRender(ScriptableRenderContext context, Camera camera)
    {
        if (camera != xrCamera)
        {
            if (camera.GetComponent<MirrorCamera>() != null || devCamera.IsCaptureCamera(camera))
            {
                ApplyTrackedPoses();
            }
            return;
        }

        xrCamera.transform.SetLocalPositionAndRotation(
            InputTracking.GetLocalPosition(XRNode.Head),
            InputTracking.GetLocalRotation(XRNode.Head));
        ApplyTrackedPoses();
    }

    /// <summary>
    /// Uses the controller states cached by RenderFrame, so arms and held props match what was
    /// drawn for this frame in each camera that renders.
    /// </summary>
    private void ApplyTrackedPoses()
    {
        if (!CameraCapture.IsWorld || WorldManager.localPlayerCharacter == null)
        {
            return;
        }

        UpdateTrackedHands(latestLeftController, latestRightController);
        grabbing.ApplyTrackedPose(
            WorldManager.localPlayerCharacter,
            latestLeftController,
            latestRightController,
            rig.transform);
        calibrationControllerModel.ApplyTrackedPose(grabbing.IsCalibrating);
        controllerTooltips.ApplyTrackedPoses(xrCamera.transform.rotation, yarnMenuOpen: false);
    }

    /// <summary>
    /// DestroyRig runs first so that the previous camera, skybox and state are restored before the
    /// new camera's enabled state is saved.
    /// </summary>
    private void CreateRig(Camera camera)
    {
        DestroyRig();
        performanceMonitor.Reset();
        sourceCamera = camera;
        sourceCameraWasEnabled = camera.enabled;
        sourceCamera.enabled = false;
        skyResetBlack = false;
        skyResetComplete = false;
        skyResetRestoreTime = 0f;
        if (CameraCapture.IsWorld)
        {
            MenuChimeSpatializer.Reset();
        }
        else
        {
            // Menu scenes swap in the menu sky. The previous skybox is saved and put back by
            // DestroyRig.
            ActivateMenuSky();
        }
        rig = new GameObject("BigWalkVR Rig");
        Object.DontDestroyOnLoad(rig);

        var cameraObject = new GameObject(XrCameraName);
        cameraObject.transform.SetParent(rig.transform, false);
        // The camera component is added through its Il2Cpp type and then wrapped from the native
        // pointer.
        xrCamera = new Camera(cameraObject.AddComponent(Il2CppType.Of<Camera>()).Pointer);
        xrListenerMover = cameraObject.AddComponent<ListenerMover>();
        xrListenerMover.Priority = XrListenerPriority;
        var data = cameraObject.AddComponent<UniversalAdditionalCameraData>();
        // In the world, the XR camera takes the game camera's post-processing settings. The HBAO
        // component in the shared base volume profile is switched off by matching its type name.
        if (CameraCapture.IsWorld)
        {
            var source = sourceCamera.GetComponent<UniversalAdditionalCameraData>();
            data.renderPostProcessing = source.renderPostProcessing;
            data.volumeLayerMask = source.volumeLayerMask;
            var volume = PostProcessingManager.instance.basePPVolume.profile;
            for (var i = 0; i < volume.components.Count; i++)
            {
                var component = volume.components[i];
                if (component.GetIl2CppType().FullName ==
                    "HorizonBasedAmbientOcclusion.Universal.HBAO")
                {
                    component.active = false;
                }
            }
        }
        xrCamera.enabled = true;

        var captureCameraObject = new GameObject("BigWalkVR Pointer Camera");
        captureCameraObject.transform.SetParent(rig.transform, false);
        pointerCamera = captureCameraObject.AddComponent<Camera>();
        // Never renders. UpdatePointer copies the XR camera into it, and world-space menu canvases
        // use it as their event camera.
        pointerCamera.enabled = false;

        if (CameraCapture.IsWorld)
        {
            if (VrSettingsMenu.DisableFoliageDithering)
            {
                XrRenderPipeline.DisableFoliageLodFading();
            }
            var floraSettings = cameraObject.AddComponent<FloraAdditionalCameraSettings>();
            floraSettings.AllowGPUOcclusionCulling = false;
            floraSettings.DisableInstanceRendering = false;
            floraSettings.LODBiasScale = 1f;
        }

        // These subsystems take the new rig, so they are set up only after it exists.
        interaction.Initialize(rig);
        viewTakeover.Initialize(rig, xrCamera, CameraCapture.IsWorld);
        devCamera.Initialize(rig, CameraCapture.IsWorld);
    }

    /// <summary>
    /// When the player's dream has an active camera guide and a camera index other than 6, the XR
    /// listener is turned off. Steam Audio then follows the game's own listener; otherwise it
    /// follows the XR camera.
    /// </summary>
    private void UpdateAudioListener()
    {
        var player = CameraCapture.IsWorld ? WorldManager.localPlayerCharacter : null;
        var dream = player == null ? null : player.dreamer.currentDream;
        var cameraGuideActive = dream != null
            && dream.activeCameraGuide != null
            && dream.currentCameraIndex != 6;
        var xrListenerEnabled = !cameraGuideActive;
        // Only written on a change, so the component is not toggled every frame.
        if (xrListenerMover.enabled != xrListenerEnabled)
        {
            xrListenerMover.enabled = xrListenerEnabled;
        }
        SteamAudioRuntime.UpdateSources(cameraGuideActive
            ? player.cameraMinder.listenerMover.transform
            : xrCamera.transform);
    }

    /// <summary>
    /// Runs once per rig, in the world only. The first call clears both cameras to solid black and
    /// sets the restore time 5 seconds ahead in unscaled time. Later calls return until that time,
    /// then switch both cameras to skybox clearing and mark the reset complete. For example, a
    /// first call at 12 s restores at 17 s.
    /// </summary>
    private void UpdateInitialSkyReset()
    {
        if (!CameraCapture.IsWorld || skyResetComplete)
        {
            return;
        }
        if (skyResetBlack && Time.unscaledTime < skyResetRestoreTime)
        {
            return;
        }
        // The locals shadow the fields and are found by name. Enumerable.Last throws if no camera
        // has that name.
        var sourceCamera = Resources.FindObjectsOfTypeAll<Camera>()
            .Last(camera => camera.name == "PlayerCamera");
        var xrCamera = Resources.FindObjectsOfTypeAll<Camera>()
            .Last(camera => camera.name == XrCameraName);
        if (!skyResetBlack)
        {
            sourceCamera.clearFlags = CameraClearFlags.SolidColor;
            sourceCamera.backgroundColor = Color.black;
            xrCamera.clearFlags = CameraClearFlags.SolidColor;
            xrCamera.backgroundColor = Color.black;
            skyResetBlack = true;
            skyResetRestoreTime = Time.unscaledTime + 5f;
            VrLog.Info("Initial sky reset set both cameras to black for five seconds.");
            return;
        }
        sourceCamera.clearFlags = CameraClearFlags.Skybox;
        xrCamera.clearFlags = CameraClearFlags.Skybox;
        skyResetBlack = false;
        skyResetComplete = true;
        VrLog.Info("Initial sky reset restored both cameras to skybox with black backgrounds.");
    }

    /// <summary>
    /// Keeps only the first head position after a reset. Later calls do nothing until DestroyRig
    /// clears hasTrackingOrigin.
    /// </summary>
    private void InitializeTrackingOrigin(Vector3 headPosition)
    {
        if (hasTrackingOrigin)
        {
            return;
        }
        trackingOrigin = headPosition;
        hasTrackingOrigin = true;
    }

    /// <summary>
    /// Chooses the rig yaw so that the head's yaw adds up to the player's facing. For example, a
    /// player facing 90° with a head yaw of 30° gives an originYaw of 60°. Later frames with the
    /// same player add locomotion's turn delta. Without a player the yaw stays fixed.
    /// </summary>
    private Quaternion UpdateOriginRotation(Quaternion headRotation)
    {
        var player = CameraCapture.IsWorld ? WorldManager.localPlayerCharacter : null;
        if (!hasOriginYaw || originPlayer != player)
        {
            var playerYaw = player == null ? sourceCamera.transform.eulerAngles.y : player.kernal.eulerAngles.y;
            originYaw = playerYaw - headRotation.eulerAngles.y;
            originPlayer = player;
            hasOriginYaw = true;
        }
        else if (player != null)
        {
            originYaw += VrLocomotion.ConsumeTurnDelta();
        }
        return Quaternion.Euler(0f, originYaw, 0f);
    }

    /// <summary>
    /// side is -1 for the left arm and 1 for the right and sets which way the shoulder and elbow
    /// are pushed. A hand with an invalid pose keeps its last arm placement.
    /// </summary>
    private void UpdateTrackedHands(
        VrControllerState leftController,
        VrControllerState rightController)
    {
        if (WorldManager.localPlayerCharacter == null)
        {
            return;
        }

        var player = WorldManager.localPlayerCharacter;
        var arms = player.arms;
        if (leftController.PoseIsValid)
        {
            SetTrackedArmPosition(
                player,
                arms.leftArmLimbSpline,
                arms.localLeftArmSpline,
                leftController.Pose.DeviceToAbsoluteTracking,
                TrackedControllerRole.LeftHand,
                -1f);
        }

        if (rightController.PoseIsValid)
        {
            SetTrackedArmPosition(
                player,
                arms.rightArmLimbSpline,
                arms.localRightArmSpline,
                rightController.Pose.DeviceToAbsoluteTracking,
                TrackedControllerRole.RightHand,
                1f);
        }

    }

    /// <summary>
    /// A hand without a valid pose sends zero position and identity rotation, and its validity flag
    /// is false.
    /// </summary>
    private void UpdateNetworkPose(
        PlayerCharacter player,
        Quaternion headRotation,
        VrControllerState leftController,
        VrControllerState rightController)
    {
        var leftPosition = Vector3.zero;
        var rightPosition = Vector3.zero;
        var leftRotation = Quaternion.identity;
        var rightRotation = Quaternion.identity;
        if (leftController.PoseIsValid)
        {
            GetTrackedHandPose(
                leftController.Pose.DeviceToAbsoluteTracking,
                TrackedControllerRole.LeftHand,
                out leftPosition,
                out leftRotation);
        }
        if (rightController.PoseIsValid)
        {
            GetTrackedHandPose(
                rightController.Pose.DeviceToAbsoluteTracking,
                TrackedControllerRole.RightHand,
                out rightPosition,
                out rightRotation);
        }

        VrHandNetworking.UpdateLocalPose(
            player,
            headRotation,
            leftPosition,
            leftRotation,
            leftController.PoseIsValid,
            rightPosition,
            rightRotation,
            rightController.PoseIsValid,
            grabbing.HoldingHand);
    }

    /// <summary>
    /// Changes a tracking-space pose into world space through the rig. When grabbing reports a
    /// lagged holding pose for this hand, that pose replaces the tracked one.
    /// </summary>
    private void GetTrackedHandPose(
        HmdMatrix34 pose,
        TrackedControllerRole hand,
        out Vector3 position,
        out Quaternion rotation)
    {
        position = rig.transform.TransformPoint(GetPosition(pose));
        rotation = rig.transform.rotation * GetRotation(pose);
        if (grabbing.TryGetLaggedHoldingPose(hand, out var laggedPosition, out var laggedRotation))
        {
            position = laggedPosition;
            rotation = laggedRotation;
        }
    }

    /// <summary>
    /// The shoulder source is taken from the world arm and used for both splines, so both are
    /// anchored to the same shoulder bone.
    /// </summary>
    private void SetTrackedArmPosition(
        PlayerCharacter player,
        LimbSpline worldArm,
        LimbSpline localArm,
        HmdMatrix34 pose,
        TrackedControllerRole hand,
        float side)
    {
        GetTrackedHandPose(
            pose,
            hand,
            out var handPosition,
            out var handRotation);

        var shoulderSource = GetShoulderSource(worldArm);
        PositionArm(player, worldArm, shoulderSource, handPosition, handRotation, side, false);
        PositionArm(player, localArm, shoulderSource, handPosition, handRotation, side, true);
    }

    /// <summary>
    /// Returns the parent when the start is already a proxy, so repeated calls give the real bone
    /// and not the proxy.
    /// </summary>
    internal static Transform GetShoulderSource(LimbSpline arm)
    {
        var startTransform = arm.startTransform;
        return startTransform.name.StartsWith(ShoulderProxyPrefix)
            ? startTransform.parent
            : startTransform;
    }

    /// <summary>
    /// Places the shoulder proxy at an offset from the shoulder source, then sets the hand end,
    /// with its distance clamped to MaximumArmLength, and the elbow handle. The handle sits at the
    /// midpoint, pushed outward and down by the height of a triangle with sides of half the arm
    /// length.
    /// </summary>
    internal static void PositionArm(
        PlayerCharacter player,
        LimbSpline arm,
        Transform shoulderSource,
        Vector3 handPosition,
        Quaternion handRotation,
        float side,
        bool isLocalArm)
    {
        var shoulder = GetShoulderProxy(arm, shoulderSource);
        var kernal = player.kernal;
        var right = kernal.right;
        var width = isLocalArm ? LocalShoulderWidth : RemoteShoulderWidth;
        var height = isLocalArm ? LocalShoulderHeight : RemoteShoulderHeight;
        var back = isLocalArm ? LocalShoulderBackOffset : 0f;
        // For the local left arm this is 0.08 to the left, 0.13 up and 0.12 back. For a remote arm
        // it is 0.06 sideways and 0.05 up, with no back offset.
        var shoulderOffset = right * (width * side)
            + kernal.up * height
            - kernal.forward * back;
        shoulder.SetPositionAndRotation(shoulderSource.position + shoulderOffset, shoulderSource.rotation);

        var shoulderPosition = shoulder.position;
        // Past 1 m the hand end stops at 1 m along the direction to the controller, so it falls
        // behind the tracked hand.
        var target = Vector3.ClampMagnitude(handPosition - shoulderPosition, MaximumArmLength);
        arm.endTransform.SetPositionAndRotation(shoulderPosition + target, handRotation);

        var handleDirection = (right * side + Vector3.down * 0.5f).normalized;
        var armLength = TwoBoneArmLength * 0.5f;
        // For example, a distance of 0.6 gives a half distance of 0.3 and a bend of
        // sqrt(0.140625-0.09) = 0.225. Any distance of 0.75 or more gives a bend of 0, raised to
        // the 0.025 minimum.
        var examinableDistance = Mathf.Min(target.magnitude, TwoBoneArmLength) * 0.5f;
        var bend = Mathf.Max(MinimumElbowBend, Mathf.Sqrt(
            armLength * armLength - examinableDistance * examinableDistance));
        arm.handleTransform.position = shoulderPosition + target * 0.5f + handleDirection * bend;
        arm.Refresh();
    }

    /// <summary>
    /// Creates the proxy only once, as a child of the shoulder source, and assigns it as the arm's
    /// start. After that the prefix check returns it directly.
    /// </summary>
    private static Transform GetShoulderProxy(LimbSpline arm, Transform shoulderSource)
    {
        var startTransform = arm.startTransform;
        if (startTransform.name.StartsWith(ShoulderProxyPrefix))
        {
            return startTransform;
        }

        var shoulderObject = new GameObject(ShoulderProxyPrefix + " " + arm.name);
        shoulderObject.hideFlags = HideFlags.DontSave;
        var shoulder = shoulderObject.transform;
        shoulder.SetParent(shoulderSource, false);
        arm.startTransform = shoulder;
        return shoulder;
    }

    /// <summary>
    /// Reads fresh controller states, not the cached ones, because those are set to default outside
    /// the world. A new trigger press on the inactive hand moves the pointer to that hand.
    /// </summary>
    private void UpdatePointers()
    {
        var leftController = openVr.GetControllerState(TrackedControllerRole.LeftHand);
        var rightController = openVr.GetControllerState(TrackedControllerRole.RightHand);
        var leftPressed = leftController.TriggerPressed;
        var rightPressed = rightController.TriggerPressed;
        var leftPressStarted = leftPressed && !leftTriggerWasPressed;
        var rightPressStarted = rightPressed && !rightTriggerWasPressed;
        if (activePointerRole == TrackedControllerRole.RightHand && leftPressStarted)
        {
            SetActivePointer(TrackedControllerRole.LeftHand);
        }
        else if (activePointerRole == TrackedControllerRole.LeftHand && rightPressStarted)
        {
            SetActivePointer(TrackedControllerRole.RightHand);
        }
        // Stored after the edge checks, so a press that is held counts as starting only on its
        // first frame.
        leftTriggerWasPressed = leftPressed;
        rightTriggerWasPressed = rightPressed;

        if (activePointerRole == TrackedControllerRole.LeftHand)
        {
            rightPointer.SetUnavailable();
            UpdatePointer(leftPointer, leftController, ConsumeSuppressedTrigger(leftPressed));
        }
        else
        {
            leftPointer.SetUnavailable();
            UpdatePointer(rightPointer, rightController, ConsumeSuppressedTrigger(rightPressed));
        }
    }

    /// <summary>
    /// Suppresses the trigger so that the press which moved the pointer does not also click.
    /// </summary>
    private void SetActivePointer(TrackedControllerRole role)
    {
        activePointerRole = role;
        suppressTriggerUntilRelease = true;
    }

    /// <summary>
    /// Returns false while suppressed and clears the suppression on the first frame the trigger is
    /// up. For example, switch, hold, release and press again gives false, false, false, true.
    /// </summary>
    private bool ConsumeSuppressedTrigger(bool triggerPressed)
    {
        if (!suppressTriggerUntilRelease)
        {
            return triggerPressed;
        }

        if (!triggerPressed)
        {
            suppressTriggerUntilRelease = false;
        }
        return false;
    }

    private void UpdatePointer(
        VrUiPointer pointer,
        VrControllerState controllerState,
        bool triggerPressed)
    {
        if (!controllerState.PoseIsValid)
        {
            pointer.SetUnavailable();
            return;
        }

        var position = rig.transform.TransformPoint(GetPosition(controllerState.Pose.DeviceToAbsoluteTracking));
        var rotation = rig.transform.rotation *
            GetRotation(controllerState.Pose.DeviceToAbsoluteTracking);
        // Matches the XR view each call but stays disabled, so it never renders.
        pointerCamera.CopyFrom(xrCamera);
        pointerCamera.enabled = false;
        pointer.Update(position, rotation, pointerCamera, menuCanvases[0], triggerPressed);
    }

    private void OpenKeyboardForTarget(GameObject target)
    {
        // The input field may be on the clicked object or on any of its ancestors, including
        // inactive ones.
        var inputField = target.GetComponentInParent<TMP_InputField>(true);
        if (inputField != null)
        {
            QueueKeyboard(inputField);
        }
    }

    /// <summary>
    /// Ignores a field that is already open or queued. Any open keyboard is closed at once, and the
    /// new field opens on the next UpdateKeyboard, which means the next frame.
    /// </summary>
    private void QueueKeyboard(TMP_InputField inputField)
    {
        if (inputField == keyboardField || inputField == pendingKeyboardField)
        {
            return;
        }
        if (keyboardField != null)
        {
            keyboard.Close();
            keyboardField = null;
        }
        pendingKeyboardField = inputField;
    }

    /// <summary>
    /// Does one step per call: queue an active sign field, open a pending field, or finish on
    /// submit or cancel. A queued sign field therefore opens one frame after it is queued.
    /// </summary>
    private void UpdateKeyboard()
    {
        VrSignTextInput.EnsureCanvas();
        if (VrSignTextInput.ActiveField != null
            && keyboardField == null
            && pendingKeyboardField == null)
        {
            QueueKeyboard(VrSignTextInput.ActiveField);
            return;
        }

        if (pendingKeyboardField != null)
        {
            var target = pendingKeyboardField;
            pendingKeyboardField = null;
            // The character limit is the sign input's maximum for the sign field, otherwise the
            // field's own positive limit, otherwise 1023.
            var limit = VrSignTextInput.IsActiveField(target)
                ? VrSignTextInput.GetMaximumCharacters()
                : target.characterLimit > 0
                    ? target.characterLimit
                    : 1023;
            keyboardField = target;
            keyboardField.ActivateInputField();
            keyboard.Open(keyboardField, limit);
            return;
        }

        if (keyboardField == null || (!keyboard.SubmitRequested && !keyboard.CancelRequested))
        {
            return;
        }

        // keyboardField is cleared before the submit or cancel is sent, so a later click can queue
        // a new field.
        var target2 = keyboardField;
        var submit = keyboard.SubmitRequested;
        keyboardField = null;
        keyboard.Close();
        if (submit)
        {
            if (VrSignTextInput.IsActiveField(target2))
            {
                VrSignTextInput.Submit();
            }
            else
            {
                // A field that is not the sign input receives a standard UI submit event.
                ExecuteEvents.Execute(
                    target2.gameObject,
                    new BaseEventData(EventSystem.current),
                    ExecuteEvents.submitHandler);
            }
        }
        else if (VrSignTextInput.IsActiveField(target2))
        {
            VrSignTextInput.Cancel();
        }
        else
        {
            target2.DeactivateInputField();
        }
    }

    /// <summary>
    /// Moves captured canvases into world space in front of the head, but only when the canvas list
    /// changes, so menus stay fixed in place and are not locked to the head.
    /// </summary>
    private void UpdateWorldSpaceMenus(HmdMatrix34 headMatrix)
    {
        if (CameraCapture.IsWorldMenuOpen)
        {
            var playerPosition = WorldManager.localPlayerCharacter.rb.position;
            var playerOrigin = new Vector2(playerPosition.x, playerPosition.z);
            if (!hasPauseMenuPlayerOrigin)
            {
                pauseMenuPlayerOrigin = playerOrigin;
                hasPauseMenuPlayerOrigin = true;
            }
            else if ((playerOrigin - pauseMenuPlayerOrigin).sqrMagnitude >= PauseMenuAutoCloseDistance * PauseMenuAutoCloseDistance)
            {
                hasPauseMenuPlayerOrigin = false;
                WorldMenuManager.instance.CloseMenu();
                return;
            }
        }
        else
        {
            hasPauseMenuPlayerOrigin = false;
        }
        var canvases = CameraCapture.Canvases;
        if (CanvasListsMatch(menuCanvases, canvases))
        {
            return;
        }

        // True when the lists differ only in keyboard canvases. Then only the keyboard is moved
        // and the menus already placed stay where they are.
        var keyboardRefresh = menuCanvases.Count > 0 &&
            CanvasListsMatchWithoutKeyboard(menuCanvases, canvases);
        menuCanvases.Clear();
        if (canvases.Count == 0)
        {
            if (pointersInitialized)
            {
                leftPointer.SetUnavailable();
                rightPointer.SetUnavailable();
            }
            return;
        }
        // Pointers are created on the first menu, on the layer of the first canvas.
        if (!pointersInitialized)
        {
            var menuLayer = canvases[0].gameObject.layer;
            leftPointer.Initialize(rig, "BigWalkVR Left Pointer", menuLayer);
            rightPointer.Initialize(rig, "BigWalkVR Right Pointer", menuLayer);
            pointersInitialized = true;
        }

        var headPosition = rig.transform.TransformPoint(GetPosition(headMatrix));
        var headRotation = rig.transform.rotation * GetRotation(headMatrix);
        // Uses yaw only, so menus stay upright 1.5 m ahead (1.25 m for the pause menu), whatever
        // the head's pitch or roll.
        var yawRotation = Quaternion.Euler(0f, headRotation.eulerAngles.y, 0f);
        var menuDistance = CameraCapture.IsWorldMenuOpen
            ? PauseMenuDistance
            : MenuDistance;
        var menuPosition = headPosition + yawRotation * Vector3.forward * menuDistance;
        foreach (var canvas in canvases)
        {
            menuCanvases.Add(canvas);
            // Only root canvases are moved. Nested canvases follow their root but are still
            // recorded in menuCanvases.
            if (canvas.transform.parent == null ||
                canvas.transform.parent.GetComponentInParent<Canvas>(true) == null)
            {
                // The prompt keyboard is placed relative to its field; a head-locked menu refresh
                // must not pull it back to the menu frame.
                var keyboardCanvas = VrKeyboard.IsCanvas(canvas);
                if (keyboardRefresh && !keyboardCanvas)
                {
                    continue;
                }
                canvas.renderMode = RenderMode.WorldSpace;
                canvas.worldCamera = pointerCamera;
                var rectTransform = new RectTransform(canvas.transform.Pointer);
                // The scale maps the rect's width to 1.2 m, or 1.15 m for the keyboard. For
                // example, a width of 1920 gives a scale of 0.000625.
                var worldSize = keyboardCanvas ? 1.15f : 1.2f;
                if (keyboardCanvas && keyboardRefresh)
                {
                    // When only the keyboard changed, re-seat it against the field's root canvas
                    // instead of the menu frame.
                    var fieldCanvas = keyboardField.GetComponentInParent<Canvas>(true)
                        .rootCanvas;
                    rectTransform.localScale = Vector3.one * (worldSize / rectTransform.rect.width);
                    rectTransform.SetPositionAndRotation(
                        fieldCanvas.transform.position - Vector3.up * 0.72f,
                        fieldCanvas.transform.rotation);
                }
                else
                {
                    // In a full placement the keyboard sits 0.72 m below the menu point.
                    var position = menuPosition + (keyboardCanvas ? Vector3.up * -0.72f : Vector3.zero);
                    rectTransform.localScale = Vector3.one * (worldSize / rectTransform.rect.width);
                    rectTransform.SetPositionAndRotation(position, yawRotation);
                }
            }
        }
    }

    /// <summary>
    /// Compares in order and by reference, so the same canvases in a different order count as a
    /// change.
    /// </summary>
    private static bool CanvasListsMatch(
        IReadOnlyList<Canvas> first,
        IReadOnlyList<Canvas> second)
    {
        if (first.Count != second.Count)
        {
            return false;
        }
        for (var i = 0; i < first.Count; i++)
        {
            if (first[i] != second[i])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Walks both lists together while skipping keyboard canvases. For example, [A, keyboard, B]
    /// against [A, B] matches, but [A, B] against [B, A] does not.
    /// </summary>
    private static bool CanvasListsMatchWithoutKeyboard(
        IReadOnlyList<Canvas> first,
        IReadOnlyList<Canvas> second)
    {
        var firstIndex = 0;
        var secondIndex = 0;
        while (true)
        {
            while (firstIndex < first.Count && VrKeyboard.IsCanvas(first[firstIndex]))
            {
                firstIndex++;
            }
            while (secondIndex < second.Count && VrKeyboard.IsCanvas(second[secondIndex]))
            {
                secondIndex++;
            }
            if (firstIndex == first.Count || secondIndex == second.Count)
            {
                return firstIndex == first.Count && secondIndex == second.Count;
            }
            if (first[firstIndex] != second[secondIndex])
            {
                return false;
            }
            firstIndex++;
            secondIndex++;
        }
    }

    /// <summary>
    /// Takes the translation column of the OpenVR 3x4 matrix and negates z to go from OpenVR's
    /// right-handed axes to Unity's left-handed ones.
    /// </summary>
    internal static Vector3 GetPosition(HmdMatrix34 matrix)
    {
        return new Vector3(matrix.M3, matrix.M7, -matrix.M11);
    }

    /// <summary>
    /// Gets each component's size from the diagonal and its sign from the off-diagonal differences,
    /// then negates x and y for the same z flip. For example, the identity matrix gives w = 1 and x
    /// = y = z = 0.
    /// </summary>
    internal static Quaternion GetRotation(HmdMatrix34 matrix)
    {
        Quaternion quaternion = new Quaternion
        {
            w = Mathf.Sqrt(Mathf.Max(0f, 1f + matrix.M0 + matrix.M5 + matrix.M10)) * 0.5f,
            x = Mathf.Sqrt(Mathf.Max(0f, 1f + matrix.M0 - matrix.M5 - matrix.M10)) * 0.5f,
            y = Mathf.Sqrt(Mathf.Max(0f, 1f - matrix.M0 + matrix.M5 - matrix.M10)) * 0.5f,
            z = Mathf.Sqrt(Mathf.Max(0f, 1f - matrix.M0 - matrix.M5 + matrix.M10)) * 0.5f
        };
        quaternion.x *= Mathf.Sign(quaternion.x * (matrix.M9 - matrix.M6));
        quaternion.y *= Mathf.Sign(quaternion.y * (matrix.M2 - matrix.M8));
        quaternion.z *= Mathf.Sign(quaternion.z * (matrix.M4 - matrix.M1));
        return new Quaternion(-quaternion.x, -quaternion.y, quaternion.z, quaternion.w);
    }

    /// <summary>
    /// Saves the current skybox before replacing it. CreateRig calls this only after DestroyRig has
    /// restored any earlier swap.
    /// </summary>
    private void ActivateMenuSky()
    {
        previousSkybox = RenderSettings.skybox;
        RenderSettings.skybox = menuSkyMaterial;
        menuSkyActive = true;
    }

    private void RestoreMenuSky()
    {
        if (!menuSkyActive)
        {
            return;
        }

        RenderSettings.skybox = previousSkybox;
        previousSkybox = null;
        menuSkyActive = false;
    }

    /// <summary>
    /// Called by CreateRig and by Shutdown, and safe to call without a rig. Closes the keyboard,
    /// restores the skybox, the clear flags and the game camera, destroys the helpers, and resets
    /// all rig state to its starting values.
    /// </summary>
    private void DestroyRig()
    {
        keyboard.Close();
        keyboardField = null;
        pendingKeyboardField = null;
        RestoreMenuSky();
        // A reset stopped during its black phase goes back to skybox clearing. The black
        // background color is left in place.
        if (skyResetBlack && sourceCamera != null && xrCamera != null)
        {
            sourceCamera.clearFlags = CameraClearFlags.Skybox;
            xrCamera.clearFlags = CameraClearFlags.Skybox;
        }
        // These helpers are destroyed even when no rig exists.
        calibrationControllerModel.Destroy();
        controllerTooltips.Destroy();
        devCamera.Destroy();
        if (rig != null)
        {
            if (pointersInitialized)
            {
                leftPointer.Destroy();
                rightPointer.Destroy();
            }
            interaction.Destroy();
            viewTakeover.Destroy();
            grabbing.Reset();
            gestureNetworking.Reset();
            VrCompatibilityNetworking.Reset();
            Object.Destroy(rig);
        }
        rig = null;
        if (sourceCamera != null)
        {
            sourceCamera.enabled = sourceCameraWasEnabled;
        }
        sourceCamera = null;
        xrCamera = null;
        xrListenerMover = null;
        pointerCamera = null;
        menuCanvases.Clear();
        pauseMenuPlayerOrigin = Vector2.zero;
        hasPauseMenuPlayerOrigin = false;
        pointersInitialized = false;
        hasScheduledFrame = false;
        hasConfirmedSubmission = false;
        skyResetBlack = false;
        skyResetComplete = false;
        skyResetRestoreTime = 0f;
        activePointerRole = TrackedControllerRole.RightHand;
        leftTriggerWasPressed = false;
        rightTriggerWasPressed = false;
        suppressTriggerUntilRelease = false;
        trackingOrigin = Vector3.zero;
        hasTrackingOrigin = false;
        originPlayer = null;
        originYaw = 0f;
        hasOriginYaw = false;
        latestLeftController = default;
        latestRightController = default;
        VrLocomotion.Reset();
    }
}
