/*
 * Moves the game's sign text input into a stand-alone canvas for the headset while a sign is being
 * written, and keeps it open until the VR side submits or cancels. Open runs after Peck, saves the
 * input's layout and reparents it to the scene root at a fixed size; Restore puts every saved
 * value back. While an owner is set, the owner's Update is skipped and game close calls are
 * refused, so closing happens only through Submit or Cancel. The platform virtual keyboard is
 * skipped for the active sign field.
 */
using HarmonyLib;
using System.Reflection;
using TMPro;
using UnityEngine;

namespace BigWalkVR;

internal static class VrSignTextInput
{
    private const float CanvasWidth = 580f;
    private const float CanvasHeight = 600f;
    private const int MaximumCharacters = 15;

    /// <summary>
    /// Non-null while a VR session is open; signInput, canvas and the saved layout fields are
    /// meaningful only then.
    /// </summary>
    private static PeckEffectTextInput owner;
    private static SignTextInput signInput;
    private static bool closingFromVr;
    private static Canvas canvas;
    private static Transform originalParent;
    private static int originalSiblingIndex;
    private static Vector2 originalAnchorMin;
    private static Vector2 originalAnchorMax;
    private static Vector2 originalAnchoredPosition;
    private static Vector2 originalSizeDelta;
    private static Vector2 originalPivot;
    private static readonly MethodInfo CloseMethod = AccessTools.Method(
        typeof(PeckEffectTextInput), nameof(PeckEffectTextInput.SetSignTextClosed));

    internal static TMP_InputField ActiveField => owner == null ? null : signInput.inputField;

    internal static void Install(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(PeckEffectTextInput), nameof(PeckEffectTextInput.Peck)),
            postfix: new HarmonyMethod(typeof(VrSignTextInput), nameof(Open)));
        harmony.Patch(AccessTools.Method(typeof(PeckEffectTextInput), nameof(PeckEffectTextInput.SetSignTextClosed)),
            prefix: new HarmonyMethod(typeof(VrSignTextInput), nameof(AllowClose)));
        harmony.Patch(AccessTools.Method(typeof(PeckEffectTextInput), nameof(PeckEffectTextInput.Update)),
            prefix: new HarmonyMethod(typeof(VrSignTextInput), nameof(KeepOpen)));
        harmony.Patch(AccessTools.Method(typeof(MultiPlatformInputField), nameof(MultiPlatformInputField.OpenVirtualInputField)),
            prefix: new HarmonyMethod(typeof(VrSignTextInput), nameof(UseGameKeyboard)));
    }

    internal static bool IsActiveField(TMP_InputField field) =>
        owner != null && field == signInput.inputField;

    internal static int GetMaximumCharacters() => MaximumCharacters;

    internal static void EnsureCanvas()
    {
        // Adds the canvas once per session and does nothing when no sign is open.
        if (owner == null || canvas != null) return;
        canvas = signInput.gameObject.AddComponent<Canvas>();
        CameraCapture.CaptureSignInput(canvas);
    }

    /// <summary>
    /// Returning false skips the platform keyboard only for the sign field of an open VR session; any
    /// other field, and that field outside a session, keeps it.
    /// </summary>
    private static bool UseGameKeyboard(MultiPlatformInputField __instance)
    {
        return !IsActiveField(__instance);
    }

    /// <summary>
    /// Skips only the owner's Update during a session; other instances run normally.
    /// </summary>
    private static bool KeepOpen(PeckEffectTextInput __instance) => __instance != owner;

    /// <summary>
    /// closingFromVr lets AllowClose pass this reflected close; true submits, and an open session
    /// is required.
    /// </summary>
    internal static void Submit()
    {
        closingFromVr = true;
        CloseMethod.Invoke(owner, new object[] { true });
        closingFromVr = false;
    }

    internal static void Cancel()
    {
        closingFromVr = true;
        CloseMethod.Invoke(owner, new object[] { false });
        closingFromVr = false;
    }

    /// <summary>
    /// Without a session the game closes as usual; during one only VR-started closes pass, and only
    /// the owner's close restores the layout.
    /// </summary>
    private static bool AllowClose(PeckEffectTextInput __instance)
    {
        if (owner == null) return true;
        if (!closingFromVr) return false;
        if (__instance == owner) Restore();
        return true;
    }

    private static void Open(PeckEffectTextInput __instance)
    {
        // Takes over only when the peck actually started sign text entry.
        if (!__instance.isInputting || !SignTextInput.IsSignInputActive()) return;
        owner = __instance;
        signInput = SignTextInput.instance;
        var rect = new RectTransform(signInput.transform.Pointer);
        originalParent = rect.parent;
        originalSiblingIndex = rect.GetSiblingIndex();
        originalAnchorMin = rect.anchorMin;
        originalAnchorMax = rect.anchorMax;
        originalAnchoredPosition = rect.anchoredPosition;
        originalSizeDelta = rect.sizeDelta;
        originalPivot = rect.pivot;
        // Detaches to the scene root with centred anchors and pivot, so the rect is exactly 580 by
        // 600.
        rect.SetParent(null, false);
        rect.anchorMin = Vector2.one * .5f;
        rect.anchorMax = Vector2.one * .5f;
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = new Vector2(CanvasWidth, CanvasHeight);
        rect.pivot = Vector2.one * .5f;
        EnsureCanvas();
    }

    private static void Restore()
    {
        // Capture is released before the canvas is destroyed and the layout is put back.
        CameraCapture.RestoreSignInput();
        var rect = new RectTransform(signInput.transform.Pointer);
        UnityEngine.Object.Destroy(canvas);
        rect.SetParent(originalParent, false);
        rect.SetSiblingIndex(originalSiblingIndex);
        rect.anchorMin = originalAnchorMin;
        rect.anchorMax = originalAnchorMax;
        rect.anchoredPosition = originalAnchoredPosition;
        rect.sizeDelta = originalSizeDelta;
        rect.pivot = originalPivot;
        // Clearing owner ends the session, so Update and game close calls pass again.
        owner = null;
        signInput = null;
        canvas = null;
        originalParent = null;
    }
}
