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

    static partial void BuildAssets();
    static partial void BuildMenu();
}
