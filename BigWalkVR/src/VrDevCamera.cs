/*
 * Renders a second view of the VR scene into an offscreen texture and shows it on a small screen
 * in the headset and full-screen in the desktop window. Initialize builds the objects under the
 * rig: a root holding a capture camera and a preview quad, plus a separate orthographic desktop
 * camera that sees only a quad on a dedicated layer. Update, called each frame, reads the mode
 * from the settings menu and either activates or deactivates. When active, it places the root at a
 * controller or smooths it toward the head, matches the texture to the screen size, copies the
 * source camera's settings and fits the desktop quad. While active, the headset mirror blit is
 * switched off, and it is restored on deactivation.
 */
using System;
using UnityEngine;
using UnityEngine.XR;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace BigWalkVR;

internal sealed class VrDevCamera
{
    /// <summary>
    /// Both screen quads use this layer. The capture camera excludes it so it never films its own
    /// preview, and the desktop camera renders nothing else.
    /// </summary>
    internal const int PreviewLayer = 30;
    internal const int PreviewLayerMask = 1 << PreviewLayer;

    /// <summary>
    /// Handheld zoom limits, in degrees of vertical field of view.
    /// </summary>
    private const float MinimumFieldOfView = 15f;
    private const float MaximumFieldOfView = 90f;
    private const float ZoomDegreesPerSecond = 45f;
    private const float ZoomDeadzone = 0.5f;
    /// <summary>
    /// The stabilization and smoothing percentages scale these maximum time constants, so 50%
    /// stabilization gives 0.125 s.
    /// </summary>
    private const float MaximumStabilizationSeconds = 0.25f;
    private const float MaximumFirstPersonSmoothingSeconds = 0.2f;
    private const float FirstPersonChromaticAberration = 0.06f;

    private readonly XRDisplaySubsystem display;

    private GameObject cameraRoot;
    private GameObject preview;
    private GameObject desktopQuad;
    private Camera captureCamera;
    private Camera desktopCamera;
    private UniversalAdditionalCameraData captureCameraData;
    private RenderTexture viewTexture;
    private Material viewMaterial;
    /// <summary>
    /// activeMode is Off whenever active is false, so any mode chosen in the menu triggers
    /// Activate.
    /// </summary>
    private DevCameraMode activeMode;
    private TrackedControllerRole activeHand;
    /// <summary>
    /// When hasPose is false, the next pose update snaps to its target instead of smoothing toward
    /// it.
    /// </summary>
    private Vector3 stabilizedPosition;
    private Quaternion stabilizedRotation;
    private float fieldOfView = 60f;
    /// <summary>
    /// Holds the headset's mirror mode from before activation. mirrorModeChanged ensures it is
    /// captured once and restored once.
    /// </summary>
    private int previousMirrorMode;
    private bool mirrorModeChanged;
    private bool hasPose;
    private bool active;
    /// <summary>
    /// Needs viewTexture to exist; 1920x1080 gives about 1.778.
    /// </summary>
    private float ViewAspect => (float)viewTexture.width / viewTexture.height;

    internal VrDevCamera(XRDisplaySubsystem display)
    {
        this.display = display;
        // The managed delegate is cast to the Il2Cpp action type so the render pipeline can invoke
        // it for every camera.
        RenderPipelineManager.beginCameraRendering +=
            (Il2CppSystem.Action<ScriptableRenderContext, Camera>)
            new Action<ScriptableRenderContext, Camera>(OnBeginCameraRendering);
    }

    internal void Initialize(GameObject rig, bool world)
    {
        // Tears down earlier objects first, so Initialize can run again. New objects are created
        // only when world is true.
        Destroy();
        if (!world)
            return;

        CreateCaptureCamera(rig);
        CreatePreview();
        CreateDesktopOutput(rig);
    }

