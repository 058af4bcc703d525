/*
 * The game's main menu scene: the menu manager with its camera and root canvases (the title menu
 * with its buttons and room code field, the settings menu, the password menu, the host select
 * with its masks, the microphone check) and the HUD with the crosshair, which lives the whole run.
 * The manager is filled in while inactive, so its Awake (which the plugin patches) sees a complete
 * menu. Also the UI building helpers and the settings menu, which the world's pause menu shares.
 * Canvases are 1920x1080 with their centre at the origin; buttons print "[Game] <menu> <button>".
 */
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using Object = UnityEngine.Object;

// The menu rules' tests build their menus with these helpers.
[assembly: InternalsVisibleTo("BigWalkVR.Tests")]

namespace GameHost;

internal static partial class MenuScene
{
    /// <summary>
    /// Builds the main menu under an inactive root that is switched on only once it is complete.
    /// The HUD, the stinger and the menu report are added only on a first build, when no crosshair
    /// exists yet. Every UI piece starts from Rect, which sets its layer, size and offset from the
    /// parent's centre, and the other helpers add components on top of it. Settings categories call
    /// row factories with each row's slot, so the rows stack downward in the order they are given.
    /// </summary>
    private const int UiLayer = 5;
    private static TMP_FontAsset? font;

    static partial void BuildMenu()
    {
        var root = new GameObject("MainMenuManager");
        root.SetActive(false);
        var manager = root.AddComponent<MainMenuManager>();
        var cameraObject = new GameObject("Main Menu Camera");
        cameraObject.transform.SetParent(root.transform, false);
        cameraObject.transform.position = new Vector3(0f, 2f, -6f);
        manager.myCamera = cameraObject.AddComponent<Camera>();
        cameraObject.AddComponent<UniversalAdditionalCameraData>();

        var title = Rect("TitleMenu", CanvasAt("TitleCanvas", root.transform).transform, 0, 0, 1920, 1080);
        manager.titleMenu = title.AddComponent<TitleMenu>();
        TextAt("Title", title.transform, "BIG WALK", 0, 380, 800, 120);
        FieldAt("RoomCodeField", title.transform, -600, 220, 400, 80, 6);
        manager.settingsMenu = BuildSettingsMenu(CanvasAt("SettingsCanvas", root.transform).transform, true);
        // The host select is a canvas right under the manager, where transform.Find looks for it.
        var host = CanvasAt("HostMenu_Select", root.transform).gameObject;
        host.SetActive(false);
        ImageAt("Mask_Top", host.transform, 0, 490, 1920, 100);
        ImageAt("Mask_Bottom", host.transform, 0, -490, 1920, 100);
        ButtonAt("Back", host.transform, "BACK", -600, -300, 400, 90, "HostMenu", () => Show(host, title));
        ButtonAt("Host", title.transform, "HOST", -600, 100, 400, 90, "TitleMenu", () => Show(title, host));
        ButtonAt("Settings", title.transform, "SETTINGS", -600, -20, 400, 90, "TitleMenu", () =>
        {
            Show(title, manager.settingsMenu.gameObject);
            manager.settingsMenu.NavigateToCatagory(manager.settingsMenu.catagoryGraphics);
        });
        ButtonAt("Back", manager.settingsMenu.transform, "BACK", -700, -420, 300, 80, "SettingsMenu", () => Show(manager.settingsMenu.gameObject, title));
        var password = Rect("PasswordMenu", CanvasAt("PasswordCanvas", root.transform).transform, 0, 0, 1920, 1080);
        password.SetActive(false);
        manager.passwordMenu = password.AddComponent<PasswordMenu>();
        FieldAt("PasswordField", password.transform, 0, 0, 500, 80, 16);
        var micCheck = ImageAt("MicCheckMenu", CanvasAt("MicCheckCanvas", root.transform).transform, 650, -420, 500, 160).gameObject;
        var micCheckMenu = micCheck.AddComponent<MicCheckMenu>();
        TextAt("Prompt", micCheck.transform, "MICROPHONE CHECK", 0, 40, 480, 60);
        ButtonAt("Continue", micCheck.transform, "CONTINUE", 0, -40, 300, 60).onClick.AddPersistentListener(micCheckMenu, "ActionContinue");
        root.SetActive(true);
        if (Crosshair.instance != null) return; // the HUD, the stinger and the report live the whole run

        var hud = CanvasAt("HUDCanvas", null, 10).gameObject;
        Object.DontDestroyOnLoad(hud);
        var crosshair = Rect("Crosshair", hud.transform, 0, 0, 64, 64).AddComponent<Crosshair>();
        crosshair.crosshairNormal = ImageAt("Normal", crosshair.transform, 0, 0, 16, 16);
        crosshair.crosshairHolding = ImageAt("Holding", crosshair.transform, 0, 0, 24, 24);
        crosshair.crosshairWindup = ImageAt("Windup", crosshair.transform, 0, 0, 32, 32);
        crosshair.wings = ImageAt("Wings", crosshair.transform, 0, 0, 64, 16);
        // AudioClip.Create with 48000 * 5 samples at 48000 Hz gives a stereo clip five seconds
        // long.
        GlobalAudioEffects.Instance.MenuAudio.PlayStinger(AudioClip.Create("MainMenuStinger", 48000 * 5, 2, 48000, false));
        Object.DontDestroyOnLoad(new GameObject("GameHost Menu Report", typeof(MenuReport)));
    }

