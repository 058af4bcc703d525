/*
 * Enters the game's world as the game does: loads the world scene, builds what the plugin looks
 * up there (each part in its own WorldScene.*.cs file), then starts the network, which spawns the
 * local player.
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

    static partial void BuildWorld();
    static partial void BuildMenus();
    static partial void BuildAudio();
    static partial void BuildView();
    static partial void BuildLandmarks();
}
