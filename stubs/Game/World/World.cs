/*
 * Stand-in for the game's world-level types: WorldManager (the world's camera references, the
 * local player, and the player spawn handler it registers: the server spawns a player for each
 * client that asks, beside the world's own position), NetworkMinder (joining a host), SaveManager,
 * SettingsWardrobe (crouch toggle, render scale), the controller glyph and controller-sorter
 * types, the marker on a mirror's reflection camera, the dream (RentaNex.Dream) and its camera
 * guide (HouseHouse.Dream) and the game's glass renderer feature.
 */
using System;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public partial class WorldManager : MonoBehaviour
{
    public static WorldManager instance;
    public static PlayerCharacter localPlayerCharacter;
    public PlayerCameraReferences playerCameraReferences = new PlayerCameraReferences();

    private void Awake()
    {
        instance = this;
        NetworkClient.RegisterSpawnHandler(PlayerCharacter.AssetId, SpawnPlayer);
        NetworkClient.OnConnectedEvent = () => NetworkClient.AddPlayer(PlayerCharacter.AssetId);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        Console.WriteLine("[Game] WorldManager.Start");
        SetToGameMode();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetToGameMode()
    {
        Console.WriteLine("[Game] WorldManager.SetToGameMode");
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    // On the server (net id not yet given) players stand 1 m apart along the world's right.
    private GameObject SpawnPlayer(SpawnMessage message)
    {
        bool onServer = message.netId == 0;
        PlayerCharacter player = PlayerCharacter.Create(
            "Player " + (PlayerCharacter.allPlayerCharacters.Count + 1),
            onServer ? transform.position + transform.right * PlayerCharacter.allPlayerCharacters.Count : message.position,
            onServer ? transform.rotation : message.rotation);
        player.cameraMinder.playerCameraReferences = playerCameraReferences;
        return player.gameObject;
    }
}

public partial class NetworkMinder
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void JoinGame(int port)
    {
        Console.WriteLine($"[Game] NetworkMinder.JoinGame {port}");
        SetTransportAndConnect(port);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetTransportAndConnect(int port)
    {
        Console.WriteLine($"[Game] NetworkMinder.SetTransportAndConnect loopback {port}");
        LoopbackTransport.Join(port);
    }
}

public partial class SaveManager
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void WriteCurrentSaveData() => Console.WriteLine("[Game] SaveManager.WriteCurrentSaveData");
}

public partial class SettingsHanger
{
    public int value;
}

public partial class SettingsWardrobe
{
    public static SettingsHanger toggleCrouchHanger = new SettingsHanger();
    public static float renderScale = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetRenderScale(float value)
    {
        Console.WriteLine($"[Game] SettingsWardrobe.SetRenderScale {value}");
        renderScale = value;
    }
}

public partial class ControllerSorter
{
    public static bool joystickActive;

    public static bool activeControllerIsJoystick
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => joystickActive;
    }

    public static bool activeControllerIsKeyboard
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => !joystickActive;
    }

    public static bool activeControllerIsMouse
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => !joystickActive;
    }
}

public enum GlyphControllerType
{
    Keyboard,
    Xbox,
    PlayStation,
    Switch
}

public enum GlyphButtonType
{
    None,
    LeftStick,
    RightStick,
    ButtonSouth,
    ButtonEast,
    ButtonWest,
    ButtonNorth,
    L1,
    R1,
    L2,
    R2,
    LeftStickButton,
    RightStickButton,
    Start
}

public partial class GlyphText
{
    public string text;
}

public partial class ControllerGlyphSet
{
    public GlyphText GetGamepadGlyph(GlyphControllerType controllerType, GlyphButtonType buttonType) =>
        new GlyphText { text = controllerType + " " + buttonType };
}

public partial class DevSettings
{
    public static DevSettings currentSettings = new DevSettings();
    public ControllerGlyphSet controllerGlyphSet = new ControllerGlyphSet();
}

public partial class GlyphReplacer
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GlyphText GetGlyphForMap(Rewired.ActionElementMap map) => new GlyphText { text = "Keyboard action " + map.actionId };
}

public partial class MirrorCamera : MonoBehaviour
{
}

public partial class GrabGlassRendererFeature : ScriptableRendererFeature
{
}

namespace RentaNex.Dream
{
    public partial class Dream : MonoBehaviour
    {
        public static Dream Instance;
        public int currentCameraIndex;
        public float clearness = 1f;
        public float blinkness;
        public float lighting = 1f;
        public HouseHouse.Dream.CameraGuide activeCameraGuide;

        private void Awake() => Instance = this;
    }
}

namespace HouseHouse.Dream
{
    public partial class CameraGuide : MonoBehaviour
    {
    }
}
