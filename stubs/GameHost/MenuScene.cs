/*
 * The game's start: the assets it has loaded from the beginning (render pipeline, shaders) and its
 * main menu scene, each part in its own MenuScene.*.cs file.
 */
namespace GameHost;

internal static partial class MenuScene
{
    public static void Build()
    {
        BuildAssets();
        BuildMenu();
    }

    // The main menu scene again after leaving the world; the assets and the HUD live on.
    public static void Rebuild() => BuildMenu();

    static partial void BuildAssets();
    static partial void BuildMenu();
}
