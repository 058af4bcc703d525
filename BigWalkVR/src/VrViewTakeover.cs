/*
 * Replaces the game's binocular and telescope screen masks with a VR overlay. A hidden camera
 * renders the scene from the optic into a render texture, which is drawn on one or two circular
 * lens meshes floating in front of the headset, while a black sphere parented to the head covers
 * everything else. Handheld binoculars switch on when the held prop's renderers come within a few
 * centimetres of the head, and they follow a smoothed crosshair rotation. Fixed telescopes are
 * entered through a Harmony postfix and aim from a captured position with stick-driven look
 * offsets. Initialize must run before Update, and Destroy releases every created object.
 */
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace BigWalkVR;

internal sealed class VrViewTakeover
{
	/// <summary>
	/// Overlay objects live on layer 31; int.MinValue is the single bit 31, so the mask selects
	/// exactly that layer.
	/// </summary>
	internal const int OverlayLayer = 31;
	internal const int OverlayLayerMask = int.MinValue;

	private const int TextureWidth = 1536;
	private const int TextureHeight = 768;
	private const int CircleSegments = 64;
	private const float ViewAspect = 2f;
	/// <summary>
	/// Entering needs 0.04 units and leaving needs more than 0.1, so this hysteresis keeps a prop
	/// held near the threshold from flickering on and off.
	/// </summary>
	private const float EnterProximity = .04f;
	private const float ExitProximity = .1f;
	/// <summary>
	/// Time constant of the exponential aim smoothing that Update applies in binocular mode.
	/// </summary>
	private const float StabilizationSeconds = .09f;
	private const float OverlayDistance = 5f;
	private const float MinimumViewFieldOfView = 5f;
	/// <summary>
	/// Look speed at full stick deflection in fixed view, scaled by the frame time.
	/// </summary>
	private const float TelescopeLookDegreesPerSecond = 10f;

	private GameObject overlayRoot;
	private GameObject blackoutSphere;
	private Camera viewCamera;
	private RenderTexture viewTexture;
	private Mesh leftLensMesh;
	private Mesh rightLensMesh;
	private Material blackMaterial;
	private Material viewMaterial;
	private Shader lensShader;

	private Prop trackedProp;
	private PeckEffectTelescope telescope;
	private Transform aimTransform;
	private Renderer[] hiddenRenderers;
	private bool[] hiddenRendererStates;
	private bool active;
	private PlayerHead audioHead;
	private Quaternion smoothedAimRotation;
	private float zoomLevel;
	private float lastOverlayFieldOfView;
	private float lastOverlayAspect;

	private bool fixedView;
	private bool fixedViewPoseCaptured;
	private Vector3 fixedViewPosition;
	private Quaternion fixedViewRotation;
	private Vector2 fixedViewLookOffset;
	private float fixedViewYaw;
	private float fixedViewPitch;
	private float fixedViewRange;
	private bool telescopeTriggerArmed;
	/// <summary>
	/// Lets the static Harmony postfix reach the live takeover. It is set only by Initialize in a
	/// world scene and cleared by Destroy.
	/// </summary>
	private static VrViewTakeover instance;
	internal bool FixedViewActive => fixedView;

	/// <summary>
	/// When binoculars are held, the AllowHeldUse prefix returns false and Harmony skips the game's
	/// held-use actions. The game's own optical masks are always skipped.
	/// </summary>
	internal static void Install(Harmony harmony)
	{
		HarmonyMethod blockBinocularUse = new(typeof(VrViewTakeover), nameof(AllowHeldUse));
		harmony.Patch(AccessTools.Method(typeof(PlayerActions), "ActionUseHeldSwitch"), prefix: blockBinocularUse);
		harmony.Patch(AccessTools.Method(typeof(PlayerActions), "ActionUseHeldUpSwitch"), prefix: blockBinocularUse);
		harmony.Patch(AccessTools.Method(typeof(PeckEffectTelescope), nameof(PeckEffectTelescope.SetActiveFor)),
			postfix: new HarmonyMethod(typeof(VrViewTakeover), nameof(OnTelescopeActiveChanged)));
		HarmonyMethod hideOpticalMask = new(typeof(VrViewTakeover), nameof(HideGameOpticalMask));
		harmony.Patch(AccessTools.Method(typeof(WorldMenuManager), nameof(WorldMenuManager.SetBinocularsMask)), prefix: hideOpticalMask);
		harmony.Patch(AccessTools.Method(typeof(WorldMenuManager), nameof(WorldMenuManager.SetTelescopeMask)), prefix: hideOpticalMask);
	}

