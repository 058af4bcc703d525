/*
 * Stand-in for UnityEngine.UI: Graphic and Image, Selectable with Button (whose onClick really runs
 * its listeners on click or submit) and Slider (set from the pointer on press and drag),
 * navigation and colour blocks, and GraphicRaycaster, which hit-tests the RectTransforms of the
 * canvas's raycast-target Graphics along the event camera's ray (overlay canvases: in screen
 * pixels) and returns the hits front to back; Camera.ScreenPointToRay, which it needs.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Material material;
        public RectTransform rectTransform => transform as RectTransform ?? new RectTransform(transform.Pointer);
        public Canvas canvas => GetComponentInParent<Canvas>();
    }

    public partial class Image : Graphic { }

    public partial struct Navigation
    {
        public Selectable selectOnUp, selectOnDown;
    }

    public partial struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier;
    }

    public partial class Selectable : UIBehaviour, IPointerDownHandler
    {
        public bool interactable = true;
        public Navigation navigation;
        public ColorBlock colors;
        public Graphic targetGraphic;

        /// <summary>
        /// Only the flag counts here, whereas Unity's also answers false when a parent CanvasGroup
        /// disallows interaction.
        /// </summary>
        public bool IsInteractable() => interactable;

        public void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            // Any button selects here, whereas Unity's reacts only to the left button and skips
            // selecting when navigation mode is None.
            if (IsInteractable()) Select();
        }
    }

    public partial class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public partial class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        internal override void CloneState(Dictionary<Object, Object> map) => onClick = (ButtonClickedEvent)onClick.CopyPersistent(map);

        private void Press()
        {
            if (IsActive() && IsInteractable()) onClick.Invoke();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Press();
        }

        public void OnSubmit(BaseEventData eventData) => Press();
    }

    public partial class Slider : Selectable, IDragHandler, IInitializePotentialDragHandler
    {
        public partial class SliderEvent : UnityEvent<float> { }

        public float minValue, maxValue = 1f;
        public bool wholeNumbers;
        public SliderEvent onValueChanged = new SliderEvent();
        private float current;

        internal override void CloneState(Dictionary<Object, Object> map) => onValueChanged = (SliderEvent)onValueChanged.CopyPersistent(map);

        public float value
        {
            get => current;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool notify)
        {
            var clamped = Mathf.Clamp(input, Mathf.Min(minValue, maxValue), Mathf.Max(minValue, maxValue));
            if (wholeNumbers) clamped = MathF.Round(clamped);
            if (clamped == current) return;
            current = clamped;
            if (notify) onValueChanged.Invoke(current);
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);
            SetFromPointer(eventData);
        }

        public void OnDrag(PointerEventData eventData) => SetFromPointer(eventData);

        public void OnInitializePotentialDrag(PointerEventData eventData) => eventData.useDragThreshold = false;

        // Maps the pointer along the slider's own rect, left to right.
        private void SetFromPointer(PointerEventData eventData)
        {
            // Unity's slider maps along its handle or fill container rect, honours its direction
            // and drags only with the left button, whereas here any button moves it.
            var rect = transform as RectTransform;
            if (!IsInteractable() || rect == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    rect, eventData.position, eventData.pressEventCamera, out var local)) return;
            var area = rect.rect;
            value = minValue + (maxValue - minValue) * Mathf.Clamp01((local.x - area.x) / area.width);
        }
    }

    public static partial class LayoutRebuilder
    {
        // Nothing here lays children out (no layout groups), so a rebuild leaves every rect as set.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }

    public partial class GraphicRaycaster : BaseRaycaster
    {
        public bool ignoreReversedGraphics = true;
        private Canvas Canvas => GetComponent<Canvas>();

        public override Camera eventCamera
        {
            get
            {
                var canvas = Canvas;
                if (canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay) return null;
                // A ScreenSpaceCamera canvas without a world camera falls back to Camera.main
                // here, whereas Unity's returns null for it, as for an overlay.
                return canvas.worldCamera != null ? canvas.worldCamera : Camera.main;
            }
        }

        public override void Raycast(PointerEventData eventData, Il2CppSystem.Collections.Generic.List<RaycastResult> resultAppendList)
        {
            var canvas = Canvas;
            if (canvas == null || !canvas.isActiveAndEnabled) return;
            var camera = eventCamera;
            var direction = camera == null ? Vector3.forward : camera.ScreenPointToRay(eventData.position).direction;
            var hits = new List<RaycastResult>();
            var depth = 0;
            // Graphics later in the hierarchy draw on top, so depth follows hierarchy order.
            foreach (var graphic in canvas.GetComponentsInChildren<Graphic>(false))
            {
                depth++;
                // Unity's also skips culled graphics and those whose CanvasGroup blocks raycasts
                // or whose raycast filter rejects the point, but no such checks exist here.
                if (!graphic.raycastTarget || !graphic.isActiveAndEnabled || graphic.canvas != canvas ||
                    !RectTransformUtility.ScreenPointToLocalPointInRectangle(graphic.rectTransform,
                        eventData.position, camera, out var local, out var world, out var distance)) continue;
                var area = graphic.rectTransform.rect;
                if (local.x < area.x || local.y < area.y || local.x > area.x + area.width || local.y > area.y + area.height) continue;
                // Graphics seen from behind are skipped.
                if (ignoreReversedGraphics && Vector3.Dot(direction, graphic.transform.forward) <= 0f) continue;
                hits.Add(new RaycastResult
                {
                    gameObject = graphic.gameObject,
                    module = this,
                    distance = distance,
                    depth = depth,
                    sortingOrder = canvas.sortingOrder,
                    worldPosition = world
                });
            }
            hits.Sort((a, b) => b.depth.CompareTo(a.depth));
            foreach (var hit in hits) resultAppendList.Add(hit);
        }
    }
}

namespace UnityEngine
{
    public partial class Camera
    {
        // Unprojects the screen point on the near and far clip planes.
        public Ray ScreenPointToRay(Vector3 position)
        {
            var unproject = (projectionMatrix * worldToCameraMatrix).inverse;
            float x = 2f * position.x / pixelWidth - 1f, y = 2f * position.y / pixelHeight - 1f;
            var near = unproject.MultiplyPoint(new Vector3(x, y, -1f));
            return new Ray(near, unproject.MultiplyPoint(new Vector3(x, y, 1f)) - near);
        }
    }

    public static partial class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out localPoint, out _, out _);

        // With a camera, intersects the camera ray through screenPoint with the rect's plane;
        // without one (overlay canvases), world units are screen pixels.
        internal static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam,
            out Vector2 localPoint, out Vector3 worldPoint, out float distance)
        {
            localPoint = default;
            // Without a camera the point stays at z 0 here, whereas Unity's casts a forward ray
            // from it onto the rect's plane, which differs for rects rotated out of the screen
            // plane.
            worldPoint = new Vector3(screenPoint.x, screenPoint.y, 0f);
            distance = 0f;
            if (cam != null)
            {
                var ray = cam.ScreenPointToRay(screenPoint);
                var normal = rect.forward;
                var facing = Vector3.Dot(normal, ray.direction);
                if (Mathf.Abs(facing) < 1e-6f) return false;
                distance = Vector3.Dot(normal, rect.position - ray.origin) / facing;
                if (distance < 0f) return false;
                worldPoint = ray.GetPoint(distance);
            }
            var local = rect.InverseTransformPoint(worldPoint);
            localPoint = new Vector2(local.x, local.y);
            return true;
        }
    }
}
