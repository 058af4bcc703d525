/*
 * Laser pointer for the menus laid out in world space. Each update moves the pointer camera, which
 * is the event camera of every laid-out canvas, onto the controller, so the centre of its screen
 * is the laser, and raycasts every captured canvas's GraphicRaycaster through it: the menu canvas
 * it is given and the rest, the keyboard's included. The top-most, nearest hit is hovered; a
 * trigger press sends pointer down, holding drags (sliders), and a release over the same target
 * clicks it and raises Clicked with the pressed object, which opens the keyboard for an input
 * field. The laser runs to the hit, or a short way when nothing is hit. Install keeps the game's
 * platform keyboard shut for fields in the headset menus, where the VR keyboard is used instead.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace BigWalkVR;

internal sealed class VrUiPointer
{
    private const float MissLength = 2f;
    /// <summary>
    /// The event camera of the live pointers; null until a pointer updates and after Destroy.
    /// </summary>
    private static Camera headsetEventCamera;
    private readonly int pointerId;
    private readonly Color color;
    private readonly List<GraphicRaycaster> raycasters = new();
    private GameObject root;
    private LineRenderer line;
    private Material material;
    private PointerEventData eventData;
    /// <summary>The click handler under the press, which the release must hit again.</summary>
    private GameObject clickTarget;
    private bool triggerWasPressed;

    /// <summary>
    /// The id becomes the event data's pointerId, kept apart from the mouse's ids.
    /// </summary>
    internal VrUiPointer(int id, Color color)
    {
        pointerId = id;
        this.color = color;
    }

    internal event Action<GameObject> Clicked;

    internal static void Install(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(MultiPlatformInputField), nameof(MultiPlatformInputField.OpenVirtualInputField)),
            prefix: new HarmonyMethod(typeof(VrUiPointer), nameof(SkipPlatformKeyboard)));
    }

    /// <summary>
    /// The laser goes under the rig on the menus' layer, so the XR camera draws it with them.
    /// </summary>
    internal void Initialize(GameObject rig, string name, int layer)
    {
        root = new GameObject(name) { layer = layer };
        root.transform.SetParent(rig.transform, false);
        line = VrLaser.AddRenderer(root);
        material = new Material(Shader.Find("Hidden/Internal-Colored")) { renderQueue = 4000, color = color };
        material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
        material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
        material.SetInt("_Cull", (int)CullMode.Off);
        material.SetInt("_ZWrite", 0);
        line.material = material;
        root.SetActive(false);
        eventData = new PointerEventData(EventSystem.current) { pointerId = pointerId };
    }

    internal void Update(Vector3 position, Quaternion rotation, Camera eventCamera, Canvas canvas, bool triggerPressed)
    {
        headsetEventCamera = eventCamera;
        // A symmetric projection puts the laser exactly on the screen centre.
        eventCamera.transform.SetPositionAndRotation(position, rotation);
        eventCamera.ResetProjectionMatrix();
        eventData.position = new Vector2(eventCamera.pixelWidth * 0.5f, eventCamera.pixelHeight * 0.5f);
        eventData.delta = Vector2.zero;
        var hit = Raycast(canvas, out var result);
        eventData.pointerCurrentRaycast = result;
        var target = hit ? result.gameObject : null;
        SetHovered(target);
        if (triggerPressed && !triggerWasPressed && target != null) Press(target);
        else if (triggerPressed && eventData.pointerDrag != null) Drag();
        else if (!triggerPressed && triggerWasPressed) Release(target);
        triggerWasPressed = triggerPressed;
        line.SetPosition(0, position);
        line.SetPosition(1, position + rotation * Vector3.forward * (hit ? result.distance : MissLength));
        material.color = hit ? color : new Color(color.r, color.g, color.b, color.a * 0.35f);
        root.SetActive(true);
    }

    /// <summary>
    /// Ends a press without clicking and leaves the hovered object; the trigger state is kept, so
    /// a trigger still held when the pointer comes back does not press.
    /// </summary>
    internal void SetUnavailable()
    {
        if (eventData != null)
        {
            Release(null);
            SetHovered(null);
        }
        if (root != null) root.SetActive(false);
    }

    internal void Destroy()
    {
        SetUnavailable();
        if (material != null) UnityEngine.Object.Destroy(material);
        if (root != null) UnityEngine.Object.Destroy(root);
        root = null;
        line = null;
        material = null;
        eventData = null;
        triggerWasPressed = false;
        headsetEventCamera = null;
    }

    /// <summary>
    /// Each raycaster appends its hits top-most first; between canvases the higher sorting order
    /// wins (the keyboard draws over menus), then the nearer hit.
    /// </summary>
    private bool Raycast(Canvas canvas, out RaycastResult best)
    {
        raycasters.Clear();
        AddRaycasters(canvas);
        foreach (var captured in CameraCapture.Canvases) AddRaycasters(captured);
        best = default;
        var found = false;
        var results = new Il2CppSystem.Collections.Generic.List<RaycastResult>();
        foreach (var raycaster in raycasters)
        {
            if (raycaster == null || !raycaster.isActiveAndEnabled) continue;
            var first = results.Count;
            raycaster.Raycast(eventData, results);
            for (var index = first; index < results.Count; index++)
            {
                var result = results[index];
                if (result.gameObject == null) continue;
                if (!found || result.sortingOrder > best.sortingOrder
                    || (result.sortingOrder == best.sortingOrder && result.distance < best.distance))
                    best = result;
                found = true;
                break;
            }
        }
        return found;
    }

    /// <summary>
    /// Only canvases laid out in world space are hit. A root canvas without a raycaster, such as
    /// the sign panel's, is given one; nested canvases keep their own.
    /// </summary>
    private void AddRaycasters(Canvas canvas)
    {
        if (canvas == null || canvas.renderMode != RenderMode.WorldSpace) return;
        if (canvas.rootCanvas == canvas && canvas.GetComponent<GraphicRaycaster>() == null)
            canvas.gameObject.AddComponent<GraphicRaycaster>();
        foreach (var raycaster in canvas.GetComponentsInChildren<GraphicRaycaster>())
            if (!raycasters.Contains(raycaster)) raycasters.Add(raycaster);
    }

    private void SetHovered(GameObject target)
    {
        var handler = target == null ? null : ExecuteEvents.GetEventHandler<IPointerEnterHandler>(target);
        if (handler == eventData.pointerEnter) return;
        if (eventData.pointerEnter != null)
            ExecuteEvents.Execute<IPointerExitHandler>(eventData.pointerEnter, eventData, ExecuteEvents.pointerExitHandler);
        eventData.pointerEnter = handler;
        if (handler != null)
            ExecuteEvents.Execute<IPointerEnterHandler>(handler, eventData, ExecuteEvents.pointerEnterHandler);
    }

    private void Press(GameObject target)
    {
        eventData.eligibleForClick = true;
        eventData.pressPosition = eventData.position;
        eventData.pointerPressRaycast = eventData.pointerCurrentRaycast;
        eventData.rawPointerPress = target;
        clickTarget = ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
        eventData.pointerPress = ExecuteEvents.ExecuteHierarchy<IPointerDownHandler>(target, eventData,
            ExecuteEvents.pointerDownHandler);
        if (eventData.pointerPress == null) eventData.pointerPress = clickTarget;
        eventData.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(target);
        if (eventData.pointerDrag != null)
            ExecuteEvents.Execute<IInitializePotentialDragHandler>(eventData.pointerDrag, eventData,
                ExecuteEvents.initializePotentialDrag);
    }

    /// <summary>
    /// The drag starts on the first held frame; hand jitter is too small to matter in a menu.
    /// </summary>
    private void Drag()
    {
        if (!eventData.dragging)
        {
            eventData.dragging = true;
            ExecuteEvents.Execute<IBeginDragHandler>(eventData.pointerDrag, eventData, ExecuteEvents.beginDragHandler);
        }
        ExecuteEvents.Execute<IDragHandler>(eventData.pointerDrag, eventData, ExecuteEvents.dragHandler);
    }

    /// <summary>
    /// Clicks only when the release hits the same click handler as the press; a null target
    /// releases without clicking.
    /// </summary>
    private void Release(GameObject target)
    {
        if (eventData.pointerPress != null)
            ExecuteEvents.Execute<IPointerUpHandler>(eventData.pointerPress, eventData, ExecuteEvents.pointerUpHandler);
        if (clickTarget != null && target != null
            && ExecuteEvents.GetEventHandler<IPointerClickHandler>(target) == clickTarget)
        {
            eventData.clickCount = 1;
            ExecuteEvents.Execute<IPointerClickHandler>(clickTarget, eventData, ExecuteEvents.pointerClickHandler);
            Clicked?.Invoke(eventData.rawPointerPress);
        }
        if (eventData.dragging && eventData.pointerDrag != null)
            ExecuteEvents.Execute<IEndDragHandler>(eventData.pointerDrag, eventData, ExecuteEvents.endDragHandler);
        eventData.eligibleForClick = false;
        eventData.dragging = false;
        eventData.pointerPress = null;
        eventData.rawPointerPress = null;
        eventData.pointerDrag = null;
        clickTarget = null;
    }

    /// <summary>
    /// Prefix on MultiPlatformInputField.OpenVirtualInputField: false skips the platform keyboard
    /// for a field whose canvas is laid out for the pointers.
    /// </summary>
    private static bool SkipPlatformKeyboard(MultiPlatformInputField __instance)
    {
        if (headsetEventCamera == null) return true;
        var fieldCanvas = __instance.GetComponentInParent<Canvas>(true);
        return fieldCanvas == null || fieldCanvas.rootCanvas.worldCamera != headsetEventCamera;
    }
}
