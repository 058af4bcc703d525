/*
 * Drives three per-frame VR helpers. The first is a spectator camera that renders the game view
 * into a render texture, which is shown on a hand-held preview quad and on a desktop-only
 * orthographic camera. The second is a reload gate that stops a held flare timer from finishing
 * until Complete runs or the prop is picked up. The third turns each controller's offset from its
 * shoulder into wave and point network commands. VrDevCamera is built once, Initialize'd for each
 * rig, Update'd every frame and torn down by Destroy. VrFlareReload keeps static sets that its
 * Harmony patches share, and Reset clears them between sessions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using AudioSystem;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using BigWalkVR;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MA.Flora;
using Rewired;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.XR;

namespace BigWalkVR
{
	internal sealed class VrDevCamera
	{
		/// <summary>
		/// Layer given to both screen quads; the headset camera gains this bit in handheld mode and
		/// the capture camera loses it, so the capture never films its own preview.
		/// </summary>
		internal const int PreviewLayer = 30;

		/// <summary>
		/// Bit mask 1 &lt;&lt; 30, matching PreviewLayer.
		/// </summary>
		internal const int PreviewLayerMask = 1073741824;

		/// <summary>
		/// World position the desktop camera is moved to while identity capture runs; it is the
		/// same offset CreateDesktopOutput gives it locally under the rig.
		/// </summary>
		internal static readonly Vector3 IdentityDesktopPosition = new Vector3(0f, -10000f, 0f);

		internal const int IdentityControlLayer = 29;

		/// <summary>
		/// Bit mask 1 &lt;&lt; 29, matching IdentityControlLayer; identity capture renders only
		/// this layer.
		/// </summary>
		internal const int IdentityControlLayerMask = 536870912;

		/// <summary>
		/// Zoom is clamped to 15..90 degrees and moves at 45 degrees per second of full stick, and
		/// the smoothing time constants reach 0.25 s and 0.2 s at 100 percent.
		/// </summary>
		private const float MinimumFieldOfView = 15f;

		private const float MaximumFieldOfView = 90f;

		private const float ZoomDegreesPerSecond = 45f;

		private const float ZoomDeadzone = 0.5f;

		private const float MaximumStabilizationSeconds = 0.25f;

		private const float MaximumFirstPersonSmoothingSeconds = 0.2f;

		private const float FirstPersonChromaticAberration = 0.06f;

		/// <summary>
		/// Used only to save and restore the preferred mirror blit mode around activation.
		/// </summary>
		private readonly UnityEngine.XR.XRDisplaySubsystem display;

		/// <summary>
		/// Parent of the capture camera and the handheld preview; turning it off hides both and
		/// stops the capture camera.
		/// </summary>
		private UnityEngine.GameObject cameraRoot;

		private UnityEngine.GameObject preview;

		private UnityEngine.GameObject desktopQuad;

		private UnityEngine.Camera captureCamera;

		private UnityEngine.Camera desktopCamera;

		private UnityEngine.Rendering.Universal.UniversalAdditionalCameraData captureCameraData;

		private UnityEngine.RenderTexture viewTexture;

		private UnityEngine.Material viewMaterial;

		/// <summary>
		/// Current capture field of view in degrees; Activate overwrites the 60 default.
		/// </summary>
		private float fieldOfView = 60f;

		private DevCameraMode activeMode;

		private TrackedControllerRole activeHand;

		private Vector3 stabilizedPosition;

		private Quaternion stabilizedRotation;

		/// <summary>
		/// When false, the next pose update snaps to the target instead of smoothing toward it.
		/// </summary>
		private bool hasPose;

		private bool active;

		private int previousMirrorMode;

		private bool mirrorModeChanged;

		/// <summary>
		/// True while the identityCaptureRestore fields hold a snapshot that still has to be put
		/// back.
		/// </summary>
		private bool identityCaptureWasActive;

		private bool identityCaptureRestorePostProcessing;

		private bool identityCaptureRestoreDithering;

		private CameraClearFlags identityCaptureRestoreClearFlags;

		private Color identityCaptureRestoreBackgroundColor;

		private int identityCaptureRestoreCullingMask;

		private bool identityCaptureRestoreOrthographic;

		private float identityCaptureRestoreOrthographicSize;

		private float identityCaptureRestoreNearClipPlane;

		private float identityCaptureRestoreFarClipPlane;

		private float identityCaptureRestoreAspect;

		private Transform identityCaptureRestoreParent;

		private Transform identityCaptureRestoreDesktopParent;

		private Vector3 identityCaptureRestoreDesktopLocalPosition;

		private Quaternion identityCaptureRestoreDesktopLocalRotation;

		private Vector3 identityCaptureRestoreDesktopLocalScale;

		/// <summary>
		/// Width over height of the current view texture, so for example 1920x1080 gives about
		/// 1.78.
		/// </summary>
		private float ViewAspect => (float)viewTexture.width / viewTexture.height;

		internal VrDevCamera(UnityEngine.XR.XRDisplaySubsystem display)
		{
			this.display = display;
			// Hooks every URP camera render so the first-person capture can get its own chromatic
			// aberration.
			UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering += new System.Action<UnityEngine.Rendering.ScriptableRenderContext, UnityEngine.Camera>(OnBeginCameraRendering);
		}

		/// <summary>
		/// Destroy runs first so calling this again leaves no old objects behind. The order
		/// matters: CreatePreview needs viewTexture and cameraRoot from CreateCaptureCamera, and
		/// the desktop quad needs viewMaterial from CreatePreview.
		/// </summary>
		internal void Initialize(UnityEngine.GameObject rig, bool world)
		{
			Destroy();
			if (world)
			{
				CreateCaptureCamera(rig);
				CreatePreview();
				CreateDesktopOutput(rig);
			}
		}

		/// <summary>
		/// Per-frame entry: Off tears down, a mode change re-activates, then the pose is updated
		/// for the mode, followed by the texture size, the capture settings and the desktop
		/// letterbox, in that order.
		/// </summary>
		internal void Update(UnityEngine.Camera sourceCamera, UnityEngine.Camera xrCamera, VrControllerState leftController, VrControllerState rightController, UnityEngine.Transform rig, bool menuOpen)
		{
			DevCameraMode cameraModeValue = VrSettingsMenu.CameraModeValue;
			if (cameraModeValue == DevCameraMode.Off)
			{
				Deactivate();
				return;
			}
			TrackedControllerRole cameraHandRole = VrSettingsMenu.CameraHandRole;
			if (!active || activeMode != cameraModeValue)
			{
				Activate(cameraModeValue, cameraHandRole, sourceCamera.fieldOfView);
			}
			if (cameraModeValue == DevCameraMode.Handheld)
			{
				// Changing hands clears the pose, so the rotation snaps to the new controller
				// instead of sweeping across.
				if (activeHand != cameraHandRole)
				{
					activeHand = cameraHandRole;
					hasPose = false;
				}
				VrControllerState vrControllerState = ((cameraHandRole == TrackedControllerRole.LeftHand) ? leftController : rightController);
				// With no valid pose the root is hidden and the rest of the frame's setup is
				// skipped.
				if (!vrControllerState.PoseIsValid)
				{
					cameraRoot.SetActive(false);
					return;
				}
				UpdateHandheldPose(vrControllerState, rig);
				if (!menuOpen && rightController.StateIsValid)
				{
					// Pushing the right stick up narrows the field of view (zoom in). For example,
					// a full deflection at 90 fps removes 45/90 = 0.5 degrees per frame.
					float zoom = VrLocomotion.ApplyAxisDeadzone(rightController.Joystick.y, ZoomDeadzone);
					fieldOfView = Mathf.Clamp(fieldOfView - zoom * ZoomDegreesPerSecond * Time.unscaledDeltaTime, MinimumFieldOfView, MaximumFieldOfView);
				}
				// Lets the wearer see the preview quad in the headset.
				xrCamera.cullingMask |= PreviewLayerMask;
			}
			else
			{
				// First person takes the field of view from settings every frame, so stick zoom
				// does not apply here.
				fieldOfView = VrSettingsMenu.FirstPersonFieldOfView;
				UpdateFirstPersonPose(xrCamera.transform);
			}
			// The texture is resized before the capture is configured, so ViewAspect reflects the
			// current screen.
			UpdateViewTexture();
			ConfigureCaptureCamera(sourceCamera);
			UpdateDesktopQuad();
		}

		internal bool IsCaptureCamera(UnityEngine.Camera camera)
		{
			return camera == captureCamera;
		}

		/// <summary>
		/// Resets the field of view and the pose for the new mode. It also saves the mirror blit
		/// mode before overriding it, so Deactivate can put it back.
		/// </summary>
		private void Activate(DevCameraMode mode, TrackedControllerRole hand, float sourceFieldOfView)
		{
			active = true;
			activeMode = mode;
			activeHand = hand;
			fieldOfView = ((mode == DevCameraMode.FirstPerson) ? VrSettingsMenu.FirstPersonFieldOfView : Mathf.Clamp(sourceFieldOfView, MinimumFieldOfView, MaximumFieldOfView));
			hasPose = false;
			preview.SetActive(mode == DevCameraMode.Handheld);
			desktopCamera.gameObject.SetActive(true);
			if (!mirrorModeChanged) previousMirrorMode = display.GetPreferredMirrorBlitMode();
			display.SetPreferredMirrorBlitMode(-6);
			mirrorModeChanged = true;
		}

		/// <summary>
		/// Does nothing when already inactive. Otherwise it undoes identity capture first, while
		/// the cameras still exist, then hides everything and restores the mirror mode.
		/// </summary>
		private void Deactivate()
		{
			if (active)
			{
				RestoreIdentityCaptureSettings();
				cameraRoot.SetActive(false);
				desktopCamera.gameObject.SetActive(false);
				if (mirrorModeChanged)
				{
					display.SetPreferredMirrorBlitMode(previousMirrorMode);
				}
				mirrorModeChanged = false;
				hasPose = false;
				active = false;
				activeMode = DevCameraMode.Off;
			}
		}

		/// <summary>
		/// Position follows the controller exactly, offset 0.12 m up in world space and 0.04 m
		/// along the controller's forward; only rotation is smoothed.
		/// </summary>
		private void UpdateHandheldPose(VrControllerState controller, UnityEngine.Transform rig)
		{
			Vector3 position = rig.TransformPoint(VrRenderer.GetPosition(controller.Pose.DeviceToAbsoluteTracking));
			Quaternion rotation = rig.rotation * VrRenderer.GetRotation(controller.Pose.DeviceToAbsoluteTracking);
			Vector3 cameraPosition = position + Vector3.up * 0.12f + rotation * Vector3.forward * 0.04f;
			if (!hasPose)
			{
				stabilizedRotation = rotation;
				hasPose = true;
			}
			else
			{
				// Time constant = percent/100 x 0.25 s, blend = 1 - exp(-dt/tau), which does not
				// depend on frame rate. For example, 50% gives tau 0.125 s, and at dt 0.011 s the
				// blend is about 0.084. 0% uses a blend of 1 (no smoothing) and avoids dividing by
				// zero.
				float seconds = VrSettingsMenu.CameraStabilizationPercent / 100f * MaximumStabilizationSeconds;
				float blend = seconds == 0f ? 1f : 1f - Mathf.Exp(-Time.unscaledDeltaTime / seconds);
				stabilizedRotation = Quaternion.Slerp(stabilizedRotation, rotation, blend);
			}
			cameraRoot.SetActive(true);
			cameraRoot.transform.SetPositionAndRotation(cameraPosition, stabilizedRotation);
		}

		/// <summary>
		/// Copies the head's local pose onto the root's local pose under the rig, smoothing both
		/// position and rotation.
		/// </summary>
		private void UpdateFirstPersonPose(UnityEngine.Transform head)
		{
			if (!hasPose)
			{
				stabilizedPosition = head.localPosition;
				stabilizedRotation = head.localRotation;
				hasPose = true;
			}
			else
			{
				// Same exponential blend as the handheld mode, with tau = percent/100 x 0.2 s, so
				// 100% gives 0.2 s.
				float seconds = VrSettingsMenu.FirstPersonSmoothingPercent / 100f * MaximumFirstPersonSmoothingSeconds;
				float blend = seconds == 0f ? 1f : 1f - Mathf.Exp(-Time.unscaledDeltaTime / seconds);
				stabilizedPosition = Vector3.Lerp(stabilizedPosition, head.localPosition, blend);
				stabilizedRotation = Quaternion.Slerp(stabilizedRotation, head.localRotation, blend);
			}
			cameraRoot.SetActive(true);
			cameraRoot.transform.SetLocalPositionAndRotation(stabilizedPosition, stabilizedRotation);
		}

		/// <summary>
		/// CopyFrom is repeated every frame so the capture keeps tracking the game camera's
		/// settings. Every line after it overrides a copied value.
		/// </summary>
		private void ConfigureCaptureCamera(UnityEngine.Camera sourceCamera)
		{
			captureCamera.CopyFrom(sourceCamera);
			captureCamera.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
			captureCamera.targetTexture = viewTexture;
			// Removes the preview layer bit (~(1 << 30)) from the copied mask.
			captureCamera.cullingMask = sourceCamera.cullingMask & ~PreviewLayerMask;
			captureCamera.fieldOfView = fieldOfView;
			captureCamera.aspect = ViewAspect;
			captureCamera.nearClipPlane = 0.01f;
			captureCamera.ResetProjectionMatrix();
			UnityEngine.Rendering.Universal.UniversalAdditionalCameraData sourceCameraData = sourceCamera.GetComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
			bool identityCaptureActive = VrSettingsMenu.IdentityCaptureActive;
			// On the first frame of identity capture, the settings are snapshotted and both
			// cameras are unparented, so that they can be placed at absolute world poses.
			if (identityCaptureActive && !identityCaptureWasActive)
			{
				identityCaptureWasActive = true;
				identityCaptureRestorePostProcessing = sourceCameraData.renderPostProcessing;
				// The restore value for dithering is fixed at true rather than read from the
				// camera.
				identityCaptureRestoreDithering = true;
				identityCaptureRestoreClearFlags = captureCamera.clearFlags;
				identityCaptureRestoreBackgroundColor = captureCamera.backgroundColor;
				identityCaptureRestoreCullingMask = captureCamera.cullingMask;
				identityCaptureRestoreOrthographic = captureCamera.orthographic;
				identityCaptureRestoreOrthographicSize = captureCamera.orthographicSize;
				identityCaptureRestoreNearClipPlane = captureCamera.nearClipPlane;
				identityCaptureRestoreFarClipPlane = captureCamera.farClipPlane;
				identityCaptureRestoreAspect = captureCamera.aspect;
				identityCaptureRestoreParent = captureCamera.transform.parent;
				captureCamera.transform.SetParent(null, false);
				identityCaptureRestoreDesktopParent = desktopCamera.transform.parent;
				identityCaptureRestoreDesktopLocalPosition = desktopCamera.transform.localPosition;
				identityCaptureRestoreDesktopLocalRotation = desktopCamera.transform.localRotation;
				identityCaptureRestoreDesktopLocalScale = desktopCamera.transform.localScale;
				desktopCamera.transform.SetParent(null, false);
			}
			// Identity capture renders only layer 29 with an orthographic view 2 units tall from
			// the world origin over a fixed solid background. The desktop camera is moved to its
			// fixed world spot.
			if (identityCaptureActive)
			{
				captureCamera.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
				captureCamera.clearFlags = CameraClearFlags.SolidColor;
				captureCamera.backgroundColor = new Color(0.0625f, 0.125f, 0.1875f, 1f);
				captureCamera.cullingMask = IdentityControlLayerMask;
				captureCamera.orthographic = true;
				captureCamera.orthographicSize = 1f;
				captureCamera.nearClipPlane = 0.1f;
				captureCamera.farClipPlane = 10f;
				captureCamera.aspect = ViewAspect;
				captureCamera.ResetProjectionMatrix();
				desktopCamera.transform.SetPositionAndRotation(IdentityDesktopPosition, Quaternion.identity);
				desktopCamera.transform.localScale = Vector3.one;
			}
			// Post-processing follows the game camera except during identity capture. The volume
			// trigger is the capture transform, so volumes blend at the capture camera's position.
			captureCameraData.renderPostProcessing = !identityCaptureActive && sourceCameraData.renderPostProcessing;
			captureCameraData.volumeLayerMask = sourceCameraData.volumeLayerMask;
			captureCameraData.volumeTrigger = captureCamera.transform;
			captureCameraData.dithering = !identityCaptureActive;
			captureCameraData.stopNaN = sourceCameraData.stopNaN;
			captureCamera.enabled = true;
			// Runs on every normal frame but does nothing unless a snapshot is pending.
			if (!identityCaptureActive)
			{
				RestoreIdentityCaptureSettings();
			}
		}

		/// <summary>
		/// Only the capture camera, in first person and outside identity capture, gets chromatic
		/// aberration, set to 0.06 on the shared volume stack just before it renders.
		/// </summary>
		private void OnBeginCameraRendering(UnityEngine.Rendering.ScriptableRenderContext _, UnityEngine.Camera camera)
		{
			if (camera == captureCamera && activeMode == DevCameraMode.FirstPerson && !VrSettingsMenu.IdentityCaptureActive)
			{
				UnityEngine.Rendering.Universal.ChromaticAberration chromaticAberration = UnityEngine.Rendering.VolumeManager.instance.stack.GetComponent<UnityEngine.Rendering.Universal.ChromaticAberration>();
				chromaticAberration.active = true;
				chromaticAberration.intensity.Override(FirstPersonChromaticAberration);
			}
		}

		/// <summary>
		/// The capture camera starts disabled and has XR rendering turned off, so it renders a
		/// single flat view into viewTexture. Its volume framework updates every frame because it
		/// moves.
		/// </summary>
		private void CreateCaptureCamera(UnityEngine.GameObject rig)
		{
			cameraRoot = new UnityEngine.GameObject("BigWalkVR Dev Camera");
			cameraRoot.transform.SetParent(rig.transform, false);
			cameraRoot.SetActive(false);
			UnityEngine.GameObject gameObject = new UnityEngine.GameObject("BigWalkVR Dev Capture Camera");
			gameObject.transform.SetParent(cameraRoot.transform, false);
			captureCamera = gameObject.AddComponent<UnityEngine.Camera>();
			captureCamera.enabled = false;
			captureCameraData = gameObject.AddComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
			captureCameraData.allowXRRendering = false;
			UnityEngine.Rendering.Universal.CameraExtensions.SetVolumeFrameworkUpdateMode(captureCamera, UnityEngine.Rendering.Universal.VolumeFrameworkUpdateMode.EveryFrame);
			CreateViewTexture();
			captureCamera.targetTexture = viewTexture;
		}

		/// <summary>
		/// Screen-sized half-float HDR target with 24-bit depth and stencil, with sRGB off.
		/// </summary>
		private void CreateViewTexture()
		{
			RenderTextureDescriptor desc = new RenderTextureDescriptor(Screen.width, Screen.height)
			{
				graphicsFormat = UnityEngine.Experimental.Rendering.GraphicsFormat.R16G16B16A16_SFloat,
				depthStencilFormat = UnityEngine.Experimental.Rendering.GraphicsFormat.D24_UNorm_S8_UInt,
				sRGB = false
			};
			RenderTexture renderTexture = new RenderTexture(desc);
			renderTexture.name = "BigWalkVR Dev Camera View";
			renderTexture.filterMode = UnityEngine.FilterMode.Bilinear;
			renderTexture.wrapMode = UnityEngine.TextureWrapMode.Clamp;
			viewTexture = renderTexture;
			viewTexture.Create();
		}

		/// <summary>
		/// When the window size changes, the texture is detached, released and rebuilt. Then the
		/// camera target and the shared material are re-pointed and the preview is re-scaled. For
		/// example, at 1920x1080 the preview becomes 0.18 m by about 0.101 m.
		/// </summary>
		private void UpdateViewTexture()
		{
			if (viewTexture.width != Screen.width || viewTexture.height != Screen.height)
			{
				captureCamera.targetTexture = null;
				viewTexture.Release();
				DestroyObject(viewTexture);
				CreateViewTexture();
				captureCamera.targetTexture = viewTexture;
				viewMaterial.mainTexture = (Texture)viewTexture;
				preview.transform.localScale = new Vector3(0.18f, 0.18f / ViewAspect, 1f);
			}
		}

		/// <summary>
		/// _Cull 0 turns off face culling, so the preview is visible from both sides. It sits 0.025
		/// m along the root's local back axis.
		/// </summary>
		private void CreatePreview()
		{
			viewMaterial = new UnityEngine.Material(UnityEngine.Shader.Find("UI/Default"))
			{
				name = "BigWalkVR Dev Camera Screen",
				mainTexture = (Texture)viewTexture
			};
			viewMaterial.SetInt("_Cull", 0);
			preview = CreateScreenQuad("BigWalkVR Handheld Camera Preview", cameraRoot.transform);
			preview.transform.localPosition = new Vector3(0f, 0f, -0.025f);
			preview.transform.localScale = new Vector3(0.18f, 0.18f / ViewAspect, 1f);
			preview.SetActive(false);
		}

		/// <summary>
		/// Orthographic size 0.5 gives a view one unit tall. The quad one unit ahead lies between
		/// the 0.01 and 2 clip planes, and depth 100 draws it after the other cameras. Culling only
		/// the preview layer means the camera sees only screen quads. The object stays inactive
		/// until Activate.
		/// </summary>
		private void CreateDesktopOutput(UnityEngine.GameObject rig)
		{
			UnityEngine.GameObject gameObject = new UnityEngine.GameObject("BigWalkVR Dev Camera Desktop Output");
			gameObject.SetActive(false);
			gameObject.transform.SetParent(rig.transform, false);
			gameObject.transform.localPosition = new Vector3(0f, -10000f, 0f);
			desktopCamera = gameObject.AddComponent<UnityEngine.Camera>();
			desktopCamera.enabled = false;
			gameObject.AddComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>().allowXRRendering = false;
			desktopCamera.clearFlags = CameraClearFlags.SolidColor;
			desktopCamera.backgroundColor = Color.black;
			desktopCamera.cullingMask = PreviewLayerMask;
			desktopCamera.orthographic = true;
			desktopCamera.orthographicSize = 0.5f;
			desktopCamera.nearClipPlane = 0.01f;
			desktopCamera.farClipPlane = 2f;
			desktopCamera.depth = 100f;
			desktopCamera.enabled = true;
			desktopQuad = CreateScreenQuad("BigWalkVR Dev Camera Desktop Quad", gameObject.transform);
			desktopQuad.transform.localPosition = Vector3.forward;
			gameObject.SetActive(false);
		}

		/// <summary>
		/// Both quads share viewMaterial, so swapping its texture updates them together; the
		/// collider is removed so the quads take no part in physics.
		/// </summary>
		private UnityEngine.GameObject CreateScreenQuad(string name, UnityEngine.Transform parent)
		{
			UnityEngine.GameObject gameObject = UnityEngine.GameObject.CreatePrimitive(UnityEngine.PrimitiveType.Quad);
			gameObject.name = name;
			gameObject.layer = PreviewLayer;
			gameObject.transform.SetParent(parent, false);
			gameObject.GetComponent<MeshRenderer>().sharedMaterial = viewMaterial;
			DestroyObject(gameObject.GetComponent<Collider>());
			return gameObject;
		}

		/// <summary>
		/// Letterboxes the view in the desktop camera's one-unit-tall frame. If the screen is at
		/// least as wide as the view, the quad fills the height. Otherwise it fills the width: for
		/// example, a screen aspect of 1.25 with a view of 1.78 gives a 1.25 x 0.70 quad with bars
		/// above and below.
		/// </summary>
		private void UpdateDesktopQuad()
		{
			float screenAspect = (float)Screen.width / Screen.height;
			if (screenAspect >= ViewAspect)
			{
				desktopQuad.transform.localScale = new Vector3(ViewAspect, 1f, 1f);
			}
			else
			{
				desktopQuad.transform.localScale = new Vector3(screenAspect, screenAspect / ViewAspect, 1f);
			}
		}

		/// <summary>
		/// Puts back only what the snapshot holds, and only when it exists and the camera data is
		/// still alive. The parent fields are cleared afterwards so the transforms are no longer
		/// held.
		/// </summary>
		private void RestoreIdentityCaptureSettings()
		{
			if (identityCaptureWasActive && captureCameraData != null)
			{
				captureCameraData.renderPostProcessing = identityCaptureRestorePostProcessing;
				captureCameraData.dithering = identityCaptureRestoreDithering;
				captureCamera.transform.SetParent(identityCaptureRestoreParent, false);
				identityCaptureRestoreParent = null;
				captureCamera.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
				captureCamera.clearFlags = identityCaptureRestoreClearFlags;
				captureCamera.backgroundColor = identityCaptureRestoreBackgroundColor;
				captureCamera.cullingMask = identityCaptureRestoreCullingMask;
				captureCamera.orthographic = identityCaptureRestoreOrthographic;
				captureCamera.orthographicSize = identityCaptureRestoreOrthographicSize;
				captureCamera.nearClipPlane = identityCaptureRestoreNearClipPlane;
				captureCamera.farClipPlane = identityCaptureRestoreFarClipPlane;
				captureCamera.aspect = identityCaptureRestoreAspect;
				captureCamera.ResetProjectionMatrix();
				desktopCamera.transform.SetParent(identityCaptureRestoreDesktopParent, false);
				desktopCamera.transform.SetLocalPositionAndRotation(identityCaptureRestoreDesktopLocalPosition, identityCaptureRestoreDesktopLocalRotation);
				desktopCamera.transform.localScale = identityCaptureRestoreDesktopLocalScale;
				identityCaptureRestoreDesktopParent = null;
				identityCaptureWasActive = false;
				VrLog.Info($"Identity control dev camera settings restored: postProcessing={captureCameraData.renderPostProcessing}, dithering={captureCameraData.dithering}, cullingMask={captureCamera.cullingMask}, orthographic={captureCamera.orthographic}, desktopParentRestored={desktopCamera.transform.parent != null}");
			}
		}

		/// <summary>
		/// Only deactivates; the created objects stay for the next activation.
		/// </summary>
		internal void Reset()
		{
			Deactivate();
		}

		/// <summary>
		/// Deactivates first so the mirror mode and the identity settings are restored while the
		/// objects still exist. The texture is released before it is destroyed, and every field is
		/// nulled so a second Destroy finds nothing to destroy.
		/// </summary>
		internal void Destroy()
		{
			Deactivate();
			DestroyObject(cameraRoot);
			DestroyObject((desktopCamera == null) ? null : desktopCamera.gameObject);
			if (viewTexture != null)
			{
				viewTexture.Release();
			}
			DestroyObject(viewTexture);
			DestroyObject(viewMaterial);
			cameraRoot = null;
			preview = null;
			desktopQuad = null;
			captureCamera = null;
			desktopCamera = null;
			captureCameraData = null;
			viewTexture = null;
			viewMaterial = null;
		}

		/// <summary>
		/// Unity's overloaded null check also skips objects that are already destroyed.
		/// </summary>
		private static void DestroyObject(UnityEngine.Object value)
		{
			if (value != null)
			{
				UnityEngine.Object.Destroy(value);
			}
		}
	}
	internal static class VrFlareReload
	{
		/// <summary>
		/// Timers that were pecked while held and still had time left; only these are gated.
		/// </summary>
		private static readonly HashSet<PeckEffectTimer> reloadTimers = new HashSet<PeckEffectTimer>();

		/// <summary>
		/// Tracked timers that have expired and whose update is being held back.
		/// </summary>
		private static readonly HashSet<PeckEffectTimer> waitingTimers = new HashSet<PeckEffectTimer>();

		/// <summary>
		/// Set from outside to the timer of the prop in hand; only that timer is tracked or
		/// blocked.
		/// </summary>
		private static PeckEffectTimer heldTimer;

		/// <summary>
		/// Set during Complete so the prefix lets that one forced update through.
		/// </summary>
		private static PeckEffectTimer completingTimer;

		/// <summary>
		/// Adds a postfix to Peck, a prefix to OccasionalUpdate and a postfix to PickUp(Prop,
		/// bool).
		/// </summary>
		internal static void Install(Harmony harmony)
		{
			harmony.Patch(AccessTools.Method(typeof(PeckEffectTimer), "Peck"), null, new HarmonyMethod(typeof(VrFlareReload), "TrackPeckedTimer"), null, null, null);
			harmony.Patch(AccessTools.Method(typeof(PeckEffectTimer), "OccasionalUpdate"), new HarmonyMethod(typeof(VrFlareReload), "WaitForFlick"), null, null, null, null);
			harmony.Patch(AccessTools.Method(typeof(PlayerHands), "PickUp", new Type[2]
			{
				typeof(Prop),
				typeof(bool)
			}), null, new HarmonyMethod(typeof(VrFlareReload), "CompleteOnPickup"), null, null, null);
		}

		internal static void SetHeldTimer(PeckEffectTimer timer)
		{
			heldTimer = timer;
		}

		internal static bool IsWaiting(PeckEffectTimer timer)
		{
			return waitingTimers.Contains(timer);
		}

		/// <summary>
		/// Runs the timer's own update once with the gate open. The finally block clears tracking
		/// even if that update throws.
		/// </summary>
		internal static void Complete(PeckEffectTimer timer)
		{
			completingTimer = timer;
			try
			{
				timer.OccasionalUpdate();
			}
			finally
			{
				completingTimer = null;
				reloadTimers.Remove(timer);
				waitingTimers.Remove(timer);
			}
		}

		internal static void Reset()
		{
			heldTimer = null;
			completingTimer = null;
			reloadTimers.Clear();
			waitingTimers.Clear();
		}

		/// <summary>
		/// Tracks only the held timer, and only while it has time remaining; pecking again also
		/// ends any earlier wait.
		/// </summary>
		private static void TrackPeckedTimer(PeckEffectTimer __instance)
		{
			if (__instance == heldTimer && !(__instance.GetTimeRemaining() <= 0f))
			{
				reloadTimers.Add(__instance);
				waitingTimers.Remove(__instance);
			}
		}

		/// <summary>
		/// Returning true runs the original update and false skips it. Untracked timers, timers
		/// still counting down and the timer being completed pass through.
		/// </summary>
		private static bool WaitForFlick(PeckEffectTimer __instance)
		{
			if (__instance == completingTimer || !reloadTimers.Contains(__instance) || __instance.GetTimeRemaining() > 0f)
			{
				return true;
			}
			// An expired timer that is no longer held is released and finishes normally.
			if (__instance != heldTimer)
			{
				reloadTimers.Remove(__instance);
				waitingTimers.Remove(__instance);
				return true;
			}
			waitingTimers.Add(__instance);
			return false;
		}

		/// <summary>
		/// On pickup, a tracked timer on the prop that has expired is finished at once. A prop
		/// without a timer yields null, which the set does not contain.
		/// </summary>
		private static void CompleteOnPickup(Prop prop)
		{
			PeckEffectTimer timer = prop.GetComponentInChildren<PeckEffectTimer>(true);
			if (reloadTimers.Contains(timer) && !(timer.GetTimeRemaining() > 0f))
			{
				Complete(timer);
			}
		}
	}
	internal sealed class VrGestureNetworking
	{
		/// <summary>
		/// Unknown (0) means nothing has been sent yet; Neutral means no gesture.
		/// </summary>
		internal enum GestureState
		{
			Unknown,
			Neutral,
			Forward,
			Outward,
			Up
		}

		/// <summary>
		/// Up needs 0.25 m to enter while the others need 0.35 m. The 0.05 m hysteresis lets the
		/// current gesture hold slightly below its threshold.
		/// </summary>
		private const float GestureEnterDistance = 0.25f;

		private const float HorizontalGestureEnterDistance = 0.35f;

		private const float GestureHysteresis = 0.05f;

		private GestureState leftState;

		private GestureState rightState;

		/// <summary>
		/// The shoulder is the start of each arm's limb spline. Side is -1 for the left arm, so
		/// outward reach is positive on both arms.
		/// </summary>
		internal void Update(PlayerCharacter player, VrControllerState leftController, VrControllerState rightController, Transform rig, TrackedControllerRole? holdingHand)
		{
			GestureState newLeftState = GetState(leftController, rig, player.arms.leftArmLimbSpline.startTransform.position, leftState, holdingHand == TrackedControllerRole.LeftHand, -1f);
			GestureState newRightState = GetState(rightController, rig, player.arms.rightArmLimbSpline.startTransform.position, rightState, holdingHand == TrackedControllerRole.RightHand, 1f);
			SetLeftState(player.playerNetworking, newLeftState);
			SetRightState(player.playerNetworking, newRightState);
		}

		internal void Reset()
		{
			leftState = GestureState.Unknown;
			rightState = GestureState.Unknown;
		}

		/// <summary>
		/// Works in rig space from the shoulder: it picks the largest of forward, outward and up,
		/// and enters that gesture only if the value reaches its threshold. For example, a
		/// left-hand offset of (x -0.4, y 0.1, z 0.2) gives outward 0.4 &gt;= 0.35, so the result
		/// is Outward.
		/// </summary>
		private static GestureState GetState(VrControllerState controller, Transform rig, Vector3 shoulderPosition, GestureState previousState, bool isHoldingProp, float side)
		{
			if (!controller.PoseIsValid)
			{
				return GestureState.Neutral;
			}
			// Holding a prop reports Up, which sends wave on and point off.
			if (isHoldingProp)
			{
				return GestureState.Up;
			}
			Vector3 position = rig.TransformPoint(VrRenderer.GetPosition(controller.Pose.DeviceToAbsoluteTracking));
			Vector3 localOffset = rig.InverseTransformDirection(position - shoulderPosition);
			float forwardDistance = localOffset.z;
			float outwardDistance = localOffset.x * side;
			float upwardDistance = localOffset.y;
			GestureState bestState = GestureState.Forward;
			float bestDistance = forwardDistance;
			if (outwardDistance > bestDistance)
			{
				bestState = GestureState.Outward;
				bestDistance = outwardDistance;
			}
			if (upwardDistance > bestDistance)
			{
				bestState = GestureState.Up;
				bestDistance = upwardDistance;
			}
			float enterDistance = GetEnterDistance(bestState);
			bool enterGesture = bestDistance >= enterDistance;
			// Keeps the previous gesture while its own score stays within 0.05 of its threshold,
			// unless a new gesture has entered and beats it by more than 0.05. For example, with
			// Forward at 0.32 and outward at 0.36, 0.32 + 0.05 >= 0.36 keeps Forward.
			if (previousState != GestureState.Unknown && previousState != GestureState.Neutral)
			{
				float score = GetScore(previousState, forwardDistance, outwardDistance, upwardDistance);
				if (score >= GetEnterDistance(previousState) - GestureHysteresis && (!enterGesture || score + GestureHysteresis >= bestDistance))
				{
					return previousState;
				}
			}
			if (!enterGesture)
			{
				return GestureState.Neutral;
			}
			return bestState;
		}

		private static float GetEnterDistance(GestureState state)
		{
			if (state != GestureState.Up)
			{
				return HorizontalGestureEnterDistance;
			}
			return GestureEnterDistance;
		}

		/// <summary>
		/// Returns the offset component that the given gesture is judged on; Unknown and Neutral
		/// fall through to up.
		/// </summary>
		private static float GetScore(GestureState state, float forward, float outward, float up)
		{
			if (state == GestureState.Forward)
			{
				return forward;
			}
			if (state != GestureState.Outward)
			{
				return up;
			}
			return outward;
		}

		/// <summary>
		/// Only changes are sent, and SetState needs the old value, so the field is updated after
		/// the call.
		/// </summary>
		private void SetLeftState(PlayerNetworking networking, GestureState state)
		{
			if (state != leftState)
			{
				SetState(state, leftState, networking.CmdSetGestureLeftWave, networking.CmdSetGestureLeftPoint);
				leftState = state;
			}
		}

		private void SetRightState(PlayerNetworking networking, GestureState state)
		{
			if (state != rightState)
			{
				SetState(state, rightState, networking.CmdSetGestureRightWave, networking.CmdSetGestureRightPoint);
				rightState = state;
			}
		}

		/// <summary>
		/// Up maps to wave, Forward to point and Outward to both. A flag is sent only when it
		/// changes, except after Unknown, when both are sent to set the remote state. For example,
		/// Forward to Outward sends only wave true.
		/// </summary>
		private static void SetState(GestureState state, GestureState previousState, Action<bool> setWave, Action<bool> setPoint)
		{
			bool wave = state == GestureState.Up || state == GestureState.Outward;
			bool point = state == GestureState.Forward || state == GestureState.Outward;
			bool previousWave = previousState == GestureState.Up || previousState == GestureState.Outward;
			bool previousPoint = previousState == GestureState.Forward || previousState == GestureState.Outward;
			if (previousState == GestureState.Unknown || wave != previousWave)
			{
				setWave?.Invoke(wave);
			}
			if (previousState == GestureState.Unknown || point != previousPoint)
			{
				setPoint?.Invoke(point);
			}
		}
	}
}