	/// <summary>
	/// Searches inactive children too, and only returns an effect whose mask type is Binocular.
	/// </summary>
	internal static PeckEffectTelescope GetBinocularEffect(Prop prop)
	{
		if (prop == null)
			return null;
		PeckEffectTelescope effect = prop.GetComponentInChildren<PeckEffectTelescope>(true);
		return effect && effect.maskType == PeckEffectTelescope.MaskType.Binocular ? effect : null;
	}

	/// <summary>
	/// Destroy runs first, so calling this again does not leave the previous camera and meshes
	/// behind. Non-world scenes create nothing and leave no instance.
	/// </summary>
	internal void Initialize(GameObject rig, Camera xrCamera, bool world)
	{
		Destroy();
		if (!world) return;
		instance = this;
		CreateViewCamera(rig);
		CreateOverlay(xrCamera);
	}

	/// <summary>
	/// Returns true only on the frame a trigger press asks the game to exit a fixed telescope pose.
	/// </summary>
	internal bool Update(Prop heldProp, Vector3 headPosition, Camera sourceCamera, Camera xrCamera, Vector2 telescopeLookInput, bool triggerPressed)
	{
		if (fixedView)
		{
			// The trigger must be seen released before a press counts, so a press that is still
			// held when the fixed view starts is ignored.
			if (!telescopeTriggerArmed) telescopeTriggerArmed = !triggerPressed;
			else if (triggerPressed)
			{
				telescopeTriggerArmed = false;
				WorldManager.localPlayerCharacter.actions.ActionExitPose();
				return true;
			}
			// The position is taken once from the source camera and then held, so head motion does
			// not move the telescope view.
			if (!fixedViewPoseCaptured)
			{
				fixedViewPosition = sourceCamera.transform.position;
				fixedViewPoseCaptured = true;
			}
			Vector2 direction = VrLocomotion.ApplyDeadzone(telescopeLookInput);
			// Stick Y is negated because a positive Euler X pitches downward. At 90 fps, full
			// right stick adds 10/90 ≈ 0.11 degrees of yaw per frame.
			fixedViewLookOffset += new Vector2(direction.x, -direction.y) * TelescopeLookDegreesPerSecond * Time.unscaledDeltaTime;
			// Limits the combined offset to a circle of fixedHeadRange degrees around the
			// telescope's centre direction.
			fixedViewLookOffset = Vector2.ClampMagnitude(fixedViewLookOffset, fixedViewRange);
			fixedViewRotation = Quaternion.Euler(
				fixedViewPitch + fixedViewLookOffset.y,
				fixedViewYaw + fixedViewLookOffset.x,
				0f);
			UpdateViewCamera(sourceCamera, xrCamera);
			UpdateOverlay(xrCamera);
			return false;
		}

		// A new held prop goes through TrackProp, which first deactivates the old one.
		if (trackedProp != heldProp)
			TrackProp(heldProp);
		if (telescope == null)
			return false;

		bool nearEyes = IsNearEyes(headPosition);
		if (!active && nearEyes)
			Activate();
		else if (active && !nearEyes)
			Deactivate();
		if (!active)
			return false;

		// This gives frame-rate independent smoothing. At 90 fps, 1 - exp(-0.0111/0.09) ≈ 0.12 of
		// the remaining rotation is covered each frame.
		float followAmount = 1f - Mathf.Exp(-Time.unscaledDeltaTime / StabilizationSeconds);
		smoothedAimRotation = Quaternion.Slerp(smoothedAimRotation, aimTransform.rotation, followAmount);
		UpdateViewCamera(sourceCamera, xrCamera);
		UpdateOverlay(xrCamera);
		return false;
	}

