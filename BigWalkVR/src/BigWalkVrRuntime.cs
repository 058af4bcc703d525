/*
 * Central lifecycle for the mod: Load picks headset or desktop mode and installs Harmony patches,
 * Start brings up the XR runtime, renderer and audio, LateUpdate renders each frame, and Shutdown
 * releases everything. Player networking patches install in both modes, while headset-only patches
 * and rendering are skipped in desktop mode. A Direct3D 11 device is required before any XR work
 * starts. A failure during start-up rolls back what was created, and a failure while rendering
 * stops rendering for the rest of the session.
 */
using BepInEx;
using Il2CppInterop.Runtime.Injection;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.Rendering;

namespace BigWalkVR;

internal static class BigWalkVrRuntime
{
    private static Harmony harmony = null!;
    private static UnityXrRuntime? xrRuntime;
    private static VrRenderer? renderer;
    /// <summary>
    /// Set once a frame throws; after that LateUpdate only hides the crosshair and renders nothing
    /// more.
    /// </summary>
    private static bool renderFailed;
    private static bool vrMode;
    private static bool networkObserver;
    private static bool autoContinue;
    private static bool autoContinued;
    private static bool shuttingDown;

    internal static void Load(Harmony harmonyInstance, BepInEx.Configuration.ConfigFile config)
    {
        harmony = harmonyInstance;
        var args = System.Environment.GetCommandLineArgs();
        vrMode = BigWalkVrLaunch.IsVrMode(args);
        VrHandNetworking.Install(harmony);
        VrCompatibilityNetworking.Install(harmony);
        VrVersionCompatibility.Install(harmony);
        if (!vrMode)
        {
            VrLog.Info("Non-VR mode enabled with VR player networking.");
            return;
        }
        // Observer mode keeps the headset patches, but Start returns before any OpenVR rendering
        // is set up.
        networkObserver = System.Array.Exists(args, arg => arg == "-bigwalkvr-network-observer");
        SteamAudioRuntime.PerformanceDiagnostics = System.Array.Exists(args,
            arg => arg == "-bigwalkvr-audio-diagnostics");
        // The auto-continue marker file is deleted once it is read, so it affects only this
        // launch; it also turns on chime diagnostics.
        var autoContinueFlag = System.IO.Path.Combine(System.AppContext.BaseDirectory, "bigwalkvr-auto-continue");
        autoContinue = System.IO.File.Exists(autoContinueFlag);
        if (autoContinue) System.IO.File.Delete(autoContinueFlag);
        MenuChimeSpatializer.Diagnostics = autoContinue;
        CameraCapture.Install(harmony);
        VrRenderScale.Install(harmony);
        VrSettingsMenu.Install(config, harmony);
        VrUiPointer.Install(harmony);
        VrLocomotion.Install(harmony);
        VrInteraction.Install(harmony);
        VrViewTakeover.Install(harmony);
        VrGrabbing.Install(harmony);
        VrSignTextInput.Install(harmony);
        VrDesktopWindow.Install(harmony);
    }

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
            VrLog.Error("Big Walk VR requires Direct3D 11, but the game is using " +
                        SystemInfo.graphicsDeviceType + ".");
            return;
        }
        // Tracks whether Initialize succeeded, so the rollback only shuts down an XR runtime that
        // actually started.
        bool xrStarted = false;
        try
        {
            xrRuntime = new UnityXrRuntime();
            xrRuntime.Initialize();
            xrStarted = true;
            VrStereoShaderState.InitializeMode();
            XrRenderPipeline.Initialize(harmony);
            renderer = new VrRenderer(xrRuntime.Display);
            renderer.Initialize();
            // Patched only after the renderer exists, because ExitWorld dereferences it without a
            // null check.
            harmony.Patch(AccessTools.Method(typeof(PlayerCharacter), "OnStopClient"),
                prefix: new HarmonyMethod(typeof(BigWalkVrRuntime), nameof(ExitWorld)));
            SteamAudioRuntime.Initialize();
            WorldAudioSpatializer.Install(harmony);
        }
        catch (System.Exception exception)
        {
            // Rollback runs in reverse order of creation; renderer and xrRuntime are nulled so
            // LateUpdate and Shutdown treat VR as not running, and the ExitWorld prefix goes with them.
            SteamAudioRuntime.Shutdown();
            renderer?.Shutdown();
            if (xrStarted) xrRuntime!.Shutdown();
            harmony.Unpatch(AccessTools.Method(typeof(PlayerCharacter), "OnStopClient"),
                AccessTools.Method(typeof(BigWalkVrRuntime), nameof(ExitWorld)));
            renderer = null;
            xrRuntime = null;
            VrLog.Error("OpenVR initialization failed: " + exception.Message);
        }
    }

    internal static void LateUpdate()
    {
        if (renderer == null) return;
        // Runs before the failure check, so the crosshair stays hidden even after rendering has
        // stopped.
        DisableCrosshair();
        if (renderFailed) return;
        try
        {
            CameraCapture.Update();
            renderer.RenderFrame();
            UpdateAutoContinue();
        }
        catch (System.Exception exception)
        {
            renderFailed = true;
            VrLog.Error($"VR rendering stopped after failure: {exception}");
        }
    }

    private static void ExitWorld(PlayerCharacter __instance)
    {
        // Only the local player's client stop leaves the VR world; remote players stopping do
        // nothing.
        if (__instance != WorldManager.localPlayerCharacter) return;
        renderer!.ExitWorld();
        CameraCapture.ExitWorld();
    }

    internal static void DisableCrosshair()
    {
        var crosshair = Crosshair.instance;
        if (crosshair is null) return;
        crosshair.crosshairNormal.gameObject.SetActive(false);
        crosshair.crosshairHolding.gameObject.SetActive(false);
        crosshair.crosshairWindup.gameObject.SetActive(false);
        crosshair.wings.gameObject.SetActive(false);
    }

    private static void UpdateAutoContinue()
    {
        // Continues past the first active microphone check menu once per launch; inactive copies
        // returned by FindObjectsOfTypeAll are skipped.
        if (!autoContinue || autoContinued) return;

        foreach (var menu in Resources.FindObjectsOfTypeAll<MicCheckMenu>())
        {
            if (!menu.isActiveAndEnabled) continue;
            autoContinued = true;
            menu.ActionContinue();
            VrLog.Info("Automatically continued past the microphone check menu.");
            return;
        }
    }

    internal static void MarkCleanExit()
    {
        var sessionPath = System.IO.Path.Combine(Paths.GameRootPath, "UserData",
            "BigWalkVRInstaller", "GameSession.lock");
        // A manual install has no installer folder, where File.Delete would throw.
        if (System.IO.File.Exists(sessionPath)) System.IO.File.Delete(sessionPath);
    }

    internal static void Shutdown()
    {
        // Guarded because both plugin unload and application quit call Shutdown.
        if (shuttingDown) return;
        shuttingDown = true;
        VrHandNetworking.Reset();
        VrCompatibilityNetworking.Reset();
        // Networking state resets in both modes; everything after this exists only in headset
        // mode.
        if (!vrMode) return;
        SteamAudioRuntime.Shutdown();
        CameraCapture.Reset();
        renderer?.Shutdown();
        xrRuntime?.Shutdown();
    }
}
