/*
 * Chooses VR or flat mode from launch arguments or a running vrserver process, then installs the
 * mod's Harmony patches and runs per-frame VR work inside the game. The plugin's Load registers
 * the injected component types, passes the Harmony instance and config to BigWalkVrRuntime, and
 * adds a lifecycle component whose Start, LateUpdate and OnApplicationQuit call into the runtime.
 * CameraCapture holds static state about which game camera and which menu canvas roots the VR view
 * should use, and postfix patches on the menu and world managers update that state.
 * MenuChimeSpatializer mutes the menu stinger and replays it as eight scheduled slices placed at
 * random points on a sphere around the headset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.XR;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Mirror;
using Object = UnityEngine.Object;
namespace BigWalkVR
{
    internal static class BigWalkVrLaunch
    {
        internal const string VrArgument = "-bigwalkvr-vr";
        internal const string NonVrArgument = "-bigwalkvr-non-vr";

        /// <summary>
        /// An explicit argument wins, and the VR argument is checked first, so passing both selects
        /// VR. With neither argument, VR mode is on only while some process named vrserver is
        /// running.
        /// </summary>
        internal static bool IsVrMode(string[] arguments)
        {
            if (HasArgument(arguments, VrArgument)) return true;
            if (HasArgument(arguments, NonVrArgument)) return false;
            return Process.GetProcessesByName("vrserver").Length > 0;
        }

        /// <summary>
        /// Compares whole arguments without regard to case, so -BIGWALKVR-VR also matches, but a
        /// longer argument that contains the flag does not.
        /// </summary>
        internal static bool HasArgument(string[] arguments, string expected)
        {
            return arguments.Any(argument =>
                string.Equals(argument, expected, StringComparison.OrdinalIgnoreCase));
        }
    }
}
namespace BigWalkVR
{
    [BepInPlugin(Id, "Big Walk VR", Version)]
    public sealed class BigWalkVrPlugin : BasePlugin
    {
        internal const string Id = "com.circuit.bigwalkvr";
        internal const string Version = "1.0.18";

        private Harmony harmony;

        /// <summary>
        /// Logging is set up first so later steps can report. Both types are registered with IL2CPP
        /// before AddComponent runs, because an injected type must be registered before a component
        /// of that type can be created.
        /// </summary>
        public override void Load()
        {
            VrLog.Initialize(Log);
            harmony = new Harmony(Id);
            ClassInjector.RegisterTypeInIl2Cpp<BigWalkVrLifecycle>();
            ClassInjector.RegisterTypeInIl2Cpp<SteamAudioSourceFilter>();
            BigWalkVrRuntime.Load(harmony, Config);
            AddComponent<BigWalkVrLifecycle>();
        }

        /// <summary>
        /// Shutdown is guarded by a flag, so running it here after OnApplicationQuit has already
        /// shut down does nothing more. Patches are removed afterwards.
        /// </summary>
        public override bool Unload()
        {
            BigWalkVrRuntime.Shutdown();
            harmony.UnpatchSelf();
            return true;
        }
    }

    internal sealed class BigWalkVrLifecycle : MonoBehaviour
    {
        public void Start()
        {
            BigWalkVrRuntime.Start();
        }

        public void LateUpdate()
        {
            BigWalkVrRuntime.LateUpdate();
        }

        /// <summary>
        /// The session lock is deleted before teardown, so the lock file is gone even if shutdown
        /// fails.
        /// </summary>
        public void OnApplicationQuit()
        {
            BigWalkVrRuntime.MarkCleanExit();
            BigWalkVrRuntime.Shutdown();
        }
    }

    internal static class BigWalkVrRuntime
    {
        private static Harmony harmony;
        private static UnityXrRuntime xrRuntime;
        private static VrRenderer renderer;
        /// <summary>
        /// Set by the first frame that throws; VR rendering then stays stopped for the rest of the
        /// session, while the crosshair is still hidden every frame.
        /// </summary>
        private static bool renderFailed;
        private static bool vrMode;
        private static bool networkObserver;
        private static bool autoContinue;
        private static bool autoContinued;
        /// <summary>
        /// Makes Shutdown run only once, whether it is reached from OnApplicationQuit or from
        /// Unload.
        /// </summary>
        private static bool shuttingDown;

        /// <summary>
        /// The hand, compatibility and version networking patches are installed in both modes, so
        /// flat players still exchange VR player data. Every other patch is installed only in VR
        /// mode.
        /// </summary>
        internal static void Load(Harmony harmonyInstance, ConfigFile config)
        {
            harmony = harmonyInstance;

            var arguments = Environment.GetCommandLineArgs();
            vrMode = BigWalkVrLaunch.IsVrMode(arguments);
            VrHandNetworking.Install(harmony);
            VrCompatibilityNetworking.Install(harmony);
            VrVersionCompatibility.Install(harmony);
            if (!vrMode)
            {
                VrLog.Info("Non-VR mode enabled with VR player networking.");
                return;
            }

            // In VR mode, this flag makes Start skip all OpenVR and rendering setup.
            networkObserver = Array.IndexOf(arguments, "-bigwalkvr-network-observer") >= 0;
            SteamAudioRuntime.PerformanceDiagnostics =
                Array.IndexOf(arguments, "-bigwalkvr-audio-diagnostics") >= 0;
            // A marker file in the app directory turns on auto-continue for one launch only,
            // because the file is deleted as soon as it is found. The same flag turns on chime
            // diagnostics.
            var autoContinueFile = Path.Combine(AppContext.BaseDirectory, "bigwalkvr-auto-continue");
            autoContinue = File.Exists(autoContinueFile);
            if (autoContinue) File.Delete(autoContinueFile);
            MenuChimeSpatializer.Diagnostics = autoContinue;
            CameraCapture.Install(harmony);
            VrSettingsMenu.Install(config, harmony);
            VrUiPointer.Install(harmony);
            VrLocomotion.Install(harmony);
            VrInteraction.Install(harmony);
            VrViewTakeover.Install(harmony);
            VrGrabbing.Install(harmony);
        }

        /// <summary>
        /// Setup runs only under Direct3D 11. Any failure unwinds the steps that were started and
        /// leaves renderer null, so LateUpdate then returns at once.
        /// </summary>
        internal static void Start()
        {
            if (!vrMode) return;
            if (networkObserver)
            {
                VrLog.Info("Network observer mode enabled without OpenVR rendering.");
                return;
            }

            if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Direct3D11)
            {
                VrLog.Error($"Big Walk VR requires Direct3D 11, but the game is using " +
                            $"{SystemInfo.graphicsDeviceType}.");
                return;
            }

            // Records whether xrRuntime.Initialize completed, so the catch block shuts down the XR
            // runtime only if it actually started.
            var unityXrStarted = false;
            try
            {
                XrRenderPipeline.Initialize();
                xrRuntime = new UnityXrRuntime();
                xrRuntime.Initialize();
                unityXrStarted = true;
                renderer = new VrRenderer(xrRuntime.Display);
                renderer.Initialize();
                // As a prefix, ExitWorld runs before the game's own OnStopClient.
                harmony.Patch(
                    AccessTools.Method(typeof(PlayerCharacter), nameof(PlayerCharacter.OnStopClient)),
                    prefix: new HarmonyMethod(typeof(BigWalkVrRuntime), nameof(ExitWorld)));
                SteamAudioRuntime.Initialize();
                WorldAudioSpatializer.Install(harmony);
            }
            catch (Exception error)
            {
                // The unwind runs in reverse order of setup. Unpatch is attempted even when the
                // failure happened before the patch was added.
                SteamAudioRuntime.Shutdown();
                renderer?.Shutdown();
                if (unityXrStarted) xrRuntime.Shutdown();
                harmony.Unpatch(AccessTools.Method(typeof(PlayerCharacter), nameof(PlayerCharacter.OnStopClient)),
                    AccessTools.Method(typeof(BigWalkVrRuntime), nameof(ExitWorld)));
                renderer = null;
                xrRuntime = null;
                VrLog.Error($"OpenVR initialization failed: {error.Message}");
            }
        }

        /// <summary>
        /// CameraCapture.Update runs before RenderFrame, so a camera found this frame is used in
        /// the same frame. Auto-continue runs only after a frame renders without error.
        /// </summary>
        internal static void LateUpdate()
        {
            if (renderer == null) return;
            DisableCrosshair();

            if (renderFailed) return;
            try
            {
                CameraCapture.Update();
                renderer.RenderFrame();
                UpdateAutoContinue();
            }
            catch (Exception error)
            {
                renderFailed = true;
                VrLog.Error($"VR rendering stopped after failure: {error}");
            }
        }

        /// <summary>
        /// Only the local player's client stop resets the renderer and the capture state; other
        /// players stopping are ignored.
        /// </summary>
        private static void ExitWorld(PlayerCharacter __instance)
        {
            if (__instance != WorldManager.localPlayerCharacter) return;
            renderer.ExitWorld();
            CameraCapture.ExitWorld();
        }

        /// <summary>
        /// Runs every frame while a renderer exists, so all four crosshair parts stay hidden.
        /// </summary>
        private static void DisableCrosshair()
        {
            var crosshair = Crosshair.instance;
            if (crosshair is null) return;
            crosshair.crosshairNormal.gameObject.SetActive(false);
            crosshair.crosshairHolding.gameObject.SetActive(false);
            crosshair.crosshairWindup.gameObject.SetActive(false);
            crosshair.wings.gameObject.SetActive(false);
        }

        /// <summary>
        /// Fires at most once per session. FindObjectsOfTypeAll also returns inactive objects, so
        /// only a menu that is active and enabled is continued.
        /// </summary>
        private static void UpdateAutoContinue()
        {
            if (!autoContinue || autoContinued) return;
            var menus = Resources.FindObjectsOfTypeAll<MicCheckMenu>();
            foreach (var menu in menus)
            {
                if (!menu.isActiveAndEnabled) continue;
                autoContinued = true;
                menu.ActionContinue();
                VrLog.Info("Automatically continued past the microphone check menu.");
                return;
            }
        }

        /// <summary>
        /// The lock sits under the game root in UserData/BigWalkVRInstaller, and it is deleted only
        /// if it exists.
        /// </summary>
        internal static void MarkCleanExit()
        {
            var sessionLock = Path.Combine(Paths.GameRootPath,
                "UserData", "BigWalkVRInstaller", "GameSession.lock");
            if (File.Exists(sessionLock)) File.Delete(sessionLock);
        }

        /// <summary>
        /// Hand and compatibility networking state is reset in both modes. Audio, the renderer and
        /// the XR runtime exist only in VR mode and are shut down in that order; the null checks
        /// cover a Start that never created them.
        /// </summary>
        internal static void Shutdown()
        {
            if (shuttingDown) return;
            shuttingDown = true;
            VrHandNetworking.Reset();
            VrCompatibilityNetworking.Reset();
            if (!vrMode) return;
            SteamAudioRuntime.Shutdown();
            renderer?.Shutdown();
            xrRuntime?.Shutdown();
        }
    }
}
namespace BigWalkVR
{
    internal static class CameraCapture
    {
        /// <summary>
        /// Holds root canvases only, with no duplicates, in the order they were added.
        /// </summary>
        private static readonly List<Canvas> canvases = new List<Canvas>();
        /// <summary>
        /// Keyed by instance ID. Each entry is a snapshot taken the first time a root is added, and
        /// RestoreMenuCanvases writes it back and clears it.
        /// </summary>
        private static readonly Dictionary<int, CanvasState> canvasStates =
            new Dictionary<int, CanvasState>();

        internal static Camera Current { get; private set; }
        internal static IReadOnlyList<Canvas> Canvases => canvases;
        /// <summary>
        /// The OR of each captured root's camera culling mask, or of its layer bit when the root
        /// has no world camera.
        /// </summary>
        internal static int MenuCullingMask { get; private set; }
        internal static bool IsWorld { get; private set; }
        internal static bool IsWorldMenuOpen { get; private set; }

        internal static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(MainMenuManager), "Awake"),
                postfix: new HarmonyMethod(typeof(CameraCapture), nameof(CaptureMainMenu)));
            harmony.Patch(AccessTools.Method(typeof(TitleMenu), "Start"),
                postfix: new HarmonyMethod(typeof(CameraCapture), nameof(CaptureTitleMenu)));
            harmony.Patch(AccessTools.Method(typeof(WorldManager), "Start"),
                postfix: new HarmonyMethod(typeof(CameraCapture), nameof(CaptureWorld)));
            harmony.Patch(AccessTools.Method(typeof(WorldMenuManager), "OpenMenu"),
                postfix: new HarmonyMethod(typeof(CameraCapture), nameof(CaptureWorldMenu)));
            harmony.Patch(AccessTools.Method(typeof(WorldMenuManager), "CloseMenu"),
                postfix: new HarmonyMethod(typeof(CameraCapture), nameof(RestoreWorldMenu)));
        }

        /// <summary>
        /// Entering the main menu ends any world state, then captures the menu camera and canvases.
        /// </summary>
        public static void CaptureMainMenu(MainMenuManager __instance)
        {
            IsWorld = false;
            IsWorldMenuOpen = false;
            UseCamera(__instance.myCamera, "main menu");
            CaptureMenuCanvases(__instance);
        }

        /// <summary>
        /// Searches parent objects, including inactive ones, for the MainMenuManager that owns this
        /// title menu.
        /// </summary>
        public static void CaptureTitleMenu(TitleMenu __instance)
        {
            var menuManager = __instance.GetComponentInParent<MainMenuManager>(true);
            UseCamera(menuManager.myCamera, "title menu");
            CaptureMenuCanvases(menuManager);
        }

        /// <summary>
        /// Menu canvases are restored before the list is cleared, so entering the world puts back
        /// any menu canvas settings first.
        /// </summary>
        public static void CaptureWorld(WorldManager __instance)
        {
            RestoreMenuCanvases();
            IsWorld = true;
            IsWorldMenuOpen = false;
            UseCamera(__instance.playerCameraReferences.playerCamera, "world");
            canvases.Clear();
            MenuCullingMask = 0;
        }

        /// <summary>
        /// If the current mode has no pause menu, nothing changes. Otherwise the pause menu's root
        /// canvas replaces the whole canvas set.
        /// </summary>
        public static void CaptureWorldMenu(WorldMenuManager __instance)
        {
            var pauseMenu = __instance.pauseMenuForCurrentMode;
            if (pauseMenu == null) return;
            canvases.Clear();
            MenuCullingMask = 0;
            AddMenuCanvas(pauseMenu);
            IsWorldMenuOpen = true;
        }

        public static void RestoreWorldMenu()
        {
            IsWorldMenuOpen = false;
            RestoreMenuCanvases();
            canvases.Clear();
            MenuCullingMask = 0;
        }

        /// <summary>
        /// Clearing Current lets Update search for a camera again once menu canvases are present.
        /// </summary>
        internal static void ExitWorld()
        {
            RestoreMenuCanvases();
            Current = null;
            IsWorld = false;
            IsWorldMenuOpen = false;
            canvases.Clear();
            MenuCullingMask = 0;
        }

        /// <summary>
        /// Replaces the canvas set with the sign's root canvas; existing snapshots are kept until a
        /// later restore.
        /// </summary>
        internal static void CaptureSignInput(Canvas canvas)
        {
            IsWorldMenuOpen = false;
            canvases.Clear();
            MenuCullingMask = 0;
            AddCanvasRoot(canvas);
        }

        internal static void RestoreSignInput()
        {
            IsWorldMenuOpen = false;
            RestoreMenuCanvases();
            canvases.Clear();
            MenuCullingMask = 0;
        }

        internal static void AddOverlayCanvas(Canvas canvas)
        {
            AddCanvasRoot(canvas);
        }

        /// <summary>
        /// Drops the root and its snapshot without writing the snapshot back, so the canvas keeps
        /// whatever settings it has at that moment.
        /// </summary>
        internal static void RemoveOverlayCanvas(Canvas canvas)
        {
            var root = canvas.rootCanvas;
            canvases.Remove(root);
            canvasStates.Remove(root.GetInstanceID());
        }

        /// <summary>
        /// Falls back to the first enabled, active camera found, but only outside the world, with
        /// no camera captured and at least one canvas present. The mod's own XR camera is skipped.
        /// </summary>
        internal static void Update()
        {
            // Unity's null check also removes canvases that have been destroyed.
            canvases.RemoveAll(canvas => canvas == null);
            if (IsWorld || Current != null || canvases.Count == 0) return;

            var cameras = Resources.FindObjectsOfTypeAll<Camera>();
            foreach (var camera in cameras)
            {
                if (!camera.enabled || !camera.gameObject.activeInHierarchy ||
                    camera.gameObject.name == "BigWalkVR XR Camera") continue;
                UseCamera(camera, "active menu");
                return;
            }
        }

        /// <summary>
        /// Hides two mask objects under HostMenu_Select. The title menu's root is added first, then
        /// the root of every child canvas, including inactive ones; AddCanvasRoot ignores duplicate
        /// roots.
        /// </summary>
        private static void CaptureMenuCanvases(MainMenuManager menuManager)
        {
            var hostMenuSelect = menuManager.transform.Find("HostMenu_Select");
            hostMenuSelect.Find("Mask_Top").gameObject.SetActive(false);
            hostMenuSelect.Find("Mask_Bottom").gameObject.SetActive(false);
            canvases.Clear();
            MenuCullingMask = 0;
            AddCanvasRoot(menuManager.titleMenu.GetComponentInParent<Canvas>(true));
            var menuCanvases = menuManager.GetComponentsInChildren<Canvas>(true);
            foreach (var canvas in menuCanvases) AddCanvasRoot(canvas);
            VrLog.Info($"Captured {canvases.Count} main menu canvas roots for VR.");
        }

        private static void AddMenuCanvas(Component menu)
        {
            AddCanvasRoot(menu.GetComponentInParent<Canvas>(true));
        }

        /// <summary>
        /// A root that is already listed adds nothing to the mask. For example, a root on layer 5
        /// with no world camera adds 1 &lt;&lt; 5 = 32. A snapshot is still added if the root has
        /// none.
        /// </summary>
        private static void AddCanvasRoot(Canvas canvas)
        {
            var root = canvas.rootCanvas;
            if (!canvases.Any(existing => existing == root))
            {
                canvases.Add(root);
                MenuCullingMask |= root.worldCamera != null
                    ? root.worldCamera.cullingMask
                    : 1 << root.gameObject.layer;
            }
            var identifier = root.GetInstanceID();
            if (!canvasStates.ContainsKey(identifier))
                canvasStates.Add(identifier, new CanvasState(root));
        }

        /// <summary>
        /// Canvases destroyed since their snapshot are skipped. All snapshots are dropped
        /// afterwards, including the skipped ones.
        /// </summary>
        private static void RestoreMenuCanvases()
        {
            foreach (var state in canvasStates.Values)
            {
                if (state.Canvas == null) continue;
                state.Canvas.renderMode = state.RenderMode;
                state.Canvas.worldCamera = state.WorldCamera;
                state.Canvas.transform.localScale = state.LocalScale;
                state.Canvas.transform.SetPositionAndRotation(state.Position, state.Rotation);
            }
            canvasStates.Clear();
        }

        /// <summary>
        /// A null camera leaves the previous Current in place, but the attempt is still logged.
        /// </summary>
        private static void UseCamera(Camera camera, string source)
        {
            if (camera != null) Current = camera;
            VrLog.Info($"Captured {source} camera for VR: {(camera == null ? "null" : "ready")}.");
        }

        private sealed class CanvasState
        {
            internal readonly Canvas Canvas;
            internal readonly RenderMode RenderMode;
            internal readonly Camera WorldCamera;
            internal readonly Vector3 LocalScale;
            internal readonly Vector3 Position;
            internal readonly Quaternion Rotation;

            internal CanvasState(Canvas canvas)
            {
                Canvas = canvas;
                RenderMode = canvas.renderMode;
                WorldCamera = canvas.worldCamera;
                LocalScale = canvas.transform.localScale;
                Position = canvas.transform.position;
                Rotation = canvas.transform.rotation;
            }
        }
    }
}
namespace BigWalkVR
{
    internal static class MenuChimeSpatializer
    {
        /// <summary>
        /// Start offsets in seconds of the eight chimes inside the stinger clip, in ascending
        /// order.
        /// </summary>
        private static readonly float[] chimeTimes =
        {
            1.635f, 1.944f, 2.251f, 2.568f, 2.891f, 3.189f, 3.515f, 3.819f,
        };
        /// <summary>
        /// Offsets relative to the listener at capture time; each source is placed once and does
        /// not follow later head movement.
        /// </summary>
        private static readonly Vector3[] positions = new Vector3[8];
        private static readonly AudioSource[] chimeSources = new AudioSource[8];
        private static readonly SteamAudioSourceFilter[] chimeFilters =
            new SteamAudioSourceFilter[8];
        private static readonly System.Random random = new System.Random();

        private static AudioSourceController controller;
        private static AudioSource originalSource;
        /// <summary>
        /// Index of the next chime whose start the play head has not yet reached; used only to pace
        /// the diagnostic logs.
        /// </summary>
        private static int nextChime;

        internal static bool Diagnostics { get; set; }

        internal static void Reset()
        {
            if (controller != null) EndStinger();
        }

        /// <summary>
        /// A new stinger controller replaces the current split, and a missing stinger ends it. The
        /// original is muted again each frame. For example, at play head 1.95 both chime 0 (1.635 -
        /// 0.03 = 1.605) and chime 1 (1.914) have started, so nextChime becomes 2.
        /// </summary>
        internal static void Update(Transform hmd)
        {
            var stinger = GlobalAudioEffects.Instance.MenuAudio._stingerASC;
            if (stinger != null && stinger != controller)
                CaptureStinger(stinger, hmd);

            if (controller == null) return;
            if (stinger == null)
            {
                EndStinger();
                return;
            }

            originalSource.mute = true;
            var playHead = stinger.PlayHead;
            UpdateVolumes(playHead);
            const float syntheticLeadTime = 0.03f;
            while (nextChime < 8 && playHead >= chimeTimes[nextChime] - syntheticLeadTime)
            {
                if (Diagnostics) LogChime(nextChime, hmd);
                nextChime++;
            }
        }

        private static void CaptureStinger(AudioSourceController stinger, Transform listener)
        {
            if (controller != null) EndStinger();

            controller = stinger;
            originalSource = stinger.AudioSource;
            originalSource.mute = true;
            GenerateLayout();
            CreateChimeSources(listener);
            nextChime = 0;
            if (Diagnostics)
                VrLog.Info("Split the menu stinger across 8 fixed spatial sources around the HMD.");
        }

        /// <summary>
        /// scheduledTime is the DSP time at which the clip began, so each slice lines up with the
        /// original. For example, slice 0 plays the clip from 1.605 s, starting at scheduledTime +
        /// 1.605 and stopping at scheduledTime + 1.914, where slice 1 begins. The last slice plays
        /// to the end of the clip.
        /// </summary>
        private static void CreateChimeSources(Transform listener)
        {
            var original = controller.AudioSource;
            var scheduledTime = AudioSettings.dspTime - controller.PlayHead;
            for (var index = 0; index < 8; index++)
            {
                var chimeObject = new GameObject($"BigWalkVR Menu Chime {index + 1}");
                // Keeps the slices alive across scene loads until EndStinger destroys them.
                UnityEngine.Object.DontDestroyOnLoad(chimeObject);
                var chime = chimeObject.AddComponent<AudioSource>();
                CopySourceSettings(original, chime);
                chime.transform.position = listener.TransformPoint(positions[index]);
                chimeFilters[index] = SteamAudioRuntime.Attach(chime);
                var startTime = chimeTimes[index] - 0.03f;
                chime.time = startTime;
                chime.PlayScheduled(scheduledTime + startTime);
                if (index < 7)
                    chime.SetScheduledEndTime(scheduledTime + chimeTimes[index + 1] - 0.03f);
                chimeSources[index] = chime;
            }
        }

        /// <summary>
        /// Copies the mixer routing and level settings, but forces a one-shot 2D source with no
        /// spread, doppler or pan, so Unity applies no positional effect of its own.
        /// </summary>
        private static void CopySourceSettings(AudioSource original, AudioSource source)
        {
            source.clip = original.clip;
            source.outputAudioMixerGroup = original.outputAudioMixerGroup;
            source.priority = original.priority;
            source.pitch = original.pitch;
            source.volume = original.volume;
            source.bypassEffects = original.bypassEffects;
            source.bypassListenerEffects = original.bypassListenerEffects;
            source.bypassReverbZones = original.bypassReverbZones;
            source.rolloffMode = original.rolloffMode;
            source.minDistance = original.minDistance;
            source.maxDistance = original.maxDistance;
            source.reverbZoneMix = original.reverbZoneMix;
            source.loop = false;
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            source.spatialize = false;
            source.spatializePostEffects = false;
            source.spread = 0f;
            source.dopplerLevel = 0f;
            source.panStereo = 0f;
        }

        /// <summary>
        /// Follows the controller's final volume, and fades each slice out over the 0.04 s before
        /// the next slice starts. For example, slice 0 at play head 1.894 gets (1.914 - 1.894) /
        /// 0.04 = 0.5. The last slice always plays at full level.
        /// </summary>
        private static void UpdateVolumes(float playHead)
        {
            var volume = controller.FinalVolume;
            const float fadeTime = 0.04f;
            for (var index = 0; index < 8; index++)
            {
                var chime = chimeSources[index];
                if (chime == null) continue;
                var attack = 1f;
                if (index < 7)
                    attack = Mathf.Clamp01((chimeTimes[index + 1] - 0.03f - playHead) /
                                           fadeTime);
                chime.volume = volume * attack;
            }
        }

        /// <summary>
        /// Spreads eight points evenly on a unit sphere using golden-angle steps and heights from
        /// 0.875 down to -0.875. Each point is tilted up to 8 degrees about a random axis, the
        /// whole set gets one random rotation, and the result is scaled to 2.5 m. For example,
        /// index 0 has height 0.875 and ring radius about 0.484.
        /// </summary>
        private static void GenerateLayout()
        {
            const float sphereRadius = 2.5f;
            const float sphericalJitter = 8f;
            const float goldenAngle = 137.50777f;

            var orientation = NextRotation();
            for (int index = 0; index < 8; index++)
            {
                var zone = 1f - (2f * (index + 0.5f) / 8f);
                var ring = Mathf.Sqrt(1f - (zone * zone));
                var angle = goldenAngle * index * Mathf.Deg2Rad;
                var evenPoint = new Vector3(Mathf.Cos(angle) * ring, zone,
                    Mathf.Sin(angle) * ring);
                evenPoint = Quaternion.AngleAxis(
                    NextFloat(-sphericalJitter, sphericalJitter),
                    NextUnitVector()) * evenPoint;
                positions[index] = orientation * evenPoint * sphereRadius;
            }

            // Coarse Fisher-Yates shuffle keeps every placement valid while
            // preventing the encounter order from following any sphere pattern.
            for (var index = 7; index > 0; index--)
            {
                // Next(index + 1) returns a value from 0 to index, so an element may stay in
                // place, as the shuffle needs.
                var other = random.Next(index + 1);
                (positions[index], positions[other]) = (positions[other], positions[index]);
            }
        }

        /// <summary>
        /// Reports where the chime sits in head space and its distance, along with the filter's
        /// direction and block count.
        /// </summary>
        private static void LogChime(int index, Transform listener)
        {
            var source = chimeSources[index];
            var local = listener.InverseTransformPoint(source.transform.position);
            VrLog.Info($"Menu chime {index + 1}: local {local}, distance {local.magnitude:F2}, " +
                       $"HRTF direction {chimeFilters[index].Direction}, " +
                       $"blocks {chimeFilters[index].ProcessedBlocks}.");
        }

        /// <summary>
        /// Unmutes the original before the references are dropped, so the game's source is left
        /// audible.
        /// </summary>
        private static void EndStinger()
        {
            originalSource.mute = false;
            originalSource = null;
            controller = null;
            DestroyChimeSources();
            if (Diagnostics) VrLog.Info("Released all split menu chime sources.");
        }

        /// <summary>
        /// All eight slots are nulled even when their source is already gone.
        /// </summary>
        private static void DestroyChimeSources()
        {
            for (var index = 0; index < 8; index++)
            {
                var source = chimeSources[index];
                if (source != null) Object.Destroy(source.gameObject);
                chimeSources[index] = null;
                chimeFilters[index] = null;
            }
        }

        /// <summary>
        /// A uniform height in [-1, 1] with a uniform angle gives a direction spread evenly over
        /// the sphere.
        /// </summary>
        private static Vector3 NextUnitVector()
        {
            var z = NextFloat(-1f, 1f);
            var radial = Mathf.Sqrt(1f - (z * z));
            var angle = NextFloat(0f, 2f * Mathf.PI);
            return new Vector3(Mathf.Cos(angle) * radial, z, Mathf.Sin(angle) * radial);
        }

        /// <summary>
        /// Builds a uniformly random unit quaternion from three uniform values, using the standard
        /// construction with sqrt(1 - u1) and sqrt(u1).
        /// </summary>
        private static Quaternion NextRotation()
        {
            var u1 = NextFloat(0f, 1f);
            var u2 = NextFloat(0f, 2f * Mathf.PI);
            var u3 = NextFloat(0f, 2f * Mathf.PI);
            return new Quaternion(Mathf.Sqrt(1f - u1) * Mathf.Sin(u2),
                Mathf.Sqrt(1f - u1) * Mathf.Cos(u2),
                Mathf.Sqrt(u1) * Mathf.Sin(u3), Mathf.Sqrt(u1) * Mathf.Cos(u3));
        }

        /// <summary>
        /// Returns a value from minimum up to, but not including, maximum.
        /// </summary>
        private static float NextFloat(float minimum, float maximum)
        {
            return minimum + ((float)random.NextDouble() * (maximum - minimum));
        }
    }
}