	/// <summary>
	/// Clears the mode and the tracked optic but keeps the created camera, texture and meshes.
	/// </summary>
	internal void Reset()
	{
		Deactivate();
		trackedProp = null;
		telescope = null;
		aimTransform = null;
		fixedView = false;
		fixedViewPoseCaptured = false;
		fixedViewLookOffset = Vector2.zero;
		telescopeTriggerArmed = false;
	}

	internal void Destroy()
	{
		Reset();
		if (instance == this)
			instance = null;
		DestroyObject(viewCamera == null ? null : viewCamera.gameObject);
		DestroyObject(overlayRoot);
		DestroyObject(blackoutSphere);
		// Frees the texture's GPU memory before the object itself is destroyed.
		if (viewTexture != null)
			viewTexture.Release();
		DestroyObject(viewTexture);
		DestroyObject(leftLensMesh);
		DestroyObject(rightLensMesh);
		DestroyObject(blackMaterial);
		DestroyObject(viewMaterial);
		DestroyObject(lensShader);
		viewCamera = null;
		overlayRoot = null;
		blackoutSphere = null;
		viewTexture = null;
		leftLensMesh = null;
		rightLensMesh = null;
		blackMaterial = null;
		viewMaterial = null;
		lensShader = null;
		hiddenRenderers = null;
		hiddenRendererStates = null;
		lastOverlayFieldOfView = 0f;
		lastOverlayAspect = 0f;
	}

	private void TrackProp(Prop heldProp)
	{
		Deactivate();
		trackedProp = heldProp;
		telescope = GetBinocularEffect(heldProp);
		if (telescope == null)
		{
			aimTransform = null;
			return;
		}
		aimTransform = heldProp.GetCrosshairTransform();
		zoomLevel = telescope.zoomLevel;
	}

	/// <summary>
	/// Entry point from the telescope postfix. A deactivation only ends fixed view when it is for
	/// the current effect, and a repeated activation of the same effect is ignored. Any other
	/// activation resets binocular state and starts a fixed view aimed from the rotator's swivel
	/// yaw and the effect's pitch centre.
	/// </summary>
	private void SetTelescopeActive(PeckEffectTelescope effect, bool value)
	{
		if (!value)
		{
			if (fixedView && telescope == effect)
				Reset();
			return;
		}
		if (fixedView && telescope == effect)
			return;
		Reset();
		telescope = effect;
		TelescopeRotator rotator = effect.GetComponentInParent<TelescopeRotator>(true);
		zoomLevel = effect.zoomLevel;
		fixedViewYaw = rotator.swivlerTransform.eulerAngles.y;
		fixedViewPitch = effect.fixedYCenter;
		fixedViewRange = effect.fixedHeadRange;
		fixedViewRotation = Quaternion.Euler(fixedViewPitch, fixedViewYaw, 0f);
		fixedView = true;
		Activate();
	}

	/// <summary>
	/// Uses the closest point on each renderer's bounds, so the distance is zero when the head is
	/// inside any bounds. The threshold depends on whether the view is already active.
	/// </summary>
	private bool IsNearEyes(Vector3 headPosition)
	{
		float distance = float.PositiveInfinity;
		foreach (Renderer renderer in trackedProp.renderers)
			distance = Mathf.Min(distance, Vector3.Distance(renderer.bounds.ClosestPoint(headPosition), headPosition));
		return distance <= (active ? ExitProximity : EnterProximity);
	}

