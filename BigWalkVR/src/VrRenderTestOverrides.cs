/*
 * Lets a test driver override the VR camera's position and head rotation, stage named capture
 * poses at world landmarks, run scripted walk and yaw sweeps, dump frames of a private layer-29
 * scene as PPM images, and drive native graphics-debugger captures. ApplyHeadRotation and
 * ApplyWorldPosition are the read side: callers in the camera path consult the static override
 * fields that the Set/Clear methods, BeginCapturePose and the walk profile write. Each feature
 * keeps its own Begin/End or Finish pair, and every Begin snapshots what it changes so the
 * matching end call can put it back and check it. A capture pose must be active before a profile
 * walk can start, and only one of each feature may run at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using Rewired;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace BigWalkVR
{
public static partial class VrRenderTestOverrides
{
    /// <summary>
    /// Number of matching desktop-output render callbacks skipped before the first frame is
    /// written, so the scene and settings override have settled.
    /// </summary>
    private const int IdentityCaptureWarmupFrames = 4;
    /// <summary>
    /// Frames written per identity capture before the manifest is written and everything is torn
    /// down.
    /// </summary>
    private const int IdentityCaptureFrameCount = 2;
    /// <summary>
    /// Each override value is paired with a has-flag; the value is used only while its flag is set,
    /// so a cleared override falls back to tracked input.
    /// </summary>
    private static bool hasHeadRotation;
    private static Quaternion headRotation;
    private static bool hasWorldPosition;
    private static Vector3 worldPosition;
    /// <summary>
    /// Resources for the indirect-draw control, kept alive past the draw call and freed by
    /// ReleaseRenderDocIndirectDrawControl.
    /// </summary>
    private static ComputeBuffer renderDocIndirectArgs;
    private static Material renderDocIndirectMaterial;
    private static Mesh renderDocIndirectMesh;
    /// <summary>
    /// Non-null from a successful BeginRenderDocCapture until the completion callback writes the
    /// ".complete" file beside it.
    /// </summary>
    private static string renderDocCaptureTemplate;
    /// <summary>
    /// Also serves as the "capture active" marker: non-null exactly between a successful arm and
    /// FinishIdentityControlCapture.
    /// </summary>
    private static string identityCaptureDirectory;
    private static int identityCaptureWarmupFrames;
    private static int identityCaptureFrameIndex;
    private static float identityCaptureOriginalTimeScale;
    /// <summary>
    /// These two flags record which arm steps actually ran, so FinishIdentityControlCapture undoes
    /// only those after a partial failure.
    /// </summary>
    private static bool identityCaptureOverrideActive;
    private static bool identityCaptureSubscriptionActive;
    private static GameObject identityControlSceneRoot;
    /// <summary>
    /// Undo closure for the active capture pose; its being non-null is what marks a pose as active
    /// and what BeginProfileWalk requires.
    /// </summary>
    private static Action restoreCapturePose;
    /// <summary>
    /// Set only for the non-VR RiverWater pose; the Update postfix moves just this camera.
    /// </summary>
    private static Camera nonVrCaptureCamera;
    /// <summary>
    /// Yaw sweep state: the sweep angle is elapsed real time since profileYawStart multiplied by
    /// profileYawSpeed.
    /// </summary>
    private static bool profileYawSweep;
    private static float profileYawStart;
    private static float profileYawSpeed;
    /// <summary>
    /// Non-null while the GetAxis postfix is installed; it doubles as the "walk active" marker.
    /// </summary>
    private static Harmony walkProfilePatch;
    private static PlayerCharacter walkProfilePlayer;
    private static bool walkProfileHadPosition;
    private static float walkProfileStart;
    private static float walkProfileDuration;
    private static float walkProfileDistance;
    private static float walkProfileMaxDisplacement;
    private static Vector3 walkProfileOrigin;
    private static Vector3 walkProfilePrevious;
    private static int walkProfileFrame;
    private static int walkProfileSamples;

    /// <summary>
    /// Starts a profile walk by attaching ProfileWalkAxis as the last postfix on
    /// Player.GetAxis(int) for the given number of seconds. It refuses if a walk is already
    /// running, if no capture pose is active, or if the duration is not positive.
    /// </summary>
    public static void BeginProfileWalk(float seconds)
    {
        if (walkProfilePatch != null || restoreCapturePose == null || seconds <= 0f)
            throw new InvalidOperationException("Walking requires an active capture pose and no existing walk profile.");
        walkProfilePlayer = WorldManager.localPlayerCharacter;
        // Origin and previous position both start at the player's current spot, so distance and
        // displacement begin at zero.
        walkProfileOrigin = walkProfilePrevious = walkProfilePlayer.transform.position;
        // The world-position override is saved here and dropped once the patch is in, so
        // ApplyWorldPosition stops pinning the camera while the player moves; EndProfileWalk puts
        // the saved flag back.
        walkProfileHadPosition = hasWorldPosition;
        walkProfileStart = Time.realtimeSinceStartup;
        walkProfileDuration = seconds;
        walkProfileDistance = 0f;
        walkProfileMaxDisplacement = 0f;
        walkProfileSamples = 0;
        // Counters are reset here and reported by EndProfileWalk; this method does not update them
        // after setup.
        walkProfileFrame = -1;
        walkProfilePatch = new Harmony("BigWalkVR.Test.WalkingProfile");
        try
        {
            // Priority.Last runs this postfix after any other postfixes on GetAxis, so its result
            // is the one callers see.
            walkProfilePatch.Patch(typeof(Player).GetMethod("GetAxis", new Type[] { typeof(int) }), postfix: new HarmonyMethod(typeof(VrRenderTestOverrides), nameof(ProfileWalkAxis)) { priority = Priority.Last });
            hasWorldPosition = false;
        }
        catch
        {
            // The patch field is already set, so EndProfileWalk removes whatever was attached and
            // restores the position flag before the error propagates.
            EndProfileWalk();
            throw;
        }
    }

    /// <summary>
    /// Removes the walk postfix and restores the saved world-position flag, then reports the walk
    /// figures. It can be called with no walk running: the figures are not cleared, so the last
    /// walk's values come back.
    /// </summary>
    public static object EndProfileWalk()
    {
        if (walkProfilePatch != null)
        {
            walkProfilePatch.Unpatch(typeof(Player).GetMethod("GetAxis", new Type[] { typeof(int) }), AccessTools.Method(typeof(VrRenderTestOverrides), nameof(ProfileWalkAxis)));
            walkProfilePatch = null;
            hasWorldPosition = walkProfileHadPosition;
        }
        walkProfilePlayer = null;
        // Checks independently that no postfix owned by the walk Harmony id is left on GetAxis; a
        // method with no patch info at all also counts as removed.
        var patchInfo = Harmony.GetPatchInfo(typeof(Player).GetMethod("GetAxis", new Type[] { typeof(int) }));
        var removed = patchInfo == null || !patchInfo.Postfixes.Any(patch => patch.owner == "BigWalkVR.Test.WalkingProfile");
        return new { samples = walkProfileSamples, distance = walkProfileDistance, maxDisplacement = walkProfileMaxDisplacement, restored = removed };
    }

    /// <summary>
    /// The sweep is computed on demand in ApplyHeadRotation, so starting it only records the start
    /// time and speed.
    /// </summary>
    public static void BeginProfileYawSweep(float degreesPerSecond)
    {
        if (profileYawSweep) throw new InvalidOperationException("A yaw profile is already active.");
        profileYawStart = Time.realtimeSinceStartup;
        profileYawSpeed = degreesPerSecond;
        profileYawSweep = true;
    }

    /// <summary>
    /// Clearing the flag stops the sweep at once; the returned value is always true because the
    /// flag was just cleared.
    /// </summary>
    public static bool EndProfileYawSweep()
    {
        profileYawSweep = false;
        return !profileYawSweep;
    }

    /// <summary>
    /// Harmony postfix on PlayerCameraMinder.Update for the non-VR RiverWater pose. It reapplies
    /// the staged pose after the game's own camera update each frame, and acts only on the minder
    /// whose camera is the captured one.
    /// </summary>
    private static void ApplyNonVrCapturePose(PlayerCameraMinder __instance)
    {
        if (__instance.playerCameraReferences.playerCamera == nonVrCaptureCamera)
            nonVrCaptureCamera.transform.SetPositionAndRotation(worldPosition, headRotation);
    }

    /// <summary>
    /// Stages a named capture pose and returns the matched teleport point's name. It builds the
    /// undo closure before changing anything, then teleports the player and applies the
    /// pose-specific staging. If any step throws, EndCapturePose rolls back whatever was already
    /// done. The lookup ternary throws for unknown names before any state is touched, so nothing
    /// needs undoing in that case.
    /// </summary>
    public static string BeginCapturePose(string pose)
    {
        if (restoreCapturePose != null)
            throw new InvalidOperationException("A capture pose is already active.");
        // The three dream poses share the music garden landmark and are handled by their own dream
        // branch, not by the landmark-focus block further down.
        bool dreamPose = pose == "DreamBlur" || pose == "DreamClear" || pose == "DreamBlink";
        string landmark = dreamPose || pose == "MusicGarden" || pose == "Interaction" || pose == "Tooltips" || pose == "ShaderEffect" || pose == "FlareSmoke" || pose == "Beacon" || pose == "BeaconOccluded" ? "music garden" : pose == "RiverWater" ? "002 intro gourd monument" : pose == "MapRoom" || pose == "MapRoomLit" ? "720 MapRoom" : pose == "Underwater" || pose == "WaterSurface" || pose == "WaterAbove" || pose == "Buoy" || pose == "BuoyFar" || pose == "BuoyTorch" ? "002b boardwalk" : throw new ArgumentException("Unknown capture pose.", nameof(pose));
        TeleportPoint target = null;
        // The first loaded point whose custom name contains the landmark text, ignoring case,
        // wins. For example, "MapRoom" matches any point whose name includes "720 maproom".
        foreach (var candidate in TeleportPoint.allPoints)
            if (candidate.customName != null && candidate.customName.Contains(landmark, StringComparison.OrdinalIgnoreCase)) { target = candidate; break; }
        if (target == null) throw new InvalidOperationException("The capture teleport point is not loaded.");

        var player = WorldManager.localPlayerCharacter;
        var camera = player.cameraMinder.playerCameraReferences.playerCamera;
        // Snapshot of everything the pose branches may change, taken before the first mutation so
        // the restore closure can compare against it.
        var originalCullingMask = camera.cullingMask;
        var grease = player.grease;
        var playerTransform = player.transform;
        var originalPosition = playerTransform.position;
        var originalRotation = playerTransform.rotation;
        var originalHasPosition = hasWorldPosition;
        var originalHasRotation = hasHeadRotation;
        var originalWorldPosition = worldPosition;
        var originalHeadRotation = headRotation;
        var water = WaveHarmonic.Crest.WaterRenderer.Instance;
        var originalUnderwater = water.Underwater.Enabled;
        // Filled only by the MapRoomLit branch; for every other pose the restore loop over it does
        // nothing.
        var roomLights = new List<(Light Light, bool Active, bool Enabled)>();
        Action restoreTorch = null;
        Action restoreDream = null;
        Action restoreNonVrCamera = null;
        GameObject placementProbe = null;
        Material occluderMaterial = null;
        // The closure captures these locals as variables, so torch, dream and camera restorers
        // assigned later in the branches are still seen here. This is why the closure can be
        // installed before staging starts.
        restoreCapturePose = () =>
        {
            Exception restoreFault = null;
            if (placementProbe != null) UnityEngine.Object.Destroy(placementProbe);
            if (occluderMaterial != null) UnityEngine.Object.Destroy(occluderMaterial);
            // Torch and lamp faults are held back, not thrown at once, so the later steps (mask,
            // overrides, water, teleport) still run. The first fault is rethrown at the end.
            try { restoreTorch?.Invoke(); }
            catch (Exception error) { restoreFault = error; }
            foreach (var item in roomLights)
                try
                {
                    item.Light.gameObject.SetActive(item.Active); item.Light.enabled = item.Enabled;
                    // Reads back each lamp after setting it, so a silent mismatch becomes a
                    // recorded fault.
                    if (item.Light.gameObject.activeSelf != item.Active || item.Light.enabled != item.Enabled)
                        throw new InvalidOperationException("MapRoom test lamp restoration did not match its snapshot.");
                }
                catch (Exception error) { if (restoreFault == null) restoreFault = error; }
            if (roomLights.Count > 0 && restoreFault == null) VrLog.Info($"MapRoom test lamps restored and verified: {roomLights.Count}.");
            restoreDream?.Invoke();
            restoreNonVrCamera?.Invoke();
            camera.cullingMask = originalCullingMask;
            if (camera.cullingMask != originalCullingMask) throw new InvalidOperationException("Capture camera mask restoration failed.");
            hasWorldPosition = originalHasPosition;
            worldPosition = originalWorldPosition;
            hasHeadRotation = originalHasRotation;
            headRotation = originalHeadRotation;
            water.Underwater.Enabled = originalUnderwater;
            grease.Teleport(originalPosition, originalRotation, false);
            // Tolerances: a squared distance of 1e-8 allows 0.0001 units of drift, and the angle
            // check allows 0.01 degrees.
            if ((playerTransform.position - originalPosition).sqrMagnitude > 0.00000001f || Quaternion.Angle(playerTransform.rotation, originalRotation) > 0.01f || water.Underwater.Enabled != originalUnderwater)
                throw new InvalidOperationException("Capture pose restoration did not match its snapshot.");
            if (restoreFault != null) throw new InvalidOperationException("MapRoom test lamp restoration failed.", restoreFault);
        };

        try
        {
            // The teleport happens inside the try, so even a failed teleport rolls back through
            // EndCapturePose.
            grease.Teleport(target.transform);
            if (dreamPose)
            {
                var dream = RentaNex.Dream.Dream.Instance;
                // Refuses to stage over a dream the player is already in, because restoreDream
                // always sets currentDream back to null.
                if (player.dreamer.currentDream != null) throw new InvalidOperationException("A dream is already active.");
                var originalCameraIndex = dream.currentCameraIndex;
                var originalClearness = dream.clearness;
                var originalBlinkness = dream.blinkness;
                var originalLighting = dream.lighting;
                restoreDream = () =>
                {
                    player.dreamer.currentDream = null;
                    dream.currentCameraIndex = originalCameraIndex;
                    dream.clearness = originalClearness;
                    dream.blinkness = originalBlinkness;
                    dream.lighting = originalLighting;
                    if (player.dreamer.currentDream != null || dream.currentCameraIndex != originalCameraIndex || dream.clearness != originalClearness || dream.blinkness != originalBlinkness || dream.lighting != originalLighting)
                        throw new InvalidOperationException("Dream capture restoration did not match its snapshot.");
                };
                // DreamBlur uses clearness 0 and the other two use 1; only DreamBlink gets
                // blinkness 1. All three force camera index 0 and full lighting.
                dream.currentCameraIndex = 0;
                dream.clearness = pose == "DreamBlur" ? 0f : 1f;
                dream.blinkness = pose == "DreamBlink" ? 1f : 0f;
                dream.lighting = 1f;
                player.dreamer.currentDream = dream;
            }
            if (pose == "Buoy" || pose == "BuoyFar" || pose == "BuoyTorch")
            {
                // Single throws unless exactly one active light named "bouyLight" with a cookie
                // sits under a grandparent named "BuoyLight".
                var buoyLight = Resources.FindObjectsOfTypeAll<Light>().Single(l => l.name == "bouyLight" && l.transform.parent.parent.name == "BuoyLight" && l.gameObject.activeInHierarchy && l.cookie != null);
                // The viewer sits behind the lamp on world -Z: 2 up and 8 back, or 8 up and 40
                // back for BuoyFar.
                var buoyPosition = buoyLight.transform.position + (pose == "BuoyFar" ? new Vector3(0f, 8f, -40f) : new Vector3(0f, 2f, -8f));
                SetWorldPosition(buoyPosition.x, buoyPosition.y, buoyPosition.z);
                // Head rotation is stored relative to the XR camera's parent. Pre-multiplying the
                // look rotation by the inverse of the parent's rotation means parent times head
                // gives the desired world facing.
                headRotation = Quaternion.Inverse(Resources.FindObjectsOfTypeAll<Camera>().Single(c => c.name == "BigWalkVR XR Camera").transform.parent.rotation) * Quaternion.LookRotation(buoyLight.transform.position - buoyPosition);
                hasHeadRotation = true;
                if (pose == "BuoyTorch")
                {
                    // Single requires the torch prop to hold exactly one spot light among its
                    // children, inactive ones included.
                    var torch = GameObject.Find("/LandmarksNonChallenge/Walkway-IntroExit/TorchProp").GetComponentsInChildren<Light>(true).Single(value => value.type == LightType.Spot);
                    var transform = torch.transform;
                    // Local pose is saved because the restorer writes local values, while the
                    // staging below moves the torch in world space.
                    var originalLocalPosition = transform.localPosition;
                    var originalLocalRotation = transform.localRotation;
                    var active = torch.gameObject.activeSelf;
                    var enabled = torch.enabled;
                    restoreTorch = () =>
                    {
                        transform.SetLocalPositionAndRotation(originalLocalPosition, originalLocalRotation);
                        torch.gameObject.SetActive(active);
                        torch.enabled = enabled;
                        if ((transform.localPosition - originalLocalPosition).sqrMagnitude > 0.00000001f || Quaternion.Angle(transform.localRotation, originalLocalRotation) > 0.01f || torch.gameObject.activeSelf != active || torch.enabled != enabled)
                            throw new InvalidOperationException("Torch test owner restoration failed.");
                        VrLog.Info("Torch test owner restored and verified.");
                    };
                    // The torch is placed at the viewer's staged position and aimed at the buoy
                    // lamp, so it lights the lamp along the view direction.
                    transform.SetPositionAndRotation(buoyPosition, Quaternion.LookRotation(buoyLight.transform.position - buoyPosition));
                    torch.gameObject.SetActive(true);
                    torch.enabled = true;
                    VrLog.Info("Torch test owner activated beside the portable buoy lamp.");
                }
            }
            // Landmark-focus poses look along the teleport point's own facing from 1.6 units above
            // it. ShaderEffect and FlareSmoke pass through here too, and then adjust this position
            // themselves.
            if (!dreamPose && (pose == "MapRoom" || pose == "MapRoomLit" || pose == "FlareSmoke" || pose == "MusicGarden" || pose == "Interaction" || pose == "Tooltips" || pose == "ShaderEffect"))
            {
                var focus = target.transform.position + new Vector3(0f, 1.6f, 0f);
                SetWorldPosition(focus.x, focus.y, focus.z);
                headRotation = Quaternion.Inverse(Resources.FindObjectsOfTypeAll<Camera>().Single(c => c.name == "BigWalkVR XR Camera").transform.parent.rotation) * target.transform.rotation;
                hasHeadRotation = true;
            }
            if (pose == "Interaction")
            {
                // Clones are parented under placementProbe so the single Destroy in the restore
                // closure removes all of them.
                var rig = GameObject.Find("BigWalkVR Rig").transform;
                placementProbe = new GameObject("BigWalkVR Interaction Capture");
                var rotation = target.transform.rotation;
                // Target point in the teleport point's frame: 0.4 right, 0.5 up and 3 ahead of the
                // staged eye.
                var position = worldPosition + rotation * new Vector3(0.4f, 0.5f, 3f);
                var bubble = UnityEngine.Object.Instantiate(rig.Find("BigWalkVR Left Interaction Bubble").gameObject, placementProbe.transform, false);
                bubble.transform.SetPositionAndRotation(position, rotation);
                bubble.GetComponentInChildren<TextMesh>(true).gameObject.SetActive(true);
                bubble.SetActive(true);
                var laser = UnityEngine.Object.Instantiate(rig.Find("BigWalkVR Left Distance Grab Laser").gameObject, placementProbe.transform, false);
                var renderer = laser.GetComponent<LineRenderer>();
                // The laser runs from a point low and to the left near the eye out to the bubble's
                // position.
                renderer.SetPosition(0, worldPosition + rotation * new Vector3(-0.3f, -0.3f, 0.5f));
                renderer.SetPosition(1, position);
                laser.SetActive(true);
                var reference = UnityEngine.GameObject.CreatePrimitive(PrimitiveType.Cube);
                reference.name = "BigWalkVR World Projection Reference";
                reference.transform.SetParent(placementProbe.transform, false);
                reference.transform.position = position;
                reference.transform.localScale = UnityEngine.Vector3.one * 0.045f;
                // Single requires the balloon renderer to carry exactly one material whose shader
                // is "NoFog".
                reference.GetComponent<MeshRenderer>().sharedMaterial = UnityEngine.GameObject.Find("CartonPlaza_Balloon_upper").GetComponent<MeshRenderer>().sharedMaterials.Single(material => material.shader.name == "NoFog");
                // The marker's collider is removed so the cube does not take part in physics.
                UnityEngine.Object.Destroy(reference.GetComponent<Collider>());
                VrLog.Info($"Interaction capture cloned the actual laser and bubble at world target {position}.");
            }
            if (pose == "Tooltips")
            {
                // Clones the tooltip text object itself, not its parent tooltip.
                var visual = GameObject.Find("BigWalkVR Rig").transform.Find("BigWalkVR Left Trigger Tooltip/BigWalkVR Left Trigger Tooltip Text");
                placementProbe = new GameObject("BigWalkVR Tooltip Capture");
                var tooltip = UnityEngine.Object.Instantiate(visual.gameObject, placementProbe.transform, false);
                var rotation = target.transform.rotation;
                // Placed 1 ahead, 0.3 up and 0.15 right of the eye, facing the same way as the
                // teleport point.
                tooltip.transform.SetPositionAndRotation(worldPosition + rotation * new Vector3(0.15f, 0.3f, 1f), rotation);
                tooltip.SetActive(true);
            }
            if (pose == "ShaderEffect")
            {
                occluderMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
                occluderMaterial.SetColor("_BaseColor", new Color(0.15f, 0.15f, 0.15f, 1f));
                placementProbe = VrShaderAudit.CreateEffect(worldPosition, target.transform.rotation, occluderMaterial, out var configuredPosition, out var configuredRotation);
                // The camera now draws only layer 29; the original mask is restored and verified
                // by the closure.
                camera.cullingMask = 1 << 29;
                // hasHeadRotation is already true from the landmark-focus block, so only the
                // values are replaced with the pose CreateEffect reports.
                SetWorldPosition(configuredPosition.x, configuredPosition.y, configuredPosition.z);
                headRotation = Quaternion.Inverse(Resources.FindObjectsOfTypeAll<Camera>().Single(c => c.name == "BigWalkVR XR Camera").transform.parent.rotation) * configuredRotation;
            }
            if (pose == "FlareSmoke")
            {
                // First flare-gun flare effect in the scene named "WorldScene"; its particle
                // system is cloned, not the effect component.
                var source = Resources.FindObjectsOfTypeAll<PeckEffectParticleNetworked>().First(effect => effect.name == "FlareGunFlare" && effect.gameObject.scene.name == "WorldScene").targetParticleSystem;
                placementProbe = UnityEngine.Object.Instantiate(source.gameObject);
                placementProbe.name = "BigWalkVR Flare Smoke Capture";
                // The eye is raised 8 units above the landmark focus; the clone is then placed
                // relative to that raised point.
                SetWorldPosition(worldPosition.x, worldPosition.y + 8f, worldPosition.z);
                placementProbe.transform.SetPositionAndRotation(worldPosition + target.transform.rotation * new Vector3(0f, -1f, 5f), target.transform.rotation * Quaternion.Euler(-30f, 0f, 0f));
                var emitter = placementProbe.GetComponent<ParticleSystem>();
                // Fixed seeds 11, 12, 13… in child order make every run emit the same particles; a
                // clone that played on awake is stopped first, as seeds cannot change while it plays.
                uint seed = 11;
                foreach (var particle in placementProbe.GetComponentsInChildren<ParticleSystem>(true))
                {
                    particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                    particle.useAutoRandomSeed = false;
                    particle.randomSeed = seed++;
                }
                // Restarts from time zero, emits one burst particle, advances 0.75 seconds with
                // the children, then pauses so the smoke holds still for the capture.
                emitter.Simulate(0f, true, true, true);
                emitter.Emit(1);
                emitter.Simulate(0.75f, true, false, true);
                emitter.Pause(true);
                VrLog.Info("Flare smoke capture particles: " + string.Join(", ", placementProbe.GetComponentsInChildren<ParticleSystem>(true).Select(p => $"{p.name}={p.particleCount}")) + ".");
            }
            if (pose == "Beacon" || pose == "BeaconOccluded")
            {
                // Single requires exactly one active LobbyFlare within 1 unit (squared distance
                // under 1) of the fixed position; its renderer supplies mesh, material and
                // property block.
                var source = Resources.FindObjectsOfTypeAll<FlareDriver>().Single(f => f.name == "LobbyFlare" && f.gameObject.scene.IsValid() && f.gameObject.activeInHierarchy && (f.transform.position - new Vector3(461.8704f, 126.914f, -447.6724f)).sqrMagnitude < 1f).propertyBlockHelper.targetRenderer;
                placementProbe = new GameObject("BigWalkVR Beacon Capture");
                // A new object carrying copies of the flare's mesh and material, on the source's
                // layer, so the original flare is left untouched.
                var lamp = new GameObject("BigWalkVR Beacon Mesh") { layer = source.gameObject.layer };
                lamp.transform.SetParent(placementProbe.transform, false);
                var center = new Vector3(350.3f, 76.2f, -481.1f);
                var lampRotation = Quaternion.Euler(0f, 45f, 0f);
                lamp.transform.SetPositionAndRotation(center + lampRotation * new Vector3(1.5f, 1.2f, 3f), source.transform.rotation);
                // lossyScale is copied as local scale; the parent probe sits at the origin with
                // unit scale, so the world size matches.
                lamp.transform.localScale = source.transform.lossyScale;
                lamp.AddComponent<MeshFilter>().sharedMesh = source.GetComponent<MeshFilter>().sharedMesh;
                var lampRenderer = lamp.AddComponent<MeshRenderer>();
                lampRenderer.sharedMaterial = source.sharedMaterial;
                var block = new MaterialPropertyBlock();
                // Starts from the source renderer's current block, so its other properties are
                // kept, and then forces both light values to 1.
                source.GetPropertyBlock(block);
                block.SetFloat("_LightOn", 1f);
                block.SetFloat("_LightFade", 1f);
                lampRenderer.SetPropertyBlock(block);
                SetWorldPosition(center.x, center.y, center.z);
                // Looks along a 45-degree yaw from the fixed center; the lamp sits 3 ahead, 1.2 up
                // and 1.5 right in that frame, so it is in view.
                headRotation = Quaternion.Inverse(Resources.FindObjectsOfTypeAll<Camera>().Single(c => c.name == "BigWalkVR XR Camera").transform.parent.rotation) * lampRotation;
                hasHeadRotation = true;
                if (pose == "BeaconOccluded")
                {
                    UnityEngine.GameObject occluder = UnityEngine.GameObject.CreatePrimitive(PrimitiveType.Cube);
                    occluder.name = "BigWalkVR Beacon Occluder";
                    occluder.transform.SetParent(placementProbe.transform, false);
                    UnityEngine.Vector3 toLamp = (lamp.transform.position - center).normalized;
                    // The occluder sits 1 unit from the eye on the line to the lamp and faces
                    // along that line. At scale 0.16 by 0.16 by 0.05 it is a thin dark card in the
                    // sight line.
                    occluder.transform.SetPositionAndRotation(center + toLamp, UnityEngine.Quaternion.LookRotation(toLamp));
                    occluder.transform.localScale = new UnityEngine.Vector3(0.16f, 0.16f, 0.05f);
                    UnityEngine.Object.Destroy(occluder.GetComponent<UnityEngine.Collider>());
                    occluderMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
                    occluderMaterial.SetColor("_BaseColor", new Color(0.1f, 0.1f, 0.1f, 1f));
                    occluder.GetComponent<MeshRenderer>().sharedMaterial = occluderMaterial;
                }
                VrLog.Info($"Beacon capture copied LobbyFlareMesh at {source.transform.position}, occluded: {pose == "BeaconOccluded"}.");
            }
            if (pose == "MapRoomLit")
            {
                var room = GameObject.Find("/LandmarksNonChallenge/MapRoom");
                if (room == null) throw new InvalidOperationException("MapRoom test lighting owner is missing.");
                // Records all lights under MapRoom, inactive ones included, with their own active
                // and enabled state, before anything changes.
                foreach (var light in room.GetComponentsInChildren<Light>(true)) roomLights.Add((light, light.gameObject.activeSelf, light.enabled));
                // The snapshot must count exactly nine lights or staging aborts; this throw goes
                // through the catch, which rolls back through EndCapturePose.
                if (roomLights.Count != 9) throw new InvalidOperationException("MapRoom test lighting owner differs from the inspected nine-lamp contract.");
                // Only GameObjects are activated and the enabled flags are left as they were, so
                // the check below passes if any lamp ends up both active and enabled.
                foreach (var item in roomLights) item.Light.gameObject.SetActive(true);
                if (!roomLights.Any(item => item.Light.isActiveAndEnabled)) throw new InvalidOperationException("MapRoom test lamps did not activate.");
                VrLog.Info($"MapRoom test lamps activated: {roomLights.Count}; door/puzzle state unchanged.");
            }
            if (pose == "RiverWater")
            {
                SetWorldPosition(-304f, 2.2f, -676f);
                // Pitch 15 with no yaw; in VR it is then converted into the XR parent's frame like
                // the other poses.
                headRotation = Quaternion.Euler(15f, 0f, 0f);
                if (BigWalkVrLaunch.IsVrMode(Environment.GetCommandLineArgs()))
                {
                    headRotation = Quaternion.Inverse(Resources.FindObjectsOfTypeAll<Camera>().Single(c => c.name == "BigWalkVR XR Camera").transform.parent.rotation) * headRotation;
                }
                else
                {
                    // Outside VR the camera is posed by a postfix on PlayerCameraMinder.Update;
                    // the restorer is installed before patching, so a failed patch still rolls
                    // back.
                    nonVrCaptureCamera = camera;
                    var originalCameraPosition = camera.transform.position;
                    var originalCameraRotation = camera.transform.rotation;
                    var cameraPatch = new Harmony("BigWalkVR.Test.NonVrCapture");
                    var preUpdate = AccessTools.Method(typeof(PlayerCameraMinder), nameof(PlayerCameraMinder.Update));
                    var postUpdate = AccessTools.Method(typeof(VrRenderTestOverrides), nameof(ApplyNonVrCapturePose));
                    restoreNonVrCamera = () =>
                    {
                        cameraPatch.Unpatch(preUpdate, postUpdate);
                        camera.transform.SetPositionAndRotation(originalCameraPosition, originalCameraRotation);
                        nonVrCaptureCamera = null;
                        // Verifies that the non-VR camera Harmony id no longer owns any patch on
                        // Update.
                        if (Harmony.GetPatchInfo(preUpdate)?.Owners.Contains(cameraPatch.Id) == true)
                            throw new InvalidOperationException("Non-VR capture camera patch did not restore.");
                    };
                    cameraPatch.Patch(preUpdate, postfix: new HarmonyMethod(postUpdate));
                    // Applied once immediately so the pose holds even before the next Update runs
                    // the postfix.
                    ApplyNonVrCapturePose(player.cameraMinder);
                }
                hasHeadRotation = true;
            }
            if (pose == "Underwater" || pose == "WaterSurface" || pose == "WaterAbove")
            {
                // Offset 60 west and 50 south of the landmark; height is then taken from Crest's
                // sea level, not the landmark.
                var position = target.transform.position + new Vector3(-60f, 0f, -50f);
                // Underwater sits 1.5 below sea level, WaterAbove 1.5 above it, and WaterSurface
                // exactly at it.
                position.y = water.SeaLevel + (pose == "Underwater" ? -1.5f : pose == "WaterAbove" ? 1.5f : 0f);
                SetWorldPosition(position.x, position.y, position.z);
                // Only WaterSurface gets a 60-degree roll; no conversion to the XR parent's frame
                // is applied here.
                SetHeadRotationEuler(0f, 0f, pose == "WaterSurface" ? 60 : 0);
                water.Underwater.Enabled = true;
            }
            return target.customName;
        }
        catch
        {
            EndCapturePose();
            throw;
        }
    }

    /// <summary>
    /// Returns false when no pose is active. The field is cleared before restore runs, so a restore
    /// that throws still leaves no pose marked active and a new one can begin.
    /// </summary>
    public static bool EndCapturePose()
    {
        if (restoreCapturePose == null) return false;
        var restore = restoreCapturePose;
        restoreCapturePose = null;
        restore();
        VrLog.Info("Capture pose snapshot restored and verified.");
        return true;
    }

    /// <summary>
    /// Rotation is applied directly as given, with no conversion into the XR parent's frame.
    /// </summary>
    public static void SetHeadRotationEuler(float pitch, float yaw, float roll)
    {
        headRotation = Quaternion.Euler(pitch, yaw, roll);
        hasHeadRotation = true;
    }

    public static void ClearHeadRotation()
    {
        hasHeadRotation = false;
        headRotation = Quaternion.identity;
    }

    public static void SetWorldPosition(float x, float y, float z)
    {
        worldPosition = new Vector3(x, y, z);
        hasWorldPosition = true;
    }

    public static void ClearWorldPosition()
    {
        hasWorldPosition = false;
        worldPosition = Vector3.zero;
    }

    /// <summary>
    /// One stored delegate instance is both added and removed, so each unsubscribe matches its
    /// subscription.
    /// </summary>
    private static readonly Il2CppSystem.Action<ScriptableRenderContext, Camera> renderDocCaptureCallback =
        new Action<ScriptableRenderContext, Camera>(CompleteRenderDocCapture);

    private static readonly Il2CppSystem.Action<ScriptableRenderContext, Camera> identityCaptureCallback =
        new Action<ScriptableRenderContext, Camera>(CaptureIdentityControlFrame);

    private static readonly List<Material> identityControlMaterials = new();

    /// <summary>
    /// Arms a repeatable 2D capture. It validates and creates the output directory, freezes time,
    /// enables the settings override and builds the layer-29 scene, then hooks endCameraRendering.
    /// On any failure FinishIdentityControlCapture undoes exactly the steps that ran.
    /// </summary>
    public static void BeginIdentityControlCapture(string outputDirectory)
    {
        if (identityCaptureDirectory != null) throw new InvalidOperationException("An identity-control capture is already active.");
        if (string.IsNullOrWhiteSpace(outputDirectory)) throw new ArgumentException("An identity-control output directory is required.", nameof(outputDirectory));
        identityCaptureDirectory = Directory.CreateDirectory(outputDirectory).FullName;
        identityCaptureWarmupFrames = IdentityCaptureWarmupFrames;
        identityCaptureFrameIndex = 0;
        // The original time scale is saved before the try, so the cleanup after a failure restores
        // the real value.
        identityCaptureOriginalTimeScale = Time.timeScale;
        try
        {
            VrSettingsMenu.BeginIdentityCaptureOverride();
            identityCaptureOverrideActive = true;
            Time.timeScale = 0f;
            CreateIdentityControlScene();
            RenderPipelineManager.endCameraRendering += identityCaptureCallback;
            identityCaptureSubscriptionActive = true;
            VrLog.Info("Identity control deterministic 2D capture armed: " + identityCaptureDirectory);
        }
        catch
        {
            FinishIdentityControlCapture();
            throw;
        }
    }

    /// <summary>
    /// Does nothing when no capture is armed; otherwise it runs the same teardown as a completed
    /// capture.
    /// </summary>
    public static void CancelIdentityControlCapture()
    {
        if (identityCaptureDirectory == null) return;
        FinishIdentityControlCapture();
        VrLog.Info("Identity control 2D capture canceled and runtime state restored.");
    }

    /// <summary>
    /// Runs after every camera render but acts only for the desktop output camera. With a warm-up
    /// of 4, the post-decrement skips counts 4, 3, 2 and 1, so the fifth matching render writes
    /// frame 0 and the sixth writes frame 1 and the manifest.
    /// </summary>
    private static void CaptureIdentityControlFrame(ScriptableRenderContext _, Camera camera)
    {
        if (identityCaptureDirectory == null || camera == null ||
            camera.name != "BigWalkVR Dev Camera Desktop Output") return;
        if (identityCaptureWarmupFrames-- > 0) return;
        try
        {
            // Single throws if the dev capture camera is missing or duplicated; that error is
            // caught below like any other check.
            var devCamera = Resources.FindObjectsOfTypeAll<Camera>()
                .Single(candidate => candidate.name == "BigWalkVR Dev Capture Camera");
            var devData = devCamera.GetComponent<UniversalAdditionalCameraData>() ??
                throw new InvalidOperationException("The dev capture camera has no URP camera data.");
            var target = devCamera.targetTexture ??
                throw new InvalidOperationException("The dev capture camera has no 2D target texture.");
            if (target.dimension != TextureDimension.Tex2D || target.volumeDepth != 1)
                throw new InvalidOperationException($"The dev capture target is not 2D: {target.dimension}, depth {target.volumeDepth}.");
            if (devData.renderPostProcessing || devData.dithering)
                throw new InvalidOperationException($"The dev capture camera retained temporal image processing: post={devData.renderPostProcessing}, dither={devData.dithering}.");
            // The dev camera must be unparented, orthographic, culling only layer 29, and at the
            // origin with identity rotation, within 0.0001 units and 0.001 degrees.
            if (devCamera.transform.parent != null ||
                !devCamera.orthographic ||
                devCamera.cullingMask != VrDevCamera.IdentityControlLayerMask ||
                devCamera.transform.position.sqrMagnitude > 0.00000001f ||
                Quaternion.Angle(devCamera.transform.rotation, Quaternion.identity) > 0.001f)
                throw new InvalidOperationException($"The dev capture camera did not retain the deterministic control state: orthographic={devCamera.orthographic}, mask={devCamera.cullingMask}, position={devCamera.transform.position}, rotation={devCamera.transform.rotation.eulerAngles}.");
            if (camera.transform.parent != null ||
                (camera.transform.position - VrDevCamera.IdentityDesktopPosition).sqrMagnitude > 0.000001f ||
                Quaternion.Angle(camera.transform.rotation, Quaternion.identity) > 0.001f)
                throw new InvalidOperationException($"The desktop output camera did not retain the deterministic control transform: parent={camera.transform.parent}, position={camera.transform.position}, rotation={camera.transform.rotation.eulerAngles}.");
            // The control scene must be active and hold exactly its three panel renderers.
            if (identityControlSceneRoot == null || !identityControlSceneRoot.activeInHierarchy ||
                identityControlSceneRoot.GetComponentsInChildren<MeshRenderer>().Length != 3)
                throw new InvalidOperationException("The deterministic identity-control scene is incomplete.");
            var frame = identityCaptureFrameIndex++;
            WriteRenderTexturePpm(target, Path.Combine(identityCaptureDirectory, $"dev-camera-{frame}.ppm"));
            WriteBackbufferPpm(Path.Combine(identityCaptureDirectory, $"desktop-mirror-{frame}.ppm"));
            // Only after the last frame do the manifest and teardown run; earlier frames return
            // here and wait for the next render.
            if (identityCaptureFrameIndex < IdentityCaptureFrameCount) return;
            var manifestPath = Path.Combine(identityCaptureDirectory, "capture.json");
            File.WriteAllText(manifestPath,
                $"{{\"frames\":{IdentityCaptureFrameCount},\"devWidth\":{target.width},\"devHeight\":{target.height}," +
                $"\"desktopWidth\":{Screen.width},\"desktopHeight\":{Screen.height},\"renderPostProcessing\":false,\"dithering\":false," +
                "\"deterministicScene\":true,\"shader\":\"Universal Render Pipeline/Lit\",\"rendererCount\":3}");
            var directory = identityCaptureDirectory;
            FinishIdentityControlCapture();
            VrLog.Info("Identity control 2D capture written: " + directory);
        }
        catch (Exception error)
        {
            var directory = identityCaptureDirectory;
            // The error text is written into the capture directory, and the finally makes sure
            // teardown still happens even if that write fails.
            try { File.WriteAllText(Path.Combine(directory, "capture-error.txt"), error.ToString()); }
            finally { FinishIdentityControlCapture(); }
            VrLog.Error($"Identity control 2D capture failed: {error}");
        }
    }

    /// <summary>
    /// Reads the render texture by making it the active target for the readback, then restores the
    /// previous active target.
    /// </summary>
    private static void WriteRenderTexturePpm(RenderTexture source, string path)
    {
        var previous = RenderTexture.active;
        try
        {
            RenderTexture.active = source;
            WriteActiveTargetPpm(source.width, source.height, path);
        }
        finally { RenderTexture.active = previous; }
    }

    /// <summary>
    /// Builds the scene the identity capture renders: one layer-scoped directional light and three
    /// flat URP/Lit cube panels on layer 29. Any previous scene is released first, so repeated
    /// calls do not leave copies behind.
    /// </summary>
    private static void CreateIdentityControlScene()
    {
        ReleaseIdentityControlScene();
        var shader = Shader.Find("Universal Render Pipeline/Lit") ??
            throw new InvalidOperationException("The shipped Universal Render Pipeline/Lit shader is not loaded.");
        if (!shader.isSupported)
            throw new InvalidOperationException("The shipped Universal Render Pipeline/Lit shader is not supported by the active D3D11 device.");
        // HideAndDontSave keeps these objects out of the hierarchy and scene saves and stops them
        // being unloaded with the scene.
        identityControlSceneRoot = new GameObject("BigWalkVR Identity Control Scene")
        {
            layer = VrDevCamera.IdentityControlLayer,
            hideFlags = HideFlags.HideAndDontSave
        };
        var lightObject = new GameObject("BigWalkVR Identity Control Light")
        {
            layer = VrDevCamera.IdentityControlLayer,
            hideFlags = HideFlags.HideAndDontSave
        };
        lightObject.transform.SetParent(identityControlSceneRoot.transform, false);
        var directionalLight = lightObject.AddComponent<Light>();
        directionalLight.type = LightType.Directional;
        directionalLight.color = Color.white;
        directionalLight.intensity = 1.5f;
        // The light affects only layer 29, so world objects are unlit by it and the panels take no
        // other light through this mask.
        directionalLight.cullingMask = VrDevCamera.IdentityControlLayerMask;
        directionalLight.shadows = LightShadows.None;
        directionalLight.renderMode = LightRenderMode.ForcePixel;
        var colors = new[] { new Color(0.75f, 0.25f, 0.5f, 1f), new Color(0.25f, 0.75f, 0.5f, 1f), new Color(0.25f, 0.5f, 0.75f, 1f) };
        var xs = new[] { -1.05f, 0f, 1.05f };
        for (var index = 0; index < colors.Length; index++)
        {
            // Each panel sets its own layer and flags, since a child does not inherit them from
            // its parent.
            var panel = GameObject.CreatePrimitive(PrimitiveType.Cube);
            panel.name = $"BigWalkVR Identity Control Panel {index}";
            panel.layer = VrDevCamera.IdentityControlLayer;
            panel.hideFlags = HideFlags.HideAndDontSave;
            panel.transform.SetParent(identityControlSceneRoot.transform, false);
            // Panels sit 2 units ahead at x −1.05, 0 and 1.05. The middle one is raised to 0.15
            // and taller (1.25 against 0.85); the outer two drop to −0.15.
            panel.transform.localPosition = new Vector3(xs[index], index == 1 ? 0.15f : -0.15f, 2f);
            panel.transform.localScale = new Vector3(0.75f, index == 1 ? 1.25f : 0.85f, 0.1f);
            var collider = panel.GetComponent<Collider>();
            if (collider != null) UnityEngine.Object.Destroy(collider);
            // Materials are created here and are not owned by any GameObject, so they are tracked
            // in identityControlMaterials and destroyed separately.
            var material = new Material(shader)
            {
                name = $"BigWalkVR Identity Control Material {index}",
                hideFlags = HideFlags.HideAndDontSave,
                enableInstancing = false
            };
            material.SetColor("_BaseColor", colors[index]);
            material.SetColor("_EmissionColor", Color.black);
            material.SetFloat("_Metallic", 0f);
            material.SetFloat("_Smoothness", 0f);
            // Surface 0 with alpha clip off and ZWrite on gives opaque output, Cull 0 turns off
            // face culling, and metallic, smoothness and emission are zeroed for flat shading.
            material.SetFloat("_Surface", 0f);
            material.SetFloat("_AlphaClip", 0f);
            material.SetFloat("_Cull", 0f);
            material.SetFloat("_ZWrite", 1f);
            material.DisableKeyword("_EMISSION");
            var renderer = panel.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // Shadows, probes and motion vectors are turned off so the panels' colour comes only
            // from their base colour and the layer-scoped light.
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            identityControlMaterials.Add(material);
        }
        VrLog.Info("Identity control deterministic scene created with three test-owned URP/Lit panels and a layer-scoped directional light.");
    }

    /// <summary>
    /// Destroying the root takes the light and panels with it; the list is emptied so later calls
    /// do nothing, and the log line appears only when materials were actually released.
    /// </summary>
    private static void ReleaseIdentityControlScene()
    {
        if (identityControlSceneRoot != null) UnityEngine.Object.Destroy(identityControlSceneRoot);
        identityControlSceneRoot = null;
        foreach (var material in identityControlMaterials)
            if (material != null) UnityEngine.Object.Destroy(material);
        var released = identityControlMaterials.Count > 0;
        identityControlMaterials.Clear();
        if (released) VrLog.Info("Identity control deterministic scene destroyed and test-owned materials released.");
    }

    /// <summary>
    /// A null active render texture makes ReadPixels read from the screen backbuffer at screen
    /// size.
    /// </summary>
    private static void WriteBackbufferPpm(string path)
    {
        var previous = RenderTexture.active;
        try
        {
            RenderTexture.active = null;
            WriteActiveTargetPpm(Screen.width, Screen.height, path);
        }
        finally { RenderTexture.active = previous; }
    }

    /// <summary>
    /// Reads the active target into a temporary RGBA32 texture and writes a binary P6 PPM. The
    /// alpha channel is dropped, so a 2×1 image gives 6 data bytes after the header. The checked
    /// multiply throws on overflow before allocating.
    /// </summary>
    private static void WriteActiveTargetPpm(int width, int height, string path)
    {
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false, true);
        try
        {
            texture.ReadPixels(new Rect(0f, 0f, width, height), 0, 0, false);
            texture.Apply(false, false);
            var colors = texture.GetPixels32();
            var data = new byte[checked(width * height * 3)];
            var destination = 0;
            // Rows are written from the top down (y = height−1 first), because the pixel array
            // starts at the bottom row and PPM starts at the top.
            for (var y = height - 1; y >= 0; y--)
            {
                var row = y * width;
                for (var x = 0; x < width; x++)
                {
                    var color = colors[row + x];
                    data[destination++] = color.r;
                    data[destination++] = color.g;
                    data[destination++] = color.b;
                }
            }
            using var file = File.Create(path);
            var header = Encoding.ASCII.GetBytes($"P6\n{width} {height}\n255\n");
            file.Write(header, 0, header.Length);
            file.Write(data, 0, data.Length);
        }
        finally { UnityEngine.Object.Destroy(texture); }
    }

    /// <summary>
    /// Safe to call more than once or after a partial arm: the subscription and the settings
    /// override are undone only if their flags say they ran. The time scale is always restored from
    /// the saved value.
    /// </summary>
    private static void FinishIdentityControlCapture()
    {
        if (identityCaptureSubscriptionActive)
        {
            RenderPipelineManager.endCameraRendering -= identityCaptureCallback;
            identityCaptureSubscriptionActive = false;
        }
        ReleaseIdentityControlScene();
        Time.timeScale = identityCaptureOriginalTimeScale;
        if (identityCaptureOverrideActive)
        {
            VrSettingsMenu.EndIdentityCaptureOverride();
            identityCaptureOverrideActive = false;
        }
        identityCaptureDirectory = null;
        identityCaptureWarmupFrames = 0;
        identityCaptureFrameIndex = 0;
    }

    /// <summary>
    /// A non-zero native result throws before the callback is attached, so a failed begin leaves
    /// nothing subscribed.
    /// </summary>
    public static void BeginRenderDocCapture(string pathTemplate)
    {
        var result = NativeVr.BeginRenderDocCapture(pathTemplate);
        if (result != 0)
            throw new InvalidOperationException($"Could not begin the RenderDoc capture: {result}.");
        renderDocCaptureTemplate = pathTemplate;
        RenderPipelineManager.endCameraRendering += renderDocCaptureCallback;
    }

    /// <summary>
    /// Polled after each camera render until the native side reports completion. It then
    /// unsubscribes, ends the capture and writes the returned text to "&lt;template&gt;.complete".
    /// </summary>
    private static void CompleteRenderDocCapture(ScriptableRenderContext context, Camera camera)
    {
        if (NativeVr.IsRenderDocCaptureComplete() == 0) return;
        RenderPipelineManager.endCameraRendering -= renderDocCaptureCallback;
        var json = EndRenderDocCapture();
        File.WriteAllText(renderDocCaptureTemplate + ".complete", json);
        VrLog.Info("RenderDoc capture complete: " + renderDocCaptureTemplate);
        renderDocCaptureTemplate = null;
    }

    /// <summary>
    /// The buffer's capacity (4096) is passed as its size, and the indirect-draw resources are
    /// freed in every case, including a failed end.
    /// </summary>
    private static string EndRenderDocCapture()
    {
        var buffer = new StringBuilder(4096);
        try
        {
            var result = NativeVr.EndRenderDocCapture(buffer, (uint)buffer.Capacity);
            if (result != 0)
                throw new InvalidOperationException($"Could not end the RenderDoc capture: {result}.");
            return buffer.ToString();
        }
        finally
        {
            ReleaseRenderDocIndirectDrawControl();
        }
    }

    /// <summary>
    /// Issues one instanced indirect draw of a tiny magenta triangle inside a named sample, so a
    /// capture contains a known indirect call. Earlier resources are released first.
    /// </summary>
    public static void IssueRenderDocIndirectDrawControl()
    {
        ReleaseRenderDocIndirectDrawControl();
        var shader = Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(candidate => candidate.name == "BigWalkVR/FlatUnlit") ??
                     throw new InvalidOperationException("The RenderDoc indirect-draw control shader is not loaded.");
        renderDocIndirectMesh = new Mesh { name = "BigWalkVR RenderDoc indirect control" };
        // The triangle is 0.02 units wide at z 0.5.
        renderDocIndirectMesh.vertices = new[]
        {
            new Vector3(-0.01f, -0.01f, 0.5f),
            new Vector3(0f, 0.01f, 0.5f),
            new Vector3(0.01f, -0.01f, 0.5f)
        };
        renderDocIndirectMesh.triangles = new[] { 0, 1, 2 };
        renderDocIndirectMesh.UploadMeshData(false);
        renderDocIndirectMaterial = new Material(shader)
        {
            name = "BigWalkVR RenderDoc indirect control",
            enableInstancing = true,
            hideFlags = HideFlags.HideAndDontSave
        };
        renderDocIndirectMaterial.SetColor("_Color0", Color.magenta);
        // One element of five uints: index count per instance, instance count, start index, base
        // vertex and start instance. Here that is 3 indices, 2 instances, all offsets 0.
        renderDocIndirectArgs = new ComputeBuffer(1, 5 * sizeof(uint), ComputeBufferType.IndirectArguments);
        var indirectArgs = new Il2CppSystem.Collections.Generic.List<uint>();
        indirectArgs.Add(3);
        indirectArgs.Add(2);
        indirectArgs.Add(0);
        indirectArgs.Add(0);
        indirectArgs.Add(0);
        renderDocIndirectArgs.SetData(indirectArgs);
        var commandBuffer = new CommandBuffer { name = "BigWalkVR RenderDoc indirect positive control" };
        try
        {
            commandBuffer.BeginSample("BigWalkVR.RenderDocIndirectPositiveControl");
            commandBuffer.DrawMeshInstancedIndirect(
                renderDocIndirectMesh, 0, renderDocIndirectMaterial, 0, renderDocIndirectArgs, 0);
            commandBuffer.EndSample("BigWalkVR.RenderDocIndirectPositiveControl");
            Graphics.ExecuteCommandBuffer(commandBuffer);
        }
        finally
        {
            // Only the command buffer is released here; the mesh, material and args buffer stay
            // alive until ReleaseRenderDocIndirectDrawControl runs.
            commandBuffer.Release();
        }
    }

    private static void ReleaseRenderDocIndirectDrawControl()
    {
        renderDocIndirectArgs?.Dispose();
        renderDocIndirectArgs = null;
        if (renderDocIndirectMaterial != null) UnityEngine.Object.Destroy(renderDocIndirectMaterial);
        renderDocIndirectMaterial = null;
        if (renderDocIndirectMesh != null) UnityEngine.Object.Destroy(renderDocIndirectMesh);
        renderDocIndirectMesh = null;
    }

    /// <summary>
    /// Returns the head rotation the camera should use: the override if set, otherwise the tracked
    /// value. During a yaw sweep a world-up yaw of elapsed seconds times speed is applied on top;
    /// at 30 degrees per second, 2 seconds in gives a 60-degree turn.
    /// </summary>
    internal static Quaternion ApplyHeadRotation(Quaternion trackedRotation)
        => profileYawSweep
            ? Quaternion.Euler(0f, (Time.realtimeSinceStartup - profileYawStart) * profileYawSpeed, 0f) *
              (hasHeadRotation ? headRotation : trackedRotation)
            : hasHeadRotation ? headRotation : trackedRotation;

    /// <summary>
    /// Writes only while a world-position override is set; otherwise the camera transform is left
    /// as the caller has it.
    /// </summary>
    internal static void ApplyWorldPosition(Transform cameraTransform) { if (hasWorldPosition) cameraTransform.position = worldPosition; }
}
}
