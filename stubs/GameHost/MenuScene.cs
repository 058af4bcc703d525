namespace GameHost;

internal static class MenuScene
{
    public static void Build() { }
}
