/*
 * Drives a stereo headset view each frame by disabling the game's captured camera and rendering
 * through an XR camera parented under a rig object, whose placement maps the headset's tracking
 * space onto the game camera and the player's heading. RenderFrame reads OpenVR head and
 * controller poses, moves the rig, and then feeds those poses to locomotion, grabbing,
 * interaction, networking, arm posing, pointers and world-space menu layout in a fixed order.
 * UpdateCameraBeforeRender re-poses the XR camera and the tracked hands just before rendering,
 * using controller states cached by RenderFrame. CreateRig and DestroyRig bracket each captured
 * camera: everything set up for one camera is undone before the next is adopted.
 */
using HouseHouse.Dream;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.XR;

namespace BigWalkVR;

internal sealed partial class VrRenderer
{
    /// <summary>
    /// Both the rig builder and the initial sky reset use this name, and the reset looks the XR
    /// camera up by it, so the two must stay identical.
    /// </summary>
    private const string XrCameraName = "BigWalkVR XR Camera";
    private const int XrListenerPriority = 101;
    /// <summary>
    /// Upper limit in metres on the shoulder-to-hand distance; PositionArm clamps the drawn hand to
    /// this radius.
    /// </summary>
    private const float MaximumArmLength = 1f;
    /// <summary>
    /// Total length of the two arm bones used for elbow bending (0.75 m); hands farther than this
    /// get an almost straight arm with only the minimum bend.
    /// </summary>
    private const float TwoBoneArmLength = MaximumArmLength * 0.75f;
    /// <summary>
    /// Smallest sideways elbow offset, so a fully stretched arm keeps a slight curve instead of a
    /// straight line.
    /// </summary>
    private const float MinimumElbowBend = 0.025f;
    private const float MenuDistance = 1.5f;
    private const float PauseMenuDistance = 1.25f;
    /// <summary>
    /// Horizontal distance in metres the player may move while the pause menu is open before it
    /// closes itself.
    /// </summary>
    private const float PauseMenuAutoCloseDistance = 2f;
    /// <summary>
    /// Remote arms use a narrow, low shoulder offset with no backward shift; the local arm
    /// constants below push the shoulder wider, higher and 0.12 m back.
    /// </summary>
    private const float RemoteShoulderWidth = 0.06f;
    private const float RemoteShoulderHeight = 0.05f;
    private const float LocalShoulderWidth = 0.08f;
    private const float LocalShoulderHeight = 0.13f;
    private const float LocalShoulderBackOffset = 0.12f;
    private const string ShoulderProxyPrefix = "BigWalkVR Shoulder";
    private readonly OpenVrClient openVr = new();
    /// <summary>
    /// Each hand owns its own UI pointer; only one is live at a time and the other is kept
    /// unavailable.
    /// </summary>
    private readonly VrUiPointer leftPointer = new(-100, Color.cyan);
    private readonly VrUiPointer rightPointer = new(-101, Color.magenta);
    private readonly VrGrabbing grabbing;
    private readonly VrInteraction interaction = new();
    private readonly VrViewTakeover viewTakeover = new();
    private readonly VrDevCamera devCamera;
    private readonly VrGestureNetworking gestureNetworking = new();
    private readonly VrPerformanceMonitor performanceMonitor = new();
    private readonly VrActivity activity = new();
    private readonly VrKeyboard keyboard = new();
    private readonly VrStereoShaderState stereoShaderState = new();
    private readonly SteamVrControllerModel calibrationControllerModel;
    private readonly VrControllerTooltips controllerTooltips;
    /// <summary>
    /// Canvases currently laid out in world space, kept in the same order as CameraCapture.Canvases
    /// so a change in the captured list can be spotted by comparison.
    /// </summary>
    private readonly System.Collections.Generic.List<Canvas> menuCanvases = new();
    private Camera sourceCamera;
    private CommandBuffer worldShaderInputs;
    private Il2CppSystem.Action<ScriptableRenderContext, Camera> beforeRenderCallback;
    private GameObject rig;
    private Camera xrCamera;
    private UniversalAdditionalCameraData xrCameraData;
    private ListenerMover xrListenerMover;
    /// <summary>
    /// Captured from the XR camera's renderer when the rig is built and cleared to zero when it is
    /// destroyed.
    /// </summary>
    private IntPtr rendererPointer;
    private Shader menuSkyShader;
    private Material menuSkyMaterial;
    private Material previousSkybox;
    private bool menuSkyActive;
    private Camera pointerCamera;
    /// <summary>
    /// Horizontal (x, z) player position at the moment the pause menu opened; only meaningful while
    /// hasPauseMenuPlayerOrigin is true.
    /// </summary>
    private Vector2 pauseMenuPlayerOrigin;
    private bool hasPauseMenuPlayerOrigin;
    private bool sourceCameraWasEnabled;
    private bool skyResetBlack;
    private bool skyResetComplete;
    private float skyResetRestoreTime;
    private int xrCameraRenderCount;
    /// <summary>
    /// -1 means no count is pending; otherwise the XR camera render count at which the sky reset is
    /// logged as stable.
    /// </summary>
    private int skyResetStableRenderCount = -1;
    private bool pointersInitialized;
    /// <summary>
    /// Set at the end of the first completed RenderFrame for a rig; gates the one-time submission
    /// log and pointer updates.
    /// </summary>
    private bool hasScheduledFrame;
    private bool hasConfirmedSubmission;
    /// <summary>
    /// Which hand's pointer is live; starts on the right hand and is reset to it whenever the rig
    /// is destroyed.
    /// </summary>
    private TrackedControllerRole activePointerRole = TrackedControllerRole.RightHand;
    private bool leftTriggerWasPressed;
    private bool rightTriggerWasPressed;
    /// <summary>
    /// True after the pointer switched hands, so the trigger press that caused the switch does not
    /// also click; cleared once that trigger is released.
    /// </summary>
    private bool suppressTriggerUntilRelease;
    private TMPro.TMP_InputField pendingKeyboardField;
    private TMPro.TMP_InputField keyboardField;
    /// <summary>
    /// Tracking-space point that RenderFrame places at the source camera's position; set once per
    /// rig when outside the world or without a player, otherwise taken from VrLocomotion.
    /// </summary>
    private Vector3 trackingOrigin;
    private bool hasTrackingOrigin;
    private PlayerCharacter originPlayer;
    /// <summary>
    /// Yaw in degrees of the rig about world up; originPlayer records which player it was computed
    /// for.
    /// </summary>
    private float originYaw;
    private bool hasOriginYaw;
    /// <summary>
    /// Last controller states read by RenderFrame, reused by ApplyTrackedPoses during rendering;
    /// set to default outside the world so stale poses are not applied.
    /// </summary>
    private VrControllerState latestLeftController;
    private VrControllerState latestRightController;