    internal void Update(
        Camera sourceCamera,
        Camera xrCamera,
        VrControllerState leftController,
        VrControllerState rightController,
        Transform rig,
        bool menuOpen)
    {
        DevCameraMode mode = VrSettingsMenu.CameraModeValue;
        if (mode == DevCameraMode.Off)
        {
            Deactivate();
            return;
        }

        TrackedControllerRole hand = VrSettingsMenu.CameraHandRole;
        // Runs on the first frame and on every mode change, which also resets the field of view
        // and the smoothing.
        if (!active || activeMode != mode)
            Activate(mode, hand, sourceCamera.fieldOfView);

        if (mode == DevCameraMode.Handheld)
        {
            // Switching hands clears the pose so the rotation snaps to the new controller instead
            // of slerping across.
            if (activeHand != hand)
            {
                activeHand = hand;
                hasPose = false;
            }

            VrControllerState controller = hand == TrackedControllerRole.LeftHand
                ? leftController
                : rightController;
            if (!controller.PoseIsValid)
            {
                // With no valid pose, the camera hides and returns before reconfiguring, so the
                // texture and capture settings keep their last values.
                cameraRoot.SetActive(false);
                return;
            }

            UpdateHandheldPose(controller, rig);
            // Zoom always reads the right stick, whichever hand holds the camera. Pushing up
            // lowers the field of view. At a full deadzoned value of 1, one second takes 60° down
            // to the 15° floor.
            if (!menuOpen && rightController.StateIsValid)
            {
                float zoom = VrLocomotion.ApplyAxisDeadzone(
                    rightController.Joystick.y,
                    ZoomDeadzone);
                fieldOfView = Mathf.Clamp(
                    fieldOfView - zoom * ZoomDegreesPerSecond * Time.unscaledDeltaTime,
                    MinimumFieldOfView,
                    MaximumFieldOfView);
            }

            // Overlay cameras do not inherit stack overrides from the XR camera.
            xrCamera.cullingMask |= PreviewLayerMask;
        }
        else
        {
            fieldOfView = VrSettingsMenu.FirstPersonFieldOfView;
            UpdateFirstPersonPose(xrCamera.transform);
        }

        // Order matters: the texture is resized first so the capture camera targets the current
        // texture, and the desktop quad then fits the new aspect.
        UpdateViewTexture();
        ConfigureCaptureCamera(sourceCamera);
        UpdateDesktopQuad();
    }

    internal bool IsCaptureCamera(Camera camera)
    {
        return camera == captureCamera;
    }

    internal void Reset()
    {
        Deactivate();
    }

    /// <summary>
    /// Deactivate runs first because it still uses cameraRoot and desktopCamera. GPU memory is
    /// released before the texture object is destroyed.
    /// </summary>
    internal void Destroy()
    {
        Deactivate();
        DestroyObject(cameraRoot);
        DestroyObject(desktopCamera == null ? null : desktopCamera.gameObject);

        if (viewTexture != null)
            viewTexture.Release();
        DestroyObject(viewTexture);
        DestroyObject(viewMaterial);

        // Clearing the references lets Initialize rebuild everything later.
        cameraRoot = null;
        preview = null;
        desktopQuad = null;
        captureCamera = null;
        desktopCamera = null;
        captureCameraData = null;
        viewTexture = null;
        viewMaterial = null;
    }

    private void Activate(
        DevCameraMode mode,
        TrackedControllerRole hand,
        float sourceFieldOfView)
    {
        active = true;
        activeMode = mode;
        activeHand = hand;
        // Handheld mode starts from the source camera's field of view, clamped, so a 100° source
        // starts at 90°.
        fieldOfView = mode == DevCameraMode.FirstPerson
            ? VrSettingsMenu.FirstPersonFieldOfView
            : Mathf.Clamp(sourceFieldOfView, MinimumFieldOfView, MaximumFieldOfView);
        hasPose = false;
        preview.SetActive(mode == DevCameraMode.Handheld);
        desktopCamera.gameObject.SetActive(true);

        // Saving only when nothing has been changed yet prevents an earlier None from being stored
        // as the original mode.
        if (!mirrorModeChanged) previousMirrorMode = display.GetPreferredMirrorBlitMode();
        display.SetPreferredMirrorBlitMode(XRMirrorViewBlitMode.None);
        mirrorModeChanged = true;
    }

    private void Deactivate()
    {
        // Does nothing when inactive, so Reset and Destroy can call it repeatedly.
        if (!active)
            return;

        cameraRoot.SetActive(false);
        desktopCamera.gameObject.SetActive(false);
        if (mirrorModeChanged)
            display.SetPreferredMirrorBlitMode(previousMirrorMode);
        mirrorModeChanged = false;

        hasPose = false;
        active = false;
        activeMode = DevCameraMode.Off;
    }

    /// <summary>
    /// The camera sits 12 cm above the controller in world space and 4 cm ahead along its facing.
    /// Only the rotation is smoothed; the position follows the controller directly.
    /// </summary>
    private void UpdateHandheldPose(VrControllerState controller, Transform rig)
    {
        Vector3 target = rig.TransformPoint(
            VrRenderer.GetPosition(controller.Pose.DeviceToAbsoluteTracking));
        Quaternion targetRotation = rig.rotation
            * VrRenderer.GetRotation(controller.Pose.DeviceToAbsoluteTracking);
        Vector3 position = target + Vector3.up * 0.12f
            + targetRotation * Vector3.forward * 0.04f;

        if (!hasPose)
        {
            stabilizedRotation = targetRotation;
            hasPose = true;
        }
        else
        {
            float seconds = VrSettingsMenu.CameraStabilizationPercent / 100f
                * MaximumStabilizationSeconds;
            // Frame-rate-independent exponential smoothing. At 0.25 s and 90 fps, blend = 1 −
            // exp(−0.0111/0.25) ≈ 0.043 per frame. At 0% the blend is 1, so the camera follows
            // exactly.
            float blend = seconds == 0f
                ? 1f
                : 1f - Mathf.Exp(-Time.unscaledDeltaTime / seconds);
            stabilizedRotation = Quaternion.Slerp(
                stabilizedRotation,
                targetRotation,
                blend);
        }

        cameraRoot.SetActive(true);
        cameraRoot.transform.SetPositionAndRotation(position, stabilizedRotation);
    }

