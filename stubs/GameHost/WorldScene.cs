namespace GameHost;

internal static class WorldScene
{
    public static void Enter(HostOptions options) => GameNetwork.Start(options);
}
