/*
 * Enters the game's world as the game does: loads the world scene, builds what the plugin looks
 * up there (each part in its own WorldScene.*.cs file), then starts the network, which spawns the
 * local player. Leaves it as the game does when a player leaves: the network stops (the local
 * player's client stops), the game saves, and the main menu is loaded again.
 */
using UnityEngine.SceneManagement;

namespace GameHost;

internal static partial class WorldScene
{
    public static void Enter(HostOptions options)
    {
        Console.WriteLine("[GameHost] entering the world");
        SceneManager.LoadScene("WorldScene");
        BuildWorld();
        BuildMenus();
        BuildAudio();
        BuildView();
        BuildLandmarks();
        GameNetwork.Start(options);
    }

    public static void Leave()
    {
        Console.WriteLine("[GameHost] leaving the world");
        GameNetwork.Stop();
        SaveManager.WriteCurrentSaveData();
        SceneManager.LoadScene("MainMenu");
        MenuScene.Rebuild();
    }

    static partial void BuildWorld();
    static partial void BuildMenus();
    static partial void BuildAudio();
    static partial void BuildView();
    static partial void BuildLandmarks();
}
