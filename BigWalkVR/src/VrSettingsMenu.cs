/*
 * Adds a "Big Walk VR" category to the game's main-menu and pause-menu settings screens and stores
 * its values in BepInEx config entries. Install binds the entries and patches the game's code:
 * postfixes on the menu managers' Awake build the category, and prefixes on SettingsRow take over
 * any row tagged with one of this class's settings types. AddVrCategory clones an existing
 * category, fills it with retitled clones of game rows, and adds a category button. Each row
 * action writes its config entry, saves the file at once and redraws the row. The list of camera
 * row sets is shared by every built menu, so a dev camera mode change re-lays out all of them.
 * Install must run before any accessor below is read or any menu wakes.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BigWalkVR;

internal static class VrSettingsMenu
{
    /// <summary>
    /// These eight type values tag the cloned rows; IsVrRow and every prefix branch on them to
    /// decide whether a row is handled here instead of by the game's own methods.
    /// </summary>
    private const SettingsType TurnMode = (SettingsType)101;
    private const SettingsType SnapTurnDegrees = (SettingsType)102;
    private const SettingsType SmoothTurnSpeed = (SettingsType)103;
    private const SettingsType CameraMode = (SettingsType)104;
    private const SettingsType CameraHand = (SettingsType)105;
    private const SettingsType CameraStabilization = (SettingsType)106;
    private const SettingsType FirstPersonFov = (SettingsType)107;
    private const SettingsType FirstPersonSmoothing = (SettingsType)108;
    /// <summary>
    /// Ordered steps for the snap-turn selector. CycleRow moves by index and clamps at both ends. A
    /// saved value that is not in the list gives IndexOf -1, so either arrow lands on index 0 (15).
    /// </summary>
    private static readonly int[] SnapDegreesValues = { 15, 30, 45, 60, 90 };
    /// <summary>
    /// Text pairs for the pause menu's ten fixed control slots. These four fill slots 1 to 4, and
    /// slots 5 to 10 are hidden.
    /// </summary>
    private static readonly (string Verb, string Button)[] PauseControls =
    {
        ("Reset height", "RIGHT STICK"),
        ("Grab", "GRIP"),
        ("Use / distance grab", "TRIGGER"),
        ("Crouch / sit", "CROUCH IRL")
    };
    /// <summary>
    /// The category switch method is private on SettingsMenu, so it is looked up once by name and
    /// invoked through reflection in SwapToCategory.
    /// </summary>
    private static readonly MethodInfo SwapToCategoryMethod = AccessTools.Method(typeof(SettingsMenu), "SwapToCatagory");
    /// <summary>
    /// Holds one entry per category built, from both main and pause menus. Entries whose category
    /// was destroyed are pruned before each use.
    /// </summary>
    private static readonly List<CameraRowSet> cameraRowSets = new();
    /// <summary>
    /// Kept so every changed value can be written to disk immediately with Save.
    /// </summary>
    private static ConfigFile config;
    private static ConfigEntry<bool> snapTurn;
    private static ConfigEntry<int> snapDegrees;
    private static ConfigEntry<int> smoothSpeed;
    private static ConfigEntry<int> cameraMode;
    private static ConfigEntry<bool> leftHandCamera;
    private static ConfigEntry<int> cameraStabilization;
    private static ConfigEntry<int> firstPersonFov;
    private static ConfigEntry<int> firstPersonSmoothing;
    private static ConfigEntry<bool> disableFoliageDithering;
    /// <summary>
    /// Set only while ConfigureSliderRow changes a slider's range. Changing min or max on a Unity
    /// Slider can clamp its value. If that change reaches ActionSetFromSlider, SetSliderRow returns
    /// early, so a clamped value is not saved.
    /// </summary>
    private static bool configuringSlider;

    /// <summary>
    /// These accessors read the bound entries, so they throw if used before Install has run.
    /// </summary>
    internal static bool SnapTurn => snapTurn.Value;
    internal static int SnapDegrees => snapDegrees.Value;
    internal static int SmoothSpeed => smoothSpeed.Value;
    /// <summary>
    /// The stored int is cast without a range check. While the identity capture flag is set,
    /// FirstPerson is returned regardless of the saved value.
    /// </summary>
    internal static DevCameraMode CameraModeValue => IdentityCaptureActive ? DevCameraMode.FirstPerson : (DevCameraMode)cameraMode.Value;
    // The identity capture forces the first-person dev camera without touching the saved setting.
    internal static bool IdentityCaptureActive { get; private set; }
    /// <summary>
    /// Begin and End only set a single flag and do not nest: one End clears the override after any
    /// number of Begins.
    /// </summary>
    internal static void BeginIdentityCaptureOverride() => IdentityCaptureActive = true;
    internal static void EndIdentityCaptureOverride() => IdentityCaptureActive = false;
    /// <summary>
    /// true means the left controller; false falls back to the right.
    /// </summary>
    internal static TrackedControllerRole CameraHandRole => leftHandCamera.Value ? TrackedControllerRole.LeftHand : TrackedControllerRole.RightHand;
    internal static int CameraStabilizationPercent => cameraStabilization.Value;
    internal static int FirstPersonFieldOfView => firstPersonFov.Value;
    internal static int FirstPersonSmoothingPercent => firstPersonSmoothing.Value;
    internal static bool DisableFoliageDithering => disableFoliageDithering.Value;

    /// <summary>
    /// Binds every entry under the "BigWalkVR" section with its default, then patches the game. The
    /// two postfixes build the category after each menu manager's own Awake. Each SettingsRow
    /// prefix returns true for the game's rows so the original runs, and false for VR rows so it is
    /// skipped.
    /// </summary>
    internal static void Install(ConfigFile configFile, Harmony harmony)
    {
        config = configFile;
        snapTurn = config.Bind("BigWalkVR", "SnapTurn", false, "Snap Turn");
        snapDegrees = config.Bind("BigWalkVR", "SnapTurnDegrees", 45, "Snap Turn Degrees");
        smoothSpeed = config.Bind("BigWalkVR", "SmoothTurnSpeed", 180, "Smooth Turn Speed");
        cameraMode = config.Bind("BigWalkVR", "DevCameraMode", 0, "Dev Camera Mode");
        leftHandCamera = config.Bind("BigWalkVR", "LeftHandCamera", false, "Left Hand Camera");
        cameraStabilization = config.Bind("BigWalkVR", "CameraStabilization", 50, "Camera Stabilization");
        firstPersonFov = config.Bind("BigWalkVR", "FirstPersonFov", 90, "First Person Camera FOV");
        firstPersonSmoothing = config.Bind("BigWalkVR", "FirstPersonSmoothing", 30, "First Person Camera Smoothing");
        disableFoliageDithering = config.Bind("BigWalkVR", "DisableFoliageDithering", false, "Disable foliage LOD fading and TVE dithering");

        harmony.Patch(AccessTools.Method(typeof(MainMenuManager), nameof(MainMenuManager.Awake)), postfix: new HarmonyMethod(typeof(VrSettingsMenu), nameof(AddMainMenuCategory)));
        harmony.Patch(AccessTools.Method(typeof(WorldMenuManager), nameof(WorldMenuManager.Awake)), postfix: new HarmonyMethod(typeof(VrSettingsMenu), nameof(AddPauseMenuCategory)));
        harmony.Patch(AccessTools.Method(typeof(SettingsRow), nameof(SettingsRow.Start)), prefix: new HarmonyMethod(typeof(VrSettingsMenu), nameof(StartRow)));
        harmony.Patch(AccessTools.Method(typeof(SettingsRow), nameof(SettingsRow.OnEnable)), prefix: new HarmonyMethod(typeof(VrSettingsMenu), nameof(EnableRow)));
        harmony.Patch(AccessTools.Method(typeof(SettingsRow), nameof(SettingsRow.Refresh)), prefix: new HarmonyMethod(typeof(VrSettingsMenu), nameof(RefreshRow)));
        harmony.Patch(AccessTools.Method(typeof(SettingsRow), nameof(SettingsRow.ActionCycle)), prefix: new HarmonyMethod(typeof(VrSettingsMenu), nameof(CycleRow)));
        harmony.Patch(AccessTools.Method(typeof(SettingsRow), nameof(SettingsRow.ActionSelect)), prefix: new HarmonyMethod(typeof(VrSettingsMenu), nameof(SelectRow)));
        harmony.Patch(AccessTools.Method(typeof(SettingsRow), nameof(SettingsRow.ActionNavigate)), prefix: new HarmonyMethod(typeof(VrSettingsMenu), nameof(NavigateRow)));
        harmony.Patch(AccessTools.Method(typeof(SettingsRow), nameof(SettingsRow.ActionSetFromSlider)), prefix: new HarmonyMethod(typeof(VrSettingsMenu), nameof(SetSliderRow)));
        harmony.Patch(AccessTools.Method(typeof(SettingsRow), nameof(SettingsRow.ActionBack)), prefix: new HarmonyMethod(typeof(VrSettingsMenu), nameof(BackFromRow)));
    }

    private static void AddMainMenuCategory(MainMenuManager __instance)
    {
        AddVrCategory(__instance.settingsMenu);
    }

    private static void AddPauseMenuCategory(WorldMenuManager __instance)
    {
        AddVrCategory(__instance.settingsMenu);
        // Both the host and client pause menus are rewritten, since either may be shown.
        ConfigurePauseControls(__instance.pauseMenuHost);
        ConfigurePauseControls(__instance.pauseMenuClient);
    }

    /// <summary>
    /// Looks children up by fixed names. Transform.Find returns null when a name is absent, which
    /// makes the next call throw. DestroyImmediate removes the sizing group at once, not at frame
    /// end, so it is already gone when the labels' sizing is changed below.
    /// </summary>
    private static void ConfigurePauseControls(PauseMenu menu)
    {
        Transform controls = menu.transform.Find("ControlsList");
        SetRawText(controls.Find("title").GetComponent<TMP_Text>(), "VR CONTROLS");
        Transform layout = controls.Find("ControlsContainer");
        UnityEngine.Object.DestroyImmediate(layout.GetComponent<FontSizingGroup>());

        // The slot names count from 1: index 0 maps to verb1 and button1, and index 9 to verb10
        // and button10.
        for (int index = 0; index < 10; index++)
        {
            TMP_Text verb = layout.Find($"verb{index + 1}").GetComponent<TMP_Text>();
            TMP_Text button = layout.Find($"button{index + 1}").GetComponent<TMP_Text>();
            bool visible = index < PauseControls.Length;
            verb.gameObject.SetActive(visible);
            button.gameObject.SetActive(visible);
            if (visible)
            {
                SetRawText(verb, PauseControls[index].Verb);
                SetRawText(button, PauseControls[index].Button);
                // Only the verb label auto-sizes, down to 12; neither label wraps, so each control
                // stays on one line.
                verb.enableAutoSizing = true;
                verb.fontSizeMin = 12.0f;
                verb.enableWordWrapping = false;
                button.fontSizeMin = 12.0f;
                button.enableWordWrapping = false;
            }
        }
    }

    /// <summary>
    /// The graphics category is cloned as a container. Its rows then act only as placement slots:
    /// each VR row is copied from a game row of the needed kind (two-way toggle, arrow selector,
    /// slider or three-way choice) and moved into a slot. The clone is deactivated so it stays
    /// hidden until its button is used.
    /// </summary>
    private static void AddVrCategory(SettingsMenu menu)
    {
        GameObject categoryObject = UnityEngine.Object.Instantiate(
            menu.catagoryGraphics.gameObject,
            menu.catagoryGraphics.transform.parent,
            false);
        SettingsCatagory category = categoryObject.GetComponent<SettingsCatagory>();
        categoryObject.name = "BigWalkVR Settings";
        category.gameObject.SetActive(false);

        // The template category must have at least six rows. Slots 4 and 5 are each used twice:
        // hand and FOV share one, stabilization and smoothing share the other, and
        // RefreshCameraRows shows only one row of each pair.
        Il2CppReferenceArray<SettingsRow> templateRows = category.rows;
        SettingsRow toggle = CloneRow(
            FindRow(menu.catagoryControls, SettingsType.highLocoPlusFog),
            templateRows[0],
            TurnMode,
            "TURN MODE");
        SettingsRow angle = CloneRow(
            FindRow(menu.catagoryGraphics, SettingsType.lod),
            templateRows[1],
            SnapTurnDegrees,
            "SNAP TURN DEGREES");
        SettingsRow speed = CloneRow(
            FindRow(menu.catagoryControls, SettingsType.headbob),
            templateRows[2],
            SmoothTurnSpeed,
            "SMOOTH TURN SPEED");
        SettingsRow devCamera = CloneRow(
            FindRow(menu.catagoryGeneral, SettingsType.squelch),
            templateRows[3],
            CameraMode,
            "DEV CAMERA");
        SettingsRow cameraHand = CloneRow(
            FindRow(menu.catagoryControls, SettingsType.highLocoPlusFog),
            templateRows[4],
            CameraHand,
            "CAMERA HAND");
        SettingsRow stabilization = CloneRow(
            FindRow(menu.catagoryControls, SettingsType.headbob),
            templateRows[5],
            CameraStabilization,
            "CAMERA STABILIZATION");
        SettingsRow firstPersonFov = CloneRow(
            FindRow(menu.catagoryControls, SettingsType.headbob),
            templateRows[4],
            FirstPersonFov,
            "FIRST PERSON FOV");
        SettingsRow firstPersonSmoothing = CloneRow(
            FindRow(menu.catagoryControls, SettingsType.headbob),
            templateRows[5],
            FirstPersonSmoothing,
            "FIRST PERSON SMOOTHING");
        // Destroy is deferred to the end of the frame. RefreshCameraRows below replaces
        // category.rows, so the destroyed templates do not stay in that array.
        foreach (SettingsRow templateRow in templateRows)
            UnityEngine.Object.Destroy(templateRow.gameObject);

        // Label 0 is SNAP because SelectRow turns valueIndex 0 into snapTurn = true.
        ConfigureBinaryModeRow(toggle, "SNAP", "SMOOTH");
        ConfigureSnapRow(angle);
        ConfigureSliderRow(speed, 60.0f, 240.0f, SmoothSpeed);
        // SelectRow casts the clicked label index straight to DevCameraMode, so the label order
        // here must match the mode order tested in Refresh.
        ConfigureTernaryModeRow(devCamera, "OFF", "HANDHELD (LAGGY)", "FIRST PERSON (LAGGY)");
        ConfigureBinaryModeRow(cameraHand, "LEFT", "RIGHT");
        ConfigureSliderRow(stabilization, 0.0f, 100.0f, CameraStabilizationPercent);
        ConfigureSliderRow(firstPersonFov, 70.0f, 120.0f, FirstPersonFieldOfView);
        ConfigureSliderRow(firstPersonSmoothing, 0.0f, 100.0f, FirstPersonSmoothingPercent);
        // The first four rows are always shown. RefreshCameraRows counts on them coming first when
        // it refreshes only from index 4 on.
        var cameraRows = new CameraRowSet(category, new[] { toggle, angle, speed, devCamera }, cameraHand, stabilization, firstPersonFov, firstPersonSmoothing);
        // A category destroyed with its scene compares equal to null through Unity's object
        // equality, so its set is dropped before the new one is added.
        cameraRowSets.RemoveAll(rows => rows.Category == null);
        cameraRowSets.Add(cameraRows);
        RefreshCameraRows(cameraRows);
        // The four base rows are drawn here; the mode-dependent rows were drawn by
        // RefreshCameraRows just above.
        Refresh(toggle);
        Refresh(angle);
        Refresh(speed);
        Refresh(devCamera);

        DisableResetButton(category);
        // The new button copies the controls button's slot, the direct child of the parent it
        // shares with the audio button. PositionAfter then spaces it past controls by the
        // audio-to-controls step.
        var controlsButton = menu.catagoryControls.catagoryButton.GetComponent<Button>();
        Transform parent = FindCommonParent(controlsButton.transform, menu.catagoryAudio.catagoryButton.transform);
        Transform controlsSlot = FindChildUnder(controlsButton.transform, parent);
        Transform audioSlot = FindChildUnder(menu.catagoryAudio.catagoryButton.transform, parent);

        GameObject buttonObject = UnityEngine.Object.Instantiate(controlsSlot.gameObject, parent, false);
        buttonObject.name = "BigWalkVR Category";
        buttonObject.transform.SetAsLastSibling();
        PositionAfter(buttonObject.transform, controlsSlot, audioSlot);

        var button = buttonObject.GetComponentInChildren<Button>(true);
        button.GetComponentInChildren<LocalizedText>(true).Change("Big Walk VR", LocalizedText.DisplayType.Uppercase);

        // A fresh event drops the listeners copied from the controls button, so a click only opens
        // the new category.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(new Action(() => SwapToCategory(menu, category)));
        var eventTrigger = button.GetComponent<EventTrigger>();
        // Select triggers copied from the controls button are rebuilt the same way, so that
        // selecting the new button navigates to the VR category.
        foreach (EventTrigger.Entry entry in eventTrigger.triggers)
        {
            if (entry.eventID == EventTriggerType.Select)
            {
                entry.callback = new EventTrigger.TriggerEvent();
                entry.callback.AddListener(new Action<BaseEventData>(_ => menu.NavigateToCatagory(category)));
            }
        }

        // The category and the menu both keep a reference to the new button.
        category.catagoryButton = button;
        menu.buttonList.Add(button);
        LinkCategoryNavigation(menu, controlsButton, button);
        // The parent's layout is rebuilt at once so the added button is placed before the next
        // frame.
        LayoutRebuilder.ForceRebuildLayoutImmediate(parent.GetComponent<RectTransform>());
        VrLog.Info($"Added VR settings to the {(menu.isInMainMenu ? "main" : "pause")} menu.");
    }

    private static void SwapToCategory(SettingsMenu menu, SettingsCatagory category)
    {
        SwapToCategoryMethod.Invoke(menu, new object[] { category });
    }

    /// <summary>
    /// Throws when the type is absent, which stops the whole category from being built.
    /// </summary>
    private static SettingsRow FindRow(SettingsCatagory category, SettingsType type)
    {
        foreach (SettingsRow row in category.rows)
            if (row.settingsType == type) return row;
        throw new InvalidOperationException($"Settings row {type} was not found.");
    }

    /// <summary>
    /// The clone goes under the slot's parent and takes the slot's placement. Its settingsType is
    /// set to a VR value, so from then on the prefixes handle this row.
    /// </summary>
    private static SettingsRow CloneRow(SettingsRow template, SettingsRow slot, SettingsType type, string title)
    {
        GameObject rowObject = UnityEngine.Object.Instantiate(
            template.gameObject,
            slot.transform.parent,
            false);
        rowObject.name = "BigWalkVR " + title;
        CopyTransform(slot.transform, rowObject.transform);

        SettingsRow row = rowObject.GetComponent<SettingsRow>();
        row.settingsType = type;
        SetText(rowObject, "Title", title);
        return row;
    }

    private static void CopyTransform(Transform source, Transform destination)
    {
        destination.localPosition = source.localPosition;
        destination.localRotation = source.localRotation;
        destination.localScale = source.localScale;
        // Taking the slot's sibling index pushes the slot one place later; the slot is destroyed
        // afterwards.
        destination.SetSiblingIndex(source.GetSiblingIndex());
    }

    /// <summary>
    /// Writes only the first text object with a matching name, searching inactive children too, and
    /// disables any LocalizedText on it before setting the text. Throws if no object has the name.
    /// </summary>
    private static void SetText(GameObject root, string objectName, string value)
    {
        foreach (TMP_Text text in root.GetComponentsInChildren<TMP_Text>(true))
        {
            if (text.gameObject.name != objectName)
            {
                continue;
            }
            LocalizedText localization = text.GetComponent<LocalizedText>();
            if (localization != null)
            {
                localization.enabled = false;
            }
            text.text = value;
            return;
        }
        throw new InvalidOperationException($"Text object {objectName} was not found under {root.name}.");
    }

    /// <summary>
    /// A template row with a third label has it hidden, leaving exactly two choices.
    /// </summary>
    private static void ConfigureBinaryModeRow(SettingsRow row, string first, string second)
    {
        SetRawText(row.label0, first);
        SetRawText(row.label1, second);
        if (row.label2 != null)
        {
            row.label2.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Each label may shrink down to 12 but not grow past its current size, so the longer texts fit
    /// in the width of one choice.
    /// </summary>
    private static void ConfigureTernaryModeRow(SettingsRow row, string first, string second, string third)
    {
        UnityEngine.Object.DestroyImmediate(row.GetComponent<FontSizingGroup>());
        SetRawText(row.label0, first);
        SetRawText(row.label1, second);
        SetRawText(row.label2, third);
        foreach (TMP_Text label in new[] { row.label0, row.label1, row.label2 })
        {
            label.fontSizeMax = label.fontSize;
            label.fontSizeMin = 12.0f;
            label.enableAutoSizing = true;
        }
    }

    private static void SetRawText(TMP_Text text, string value)
    {
        LocalizedText localization = text.GetComponent<LocalizedText>();
        if (localization != null)
        {
            localization.enabled = false;
        }
        text.text = value;
    }

    private static void ConfigureSnapRow(SettingsRow row)
    {
        // Only the row's wrap flag is changed; the step values and clamping live in CycleRow and
        // Refresh.
        row.wrap = false;
    }

    private static void ConfigureSliderRow(SettingsRow row, float minimum, float maximum, int value)
    {
        configuringSlider = true;
        row.slider.minValue = minimum;
        row.slider.maxValue = maximum;
        row.slider.wholeNumbers = true;
        // SetValueWithoutNotify places the handle without raising the slider's change event.
        row.slider.SetValueWithoutNotify(value);
        configuringSlider = false;
    }

    /// <summary>
    /// Hides every button whose serialized onClick targets ActionResetControls. Listeners added in
    /// code are not persistent and are not checked.
    /// </summary>
    private static void DisableResetButton(SettingsCatagory category)
    {
        foreach (Button button in category.GetComponentsInChildren<Button>(true))
            for (int index = 0; index < button.onClick.GetPersistentEventCount(); index++)
                if (button.onClick.GetPersistentMethodName(index) == "ActionResetControls")
                    button.gameObject.SetActive(false);
    }

    /// <summary>
    /// Walks up from first's parent until second lies below it; IsChildOf is also true for the
    /// transform itself.
    /// </summary>
    private static Transform FindCommonParent(Transform first, Transform second)
    {
        Transform parent = first.parent;
        while (!second.IsChildOf(parent))
            parent = parent.parent;
        return parent;
    }

    /// <summary>
    /// Walks up from child until its parent is the given ancestor, giving that ancestor's direct
    /// child.
    /// </summary>
    private static Transform FindChildUnder(Transform child, Transform parent)
    {
        while (child.parent != parent)
            child = child.parent;
        return child;
    }

    /// <summary>
    /// Continues the spacing from beforePrevious to previous. With beforePrevious at y 0 and
    /// previous at y -60, target lands at -60 + (-60 - 0) = -120.
    /// </summary>
    private static void PositionAfter(Transform target, Transform previous, Transform beforePrevious)
    {
        target.localPosition = previous.localPosition
            + previous.localPosition - beforePrevious.localPosition;
    }

    /// <summary>
    /// Navigation is a struct, so each copy is edited and then assigned back; editing the copy
    /// alone would not change the buttons. The chain becomes controls, VR, then general.
    /// </summary>
    private static void LinkCategoryNavigation(SettingsMenu menu, Button controlsButton, Button categoryButton)
    {
        Navigation controlsNavigation = controlsButton.navigation;
        Navigation categoryNavigation = categoryButton.navigation;
        controlsNavigation.selectOnDown = categoryButton;
        categoryNavigation.selectOnUp = controlsButton;
        categoryNavigation.selectOnDown = menu.catagoryGeneral.catagoryButton;
        controlsButton.navigation = controlsNavigation;
        categoryButton.navigation = categoryNavigation;
    }

    /// <summary>
    /// The row's menu is looked up with includeInactive set, because the category is still inactive
    /// when the row starts.
    /// </summary>
    private static bool StartRow(SettingsRow __instance)
    {
        if (!IsVrRow(__instance)) return true;
        __instance.settingsMenu = __instance.GetComponentInParent<SettingsMenu>(true);
        Refresh(__instance);
        return false;
    }

    private static bool EnableRow(SettingsRow __instance)
    {
        if (!IsVrRow(__instance)) return true;
        Refresh(__instance);
        return false;
    }

    private static bool RefreshRow(SettingsRow __instance)
    {
        if (!IsVrRow(__instance)) return true;
        Refresh(__instance);
        return false;
    }

    /// <summary>
    /// Rows other than the snap selector pass through for the game's rows and are swallowed for
    /// other VR rows. Example: at 45 with delta +1, index 2 becomes 3, so 60 is saved; at 90 with
    /// delta +1, the clamp keeps index 4, so nothing is saved.
    /// </summary>
    private static bool CycleRow(SettingsRow __instance, int delta)
    {
        if (__instance.settingsType != SnapTurnDegrees) return !IsVrRow(__instance);
        int index = Array.IndexOf(SnapDegreesValues, SnapDegrees);
        int value = SnapDegreesValues[Math.Clamp(index + delta, 0, SnapDegreesValues.Length - 1)];
        if (value != SnapDegrees)
        {
            snapDegrees.Value = value;
            config.Save();
        }
        Refresh(__instance);
        return false;
    }

    /// <summary>
    /// For both two-way rows, label 0 maps to true (snap turn, left hand). A camera mode change
    /// re-lays out every live category, not just this row's.
    /// </summary>
    private static bool SelectRow(SettingsRow __instance, int valueIndex)
    {
        if (__instance.settingsType == TurnMode)
        {
            bool value = valueIndex == 0;
            if (value != SnapTurn)
            {
                snapTurn.Value = value;
                config.Save();
            }
            Refresh(__instance);
            return false;
        }
        if (__instance.settingsType == CameraMode)
        {
            DevCameraMode value = (DevCameraMode)valueIndex;
            if (value != CameraModeValue)
            {
                cameraMode.Value = (int)value;
                config.Save();
            }
            RefreshAllCameraRows();
            Refresh(__instance);
            return false;
        }
        if (__instance.settingsType == CameraHand)
        {
            bool value = valueIndex == 0;
            if (value != leftHandCamera.Value)
            {
                leftHandCamera.Value = value;
                config.Save();
            }
            Refresh(__instance);
            return false;
        }
        return !IsVrRow(__instance);
    }

    /// <summary>
    /// Game rows keep the original; for VR rows the original is skipped and nothing else is done.
    /// </summary>
    private static bool NavigateRow(SettingsRow __instance)
    {
        return !IsVrRow(__instance);
    }

    /// <summary>
    /// Only the four slider rows are handled here. The slider value is rounded, so 179.6 is stored
    /// as 180. The file is saved even when the value is unchanged.
    /// </summary>
    private static bool SetSliderRow(SettingsRow __instance)
    {
        if (__instance.settingsType != SmoothTurnSpeed
            && __instance.settingsType != CameraStabilization
            && __instance.settingsType != FirstPersonFov
            && __instance.settingsType != FirstPersonSmoothing) return !IsVrRow(__instance);
        if (configuringSlider) return false;
        int value = Mathf.RoundToInt(__instance.slider.value);
        if (__instance.settingsType == SmoothTurnSpeed && value != SmoothSpeed)
            smoothSpeed.Value = value;
        else if (__instance.settingsType == CameraStabilization && value != CameraStabilizationPercent)
            cameraStabilization.Value = value;
        else if (__instance.settingsType == FirstPersonFov && value != FirstPersonFieldOfView)
            firstPersonFov.Value = value;
        else if (__instance.settingsType == FirstPersonSmoothing && value != FirstPersonSmoothingPercent)
            firstPersonSmoothing.Value = value;
        config.Save();
        Refresh(__instance);
        return false;
    }

    /// <summary>
    /// Uses the menu that StartRow stored on the row.
    /// </summary>
    private static bool BackFromRow(SettingsRow __instance)
    {
        if (!IsVrRow(__instance)) return true;
        __instance.settingsMenu.GoBackFromCatagory();
        return false;
    }

    /// <summary>
    /// Redraws a row from the current config values. Every caller passes only VR rows, so the final
    /// fall-through case serves FirstPersonSmoothing.
    /// </summary>
    private static void Refresh(SettingsRow row)
    {
        if (row.settingsType == TurnMode)
        {
            row.SetUnderlineSingle(row.label0, SnapTurn);
            row.SetUnderlineSingle(row.label1, !SnapTurn);
            return;
        }
        if (row.settingsType == SnapTurnDegrees)
        {
            // The arrow buttons are disabled at the first and last steps, 15 and 90, matching the
            // clamp in CycleRow.
            row.arrayLabel.Change($"{SnapDegrees}°", LocalizedText.DisplayType.Uppercase);
            row.leftButton.interactable = SnapDegrees != SnapDegreesValues[0];
            row.rightButton.interactable = SnapDegrees != SnapDegreesValues[^1];
            return;
        }
        if (row.settingsType == SmoothTurnSpeed)
        {
            row.slider.SetValueWithoutNotify(SmoothSpeed);
            row.sliderLabel.Change($"{SmoothSpeed}°/s", LocalizedText.DisplayType.Uppercase);
            return;
        }
        if (row.settingsType == CameraMode)
        {
            row.SetUnderlineSingle(row.label0, CameraModeValue == DevCameraMode.Off);
            row.SetUnderlineSingle(row.label1, CameraModeValue == DevCameraMode.Handheld);
            row.SetUnderlineSingle(row.label2, CameraModeValue == DevCameraMode.FirstPerson);
            return;
        }
        if (row.settingsType == CameraHand)
        {
            row.SetUnderlineSingle(row.label0, CameraHandRole == TrackedControllerRole.LeftHand);
            row.SetUnderlineSingle(row.label1, CameraHandRole == TrackedControllerRole.RightHand);
            return;
        }
        if (row.settingsType == CameraStabilization)
        {
            row.slider.SetValueWithoutNotify(CameraStabilizationPercent);
            row.sliderLabel.Change($"{CameraStabilizationPercent}%", LocalizedText.DisplayType.Uppercase);
            return;
        }
        if (row.settingsType == FirstPersonFov)
        {
            row.slider.SetValueWithoutNotify(FirstPersonFieldOfView);
            row.sliderLabel.Change($"{FirstPersonFieldOfView}°", LocalizedText.DisplayType.Uppercase);
            return;
        }
        row.slider.SetValueWithoutNotify(FirstPersonSmoothingPercent);
        row.sliderLabel.Change($"{FirstPersonSmoothingPercent}%", LocalizedText.DisplayType.Uppercase);
    }

    private static void RefreshAllCameraRows()
    {
        cameraRowSets.RemoveAll(rows => rows.Category == null);
        foreach (CameraRowSet rows in cameraRowSets)
            RefreshCameraRows(rows);
    }

    /// <summary>
    /// Shows the two rows for the current mode and hides the other pair. The category's rows array
    /// is rebuilt from only the visible rows, and each row is linked to its neighbours, with null
    /// at both ends. Handheld or first person gives six rows, off gives four. Only the rows from
    /// index 4 on are redrawn here.
    /// </summary>
    private static void RefreshCameraRows(CameraRowSet rows)
    {
        bool handheld = CameraModeValue == DevCameraMode.Handheld;
        bool firstPerson = CameraModeValue == DevCameraMode.FirstPerson;
        rows.CameraHand.gameObject.SetActive(handheld);
        rows.CameraStabilization.gameObject.SetActive(handheld);
        rows.FirstPersonFov.gameObject.SetActive(firstPerson);
        rows.FirstPersonSmoothing.gameObject.SetActive(firstPerson);
        SettingsRow[] visibleRows = handheld
            ? rows.BaseRows.Concat(new[] { rows.CameraHand, rows.CameraStabilization }).ToArray()
            : firstPerson
                ? rows.BaseRows.Concat(new[] { rows.FirstPersonFov, rows.FirstPersonSmoothing }).ToArray()
                : rows.BaseRows;
        rows.Category.rows = new Il2CppReferenceArray<SettingsRow>(visibleRows);
        for (int index = 0; index < visibleRows.Length; index++)
            visibleRows[index].SetNavigation(
                index == 0 ? null : visibleRows[index - 1],
                index == visibleRows.Length - 1 ? null : visibleRows[index + 1]);
        for (int index = 4; index < visibleRows.Length; index++)
            Refresh(visibleRows[index]);
    }

    /// <summary>
    /// A row counts as this menu's when its type is one of the eight values defined at the top.
    /// </summary>
    private static bool IsVrRow(SettingsRow row)
    {
        return row.settingsType == TurnMode
            || row.settingsType == SnapTurnDegrees
            || row.settingsType == SmoothTurnSpeed
            || row.settingsType == CameraMode
            || row.settingsType == CameraHand
            || row.settingsType == CameraStabilization
            || row.settingsType == FirstPersonFov
            || row.settingsType == FirstPersonSmoothing;
    }

    /// <summary>
    /// Records, per built category, the four fixed rows and the two camera-mode pairs that
    /// RefreshCameraRows shows or hides.
    /// </summary>
    private sealed class CameraRowSet
    {
        internal readonly SettingsCatagory Category;
        internal readonly SettingsRow[] BaseRows;
        internal readonly SettingsRow CameraHand;
        internal readonly SettingsRow CameraStabilization;
        internal readonly SettingsRow FirstPersonFov;
        internal readonly SettingsRow FirstPersonSmoothing;

        internal CameraRowSet(
            SettingsCatagory category,
            SettingsRow[] baseRows,
            SettingsRow cameraHand,
            SettingsRow cameraStabilization,
            SettingsRow firstPersonFov,
            SettingsRow firstPersonSmoothing)
        {
            Category = category;
            BaseRows = baseRows;
            CameraHand = cameraHand;
            CameraStabilization = cameraStabilization;
            FirstPersonFov = firstPersonFov;
            FirstPersonSmoothing = firstPersonSmoothing;
        }
    }
}