    /// <summary>
    /// Copies the head's local pose into the camera root's local pose, smoothing both position and
    /// rotation.
    /// </summary>
    private void UpdateFirstPersonPose(Transform head)
    {
        if (!hasPose)
        {
            stabilizedPosition = head.localPosition;
            stabilizedRotation = head.localRotation;
            hasPose = true;
        }
        else
        {
            float seconds = VrSettingsMenu.FirstPersonSmoothingPercent / 100f
                * MaximumFirstPersonSmoothingSeconds;
            float blend = seconds == 0f
                ? 1f
                : 1f - Mathf.Exp(-Time.unscaledDeltaTime / seconds);
            stabilizedPosition = Vector3.Lerp(
                stabilizedPosition,
                head.localPosition,
                blend);
            stabilizedRotation = Quaternion.Slerp(
                stabilizedRotation,
                head.localRotation,
                blend);
        }

        cameraRoot.SetActive(true);
        cameraRoot.transform.SetLocalPositionAndRotation(
            stabilizedPosition,
            stabilizedRotation);
    }

    private void ConfigureCaptureCamera(Camera sourceCamera)
    {
        // CopyFrom also copies the transform and target, so both are reset afterwards and the
        // camera sits at the root's origin.
        captureCamera.CopyFrom(sourceCamera);
        captureCamera.transform.SetLocalPositionAndRotation(
            Vector3.zero,
            Quaternion.identity);
        captureCamera.targetTexture = viewTexture;
        captureCamera.cullingMask = sourceCamera.cullingMask & ~PreviewLayerMask;
        captureCamera.fieldOfView = fieldOfView;
        captureCamera.aspect = ViewAspect;
        captureCamera.nearClipPlane = 0.01f;
        // Recomputes the projection from the field of view, aspect and near plane just set,
        // discarding any matrix taken from the source.
        captureCamera.ResetProjectionMatrix();

        // Explicitly copy URP camera settings CopyFrom cannot see.
        UniversalAdditionalCameraData source = sourceCamera
            .GetComponent<UniversalAdditionalCameraData>();
        captureCameraData.renderPostProcessing = source.renderPostProcessing;
        captureCameraData.volumeLayerMask = source.volumeLayerMask;
        // Volumes are evaluated at the capture camera's own position, not the source camera's.
        captureCameraData.volumeTrigger = captureCamera.transform;
        captureCameraData.dithering = true;
        captureCameraData.stopNaN = source.stopNaN;
        captureCamera.enabled = true;
    }

    /// <summary>
    /// Called for every camera rendered. The override applies only to the capture camera in
    /// first-person mode.
    /// </summary>
    private void OnBeginCameraRendering(
        ScriptableRenderContext _,
        Camera camera)
    {
        if (camera != captureCamera
            || activeMode != DevCameraMode.FirstPerson)
        {
            return;
        }

        // Apply the configured first-person chromatic aberration to the
        // volume stack used by the capture camera.
        ChromaticAberration chromaticAberration = VolumeManager.instance.stack
            .GetComponent<ChromaticAberration>();
        chromaticAberration.active = true;
        chromaticAberration.intensity.Override(FirstPersonChromaticAberration);
    }

    private void CreateCaptureCamera(GameObject rig)
    {
        cameraRoot = new GameObject("BigWalkVR Dev Camera");
        cameraRoot.transform.SetParent(rig.transform, false);
        // Stays hidden until a pose update places it.
        cameraRoot.SetActive(false);

        GameObject captureRoot = new GameObject("BigWalkVR Dev Capture Camera");
        captureRoot.transform.SetParent(cameraRoot.transform, false);
        captureCamera = captureRoot.AddComponent<Camera>();
        // Render only once the camera has been configured.
        captureCamera.enabled = false;
        captureCameraData = captureRoot.AddComponent<UniversalAdditionalCameraData>();
        // Renders as an ordinary single-view camera into the texture rather than through the XR
        // path.
        captureCameraData.allowXRRendering = false;
        CameraExtensions.SetVolumeFrameworkUpdateMode(
            captureCamera,
            VolumeFrameworkUpdateMode.EveryFrame);

        CreateViewTexture();
        captureCamera.targetTexture = viewTexture;
    }