	/// <summary>
	/// In binocular mode, the prop's renderers are hidden so they do not block the captured view,
	/// and their previous enabled states are saved for Deactivate.
	/// </summary>
	private void Activate()
	{
		active = true;
		if (!fixedView)
		{
			smoothedAimRotation = aimTransform.rotation;
			audioHead = WorldManager.localPlayerCharacter.head;
			audioHead.PlayTelescopeMoveSound(telescope.moveLoop);
			hiddenRenderers = trackedProp.renderers;
			hiddenRendererStates = new bool[hiddenRenderers.Length];
			for (int i = 0; i < hiddenRenderers.Length; i++)
			{
				hiddenRendererStates[i] = hiddenRenderers[i].enabled;
				hiddenRenderers[i].enabled = false;
			}
		}
		// Zeroing the cached field of view forces UpdateOverlay to rebuild the lens meshes on the
		// next frame.
		lastOverlayFieldOfView = 0f;
		overlayRoot.SetActive(true);
		blackoutSphere.SetActive(true);
	}

	/// <summary>
	/// Does nothing when inactive. This lets TrackProp, Reset and Destroy call it without checking.
	/// </summary>
	private void Deactivate()
	{
		if (!active)
			return;
		if (!fixedView)
		{
			for (int i = 0; i < hiddenRenderers.Length; i++)
				hiddenRenderers[i].enabled = hiddenRendererStates[i];
			audioHead.StopTelescopeMoveSound();
			audioHead = null;
			hiddenRenderers = null;
			hiddenRendererStates = null;
		}
		overlayRoot.SetActive(false);
		blackoutSphere.SetActive(false);
		viewCamera.enabled = false;
		viewCamera.targetTexture = null;
		active = false;
	}

	private void UpdateViewCamera(Camera sourceCamera, Camera xrCamera)
	{
		// CopyFrom overwrites every camera setting, so the target, culling, pose and projection
		// are set again after it.
		viewCamera.CopyFrom(sourceCamera);
		viewCamera.enabled = false;
		viewCamera.targetTexture = viewTexture;
		// Keep the overlay layer out of the captured view.
		viewCamera.cullingMask = sourceCamera.cullingMask & ~OverlayLayerMask;
		if (fixedView)
			viewCamera.transform.SetPositionAndRotation(fixedViewPosition, fixedViewRotation);
		else
			viewCamera.transform.SetPositionAndRotation(aimTransform.position, smoothedAimRotation);
		// The view cannot be wider than the headset's view or narrower than 5 degrees. With a
		// headset field of view of 90 and a zoomLevel of 0.2, the view is 18 degrees.
		viewCamera.fieldOfView = Mathf.Clamp(xrCamera.fieldOfView * zoomLevel, MinimumViewFieldOfView,
			xrCamera.fieldOfView);
		viewCamera.aspect = ViewAspect;
		viewCamera.nearClipPlane = .01f;
		// Makes the new field of view and aspect take effect instead of any projection matrix
		// copied from the source camera.
		viewCamera.ResetProjectionMatrix();
		viewCamera.enabled = true;
	}

	private void UpdateOverlay(Camera xrCamera)
	{
		Transform viewTransform = viewCamera.transform;
		// A fixed view anchors the lens to the headset position, and binoculars anchor it to the
		// optic. In both cases it sits five units ahead along the view direction.
		Vector3 towardView = fixedView
			? xrCamera.transform.position
			: viewTransform.position;
		overlayRoot.transform.SetPositionAndRotation(towardView + viewTransform.forward * OverlayDistance,
			viewTransform.rotation);

		float fieldOfView = xrCamera.fieldOfView;
		float aspect = xrCamera.aspect;
		// The meshes are rebuilt only when the headset's field of view or aspect changes.
		if (!Mathf.Approximately(fieldOfView, lastOverlayFieldOfView)
			|| !Mathf.Approximately(aspect, lastOverlayAspect))
		{
			lastOverlayFieldOfView = fieldOfView;
			lastOverlayAspect = aspect;
			// Example: a 90 degree field of view gives a half height of 5 * tan(45°) = 5, a radius
			// of 1.55 and a texture half width of 3.1. The binocular lenses are centred at ±1.24,
			// so they overlap.
			float viewHalfHeight = OverlayDistance * Mathf.Tan(fieldOfView * Mathf.Deg2Rad * .5f);
			float radius = viewHalfHeight * .31f;
			float textureHalfWidth = radius * ViewAspect;
			if (fixedView)
			{
				SetCircle(leftLensMesh, 0f, radius, 0f, textureHalfWidth);
				rightLensMesh.Clear();
			}
			else
			{
				float viewCenter = radius * .8f;
				SetCircle(leftLensMesh, -viewCenter, radius, 0f, textureHalfWidth);
				SetCircle(rightLensMesh, viewCenter, radius, 0f, textureHalfWidth);
			}
		}
	}