    // Prints what the player sees of the menus every 30 frames and at quit (after the plugin shut
    // down): the crosshair, the menu camera, the rig's XR camera and its tracked pose, the overlay
    // canvases still on, each canvas laid out in world space (horizontal distance and height from
    // the XR camera, width) and the pause menu's visible controls.
    private sealed class MenuReport : MonoBehaviour
    {
        private int frames;

        private void Update()
        {
            // Reports come at +30, +60 and so on, counted from this object's first Update.
            if (++frames % 30 == 0) Print("+" + frames);
        }

        private void OnApplicationQuit() => Print("at quit");

        private static void Print(string when)
        {
            var crosshair = Crosshair.instance;
            var images = crosshair == null ? Array.Empty<Image>() : new[] { crosshair.crosshairNormal, crosshair.crosshairHolding, crosshair.crosshairWindup, crosshair.wings };
            var menuCamera = MainMenuManager.instance == null ? "none" : MainMenuManager.instance.myCamera.enabled ? "on" : "off";
            var xr = Resources.FindObjectsOfTypeAll<Camera>().LastOrDefault(camera => camera.name == "BigWalkVR XR Camera");
            var head = xr == null ? Vector3.zero : xr.transform.localPosition;
            var roots = Resources.FindObjectsOfTypeAll<Canvas>().Where(canvas => canvas.rootCanvas == canvas).ToArray();
            var laidOut = roots.Where(canvas => canvas.renderMode == RenderMode.WorldSpace && xr != null).Select(canvas =>
            {
                var offset = canvas.transform.position - xr!.transform.position;
                var width = canvas.GetComponent<RectTransform>().rect.width * canvas.transform.lossyScale.x;
                return FormattableString.Invariant($"{canvas.name} {new Vector2(offset.x, offset.z).magnitude:F2} {offset.y:F2} {width:F2}");
            });
            var pause = WorldMenuManager.instance == null ? null : WorldMenuManager.instance.pauseMenuHost;
            var controls = pause == null ? "" : $"; pause controls [{string.Join(", ", pause.GetComponentsInChildren<TMP_Text>(true)
                .Where(label => label.name.StartsWith("verb") && label.gameObject.activeSelf).Select(label => label.text))}]";
            Console.WriteLine($"[GameHost] menu {when}: crosshair {(images.Any(image => image.gameObject.activeSelf) ? "shown" : "hidden")}, " +
                $"menu camera {menuCamera}, " + (xr == null ? "no rig" : FormattableString.Invariant($"{xr.transform.parent.name}/{xr.name} {head.x:F2} {head.y:F2} {head.z:F2} yaw {xr.transform.localRotation.eulerAngles.y:F0}")) +
                $"; overlays on [{string.Join(" ", roots.Where(canvas => canvas.renderMode == RenderMode.ScreenSpaceOverlay && canvas.enabled).Select(canvas => canvas.name))}]" +
                $"; laid out [{string.Join(", ", laidOut)}]{controls}");
        }
    }

    private static void Show(GameObject hide, GameObject show)
    {
        hide.SetActive(false);
        show.SetActive(true);
    }

    // The settings menu with its four categories and their buttons; each category starts hidden.
    internal static SettingsMenu BuildSettingsMenu(Transform parent, bool isInMainMenu)
    {
        var menuObject = Rect("SettingsMenu", parent, 0, 0, 1920, 1080);
        menuObject.SetActive(false);
        var menu = menuObject.AddComponent<SettingsMenu>();
        menu.isInMainMenu = isInMainMenu;
        var buttons = Rect("CategoryButtons", menuObject.transform, -700, 0, 340, 900).transform;
        var categories = Rect("Categories", menuObject.transform, 200, 0, 1300, 900).transform;
        SettingsCatagory Category(string name, float y, params Func<Transform, int, SettingsRow>[] rows)
        {
            var category = Rect(name, categories, 0, 0, 1300, 900).AddComponent<SettingsCatagory>();
            category.gameObject.SetActive(false);
            // Each factory receives its index as the slot, so the row order here fixes each row's
            // height.
            category.rows = new Il2CppReferenceArray<SettingsRow>(rows.Select((row, slot) => row(category.transform, slot)).ToArray());
            var button = ButtonAt(name, buttons, name.ToUpperInvariant(), 0, y, 300, 80, "SettingsMenu",
                () => menu.NavigateToCatagory(category));
            button.GetComponentInChildren<TMP_Text>(true).gameObject.AddComponent<LocalizedText>();
            var entry = new EventTrigger.Entry { eventID = EventTriggerType.Select };
            entry.callback.AddListener(new Action<BaseEventData>(_ => menu.NavigateToCatagory(category)));
            button.gameObject.AddComponent<EventTrigger>().triggers.Add(entry);
            category.catagoryButton = button;
            menu.buttonList.Add(button);
            return category;
        }
        menu.catagoryGeneral = Category("General", 300, Options(SettingsType.squelch, "SQUELCH", "OFF", "LOW", "HIGH"));
        menu.catagoryGraphics = Category("Graphics", 200, Arrows(SettingsType.lod, "LEVEL OF DETAIL"),
            Arrows(SettingsType.renderScale, "RENDER SCALE"), Options((SettingsType)5, "SHADOWS", "LOW", "HIGH"),
            Options((SettingsType)6, "FOG", "OFF", "ON"), Slider((SettingsType)7, "FIELD OF VIEW", 60, 110),
            Options((SettingsType)8, "VSYNC", "OFF", "ON"));
        ButtonAt("Reset", menu.catagoryGraphics.transform, "RESET", 0, -420, 300, 70).onClick.AddPersistentListener(menu, "ActionResetControls");
        menu.catagoryAudio = Category("Audio", 100, Slider((SettingsType)9, "VOLUME", 0, 100));
        menu.catagoryControls = Category("Controls", 0, Options(SettingsType.highLocoPlusFog, "HIGH LOCO PLUS FOG", "OFF", "ON"),
            Slider(SettingsType.headbob, "HEAD BOB", 0, 100));
        return menu;
    }

    private static SettingsRow Row(Transform category, int slot, SettingsType type, string title)
    {
        // Rows step down 110 units from y 330: slot 0 sits at 330, slot 3 at 0, and the sixth
        // Graphics row (slot 5) at -220.
        var row = Rect($"Row {title}", category, 0, 330 - 110 * slot, 1200, 100).AddComponent<SettingsRow>();
        row.settingsType = type;
        TextAt("Title", row.transform, title, -400, 0, 380, 80).gameObject.AddComponent<LocalizedText>();
        return row;
    }

    // A row whose options are buttons selecting their index; three options size their labels together.
    private static Func<Transform, int, SettingsRow> Options(SettingsType type, string title, params string[] options) => (category, slot) =>
    {
        var row = Row(category, slot, type, title);
        var labels = options.Select((option, index) =>
        {
            // Options sit 230 apart from x -50, so three options land at -50, 180 and 410. Each
            // click passes its own index to ActionSelect.
            var button = ButtonAt($"Option{index}", row.transform, option, -50 + 230 * index, 0, 210, 80);
            button.onClick.AddPersistentListener(row, "ActionSelect", index);
            return button.GetComponentInChildren<TMP_Text>(true);
        }).ToArray();
        (row.label0, row.label1) = (labels[0], labels[1]);
        // Two-option rows leave label2 unset and get no FontSizingGroup.
        if (labels.Length > 2)
        {
            row.label2 = labels[2];
            row.gameObject.AddComponent<FontSizingGroup>();
        }
        return row;
    };

    private static Func<Transform, int, SettingsRow> Arrows(SettingsType type, string title) => (category, slot) =>
    {
        var row = Row(category, slot, type, title);
        row.leftButton = ButtonAt("Left", row.transform, "<", -50, 0, 80, 80);
        ((Button)row.leftButton).onClick.AddPersistentListener(row, "ActionCycle", -1);
        row.arrayLabel = TextAt("Value", row.transform, "", 100, 0, 200, 80).gameObject.AddComponent<LocalizedText>();
        row.rightButton = ButtonAt("Right", row.transform, ">", 250, 0, 80, 80);
        ((Button)row.rightButton).onClick.AddPersistentListener(row, "ActionCycle", 1);
        return row;
    };

    private static Func<Transform, int, SettingsRow> Slider(SettingsType type, string title, float minimum, float maximum) => (category, slot) =>
    {
        var row = Row(category, slot, type, title);
        var image = ImageAt("Slider", row.transform, 100, 0, 400, 40);
        row.slider = image.gameObject.AddComponent<UnityEngine.UI.Slider>();
        (row.slider.targetGraphic, row.slider.minValue, row.slider.maxValue, row.slider.wholeNumbers) = (image, minimum, maximum, true);
        row.slider.onValueChanged.AddPersistentListener(row, "ActionSetFromSlider");
        row.sliderLabel = TextAt("Value", row.transform, "", 400, 0, 160, 80).gameObject.AddComponent<LocalizedText>();
        return row;
    };

    // A UI object on the UI layer, centred on its parent's centre plus (x, y).
    internal static GameObject Rect(string name, Transform? parent, float x, float y, float width, float height)
    {
        var gameObject = new GameObject(name, Il2CppType.Of<RectTransform>()) { layer = UiLayer };
        gameObject.transform.SetParent(parent, false);
        var rect = gameObject.GetComponent<RectTransform>();
        rect.sizeDelta = new Vector2(width, height);
        rect.anchoredPosition = new Vector2(x, y);
        return gameObject;
    }

    // A 1920x1080 root canvas with a raycaster, screen-space overlay as the game's menus are.
    internal static Canvas CanvasAt(string name, Transform? parent, int sortingOrder = 0)
    {
        var canvas = Rect(name, parent, 0, 0, 1920, 1080).AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = sortingOrder;
        canvas.gameObject.AddComponent<GraphicRaycaster>();
        return canvas;
    }

    internal static Image ImageAt(string name, Transform parent, float x, float y, float width, float height) =>
        Rect(name, parent, x, y, width, height).AddComponent<Image>();

    internal static TMP_Text TextAt(string name, Transform parent, string text, float x, float y, float width, float height)
    {
        var label = Rect(name, parent, x, y, width, height).AddComponent<TextMeshProUGUI>();
        font ??= ScriptableObject.CreateInstance<TMP_FontAsset>();
        (label.font, label.text, label.raycastTarget) = (font, text, false);
        return label;
    }

    // A button with a label; with a menu name, clicking it prints the click and runs action.
    internal static Button ButtonAt(string name, Transform parent, string label, float x, float y, float width, float height,
        string? menu = null, Action? action = null)
    {
        var image = ImageAt(name, parent, x, y, width, height);
        var button = image.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        TextAt("Label", image.transform, label, 0, 0, width, height);
        if (menu != null) button.onClick.AddListener(new Action(() =>
        {
            Console.WriteLine($"[Game] {menu} {name}");
            action?.Invoke();
        }));
        return button;
    }

    // The game's input field, which prints what is submitted and where editing ends.
    internal static MultiPlatformInputField FieldAt(string name, Transform parent, float x, float y, float width, float height, int characterLimit)
    {
        var image = ImageAt(name, parent, x, y, width, height);
        var field = image.gameObject.AddComponent<MultiPlatformInputField>();
        (field.targetGraphic, field.characterLimit) = (image, characterLimit);
        field.textComponent = TextAt("Text", image.transform, "", 0, 0, width, height);
        field.onSubmit.AddListener(new Action<string>(text => Console.WriteLine($"[Game] {name} submitted '{text}'")));
        field.onEndEdit.AddListener(new Action<string>(text => Console.WriteLine($"[Game] {name} edit ended '{text}'")));
        return field;
    }
}