    private void CreateViewTexture()
    {
        // Screen-sized half-float HDR colour with a 24-bit depth and 8-bit stencil buffer.
        RenderTextureDescriptor descriptor = new RenderTextureDescriptor(
            Screen.width,
            Screen.height)
        {
            graphicsFormat = UnityEngine.Experimental.Rendering.GraphicsFormat
                .R16G16B16A16_SFloat,
            depthStencilFormat = UnityEngine.Experimental.Rendering.GraphicsFormat
                .D24_UNorm_S8_UInt,
            sRGB = false
        };
        viewTexture = new RenderTexture(descriptor)
        {
            name = "BigWalkVR Dev Camera View",
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        viewTexture.Create();
    }

    private void UpdateViewTexture()
    {
        // Rebuilds only when the window size changes. The target is detached before release, and
        // the material and preview scale then follow. At 1920x1080 the preview is 0.18 by about
        // 0.101.
        if (viewTexture.width == Screen.width && viewTexture.height == Screen.height)
            return;

        captureCamera.targetTexture = null;
        viewTexture.Release();
        DestroyObject(viewTexture);
        CreateViewTexture();
        captureCamera.targetTexture = viewTexture;
        viewMaterial.mainTexture = viewTexture;
        preview.transform.localScale = new Vector3(0.18f, 0.18f / ViewAspect, 1f);
    }

    private void CreatePreview()
    {
        // UI/Default draws the texture unlit.
        viewMaterial = new Material(Shader.Find("UI/Default"))
        {
            name = "BigWalkVR Dev Camera Screen",
            mainTexture = viewTexture
        };
        // Show the screen from both sides.
        viewMaterial.SetInt("_Cull", 0);

        preview = CreateScreenQuad("BigWalkVR Handheld Camera Preview", cameraRoot.transform);
        // Placed 2.5 cm behind the root on its local z axis.
        preview.transform.localPosition = new Vector3(0f, 0f, -0.025f);
        preview.transform.localScale = new Vector3(0.18f, 0.18f / ViewAspect, 1f);
        preview.SetActive(false);
    }

    private void CreateDesktopOutput(GameObject rig)
    {
        GameObject root = new GameObject("BigWalkVR Dev Camera Desktop Output");
        root.SetActive(false);
        root.transform.SetParent(rig.transform, false);
        // Placed far below the scene so the desktop camera's narrow clip range sees only its quad.
        root.transform.localPosition = new Vector3(0f, -10000f, 0f);
        desktopCamera = root.AddComponent<Camera>();
        desktopCamera.enabled = false;
        UniversalAdditionalCameraData data = root.AddComponent<UniversalAdditionalCameraData>();
        data.allowXRRendering = false;
        desktopCamera.clearFlags = CameraClearFlags.SolidColor;
        desktopCamera.backgroundColor = Color.black;
        desktopCamera.cullingMask = PreviewLayerMask;
        desktopCamera.orthographic = true;
        // A size of 0.5 makes the visible height exactly one unit. Depth 100 draws this camera
        // after lower-depth cameras, so the view covers the window.
        desktopCamera.orthographicSize = 0.5f;
        desktopCamera.nearClipPlane = 0.01f;
        desktopCamera.farClipPlane = 2f;
        desktopCamera.depth = 100f;
        desktopCamera.enabled = true;

        desktopQuad = CreateScreenQuad(
            "BigWalkVR Dev Camera Desktop Quad",
            root.transform);
        desktopQuad.transform.localPosition = Vector3.forward;
        // Left inactive until Activate enables it.
        root.SetActive(false);
    }

    private GameObject CreateScreenQuad(string name, Transform parent)
    {
        GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        quad.name = name;
        quad.layer = PreviewLayer;
        quad.transform.SetParent(parent, false);
        quad.GetComponent<MeshRenderer>().sharedMaterial = viewMaterial;
        // The quad needs only its renderer, so the primitive's collider is removed.
        DestroyObject(quad.GetComponent<Collider>());
        return quad;
    }

    /// <summary>
    /// Letterboxes the view inside the one-unit-high orthographic frame. With a 16:9 view on a 4:3
    /// screen (1.333 &lt; 1.778), the quad becomes 1.333 wide, the full frame width, and 0.75 high.
    /// </summary>
    private void UpdateDesktopQuad()
    {
        float screenAspect = (float)Screen.width / Screen.height;
        if (screenAspect >= ViewAspect)
            desktopQuad.transform.localScale = new Vector3(ViewAspect, 1f, 1f);
        else
            desktopQuad.transform.localScale = new Vector3(
                screenAspect,
                screenAspect / ViewAspect,
                1f);
    }

    private static void DestroyObject(UnityEngine.Object value)
    {
        // Unity's overloaded null check also skips objects that were already destroyed.
        if (value != null)
            UnityEngine.Object.Destroy(value);
    }
}
