/*
 * The world's menus: the world menu manager with its pause menus (host and client, each with its
 * controls list) and the settings menu on the pause canvas, the arm HUD on its own screen-space
 * overlay canvas, and the sign text input panel with its input field on another. The manager is
 * filled in while inactive, so its Awake (which the plugin patches) sees complete menus; the sign
 * panel wakes (setting SignTextInput.instance) and then hides until a sign is written on.
 */
using UnityEngine;
using static GameHost.MenuScene;

namespace GameHost;

internal static partial class WorldScene
{
    static partial void BuildMenus()
    {
        var root = new GameObject("WorldMenuManager");
        root.SetActive(false);
        var manager = root.AddComponent<WorldMenuManager>();
        var pauseCanvas = CanvasAt("PauseCanvas", root.transform).transform;
        manager.settingsMenu = BuildSettingsMenu(pauseCanvas, false);
        manager.pauseMenuHost = BuildPauseMenu("PauseMenuHost", pauseCanvas, manager);
        manager.pauseMenuClient = BuildPauseMenu("PauseMenuClient", pauseCanvas, manager);
        ButtonAt("Back", manager.settingsMenu.transform, "BACK", -700, -420, 300, 80, "SettingsMenu", () =>
        {
            manager.settingsMenu.gameObject.SetActive(false);
            manager.pauseMenuForCurrentMode.gameObject.SetActive(true);
        });

        var armHud = Rect("ArmHud", CanvasAt("ArmHudCanvas", root.transform, 5).transform, 0, -400, 600, 200);
        manager.armHud = armHud.AddComponent<ArmHud>();
        manager.armHud.backpackEmpty = Rect("BackpackEmpty", Rect("Backpack", armHud.transform, 0, 0, 100, 100).transform, 0, 0, 100, 100).transform;
        (manager.armHud.armHudLeft.waving, manager.armHud.armHudLeft.airplane) =
            (ImageAt("LeftWaving", armHud.transform, -200, 0, 64, 64), ImageAt("LeftAirplane", armHud.transform, -120, 0, 64, 64));
        (manager.armHud.armHudRight.waving, manager.armHud.armHudRight.airplane) =
            (ImageAt("RightWaving", armHud.transform, 120, 0, 64, 64), ImageAt("RightAirplane", armHud.transform, 200, 0, 64, 64));

        var sign = ImageAt("SignTextInput", CanvasAt("SignCanvas", root.transform, 20).transform, 0, 0, 800, 300).gameObject;
        TextAt("Prompt", sign.transform, "WRITE ON THE SIGN", 0, 100, 700, 60);
        sign.AddComponent<SignTextInput>().inputField = FieldAt("SignField", sign.transform, 0, -20, 700, 80, 30);
        root.SetActive(true);
        sign.SetActive(false);
    }

    // A pause menu with resume and settings buttons and the controls list the plugin rewrites.
    private static PauseMenu BuildPauseMenu(string name, Transform canvas, WorldMenuManager manager)
    {
        var menu = Rect(name, canvas, 0, 0, 1920, 1080);
        menu.SetActive(false);
        ButtonAt("Resume", menu.transform, "RESUME", -600, 200, 400, 90, "PauseMenu", manager.CloseMenu);
        ButtonAt("Settings", menu.transform, "SETTINGS", -600, 80, 400, 90, "PauseMenu", () =>
        {
            menu.SetActive(false);
            manager.settingsMenu.gameObject.SetActive(true);
            manager.settingsMenu.NavigateToCatagory(manager.settingsMenu.catagoryGraphics);
        });
        var controls = Rect("ControlsList", menu.transform, 400, 0, 800, 900).transform;
        TextAt("title", controls, "CONTROLS", 0, 400, 700, 80);
        var container = Rect("ControlsContainer", controls, 0, -40, 800, 700);
        container.AddComponent<FontSizingGroup>();
        for(var index = 1; index <= 10; index++)
        {
            TextAt($"verb{index}", container.transform, $"Action {index}", -200, 330 - 65 * index, 380, 60);
            TextAt($"button{index}", container.transform, $"Key {index}", 200, 330 - 65 * index, 380, 60);
        }
        return menu.AddComponent<PauseMenu>();
    }
}
