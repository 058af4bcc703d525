/*
 * Stand-in for the game's menus, HUD and text-entry UI: main, title, password, connecting and
 * microphone-check menus, the world (pause) menu manager and pause menus, the crosshair, the arm
 * HUD, the cursor manager, localized text, the sign text input and its input field. Game methods
 * do the plain state change their names say and print one line naming the call.
 */
using System;
using System.Runtime.CompilerServices;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class MainMenuManager : MonoBehaviour
{
    public static MainMenuManager instance;
    public Camera myCamera;
    public TitleMenu titleMenu;
    public SettingsMenu settingsMenu;
    public PasswordMenu passwordMenu;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        Console.WriteLine("[Game] MainMenuManager.Awake");
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowPasswordMenu()
    {
        Console.WriteLine("[Game] MainMenuManager.ShowPasswordMenu");
        passwordMenu.gameObject.SetActive(true);
    }
}

public partial class TitleMenu : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => Console.WriteLine("[Game] TitleMenu.Start");
}

public partial class PasswordMenu : MonoBehaviour { }

public partial class ConnectingMenu : MonoBehaviour
{
    // Runs every frame while connecting; the stand-in has no animation to advance.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public partial class MicCheckMenu : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActionContinue()
    {
        Console.WriteLine("[Game] MicCheckMenu.ActionContinue");
        gameObject.SetActive(false);
    }
}

public partial class PauseMenu : MonoBehaviour { }

public partial class WorldMenuManager : MonoBehaviour
{
    public static WorldMenuManager instance;
    public SettingsMenu settingsMenu;
    public PauseMenu pauseMenuHost, pauseMenuClient;
    public ArmHud armHud;
    public bool binocularsMaskActive, telescopeMaskActive;

    public PauseMenu pauseMenuForCurrentMode => NetworkServer.active ? pauseMenuHost : pauseMenuClient;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        Console.WriteLine("[Game] WorldMenuManager.Awake");
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenMenu()
    {
        Console.WriteLine("[Game] WorldMenuManager.OpenMenu pause");
        var menu = pauseMenuForCurrentMode;
        if (menu != null) menu.gameObject.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseMenu()
    {
        Console.WriteLine("[Game] WorldMenuManager.CloseMenu pause");
        if (pauseMenuHost != null) pauseMenuHost.gameObject.SetActive(false);
        if (pauseMenuClient != null) pauseMenuClient.gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBinocularsMask(bool active)
    {
        Console.WriteLine("[Game] WorldMenuManager.SetBinocularsMask " + active);
        binocularsMaskActive = active;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTelescopeMask(bool active)
    {
        Console.WriteLine("[Game] WorldMenuManager.SetTelescopeMask " + active);
        telescopeMaskActive = active;
    }
}

public partial class Crosshair : MonoBehaviour
{
    public static Crosshair instance;
    public Image crosshairNormal, crosshairHolding, crosshairWindup, wings;

    private void Awake() => instance = this;
}

public partial class ArmHud : MonoBehaviour
{
    [Serializable]
    public partial class SingleArmHud
    {
        public Image waving, airplane;
    }

    public Transform backpackEmpty;
    public SingleArmHud armHudLeft = new SingleArmHud(), armHudRight = new SingleArmHud();
}

public partial class CursorManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetFree()
    {
        Console.WriteLine("[Game] CursorManager.SetFree");
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }
}

public partial class LocalizedText : MonoBehaviour
{
    public enum DisplayType
    {
        Normal,
        Uppercase
    }

    // Shows value (upper-cased if asked) in the TMP text beside this component.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Change(string value, DisplayType displayType)
    {
        Console.WriteLine("[Game] LocalizedText.Change " + value);
        var label = GetComponent<TMP_Text>();
        if (label != null) label.text = displayType == DisplayType.Uppercase ? value.ToUpperInvariant() : value;
    }
}

public partial class FontSizingGroup : MonoBehaviour { }

public partial class SignTextInput : MonoBehaviour
{
    public static SignTextInput instance;
    public MultiPlatformInputField inputField;

    private void Awake() => instance = this;

    public static bool IsSignInputActive() => instance != null && instance.gameObject.activeInHierarchy;
}

public partial class MultiPlatformInputField : TMP_InputField
{
    // Would show the platform's on-screen keyboard; here it focuses the field.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenVirtualInputField()
    {
        Console.WriteLine("[Game] MultiPlatformInputField.OpenVirtualInputField " + name);
        ActivateInputField();
    }
}