	/// <summary>
	/// The object stays inactive while components are added. XR rendering is turned off so the
	/// camera renders a plain mono image into the 1536×768 texture, which matches the 2:1 view
	/// aspect.
	/// </summary>
	private void CreateViewCamera(GameObject rig)
	{
		GameObject cameraObject = new("BigWalkVR Optical View Camera");
		cameraObject.SetActive(false);
		cameraObject.transform.SetParent(rig.transform, false);
		viewCamera = cameraObject.AddComponent<Camera>();
		viewCamera.enabled = false;
		UniversalAdditionalCameraData data = cameraObject.AddComponent<UniversalAdditionalCameraData>();
		data.allowXRRendering = false;
		cameraObject.SetActive(true);

		viewTexture = new RenderTexture(TextureWidth, TextureHeight, 24, RenderTextureFormat.ARGB32,
			RenderTextureReadWrite.Linear)
		{
			name = "BigWalkVR Optical View",
			filterMode = FilterMode.Bilinear,
			wrapMode = TextureWrapMode.Clamp
		};
		viewTexture.Create();
		viewCamera.targetTexture = viewTexture;
	}

	/// <summary>
	/// The black material's queue of 3990 draws before the lens material's queue of 4000, so the
	/// lenses appear on top of the blackout.
	/// </summary>
	private void CreateOverlay(Camera xrCamera)
	{
		blackMaterial = CreateOverlayMaterial(Shader.Find("UI/Default"), Color.black, 3990);
		lensShader = VrShaderAssets.Load("Assets/BinocularLens.shader");
		viewMaterial = CreateOverlayMaterial(lensShader, Color.white, 4000);
		viewMaterial.mainTexture = viewTexture;
		viewMaterial.SetFloat("_Distortion", .08f);
		viewMaterial.SetFloat("_ChromaticAberration", .012f);
		viewMaterial.SetFloat("_VignetteStart", .68f);

		overlayRoot = new GameObject("BigWalkVR Optical View Overlay") { layer = OverlayLayer };
		blackoutSphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
		blackoutSphere.name = "BigWalkVR Optical View Blackout";
		blackoutSphere.layer = OverlayLayer;
		// Anchor the render-versus-world depth boundary to the player rather than
		// the whole locomotion rig. XR pose application can move the rig after
		// LateUpdate; a world-space boundary then applies the escaping character's
		// depth relationship to the stationary environment for a frame. Parenting to
		// the camera keeps both halves on the same pose and ordinary head motion.
		blackoutSphere.transform.SetParent(xrCamera.transform, false);
		// The sphere encloses the XR rig (including playspace offset/height), so HMD
		// displacement during locomotion cannot expose the unmasked world behind it.
		// A large sphere is otherwise visually identical to a blackout billboard
		// and remains fixed to the player's head.
		blackoutSphere.transform.localScale = Vector3.one * 4f;
		// The primitive's collider is removed so the blackout takes no part in physics.
		DestroyObject(blackoutSphere.GetComponent<Collider>());
		ConfigureRenderer(blackoutSphere.GetComponent<MeshRenderer>(), blackMaterial, 32765);

		leftLensMesh = new Mesh { name = "BigWalkVR Optical View Left Lens" };
		rightLensMesh = new Mesh { name = "BigWalkVR Optical View Right Lens" };
		CreateMeshObject("BigWalkVR Optical View Left Lens", overlayRoot.transform, leftLensMesh,
			viewMaterial, 32766);
		CreateMeshObject("BigWalkVR Optical View Right Lens", overlayRoot.transform, rightLensMesh,
			viewMaterial, 32766);

		overlayRoot.SetActive(false);
		blackoutSphere.SetActive(false);
	}

