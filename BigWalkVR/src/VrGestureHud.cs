/*
 * Shows gesture states as icons on a small world-space canvas fixed below and in front of the head
 * transform. The first Update builds the canvas by cloning the wave and airplane images from the
 * game's arm HUD, one set per hand, placed left and right of center. All icons are drawn with one
 * shared material that ignores depth. Each Update hides the canvas unless the caller asks for it
 * and the game's own arm HUD is active; otherwise each side switches on the single icon that
 * matches its state. Destroy frees the canvas and the material, so the next Update rebuilds them.
 */
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UI;

namespace BigWalkVR;

internal sealed class VrGestureHud
{
    /// <summary>
    /// Converts canvas units to meters. With IconSpacing at 110, each side's icons sit 110 ×
    /// 0.00035 = 0.0385 m from center.
    /// </summary>
    private const float PixelsToMeters = 0.00035f;
    private const float IconSpacing = 110f;
    /// <summary>
    /// Places the canvas 0.37 m below and 0.6 m ahead of the head, in the head's local space.
    /// </summary>
    private static readonly Vector3 HeadOffset = new(0f, -0.37f, 0.6f);
    private GameObject root;
    private Material material;
    private Transform vanillaHud;
    private SideIcons left;
    private SideIcons right;

    internal void Update(Transform head, VrGestureNetworking.GestureState leftState,
        VrGestureNetworking.GestureState rightState, bool visible)
    {
        if (root == null) Create(head);
        // Follows the game's arm HUD visibility, so the icons hide whenever that HUD is hidden.
        bool show = visible && vanillaHud.gameObject.activeInHierarchy;
        root.SetActive(show);
        if (!show) return;
        left.Show(leftState);
        right.Show(rightState);
    }

    internal void Destroy()
    {
        if (root != null) Object.Destroy(root);
        if (material != null) Object.Destroy(material);
        root = null;
        material = null;
        vanillaHud = null;
    }

    private void Create(Transform head)
    {
        ArmHud hud = WorldMenuManager.instance.armHud;
        // The element two parents above the empty-backpack image serves as the HUD root, and its
        // active state gates this canvas.
        vanillaHud = hud.backpackEmpty.parent.parent;
        root = new GameObject("BigWalkVR Gesture Hud", Il2CppType.Of<RectTransform>());
        root.transform.SetParent(head, false);
        root.transform.localPosition = HeadOffset;
        // Points the canvas's forward axis along the direction from the head to the canvas, which
        // keeps the canvas square to the line of sight.
        root.transform.localRotation = Quaternion.LookRotation(HeadOffset, Vector3.up);
        root.transform.localScale = Vector3.one * PixelsToMeters;
        Canvas canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        // A late render queue together with ZTest Always keeps the icons drawn over world geometry
        // instead of hidden behind it.
        material = new Material(Shader.Find("UI/Default")) { renderQueue = 4000 };
        material.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.Always);
        left = new(hud.armHudLeft, root.transform, material, -IconSpacing);
        right = new(hud.armHudRight, root.transform, material, IconSpacing);
        // Must run after the clones are parented, because it only walks children that already
        // exist.
        SetLayer(root.transform, 31);
    }

    private static void SetLayer(Transform transform, int layer)
    {
        transform.gameObject.layer = layer;
        for (var i = 0; i < transform.childCount; i++) SetLayer(transform.GetChild(i), layer);
    }

    private sealed class SideIcons
    {
        private readonly GameObject wave, point, airplane;
        private VrGestureNetworking.GestureState shownState;

        internal SideIcons(ArmHud.SingleArmHud vanilla, Transform parent, Material material, float x)
        {
            wave = CloneIcon(vanilla.waving, parent, material, x);
            point = CloneIcon(vanilla.airplane, parent, material, x);
            airplane = CloneIcon(vanilla.airplane, parent, material, x);
            // Yaws the point icon by 60 degrees with the sign of x: -60 on the left side (x =
            // -110) and +60 on the right.
            point.transform.localRotation = Quaternion.Euler(0f, 60f * Mathf.Sign(x), 0f);
        }

        internal void Show(VrGestureNetworking.GestureState state)
        {
            // Skips the SetActive calls when the state has not changed since the last call.
            if (state == shownState) return;
            wave.SetActive(state == VrGestureNetworking.GestureState.Up);
            point.SetActive(state == VrGestureNetworking.GestureState.Forward);
            airplane.SetActive(state == VrGestureNetworking.GestureState.Outward);
            shownState = state;
        }

        private static GameObject CloneIcon(Image vanilla, Transform parent, Material material, float x)
        {
            // The clone keeps the vanilla image's look, is re-anchored to the canvas center with
            // offset x, and starts hidden.
            GameObject clone = Object.Instantiate(vanilla.gameObject, parent, false);
            RectTransform rect = clone.GetComponent<RectTransform>();
            Vector2 center = new(0.5f, 0.5f);
            rect.anchorMin = center;
            rect.anchorMax = center;
            rect.anchoredPosition = new Vector2(x, 0f);
            clone.GetComponent<Image>().material = material;
            clone.SetActive(false);
            return clone;
        }
    }
}
