/*
 * Tracks which camera and canvases the VR renderer should show, driven by Harmony postfixes on
 * menu and world start-up and on pause menu open and close. Main and title menus capture every
 * canvas root under the menu manager; entering the world instead disables desktop overlay canvases
 * and keeps only the pause menu or sign input while those are open. Each canvas's original enabled
 * flag, render mode, camera and transform are saved by instance ID so they can be put back when
 * menus close, the world exits or Reset runs. MenuCullingMask accumulates the layers the captured
 * canvases draw on.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace BigWalkVR;

internal static class CameraCapture
{
    /// <summary>
    /// Snapshot of a root canvas taken the first time it is captured, covering everything
    /// RestoreMenuCanvases writes back.
    /// </summary>
    private sealed class CanvasState
    {
        internal readonly Canvas Canvas;
        internal readonly bool Enabled;
        internal readonly RenderMode RenderMode;
        internal readonly Camera? WorldCamera;
        internal readonly Vector3 LocalScale;
        internal readonly Vector3 Position;
        internal readonly Quaternion Rotation;

        internal CanvasState(Canvas canvas)
        {
            Canvas = canvas;
            Enabled = canvas.enabled;
            RenderMode = canvas.renderMode;
            WorldCamera = canvas.worldCamera;
            LocalScale = canvas.transform.localScale;
            Position = canvas.transform.position;
            Rotation = canvas.transform.rotation;
        }
    }

    /// <summary>
    /// Only the enabled flag is kept for suppressed overlays, since suppression changes nothing
    /// else.
    /// </summary>
    private sealed class CanvasVisibilityState
    {
        internal readonly Canvas Canvas;
        internal readonly bool Enabled;

        internal CanvasVisibilityState(Canvas canvas)
        {
            Canvas = canvas;
            Enabled = canvas.enabled;
        }
    }

    private static readonly List<Canvas> canvases = new();
    /// <summary>
    /// Keyed by instance ID; the first snapshot of a canvas wins, so capturing it again never
    /// overwrites its original state.
    /// </summary>
    private static readonly Dictionary<int, CanvasState> canvasStates = new();
    private static readonly Dictionary<int, CanvasVisibilityState> suppressedCanvases = new();
    internal static Camera? Current { get; private set; }
    internal static IReadOnlyList<Canvas> Canvases => canvases;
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

    public static void CaptureMainMenu(MainMenuManager __instance)
    {
        // Overlays hidden in the world are re-enabled when the main menu comes back.
        RestoreSuppressedCanvases();
        IsWorld = false;
        IsWorldMenuOpen = false;
        UseCamera(__instance.myCamera, "main menu");
        CaptureMenuCanvases(__instance);
    }

    public static void CaptureTitleMenu(TitleMenu __instance)
    {
        RestoreSuppressedCanvases();
        var menuManager = __instance.GetComponentInParent<MainMenuManager>(true);
        UseCamera(menuManager.myCamera, "title menu");
        CaptureMenuCanvases(menuManager);
    }

    public static void CaptureWorld(WorldManager __instance)
    {
        // Menu canvases are restored before the world camera is set, so main menu canvases do not
        // stay altered in the world.
        RestoreMenuCanvases();
        IsWorld = true;
        IsWorldMenuOpen = false;
        UseCamera(__instance.playerCameraReferences.playerCamera, "world");
        canvases.Clear();
        MenuCullingMask = 0;
        SuppressDesktopCanvases();
    }

    public static void CaptureWorldMenu(WorldMenuManager __instance)
    {
        var pauseMenu = __instance.pauseMenuForCurrentMode;
        // A mode without a pause menu leaves the previous capture unchanged.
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

    internal static void ExitWorld()
    {
        RestoreMenuCanvases();
        Current = null;
        IsWorld = false;
        IsWorldMenuOpen = false;
        canvases.Clear();
        MenuCullingMask = 0;
    }

    internal static void CaptureSignInput(Canvas canvas)
    {
        // Sign input replaces any captured pause menu, so the world menu flag is cleared.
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

    internal static void AddOverlayCanvas(Canvas canvas) => AddCanvasRoot(canvas);
    /// <summary>
    /// Drops the overlay from the list and forgets its snapshot without restoring it, so its
    /// current state is kept; MenuCullingMask keeps that canvas's layer bits until the next clear.
    /// </summary>
    internal static void RemoveOverlayCanvas(Canvas canvas)
    {
        var root = canvas.rootCanvas;
        canvases.Remove(root);
        canvasStates.Remove(root.GetInstanceID());
    }

    internal static void Reset()
    {
        RestoreMenuCanvases();
        RestoreSuppressedCanvases();
        canvases.Clear();
        MenuCullingMask = 0;
        IsWorld = false;
        Current = null;
    }

    internal static void Update()
    {
        // Destroyed canvases compare equal to null in Unity and are pruned first.
        canvases.RemoveAll(canvas => canvas == null);
        // The fallback search runs only outside the world, when no camera was captured and some
        // canvas still needs one; it takes the first enabled, active camera that is not the mod's
        // own XR camera.
        if (IsWorld || Current != null || canvases.Count == 0) return;
        foreach (var camera in Resources.FindObjectsOfTypeAll<Camera>())
        {
            if (!camera.enabled || !camera.gameObject.activeInHierarchy ||
                camera.gameObject.name == "BigWalkVR XR Camera") continue;
            UseCamera(camera, "active menu");
            return;
        }
    }

    private static void CaptureMenuCanvases(MainMenuManager menuManager)
    {
        var hostMenu = menuManager.transform.Find("HostMenu_Select");
        hostMenu.Find("Mask_Top").gameObject.SetActive(false);
        hostMenu.Find("Mask_Bottom").gameObject.SetActive(false);
        canvases.Clear();
        MenuCullingMask = 0;
        // The title menu's root is added first so it heads the list; duplicates from the children
        // loop are skipped by AddCanvasRoot.
        AddCanvasRoot(menuManager.titleMenu.GetComponentInParent<Canvas>(true));
        foreach (var canvas in menuManager.GetComponentsInChildren<Canvas>(true))
            AddCanvasRoot(canvas);
        VrLog.Info($"Captured {canvases.Count} main menu canvas roots for VR.");
    }

    private static void AddMenuCanvas(Component menu) =>
        AddCanvasRoot(menu.GetComponentInParent<Canvas>(true));

    private static void AddCanvasRoot(Canvas canvas)
    {
        var rootCanvas = canvas.rootCanvas;
        if (!canvases.Exists(existing => existing == rootCanvas))
        {
            canvases.Add(rootCanvas);
            // Overlay canvases without a camera add their own layer bit, so layer 5 adds 32;
            // canvases with a camera add that camera's whole culling mask.
            MenuCullingMask |= rootCanvas.worldCamera == null
                ? 1 << rootCanvas.gameObject.layer
                : rootCanvas.worldCamera.cullingMask;
        }
        var canvasId = rootCanvas.GetInstanceID();
        if (!canvasStates.ContainsKey(canvasId)) canvasStates.Add(canvasId, new CanvasState(rootCanvas));
        // Forced on even if the game had it disabled; the saved flag puts it back on restore.
        rootCanvas.enabled = true;
    }

    private static void SuppressDesktopCanvases()
    {
        foreach (var canvas in Resources.FindObjectsOfTypeAll<Canvas>())
        {
            var root = canvas.rootCanvas;
            var id = root.GetInstanceID();
            // Only screen-space overlay roots are suppressed, each once, keeping the state seen
            // before the first suppression.
            if (root.renderMode != RenderMode.ScreenSpaceOverlay ||
                suppressedCanvases.ContainsKey(id)) continue;
            suppressedCanvases.Add(id, new CanvasVisibilityState(root));
            root.enabled = false;
        }
        VrLog.Info($"Suppressed {suppressedCanvases.Count} desktop overlay canvases in VR.");
    }

    private static void RestoreSuppressedCanvases()
    {
        foreach (var saved in suppressedCanvases.Values)
        {
            if (saved.Canvas != null) saved.Canvas.enabled = saved.Enabled;
        }
        suppressedCanvases.Clear();
    }

    private static void RestoreMenuCanvases()
    {
        foreach (var state in canvasStates.Values)
        {
            if (state.Canvas == null) continue;
            state.Canvas.enabled = state.Enabled;
            state.Canvas.renderMode = state.RenderMode;
            state.Canvas.worldCamera = state.WorldCamera;
            state.Canvas.transform.localScale = state.LocalScale;
            state.Canvas.transform.SetPositionAndRotation(state.Position, state.Rotation);
        }
        // Cleared after restoring, so the next capture takes a fresh snapshot.
        canvasStates.Clear();
    }

    private static void UseCamera(Camera? camera, string source)
    {
        // A null camera is only logged and leaves the previous Current in place.
        if (camera != null) Current = camera;
        VrLog.Info($"Captured {source} camera for VR: {(camera == null ? "null" : "ready")}.");
    }
}
