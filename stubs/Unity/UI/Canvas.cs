/*
 * Stand-in for UnityEngine's Canvas, RenderMode and RectTransform. A RectTransform keeps its
 * anchors, pivot and size delta and works out its rect and anchored position from its parent's
 * rect and its Transform local position, as Unity does; a wrapper made again from its Pointer
 * reads and writes the original's values.
 */
using System;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        public bool overrideSorting;
        public int sortingOrder;

        // The top-most Canvas among this one and its parents.
        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var parent = transform.parent; parent != null; parent = parent.parent)
                {
                    var canvas = parent.GetComponent<Canvas>();
                    if (canvas != null) root = canvas;
                }
                return root;
            }
        }
    }

    public partial class RectTransform : Transform
    {
        private Vector2 min = new Vector2(0.5f, 0.5f), max = new Vector2(0.5f, 0.5f), pivotPoint = new Vector2(0.5f, 0.5f);
        private Vector2 size = new Vector2(100f, 100f);

        public RectTransform() { }

        public RectTransform(IntPtr pointer) : base(pointer) { }

        private RectTransform Self => Original as RectTransform ?? this;

        public Vector2 anchorMin
        {
            get => Self.min;
            set => Self.min = value;
        }

        public Vector2 anchorMax
        {
            get => Self.max;
            set => Self.max = value;
        }

        public Vector2 pivot
        {
            get => Self.pivotPoint;
            set => Self.pivotPoint = value;
        }

        public Vector2 sizeDelta
        {
            get => Self.size;
            set => Self.size = value;
        }

        private static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);

        private Rect ParentRect => parent is RectTransform rectParent ? rectParent.rect : default;

        public Rect rect
        {
            get
            {
                var parentRect = ParentRect;
                var extent = Scale(new Vector2(parentRect.width, parentRect.height), anchorMax - anchorMin) + sizeDelta;
                var corner = -Scale(pivot, extent);
                return new Rect(corner.x, corner.y, extent.x, extent.y);
            }
        }

        // The point in the parent's rect that anchoredPosition is measured from.
        private Vector2 AnchorReference
        {
            get
            {
                var parentRect = ParentRect;
                return new Vector2(parentRect.x, parentRect.y) +
                    Scale(new Vector2(parentRect.width, parentRect.height), anchorMin + Scale(anchorMax - anchorMin, pivot));
            }
        }

        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y) - AnchorReference;
            set
            {
                var reference = AnchorReference + value;
                localPosition = new Vector3(reference.x, reference.y, localPosition.z);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Scale(sizeDelta, pivot);
            set
            {
                var offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Scale(offset, pivot);
            }
        }
    }
}