    /// <summary>
    /// Components that need the OpenVR client or the display receive them here; pointer clicks on
    /// an input field (or its children) queue the virtual keyboard for that field.
    /// </summary>
    internal VrRenderer(XRDisplaySubsystem display)
    {
        grabbing = new VrGrabbing(openVr);
        devCamera = new VrDevCamera(display);
        calibrationControllerModel = new SteamVrControllerModel(
            openVr,
            TrackedControllerRole.RightHand,
            "BigWalkVR Calibration Controller");
        controllerTooltips = new VrControllerTooltips(openVr);
        leftPointer.Clicked += OpenKeyboardForTarget;
        rightPointer.Clicked += OpenKeyboardForTarget;
    }

    internal Camera Camera => xrCamera;

    /// <summary>
    /// Per-frame entry point. It runs nothing beyond the keyboard update until a camera is captured
    /// and the head pose is valid, rebuilds the rig when the captured camera changes, and then
    /// applies poses in dependency order: rig placement before camera and audio, hands before
    /// grabbing and interaction, and menu layout before pointers.
    /// </summary>
    public void RenderFrame()
    {
        UpdateKeyboard();
        // Keyboard handling runs before this check, so a queued keyboard still opens on frames
        // with no captured camera.
        var captured = CameraCapture.Current;
        if (captured == null) return;
        // A different captured camera means the previous rig, its menus and its sky changes are
        // torn down and rebuilt around the new camera.
        if (sourceCamera != captured) CreateRig(captured);
        VrQualityPreset.UpdatePending();
        XrRenderPipeline.UpdateOcclusionMeshShader();
        XrRenderPipeline.UpdateGlassMaterials();
        // Disabled on every frame, not only when the rig is built, so the game camera stays off
        // even if it gets re-enabled elsewhere.
        sourceCamera.enabled = false;
        // hasScheduledFrame is only true once a previous RenderFrame ran to its end, so this logs
        // exactly once per rig, on the frame after the first full one.
        if (hasScheduledFrame && !hasConfirmedSubmission)
        {
            hasConfirmedSubmission = true;
            VrLog.Info("First stereo frame submitted to SteamVR through Unity XR.");
        }
        openVr.UpdateTracking();
        // OpenVR device index 0 is the headset; without a valid head pose the rest of the frame,
        // including rig placement, is skipped.
        var headPose = openVr.GetTrackedPose(OpenVrClient.HmdDeviceIndex);
        if (!headPose.PoseIsValid) return;
        var headPosition = GetPosition(headPose.DeviceToAbsoluteTracking);
        var headRotation = GetRotation(headPose.DeviceToAbsoluteTracking);
        var leftController = new VrControllerState();
        var rightController = new VrControllerState();
        // Controller input, locomotion and snap turning apply only in the world; outside the world
        // the origin is fixed at the first head position.
        if (CameraCapture.IsWorld)
        {
            leftController = openVr.GetControllerState(TrackedControllerRole.LeftHand);
            rightController = openVr.GetControllerState(TrackedControllerRole.RightHand);
            latestLeftController = leftController;
            latestRightController = rightController;
            // With a player, locomotion owns the tracking origin and returns true on a snap turn,
            // which triggers a right-hand haptic pulse.
            if (WorldManager.localPlayerCharacter != null)
            {
                var turned = VrLocomotion.Update(leftController, rightController, headPosition, headRotation,
                    viewTakeover.FixedViewActive);
                trackingOrigin = VrLocomotion.TrackingOrigin;
                hasTrackingOrigin = true;
                if (turned) openVr.PulseRightHaptic();
            }
            else
            {
                // Without a player, locomotion state is cleared and the origin is only set if it
                // was not already, so the view stays put rather than following the head.
                VrLocomotion.Reset();
                InitializeTrackingOrigin(headPosition);
            }
        }
        else
        {
            // Cleared so that ApplyTrackedPoses, which runs during rendering, never poses hands
            // with controller data from an earlier world session.
            latestLeftController = default;
            latestRightController = default;
            VrLocomotion.Reset();
            InitializeTrackingOrigin(headPosition);
        }
        // The head rotation override is applied before the origin yaw is derived, so the rig
        // heading accounts for it.
        headRotation = VrRenderTestOverrides.ApplyHeadRotation(headRotation);
        // VrLocomotion is given the same yaw so its movement directions match the rig's
        // orientation.
        var originRotation = UpdateOriginRotation(headRotation);
        VrLocomotion.SetTrackingToWorldRotation(originRotation);
        // Places the rig so that the tracking-space point trackingOrigin lands on the source
        // camera. Example: origin (0, 1.6, 0), identity rotation, camera at (10, 2, 5) gives a rig
        // at (10, 0.4, 5), so a head at the origin sees from the camera's spot.
        rig.transform.SetPositionAndRotation(
            sourceCamera.transform.position - originRotation * trackingOrigin,
            originRotation);
        ConfigureXrCamera(headPosition, headRotation);
        UpdateInitialSkyReset();
        UpdateAudioListener();
        if (!CameraCapture.IsWorld) MenuChimeSpatializer.Update(xrCamera.transform);
        // Everything in this block needs both the world and a local player; every other case
        // resets the same components so nothing keeps state across menus or respawns.
        if (CameraCapture.IsWorld)
        {
            if (WorldManager.localPlayerCharacter != null)
            {
                var player = WorldManager.localPlayerCharacter;
                activity.Update(player, headPosition, headRotation, leftController, rightController);
                UpdateTrackedHands(leftController, rightController);
                var headWorldPosition = rig.transform.TransformPoint(headPosition);
                var headWorldRotation = rig.transform.rotation * headRotation;
                controllerTooltips.Update(player, rig.transform, headWorldRotation,
                    leftController.PoseIsValid && rightController.PoseIsValid);
                grabbing.Update(player, leftController, rightController, rig.transform);
                VrCompatibilityNetworking.Update(player, headWorldRotation);
                // Interaction is disabled when view takeover reports true or when any captured
                // menu canvas exists; the takeover receives the left stick and either trigger.
                if (viewTakeover.Update(grabbing.HeldProp, headWorldPosition, sourceCamera, xrCamera,
                        leftController.StateIsValid ? leftController.Joystick : Vector2.zero,
                        leftController.TriggerPressed || rightController.TriggerPressed)
                    || CameraCapture.Canvases.Count > 0)
                    interaction.SetUnavailable();
                else interaction.Update(player, leftController, rightController, rig.transform,
                    headWorldPosition, headWorldRotation, grabbing);
                // Network pose and gestures go last, after grabbing has decided which hand holds a
                // prop.
                UpdateNetworkPose(player, headWorldRotation, leftController, rightController);
                gestureNetworking.Update(player, leftController, rightController, rig.transform,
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
        // The dev camera follows the same world-and-player rule and is told whether a menu is
        // showing.
        if (CameraCapture.IsWorld && WorldManager.localPlayerCharacter != null)
            devCamera.Update(sourceCamera, xrCamera, leftController, rightController, rig.transform,
                CameraCapture.Canvases.Count > 0);
        else devCamera.Reset();
        // Runs in every mode; the calibration controller model is shown or hidden from grabbing's
        // calibration flag.
        calibrationControllerModel.Update(grabbing.IsCalibrating, rig.transform);
        UpdateWorldSpaceMenus(headPose.DeviceToAbsoluteTracking);
        // Pointers start only after the first full frame and only while menus are laid out, since
        // UpdatePointer aims at menuCanvases[0].
        if (hasScheduledFrame && menuCanvases.Count > 0) UpdatePointers();
        if (CameraCapture.IsWorld) performanceMonitor.Sample(openVr);
        // Set last, so any early return above leaves it false.
        hasScheduledFrame = true;
    }

    /// <summary>
    /// Only the tooltips are reset; the rig and other components stay alive until DestroyRig.
    /// </summary>
    internal void ExitWorld()
    {
        controllerTooltips.Reset();
    }

    /// <summary>
    /// For cameras other than the XR camera, only mirror cameras and dev capture cameras get hand
    /// poses applied before they render. For the XR camera, the head pose is read again from
    /// Unity's XR input tracking, replacing the one set earlier in the frame.
    /// </summary>
    internal void UpdateCameraBeforeRender(ScriptableRenderContext context, Camera camera)
    {
        if (camera != xrCamera)
        {
            if (camera.GetComponent<MirrorCamera>() != null || devCamera.IsCaptureCamera(camera))
                ApplyTrackedPoses();
            return;
        }
        // The count resets with each rig and drives the one-time render log and the sky reset
        // stability check.
        xrCameraRenderCount++;
        if (xrCameraRenderCount == 1)
            VrLog.Info("XR camera entered URP camera rendering.");
        // Example: the sky is restored when the count is 40, so this logs once at render 46 and
        // disarms by going back to -1.
        if (skyResetStableRenderCount >= 0 && xrCameraRenderCount >= skyResetStableRenderCount)
        {
            skyResetStableRenderCount = -1;
            VrLog.Info("Initial sky reset is stable after six XR camera renders.");
        }
        // Local pose relative to the rig; the override hooks can then change rotation and world
        // position.
        xrCamera.transform.SetLocalPositionAndRotation(
            InputTracking.GetLocalPosition(XRNode.Head),
            VrRenderTestOverrides.ApplyHeadRotation(InputTracking.GetLocalRotation(XRNode.Head)));
        VrRenderTestOverrides.ApplyWorldPosition(xrCamera.transform);
        // In the world, the command buffer built in CreateRig binds a black texture to the global
        // _EnviroClouds property before each XR render.
        if (CameraCapture.IsWorld) context.ExecuteCommandBuffer(worldShaderInputs);
        stereoShaderState.Update(xrCamera, context);
        // Hands are posed again here so they match the latest rendering state, not only the
        // earlier RenderFrame pass.
        ApplyTrackedPoses();
    }

    /// <summary>
    /// Reuses the controller states cached by RenderFrame instead of polling OpenVR; does nothing
    /// outside the world or without a player.
    /// </summary>
    internal void ApplyTrackedPoses()
    {
        if (!CameraCapture.IsWorld || WorldManager.localPlayerCharacter == null) return;
        UpdateTrackedHands(latestLeftController, latestRightController);
        grabbing.ApplyTrackedPose(WorldManager.localPlayerCharacter,
            latestLeftController, latestRightController, rig.transform);
        calibrationControllerModel.ApplyTrackedPose(grabbing.IsCalibrating);
        controllerTooltips.ApplyTrackedPoses(xrCamera.transform.rotation, false);
    }

    /// <summary>
    /// The captured camera's enabled flag is recorded before it is disabled, so DestroyRig can put
    /// it back. Clearing the sky reset and render counters restarts the reset sequence for every
    /// new rig.
    /// </summary>
    private void CreateRig(Camera camera)
    {
        // Tearing down first restores the previous camera, sky and menus before any field is
        // overwritten.
        DestroyRig();
        performanceMonitor.Reset();
        sourceCamera = camera;
        sourceCameraWasEnabled = camera.enabled;
        sourceCamera.enabled = false;
        skyResetBlack = false;
        skyResetComplete = false;
        skyResetRestoreTime = 0f;
        xrCameraRenderCount = 0;
        skyResetStableRenderCount = -1;
        // Menu scenes swap in the menu skybox; world scenes instead reset the menu chime
        // spatializer.
        if (CameraCapture.IsWorld) MenuChimeSpatializer.Reset();
        else ActivateMenuSky();
        rig = new GameObject("BigWalkVR Rig");
        UnityEngine.Object.DontDestroyOnLoad(rig);
        var cameraObject = new GameObject(XrCameraName);
        cameraObject.transform.SetParent(rig.transform, false);
        xrCamera = cameraObject.AddComponent<Camera>();
        xrListenerMover = cameraObject.AddComponent<ListenerMover>();
        xrListenerMover.Priority = XrListenerPriority;
        xrCameraData = cameraObject.AddComponent<UniversalAdditionalCameraData>();
        // Stored from the renderer of the new camera data, before any world-only changes.
        rendererPointer = xrCameraData.scriptableRenderer.Pointer;
        if (CameraCapture.IsWorld)
        {
            // Released and nulled again in DestroyRig; it only exists for world rigs.
            worldShaderInputs = new CommandBuffer { name = "BigWalkVR world shader inputs" };
            worldShaderInputs.SetGlobalTexture(Shader.PropertyToID("_EnviroClouds"),
                Texture2D.blackTexture);
            var sourceData = sourceCamera.GetComponent<UniversalAdditionalCameraData>();
            // The XR camera copies post-processing and volume layers from the game camera; the URP
            // renderer copies depth after opaques, and any renderer feature whose IL2CPP type name
            // matches the HBAO feature is switched off.
            xrCamera.renderingPath = RenderingPath.Forward;
            xrCameraData.renderPostProcessing = sourceData.renderPostProcessing;
            xrCameraData.volumeLayerMask = sourceData.volumeLayerMask;
            xrCameraData.scriptableRenderer.TryCast<UniversalRenderer>().m_CopyDepthMode = CopyDepthMode.AfterOpaques;
            var rendererFeatures = xrCameraData.scriptableRenderer.rendererFeatures;
            for (var i = 0; i < rendererFeatures.Count; i++)
            {
                var rendererFeature = rendererFeatures[i];
                if (rendererFeature.GetIl2CppType().FullName ==
                    "HorizonBasedAmbientOcclusion.Universal.HBAORendererFeature")
                    rendererFeature.SetActive(false);
            }
        }
        // Enabled only after all world-only renderer settings are in place.
        xrCamera.enabled = true;
        // Never renders itself: UpdatePointer copies the XR camera's settings into it each pointer
        // update, and world-space menus use it as their event camera.
        var pointerCameraObject = new GameObject("BigWalkVR Pointer Camera");
        pointerCameraObject.transform.SetParent(rig.transform, false);
        pointerCamera = pointerCameraObject.AddComponent<Camera>();
        pointerCamera.enabled = false;
        // Foliage LOD fading is disabled only when the setting asks for it; the flora camera
        // settings turn off GPU occlusion culling and keep a neutral LOD bias.
        if (CameraCapture.IsWorld)
        {
            if (VrSettingsMenu.DisableFoliageDithering)
                XrRenderPipeline.DisableFoliageLodFading();
            var floraSettings = cameraObject.AddComponent<MA.Flora.FloraAdditionalCameraSettings>();
            floraSettings.AllowGPUOcclusionCulling = false;
            floraSettings.DisableInstanceRendering = false;
            floraSettings.LODBiasScale = 1f;
        }
        // Components get the new rig here so that the objects they create are parented under it
        // and destroyed along with it.
        interaction.Initialize(rig);
        viewTakeover.Initialize(rig, xrCamera, CameraCapture.IsWorld);
        devCamera.Initialize(rig, CameraCapture.IsWorld);
        if (CameraCapture.IsWorld) VrQualityPreset.EnterWorld(xrCamera);
    }

    /// <summary>
    /// Chooses which transform audio is heard from: the XR camera when there is no dream, no active
    /// camera guide, or the dream's camera index is 6, and otherwise the character's own listener
    /// mover. The character's listener is only read in the second case, and that case requires a
    /// non-null character.
    /// </summary>
    internal void UpdateAudioListener()
    {
        var character = CameraCapture.IsWorld
            ? WorldManager.localPlayerCharacter
            : null;
        var dream = character == null ? null : character.dreamer.currentDream;
        // Outside the world the character is null, so this is always true there.
        var shouldUseXrListener = dream == null || dream.activeCameraGuide == null ||
            dream.currentCameraIndex == 6;
        if (xrListenerMover.enabled != shouldUseXrListener) xrListenerMover.enabled = shouldUseXrListener;
        // Steam Audio sources are pointed at the same transform whose listener was chosen above.
        SteamAudioRuntime.UpdateSources(shouldUseXrListener
            ? xrCamera.transform
            : character.cameraMinder.listenerMover.transform);
    }

    /// <summary>
    /// Two-step sequence, once per world rig: first call sets the game camera and XR camera to
    /// clear with solid black; the first call five or more seconds later switches both back to the
    /// skybox (background colour stays black) and arms the stability counter.
    /// </summary>
    private void UpdateInitialSkyReset()
    {
        if (!CameraCapture.IsWorld) return;
        if (skyResetComplete) return;
        // While the black phase is running, it waits for the five seconds of unscaled time so
        // pausing does not stretch it.
        if (skyResetBlack && Time.unscaledTime < skyResetRestoreTime) return;
        // Linq Last throws when no camera has the name, so both cameras must exist whenever this
        // runs in the world.
        var gameCamera = Resources.FindObjectsOfTypeAll<Camera>()
            .Last(camera => camera.name == "PlayerCamera");
        var xrTrackingCamera = Resources.FindObjectsOfTypeAll<Camera>()
            .Last(camera => camera.name == XrCameraName);
        if (!skyResetBlack)
        {
            gameCamera.clearFlags = CameraClearFlags.SolidColor;
            gameCamera.backgroundColor = Color.black;
            xrTrackingCamera.clearFlags = CameraClearFlags.SolidColor;
            xrTrackingCamera.backgroundColor = Color.black;
            skyResetBlack = true;
            skyResetRestoreTime = Time.unscaledTime + 5f;
            VrLog.Info("Initial sky reset set both cameras to black for five seconds.");
        }
        else
        {
            gameCamera.clearFlags = CameraClearFlags.Skybox;
            xrTrackingCamera.clearFlags = CameraClearFlags.Skybox;
            skyResetBlack = false;
            skyResetComplete = true;
            // Six XR renders after the restore, UpdateCameraBeforeRender logs that the reset is
            // stable.
            skyResetStableRenderCount = xrCameraRenderCount + 6;
            VrLog.Info("Initial sky reset restored both cameras to skybox with black backgrounds.");
        }
    }

    /// <summary>
    /// Keeps the first head position seen; later calls are ignored until DestroyRig clears
    /// hasTrackingOrigin.
    /// </summary>
    private void InitializeTrackingOrigin(Vector3 headPosition)
    {
        if (hasTrackingOrigin) return;
        trackingOrigin = headPosition;
        hasTrackingOrigin = true;
    }

    /// <summary>
    /// Returns the rig's yaw-only rotation. The yaw is recomputed when it is unset or the player
    /// changed (including entering or leaving a world), so the current head direction lines up with
    /// the player's heading, or the game camera's heading when there is no player.
    /// </summary>
    private Quaternion UpdateOriginRotation(Quaternion headRotation)
    {
        var player = CameraCapture.IsWorld ? WorldManager.localPlayerCharacter : null;
        if (!hasOriginYaw || originPlayer != player)
        {
            var playerHeading = player == null
                ? sourceCamera.transform.eulerAngles.y
                : player.kernal.eulerAngles.y;
            // Example: player heading 90°, head yaw 30° gives originYaw 60°, so the rig turns the
            // head to face 90° in the world.
            originYaw = playerHeading - headRotation.eulerAngles.y;
            originPlayer = player;
            hasOriginYaw = true;
        }
        else if (player != null)
        {
            // With the same player, the yaw only changes by turn deltas from locomotion, so
            // physical head turns keep working on their own.
            originYaw += VrLocomotion.ConsumeTurnDelta();
        }
        return Quaternion.Euler(0f, originYaw, 0f);
    }

    /// <summary>
    /// Each valid controller drives both the world arm and the local arm spline for its side; side
    /// is -1 for left and +1 for right and flips the shoulder and elbow offsets.
    /// </summary>
    internal void UpdateTrackedHands(VrControllerState leftController, VrControllerState rightController)
    {
        if (WorldManager.localPlayerCharacter == null) return;
        var player = WorldManager.localPlayerCharacter;
        var arms = player.arms;
        // An invalid pose leaves that arm untouched, holding its last position.
        if (leftController.PoseIsValid)
        {
            SetTrackedArmPosition(player, arms.leftArmLimbSpline, arms.localLeftArmSpline,
                leftController.Pose.DeviceToAbsoluteTracking, TrackedControllerRole.LeftHand, -1f);
        }
        if (rightController.PoseIsValid)
        {
            SetTrackedArmPosition(player, arms.rightArmLimbSpline, arms.localRightArmSpline,
                rightController.Pose.DeviceToAbsoluteTracking, TrackedControllerRole.RightHand, 1f);
        }
    }

    /// <summary>
    /// Untracked hands are sent with zero position and identity rotation plus a false tracked flag;
    /// the holding hand from grabbing is sent alongside.
    /// </summary>
    internal void UpdateNetworkPose(PlayerCharacter player, Quaternion headRotation,
        VrControllerState leftController, VrControllerState rightController)
    {
        var leftTracked = leftController.PoseIsValid;
        var rightTracked = rightController.PoseIsValid;
        var leftPosition = Vector3.zero;
        var rightPosition = Vector3.zero;
        var leftRotation = Quaternion.identity;
        var rightRotation = Quaternion.identity;
        if (leftTracked)
            GetTrackedHandPose(leftController.Pose.DeviceToAbsoluteTracking,
                TrackedControllerRole.LeftHand, out leftPosition, out leftRotation);
        if (rightTracked)
            GetTrackedHandPose(rightController.Pose.DeviceToAbsoluteTracking,
                TrackedControllerRole.RightHand, out rightPosition, out rightRotation);
        VrHandNetworking.UpdateLocalPose(player, headRotation, leftPosition, leftRotation, leftTracked,
            rightPosition, rightRotation, rightTracked, grabbing.HoldingHand);
    }

    /// <summary>
    /// Converts an OpenVR device matrix to world space through the rig; while grabbing reports a
    /// lagged holding pose for this hand, that pose is used instead.
    /// </summary>
    private void GetTrackedHandPose(HmdMatrix34 pose, TrackedControllerRole hand,
        out Vector3 position, out Quaternion rotation)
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
    /// The hand pose is computed once and applied to both splines, both measured from the world
    /// arm's shoulder.
    /// </summary>
    private void SetTrackedArmPosition(PlayerCharacter player, LimbSpline worldArm, LimbSpline localArm,
        HmdMatrix34 pose, TrackedControllerRole hand, float side)
    {
        GetTrackedHandPose(pose, hand, out var handPosition, out var handRotation);
        // Resolves through any existing proxy, so the original shoulder bone is always the
        // reference.
        var shoulderSource = GetShoulderSource(worldArm);
        PositionArm(player, worldArm, shoulderSource, handPosition, handRotation, side, false);
        PositionArm(player, localArm, shoulderSource, handPosition, handRotation, side, true);
    }

    /// <summary>
    /// Proxies are named with ShoulderProxyPrefix and parented to the real shoulder, so a proxy
    /// start transform resolves to its parent; any other start transform is the shoulder itself.
    /// </summary>
    internal static Transform GetShoulderSource(LimbSpline arm)
    {
        var startTransform = arm.startTransform;
        if (!startTransform.name.StartsWith(ShoulderProxyPrefix)) return startTransform;
        return startTransform.parent;
    }

    /// <summary>
    /// Poses a limb spline from shoulder to hand. The start moves to an offset shoulder proxy, the
    /// end goes to the hand clamped within MaximumArmLength, and the spline handle is pushed out
    /// and down as an elbow. Example: hand 0.5 m away gives half-chord 0.25 and bend √(0.375² −
    /// 0.25²) ≈ 0.28 m; at 0.75 m or beyond the bend drops to 0.025 m.
    /// </summary>
    internal static void PositionArm(PlayerCharacter player, LimbSpline arm, Transform shoulderSource,
        Vector3 handPosition, Quaternion handRotation, float side, bool isLocalArm)
    {
        // Creates the proxy on first use, so later calls only move it.
        var shoulderProxy = GetShoulderProxy(arm, shoulderSource);
        var kernal = player.kernal;
        var axis = kernal.right;
        var shoulderWidth = isLocalArm ? LocalShoulderWidth : RemoteShoulderWidth;
        var shoulderHeight = isLocalArm ? LocalShoulderHeight : RemoteShoulderHeight;
        var shoulderBackOffset = isLocalArm ? LocalShoulderBackOffset : 0f;
        // Offsets follow the player's body axes; example for the local right arm: 0.08 m right,
        // 0.13 m up and 0.12 m back from the shoulder bone.
        var shoulderOffset = axis * (shoulderWidth * side) + kernal.up * shoulderHeight
            - kernal.forward * shoulderBackOffset;
        shoulderProxy.SetPositionAndRotation(
            shoulderSource.position + shoulderOffset,
            shoulderSource.rotation);
        // Read back after positioning so the distances below use the proxy's actual world
        // position.
        var shoulderPosition = shoulderProxy.position;
        var toHand = handPosition - shoulderPosition;
        // Beyond 1 m the hand is drawn on the line toward the controller at 1 m from the shoulder,
        // with the controller's rotation.
        var clampedHand = Vector3.ClampMagnitude(toHand, MaximumArmLength);
        arm.endTransform.SetPositionAndRotation(shoulderPosition + clampedHand, handRotation);
        // Outward along the body's right axis times side, plus half a unit of world down,
        // normalised; for the right arm about (0.89 right, 0.45 down).
        var elbowDirection = (axis * side + Vector3.down * 0.5f).normalized;
        // Length of each of the two equal bones, 0.375 m.
        const float boneLength = TwoBoneArmLength * 0.5f;
        // Half the shoulder-to-hand distance, capped at half the bone total so the square root
        // below never gets a negative argument.
        var halfChord = Mathf.Min(clampedHand.magnitude, TwoBoneArmLength) * 0.5f;
        // Right-triangle height of the elbow over the shoulder-hand midpoint, floored at
        // MinimumElbowBend.
        var elbowBend = Mathf.Max(MinimumElbowBend,
            Mathf.Sqrt(boneLength * boneLength - halfChord * halfChord));
        // The handle sits at the midpoint of the clamped arm, pushed along the elbow direction.
        arm.handleTransform.position = shoulderPosition + clampedHand * 0.5f
            + elbowDirection * elbowBend;
        // Refresh is called after all three transforms are set, so the spline picks them up
        // together.
        arm.Refresh();
    }

    /// <summary>
    /// Returns the arm's existing proxy when its start transform already carries the prefix;
    /// otherwise it adds a new proxy under the shoulder and makes it the spline start.
    /// </summary>
    private static Transform GetShoulderProxy(LimbSpline arm, Transform shoulderSource)
    {
        if (arm.startTransform.name.StartsWith(ShoulderProxyPrefix)) return arm.startTransform;
        // The name starts with ShoulderProxyPrefix, which is what both prefix checks rely on;
        // DontSave keeps it out of saved scenes.
        var proxy = new GameObject("BigWalkVR Shoulder " + arm.name)
        {
            hideFlags = HideFlags.DontSave,
        }.transform;
        // Parented without keeping world position, so it starts at the shoulder's origin until
        // PositionArm moves it.
        proxy.SetParent(shoulderSource, false);
        arm.startTransform = proxy;
        return proxy;
    }

    /// <summary>
    /// Reads both controllers, lets a new trigger press on the inactive hand take over the pointer,
    /// and updates only the active pointer.
    /// </summary>
    private void UpdatePointers()
    {
        var left = openVr.GetControllerState(TrackedControllerRole.LeftHand);
        var right = openVr.GetControllerState(TrackedControllerRole.RightHand);
        var leftTrigger = left.TriggerPressed;
        var rightTrigger = right.TriggerPressed;
        // Press edges: true only on the first frame the trigger goes down.
        var leftStarted = leftTrigger && !leftTriggerWasPressed;
        var rightStarted = rightTrigger && !rightTriggerWasPressed;
        // Only the inactive hand's press switches; pressing the active hand's trigger never
        // changes the role.
        if (activePointerRole == TrackedControllerRole.RightHand && leftStarted)
            SetActivePointer(TrackedControllerRole.LeftHand);
        else if (activePointerRole == TrackedControllerRole.LeftHand && rightStarted)
            SetActivePointer(TrackedControllerRole.RightHand);
        // Stored after the edge checks, so each press is seen as a start exactly once.
        leftTriggerWasPressed = leftTrigger;
        rightTriggerWasPressed = rightTrigger;
        if (activePointerRole == TrackedControllerRole.LeftHand)
        {
            rightPointer.SetUnavailable();
            // The other pointer is made unavailable first, so only one ray is ever shown.
            UpdatePointer(leftPointer, left, ConsumeSuppressedTrigger(leftTrigger));
        }
        else
        {
            leftPointer.SetUnavailable();
            UpdatePointer(rightPointer, right, ConsumeSuppressedTrigger(rightTrigger));
        }
    }

    /// <summary>
    /// Switching also starts suppression, so the press that moved the pointer is not delivered as a
    /// click.
    /// </summary>
    private void SetActivePointer(TrackedControllerRole role)
    {
        activePointerRole = role;
        suppressTriggerUntilRelease = true;
    }

    /// <summary>
    /// Passes the trigger through unless suppression is on; while suppressed it returns false, and
    /// the first unpressed frame clears suppression. Example: press left to switch, hold for three
    /// frames (false each), release (suppression off), next press counts.
    /// </summary>
    private bool ConsumeSuppressedTrigger(bool triggerPressed)
    {
        if (!suppressTriggerUntilRelease) return triggerPressed;
        if (!triggerPressed) suppressTriggerUntilRelease = false;
        return false;
    }

    /// <summary>
    /// An untracked controller hides its pointer; otherwise the pointer ray comes from the
    /// controller pose in world space.
    /// </summary>
    private void UpdatePointer(VrUiPointer pointer, VrControllerState controllerState, bool triggerPressed)
    {
        if (!controllerState.PoseIsValid)
        {
            pointer.SetUnavailable();
            return;
        }
        var position = rig.transform.TransformPoint(
            GetPosition(controllerState.Pose.DeviceToAbsoluteTracking));
        var rotation = rig.transform.rotation * GetRotation(
            controllerState.Pose.DeviceToAbsoluteTracking);
        // Copies the XR camera's current settings each update; it is disabled again because it
        // only serves as a raycast camera for the menus.
        pointerCamera.CopyFrom(xrCamera);
        pointerCamera.enabled = false;
        // Always aims at the first laid-out canvas; callers only get here when menuCanvases is not
        // empty.
        pointer.Update(position, rotation, pointerCamera, menuCanvases[0], triggerPressed);
    }

    /// <summary>
    /// Searches the clicked object and its parents, including inactive ones; clicks that hit no
    /// input field are ignored.
    /// </summary>
    private void OpenKeyboardForTarget(GameObject target)
    {
        var inputField = target.GetComponentInParent<TMPro.TMP_InputField>(true);
        if (inputField != null) QueueKeyboard(inputField);
    }

    /// <summary>
    /// Repeated requests for the field already open or already queued do nothing; a different field
    /// closes the open keyboard at once, and the new one opens on the next UpdateKeyboard.
    /// </summary>
    private void QueueKeyboard(TMPro.TMP_InputField inputField)
    {
        if (inputField == keyboardField || inputField == pendingKeyboardField) return;
        if (keyboardField != null)
        {
            keyboard.Close();
            keyboardField = null;
        }
        pendingKeyboardField = inputField;
    }

    /// <summary>
    /// Runs at the start of every RenderFrame and does at most one step per call: queue an active
    /// sign field, open a queued field, or close on submit or cancel. So a sign field takes two
    /// frames to show the keyboard.
    /// </summary>
    private void UpdateKeyboard()
    {
        VrSignTextInput.EnsureCanvas();
        // Only queues when no keyboard is open or pending, so it cannot replace a field the user
        // is editing.
        if (VrSignTextInput.ActiveField != null && keyboardField == null && pendingKeyboardField == null)
        {
            QueueKeyboard(VrSignTextInput.ActiveField);
            return;
        }
        if (pendingKeyboardField != null)
        {
            var inputField = pendingKeyboardField;
            pendingKeyboardField = null;
            // Sign fields use the sign's own limit; other fields use their character limit when
            // positive, otherwise 1023.
            var maximumCharacters = VrSignTextInput.IsActiveField(inputField)
                ? VrSignTextInput.GetMaximumCharacters()
                : inputField.characterLimit > 0 ? inputField.characterLimit : 1023;
            keyboardField = inputField;
            keyboardField.ActivateInputField();
            // The field is activated before the keyboard opens so it is ready to receive the
            // keyboard's text.
            keyboard.Open(keyboardField, maximumCharacters);
            return;
        }
        // Nothing to do unless a keyboard is open and it has asked to submit or cancel.
        if (keyboardField == null || (!keyboard.SubmitRequested && !keyboard.CancelRequested))
            return;
        var fieldToClose = keyboardField;
        var submit = keyboard.SubmitRequested;
        keyboardField = null;
        keyboard.Close();
        // The submit flag is read before Close, and keyboardField is cleared first, so the
        // following handlers see no open keyboard.
        if (submit)
        {
            if (VrSignTextInput.IsActiveField(fieldToClose)) VrSignTextInput.Submit();
            else ExecuteEvents.Execute<ISubmitHandler>(fieldToClose.gameObject,
                new BaseEventData(EventSystem.current), ExecuteEvents.submitHandler);
        }
        else if (VrSignTextInput.IsActiveField(fieldToClose)) VrSignTextInput.Cancel();
        else fieldToClose.DeactivateInputField(false);
    }

    /// <summary>
    /// Keeps the pause menu's auto-close check and lays menus out in world space. Layout only runs
    /// when the captured canvas list changes, so menus stay where they were placed instead of
    /// following the head. When only keyboard canvases changed, the other menus stay still and just
    /// the keyboard is moved.
    /// </summary>
    internal void UpdateWorldSpaceMenus(HmdMatrix34 headMatrix)
    {
        // The pause menu closes once the player has moved 2 m horizontally from where it was
        // opened; squared lengths are compared, so 2 m becomes 4.
        if (CameraCapture.IsWorldMenuOpen)
        {
            var characterPosition = WorldManager.localPlayerCharacter.rb.position;
            var playerPosition = new Vector2(characterPosition.x, characterPosition.z);
            // The first frame with the menu open records the start point; the flag is cleared
            // whenever the menu is closed.
            if (!hasPauseMenuPlayerOrigin)
            {
                pauseMenuPlayerOrigin = playerPosition;
                hasPauseMenuPlayerOrigin = true;
            }
            else if ((playerPosition - pauseMenuPlayerOrigin).sqrMagnitude
                     >= PauseMenuAutoCloseDistance
                       * PauseMenuAutoCloseDistance)
            {
                // Returning here skips layout for this frame; the next frame sees the updated
                // canvas list.
                hasPauseMenuPlayerOrigin = false;
                WorldMenuManager.instance.CloseMenu();
                return;
            }
        }
        else hasPauseMenuPlayerOrigin = false;
        var allCanvases = CameraCapture.Canvases;
        // Same canvases in the same order: layout from an earlier frame stays unchanged.
        if (CanvasListsMatch(menuCanvases, allCanvases)) return;
        // Computed against the old list before it is cleared: true when the lists differ only in
        // keyboard canvases.
        var keyboardOnlyChanged = menuCanvases.Count > 0
            && CanvasListsMatchWithoutKeyboard(menuCanvases, allCanvases);
        menuCanvases.Clear();
        // With no menus, pointers are hidden but kept for reuse.
        if (allCanvases.Count == 0)
        {
            if (pointersInitialized)
            {
                leftPointer.SetUnavailable();
                rightPointer.SetUnavailable();
            }
            return;
        }
        // Pointers are created lazily on the first menu, on the layer of the first canvas.
        if (!pointersInitialized)
        {
            var menuLayer = allCanvases[0].gameObject.layer;
            leftPointer.Initialize(rig, "BigWalkVR Left Pointer", menuLayer);
            rightPointer.Initialize(rig, "BigWalkVR Right Pointer", menuLayer);
            pointersInitialized = true;
        }
        // The head matrix is taken in tracking space and converted through the rig, like the
        // hands.
        var headPosition = rig.transform.TransformPoint(GetPosition(headMatrix));
        var headRotation = rig.transform.rotation * GetRotation(headMatrix);
        // Only yaw is used, so panels stay upright whatever the head's pitch or roll.
        var panelRotation = Quaternion.Euler(0f, headRotation.eulerAngles.y, 0f);
        // Pause menu 1.25 m ahead, other menus 1.5 m.
        var distance = CameraCapture.IsWorldMenuOpen ? PauseMenuDistance : MenuDistance;
        var panelPosition = headPosition + panelRotation * Vector3.forward * distance;
        // Every canvas is added to the tracked list so later comparisons match, but only root
        // canvases are repositioned; nested ones follow their parents.
        foreach (var menuCanvas in allCanvases)
        {
            menuCanvases.Add(menuCanvas);
            if (menuCanvas.transform.parent != null
                && menuCanvas.transform.parent.GetComponentInParent<Canvas>(true) != null) continue;
            var isKeyboard = VrKeyboard.IsCanvas(menuCanvas);
            // When only the keyboard changed, non-keyboard canvases keep their current placement.
            if (keyboardOnlyChanged && !isKeyboard) continue;
            menuCanvas.renderMode = RenderMode.WorldSpace;
            menuCanvas.worldCamera = pointerCamera;
            var rectTransform = new RectTransform(menuCanvas.transform.Pointer);
            // The scale sets the canvas width in metres: a 1920-unit canvas gets 1.2 / 1920 =
            // 0.000625, making it 1.2 m wide (keyboard 1.15 m).
            var uiWidth = isKeyboard ? 1.15f : 1.2f;
            // The keyboard is hung 0.72 m below the root canvas of the field being edited, with
            // that canvas's rotation.
            if (isKeyboard && keyboardOnlyChanged)
            {
                // Keep the shared fullscreen panel still; only the keyboard child moves.
                var sourceCanvas = keyboardField.GetComponentInParent<Canvas>(true).rootCanvas;
                rectTransform.localScale = Vector3.one * (uiWidth / rectTransform.rect.width);
                rectTransform.SetPositionAndRotation(
                    sourceCanvas.transform.position - Vector3.up * 0.72f,
                    sourceCanvas.transform.rotation);
            }
            else
            {
                // Keyboard canvases laid out with the rest of a menu go 0.72 m below the panel
                // centre.
                var keyboardYOffset = isKeyboard ? -0.72f : 0f;
                rectTransform.localScale = Vector3.one * (uiWidth / rectTransform.rect.width);
                rectTransform.SetPositionAndRotation(
                    panelPosition + Vector3.up * keyboardYOffset, panelRotation);
            }
        }
    }

    /// <summary>
    /// Order-sensitive, element-by-element comparison: the same canvases in a different order count
    /// as a change.
    /// </summary>
    private static bool CanvasListsMatch(System.Collections.Generic.IReadOnlyList<Canvas> first,
        System.Collections.Generic.IReadOnlyList<Canvas> second)
    {
        if (first.Count != second.Count) return false;
        for (var i = 0; i < first.Count; i++)
            if (first[i] != second[i]) return false;
        return true;
    }

    /// <summary>
    /// Compares the lists while skipping keyboard canvases in both, keeping order. Example: [A, K,
    /// B] against [A, B] is true; [A, B] against [B, A] is false.
    /// </summary>
    private static bool CanvasListsMatchWithoutKeyboard(
        System.Collections.Generic.IReadOnlyList<Canvas> first,
        System.Collections.Generic.IReadOnlyList<Canvas> second)
    {
        var firstIndex = 0;
        var secondIndex = 0;
        while (true)
        {
            while (firstIndex < first.Count && VrKeyboard.IsCanvas(first[firstIndex])) firstIndex++;
            while (secondIndex < second.Count && VrKeyboard.IsCanvas(second[secondIndex])) secondIndex++;
            // Once either side runs out, the lists only match if both have run out, so extra
            // non-keyboard canvases on either side make them differ.
            if (firstIndex == first.Count || secondIndex == second.Count)
                return firstIndex == first.Count && secondIndex == second.Count;
            if (first[firstIndex] != second[secondIndex]) return false;
            firstIndex++;
            secondIndex++;
        }
    }

    /// <summary>
    /// Translation is the fourth column of OpenVR's 3×4 row-major matrix; z is negated to go from
    /// OpenVR's right-handed space to Unity's left-handed one.
    /// </summary>
    internal static Vector3 GetPosition(HmdMatrix34 matrix)
        => new(matrix.M3, matrix.M7, -matrix.M11);

    /// <summary>
    /// Converts the rotation part of the matrix to a quaternion, then mirrors it to Unity's
    /// handedness.
    /// </summary>
    internal static Quaternion GetRotation(HmdMatrix34 matrix)
    {
        // Each component's magnitude comes from the matrix diagonal, clamped at zero against
        // rounding; identity gives (0, 0, 0, 1).
        var rotation = new Quaternion
        {
            w = Mathf.Sqrt(Mathf.Max(0f, 1f + matrix.M0 + matrix.M5 + matrix.M10)) / 2f,
            x = Mathf.Sqrt(Mathf.Max(0f, 1f + matrix.M0 - matrix.M5 - matrix.M10)) / 2f,
            y = Mathf.Sqrt(Mathf.Max(0f, 1f - matrix.M0 + matrix.M5 - matrix.M10)) / 2f,
            z = Mathf.Sqrt(Mathf.Max(0f, 1f - matrix.M0 - matrix.M5 + matrix.M10)) / 2f,
        };
        // The signs of x, y and z come from the off-diagonal differences, with w kept positive;
        // Mathf.Sign returns 1 for zero, so zero components stay zero.
        rotation.x *= Mathf.Sign(rotation.x * (matrix.M9 - matrix.M6));
        rotation.y *= Mathf.Sign(rotation.y * (matrix.M2 - matrix.M8));
        rotation.z *= Mathf.Sign(rotation.z * (matrix.M4 - matrix.M1));
        // Mirroring across z negates x and y, matching the z flip in GetPosition.
        return new Quaternion(-rotation.x, -rotation.y, rotation.z, rotation.w);
    }

    /// <summary>
    /// Saves the current skybox before swapping in the menu sky, so RestoreMenuSky can put it back.
    /// </summary>
    private void ActivateMenuSky()
    {
        previousSkybox = RenderSettings.skybox;
        RenderSettings.skybox = menuSkyMaterial;
        menuSkyActive = true;
    }

    /// <summary>
    /// Does nothing unless the menu sky is active, so repeated calls cannot overwrite the saved
    /// skybox with null.
    /// </summary>
    private void RestoreMenuSky()
    {
        if (!menuSkyActive) return;
        if (RenderSettings.skybox != menuSkyMaterial) previousSkybox = RenderSettings.skybox;
        RenderSettings.skybox = previousSkybox;
        previousSkybox = null;
        menuSkyActive = false;
    }

    /// <summary>
    /// Reverses CreateRig and resets every per-rig field to its initial value, so the next rig
    /// starts clean; it also runs from CreateRig before any rig exists.
    /// </summary>
    private void DestroyRig()
    {
        VrQualityPreset.ExitWorld();
        worldShaderInputs?.Release();
        worldShaderInputs = null;
        keyboard.Close();
        keyboardField = null;
        pendingKeyboardField = null;
        RestoreMenuSky();
        // A rig torn down during the black phase of the sky reset would otherwise leave both
        // cameras clearing to black.
        if (skyResetBlack && sourceCamera != null && xrCamera != null)
        {
            sourceCamera.clearFlags = CameraClearFlags.Skybox;
            xrCamera.clearFlags = CameraClearFlags.Skybox;
        }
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
            UnityEngine.Object.Destroy(rig);
        }
        rig = null;
        // Puts back the game camera's enabled state from when it was captured.
        if (sourceCamera != null) sourceCamera.enabled = sourceCameraWasEnabled;
        sourceCamera = null;
        xrCamera = null;
        xrCameraData = null;
        xrListenerMover = null;
        rendererPointer = IntPtr.Zero;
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
        xrCameraRenderCount = 0;
        skyResetStableRenderCount = -1;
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
