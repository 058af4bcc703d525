/*
 * Stand-in for the game's settings menu: SettingsMenu with its categories and category buttons,
 * SettingsCatagory with its rows, SettingsRow (the option, arrow and slider rows the plugin
 * patches) and SettingsType. Each method does its plain state change and prints one line.
 */
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public enum SettingsType
{
    lod,
    highLocoPlusFog,
    headbob,
    squelch,
    renderScale
}

public partial class SettingsMenu : MonoBehaviour
{
    public SettingsCatagory catagoryGraphics, catagoryControls, catagoryGeneral, catagoryAudio;
    public Il2CppSystem.Collections.Generic.List<Button> buttonList = new Il2CppSystem.Collections.Generic.List<Button>();
    public bool isInMainMenu;
    public SettingsCatagory currentCatagory;

    // Shows the given category and hides the one shown before.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SwapToCatagory(SettingsCatagory catagory)
    {
        Console.WriteLine("[Game] SettingsMenu.SwapToCatagory " + catagory.name);
        if (currentCatagory != null && currentCatagory != catagory) currentCatagory.gameObject.SetActive(false);
        currentCatagory = catagory;
        catagory.gameObject.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NavigateToCatagory(SettingsCatagory catagory)
    {
        Console.WriteLine("[Game] SettingsMenu.NavigateToCatagory " + catagory.name);
        SwapToCatagory(catagory);
    }

    // Moves the selection from the rows back to the shown category's button.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GoBackFromCatagory()
    {
        Console.WriteLine("[Game] SettingsMenu.GoBackFromCatagory");
        if (currentCatagory != null && EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(currentCatagory.catagoryButton.gameObject);
    }
}

public partial class SettingsCatagory : MonoBehaviour
{
    public Il2CppReferenceArray<SettingsRow> rows = new Il2CppReferenceArray<SettingsRow>(0);
    public Button catagoryButton;
}

public partial class SettingsRow : MonoBehaviour
{
    public SettingsType settingsType;
    public SettingsMenu settingsMenu;
    public TMP_Text label0, label1, label2;
    public bool wrap = true;
    public Slider slider;
    public LocalizedText arrayLabel, sliderLabel;
    public Selectable leftButton, rightButton;
    public SettingsRow navigateUp, navigateDown;
    // The option index (or slider value) the game holds for this row.
    public int valueIndex;

    private static void Log(string call, SettingsRow row, object value = null) =>
        Console.WriteLine($"[Game] SettingsRow.{call} {row.settingsType}{(value == null ? "" : " " + value)}");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        Log("Start", this);
        settingsMenu = GetComponentInParent<SettingsMenu>(true);
        Refresh();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable()
    {
        Log("OnEnable", this);
        Refresh();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Refresh()
    {
        Log("Refresh", this, valueIndex);
        if (slider != null) slider.SetValueWithoutNotify(valueIndex);
        if (arrayLabel != null) arrayLabel.Change(valueIndex.ToString(), LocalizedText.DisplayType.Uppercase);
        SetUnderlineSingle(label0, valueIndex == 0);
        SetUnderlineSingle(label1, valueIndex == 1);
        SetUnderlineSingle(label2, valueIndex == 2);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActionCycle(int delta)
    {
        Log("ActionCycle", this, delta);
        valueIndex = Math.Max(0, valueIndex + delta);
        // The render scale row steps by 0.25 from 0.5.
        if (settingsType == SettingsType.renderScale) SettingsWardrobe.SetRenderScale(0.5f + 0.25f * valueIndex);
        Refresh();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActionSelect(int valueIndex)
    {
        Log("ActionSelect", this, valueIndex);
        this.valueIndex = valueIndex;
        Refresh();
    }

    // Moves the selection to the row above (direction < 0) or below.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActionNavigate(int direction)
    {
        Log("ActionNavigate", this, direction);
        var target = direction < 0 ? navigateUp : navigateDown;
        if (target != null && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(target.gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActionSetFromSlider()
    {
        valueIndex = Mathf.RoundToInt(slider.value);
        Log("ActionSetFromSlider", this, valueIndex);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActionBack()
    {
        Log("ActionBack", this);
        settingsMenu.GoBackFromCatagory();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetUnderlineSingle(TMP_Text label, bool on)
    {
        if (label == null) return;
        Console.WriteLine($"[Game] SettingsRow.SetUnderlineSingle {label.text} {on}");
        label.fontStyle = on ? FontStyles.Underline : FontStyles.Normal;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetNavigation(SettingsRow up, SettingsRow down)
    {
        Log("SetNavigation", this);
        navigateUp = up;
        navigateDown = down;
    }
}
