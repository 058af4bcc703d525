/*
 * Builds a world-space on-screen keyboard that edits a TextMeshPro input field directly, for use
 * where no physical keyboard is available. Open creates a canvas of image-backed buttons on the
 * same layer as the field's canvas and registers it with CameraCapture; Close unregisters it,
 * destroys it and clears all state. Each key writes into the field and then mirrors the field's
 * text into the preview. The DONE and CANCEL keys only raise SubmitRequested or CancelRequested,
 * which the caller reads and answers by calling Close.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BigWalkVR;

internal sealed class VrKeyboard
{
    /// <summary>
    /// Other code recognises the keyboard canvas by this game object name through IsCanvas.
    /// </summary>
    internal const string CanvasName = "BigWalkVR Keyboard";
    private const float CanvasWidth = 1100f;
    private const float CanvasHeight = 620f;
    private const float KeyWidth = 88f;
    private const float KeyHeight = 72f;
    private const float KeyGap = 10f;

    private TMP_InputField? field;
    private TMP_Text? preview;
    private TMP_Text? shiftLabel;
    private Canvas? canvas;
    private GameObject? root;
    private int maximumCharacters;
    private int layer;
    private bool uppercase;

    /// <summary>
    /// Set only by the DONE key and cleared only by Close, so it stays true until the keyboard is
    /// closed.
    /// </summary>
    internal bool SubmitRequested { get; private set; }
    internal bool CancelRequested { get; private set; }

    /// <summary>
    /// Compares by name only, so any canvas whose game object has this name counts.
    /// </summary>
    internal static bool IsCanvas(Canvas? value) =>
        value != null && value.gameObject.name == CanvasName;

    internal void Open(TMP_InputField inputField, int characterLimit)
    {
        // The field must be set before any key is built, because CreateText takes its font from
        // the field's text component.
        field = inputField;
        maximumCharacters = characterLimit;
        // Copying the layer of the field's canvas, which is searched for even when inactive, puts
        // every keyboard object on that layer.
        layer = inputField.GetComponentInParent<Canvas>(true).gameObject.layer;
        // The root must exist before the rows are built, since CreateButton parents each key to
        // it.
        root = new GameObject(CanvasName, Il2CppInterop.Runtime.Il2CppType.Of<RectTransform>()) { layer = layer };
        canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.overrideSorting = true;
        // With override sorting, order 1000 draws above sibling canvases that use lower orders.
        canvas.sortingOrder = 1000;
        root.AddComponent<GraphicRaycaster>();
        // Views the root's native transform as a RectTransform through its pointer so the canvas
        // size can be set.
        var rootRect = new RectTransform(root.transform.Pointer);
        rootRect.sizeDelta = new Vector2(CanvasWidth, CanvasHeight);

        var panel = CreateImage("Panel", root.transform, Vector2.zero, new Vector2(CanvasWidth, CanvasHeight), new Color(0.025f, 0.035f, 0.05f, 0.98f));
        panel.raycastTarget = true;
        CreatePreview(panel.transform);
        // Row centres step down by 90 units, leaving an 18 unit gap between 72 unit high keys.
        CreateCharacterRow("1234567890", 175f);
        CreateCharacterRow("QWERTYUIOP", 85f);
        CreateCharacterRow("ASDFGHJKL", -5f);
        CreateLetterControlRow(-95f);
        CreateBottomRow(-205f);
        RefreshPreview();
        CameraCapture.AddOverlayCanvas(canvas);
    }

    internal void Close()
    {
        // Unregisters from CameraCapture before destroying the root, so the capture code does not
        // keep a destroyed canvas.
        if (canvas != null) CameraCapture.RemoveOverlayCanvas(canvas);
        if (root != null) UnityEngine.Object.Destroy(root);
        field = null;
        preview = null;
        shiftLabel = null;
        canvas = null;
        root = null;
        // Shift is reset here, so each Open starts with lowercase letters.
        uppercase = false;
        SubmitRequested = false;
        CancelRequested = false;
    }

    private void CreatePreview(Transform parent)
    {
        var image = CreateImage("Text Preview", parent, new Vector2(0f, 270f), new Vector2(1010f, 64f), new Color(0.08f, 0.1f, 0.14f, 1f));
        preview = CreateText("Value", image.transform, string.Empty, 38f);
        preview.alignment = TextAlignmentOptions.MidlineLeft;
        var previewRect = new RectTransform(preview.transform.Pointer);
        // Insets the text 24 units from both sides of the 1010 unit box.
        previewRect.offsetMin = new Vector2(24f, 0f);
        previewRect.offsetMax = new Vector2(-24f, 0f);
    }

    private void CreateCharacterRow(string characters, float y)
    {
        // Gives the centre of the first key: for 10 keys the row spans 970 units, so it starts at
        // -485 and the first centre is -485 + 44 = -441, with the last at 441.
        float start = -(characters.Length * KeyWidth + ((characters.Length - 1) * KeyGap)) * 0.5f + 44f;
        foreach (char character in characters)
        {
            char key = character;
            CreateButton(character.ToString(), new Vector2(start, y), new Vector2(KeyWidth, KeyHeight), () => AddCharacter(key));
            start += KeyWidth + KeyGap;
        }
    }

    private void CreateLetterControlRow(float y)
    {
        // Counts one gap more than the letters so there is a gap on both sides of them: 140 + 696
        // + 180 = 1016, from -508 to 508.
        float controlWidth = 140f + ("ZXCVBNM".Length * KeyWidth + ("ZXCVBNM".Length + 1) * KeyGap) + 180f;
        float start = -controlWidth * 0.5f;
        var shift = CreateButton("SHIFT", new Vector2(start + 70f, y), new Vector2(140f, KeyHeight), ToggleShift);
        // Kept so ToggleShift can relabel the key.
        shiftLabel = shift.GetComponentInChildren<TMP_Text>(true);
        start += 140f + KeyGap;
        foreach (char character in "ZXCVBNM")
        {
            char key = character;
            CreateButton(character.ToString(), new Vector2(start + 44f, y), new Vector2(KeyWidth, KeyHeight), () => AddCharacter(key));
            start += KeyWidth + KeyGap;
        }
        // After seven letters start is 328, so BACKSPACE is centred at 418 and ends at 508.
        CreateButton("BACKSPACE", new Vector2(start + 90f, y), new Vector2(180f, KeyHeight), Backspace);
    }

    private void CreateBottomRow(float y)
    {
        // 940 units wide, so CANCEL, SPACE and DONE are centred at -380, 0 and 380.
        const float width = 180f + KeyGap + 560f + KeyGap + 180f;
        float start = -width * 0.5f;
        CreateButton("CANCEL", new Vector2(start + 90f, y), new Vector2(180f, KeyHeight), () => CancelRequested = true);
        start += 190f;
        CreateButton("SPACE", new Vector2(start + 280f, y), new Vector2(560f, KeyHeight), () => AddCharacter(' '));
        start += 570f;
        CreateButton("DONE", new Vector2(start + 90f, y), new Vector2(180f, KeyHeight), () => SubmitRequested = true, new Color(0.12f, 0.38f, 0.28f, 1f));
    }

    private Button CreateButton(string label, Vector2 position, Vector2 size, System.Action action, Color? color = null)
    {
        var image = CreateImage("Key " + label, root!.transform, position, size, Color.white);
        var button = image.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        var colors = button.colors;
        colors.normalColor = color ?? new Color(0.16f, 0.2f, 0.28f, 1f);
        colors.highlightedColor = new Color(0.22f, 0.55f, 0.42f, 1f);
        // The selected colour follows the highlight colour, so a key that keeps focus after a
        // press still looks highlighted.
        colors.pressedColor = Color.white;
        colors.selectedColor = colors.highlightedColor;
        colors.disabledColor = new Color(0.08f, 0.09f, 0.12f, 1f);
        colors.colorMultiplier = 1f;
        button.colors = colors;
        // Wraps the managed callback in a new delegate that is handed to onClick.
        button.onClick.AddListener(new System.Action(() => action()));
        // Labels longer than five characters, such as BACKSPACE or CANCEL, get the smaller 25
        // point size so they fit.
        CreateText("Label", image.transform, label, label.Length > 5 ? 25f : 34f);
        return button;
    }

    private Image CreateImage(string name, Transform parent, Vector2 position, Vector2 size, Color color)
    {
        var gameObject = new GameObject(name, Il2CppInterop.Runtime.Il2CppType.Of<RectTransform>()) { layer = layer };
        gameObject.transform.SetParent(parent, false);
        var image = gameObject.AddComponent<Image>();
        image.color = color;
        var rect = new RectTransform(gameObject.transform.Pointer);
        // Centre anchors and pivot make position an offset from the parent's centre.
        rect.anchorMin = Vector2.one * 0.5f;
        rect.anchorMax = Vector2.one * 0.5f;
        rect.pivot = Vector2.one * 0.5f;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return image;
    }

    private TMP_Text CreateText(string name, Transform parent, string value, float fontSize)
    {
        var gameObject = new GameObject(name, Il2CppInterop.Runtime.Il2CppType.Of<RectTransform>()) { layer = layer };
        gameObject.transform.SetParent(parent, false);
        var text = gameObject.AddComponent<TextMeshProUGUI>();
        text.font = field!.textComponent.font;
        text.text = value;
        text.fontSize = fontSize;
        text.color = Color.white;
        text.alignment = TextAlignmentOptions.Center;
        text.raycastTarget = false;
        var rect = new RectTransform(gameObject.transform.Pointer);
        // Stretches the text over the whole parent rectangle.
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        return text;
    }

    private void AddCharacter(char character)
    {
        // Once the limit is reached, key presses do nothing, and a limit of zero or less blocks
        // all input.
        if (field!.text.Length >= maximumCharacters) return;
        // Keys are labelled in capitals but give lowercase unless shift is on, while digits and
        // space pass through unchanged.
        char output = char.IsLetter(character) ? (uppercase ? char.ToUpperInvariant(character) : char.ToLowerInvariant(character)) : character;
        field.text += output;
        RefreshPreview();
    }

    private void Backspace()
    {
        if (field!.text.Length == 0) return;
        // Removes only the last character, and does nothing on an empty field.
        field.text = field.text[..^1];
        RefreshPreview();
    }

    private void ToggleShift()
    {
        uppercase = !uppercase;
        shiftLabel!.text = uppercase ? "SHIFT ON" : "SHIFT";
    }

    private void RefreshPreview() => preview!.text = field!.text;
}