	/// <summary>
	/// Harmony prefix: returning false skips the game's action while the local player holds
	/// binoculars. With no local player, the action is allowed.
	/// </summary>
	private static bool AllowHeldUse()
	{
		PlayerCharacter player = WorldManager.localPlayerCharacter;
		return player == null || GetBinocularEffect(player.hands.heldProp) == null;
	}

	/// <summary>
	/// __0 and __1 are the original method's first two arguments. Only head-fixed telescopes used
	/// by the local player are handled.
	/// </summary>
	private static void OnTelescopeActiveChanged(PeckEffectTelescope __instance, PlayerCharacter __0, bool __1)
	{
		if (__instance.setHeadFixed && __0 == WorldManager.localPlayerCharacter)
			instance?.SetTelescopeActive(__instance, __1);
	}

	private static bool HideGameOpticalMask() => false;

	/// <summary>
	/// With ZTest Always and no depth writes, the overlay draws over the world regardless of depth.
	/// Culling is off, so it shows from either side.
	/// </summary>
	private static Material CreateOverlayMaterial(Shader shader, Color color, int renderQueue)
	{
		Material material = new(shader)
		{
			color = color,
			renderQueue = renderQueue
		};
		material.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.Always);
		material.SetInt("_ZWrite", 0);
		material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
		return material;
	}

	private static MeshRenderer CreateMeshObject(string name, Transform parent, Mesh mesh, Material material, int sortingOrder)
	{
		GameObject item = new(name) { layer = OverlayLayer };
		item.transform.SetParent(parent, false);
		item.AddComponent<MeshFilter>().sharedMesh = mesh;
		MeshRenderer renderer = item.AddComponent<MeshRenderer>();
		ConfigureRenderer(renderer, material, sortingOrder);
		return renderer;
	}

	private static void ConfigureRenderer(MeshRenderer renderer, Material material, int sortingOrder)
	{
		renderer.sharedMaterial = material;
		renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		renderer.receiveShadows = false;
		renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
		renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
		renderer.allowOcclusionWhenDynamic = false;
		renderer.sortingOrder = sortingOrder;
	}

	/// <summary>
	/// Builds a fan of 64 triangles around centre vertex 0, and the last triangle wraps back to
	/// vertex 1. U spans twice the texture half width and V spans the diameter. With a half width
	/// of 2r, a lens 2r wide samples half of the texture's 1536 pixels, which is 768, and all 768
	/// rows, so pixels stay square.
	/// </summary>
	private static void SetCircle(Mesh mesh, float centerX, float radius, float z, float textureHalfWidth)
	{
		mesh.Clear();
		Vector3[] vertices = new Vector3[CircleSegments + 1];
		Vector2[] uvs = new Vector2[vertices.Length];
		int[] triangles = new int[CircleSegments * 3];
		vertices[0] = new Vector3(centerX, 0, z);
		uvs[0] = new Vector2(centerX / (textureHalfWidth * 2) + .5f, .5f);
		for (int i = 0; i < CircleSegments; i++)
		{
			float angle = i * Mathf.PI * 2 / CircleSegments;
			float x = centerX + Mathf.Cos(angle) * radius;
			float y = Mathf.Sin(angle) * radius;
			vertices[i + 1] = new Vector3(x, y, z);
			uvs[i + 1] = new Vector2(x / (textureHalfWidth * 2) + .5f, y / (radius * 2) + .5f);
			int offset = i * 3;
			triangles[offset] = 0;
			triangles[offset + 1] = i + 1;
			triangles[offset + 2] = i == CircleSegments - 1 ? 1 : i + 2;
		}
		mesh.vertices = vertices;
		mesh.uv = uvs;
		mesh.triangles = triangles;
		mesh.RecalculateBounds();
	}

	private static void DestroyObject(UnityEngine.Object value)
	{
		if (value != null)
			UnityEngine.Object.Destroy(value);
	}
}
