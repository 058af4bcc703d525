/*
 * The game's networking as GameHost runs it: once the world is built, a host starts the server
 * with its own client (port 0 is single player), a joining player connects through the game's
 * NetworkMinder; messages move once a frame on the main thread over the loopback transport.
 */
using Mirror;

namespace GameHost;

internal static class GameNetwork
{
    private static bool started;

    public static void Start(HostOptions options)
    {
        started = true;
        if(options.JoinPort > 0) NetworkMinder.JoinGame(options.JoinPort);
        else LoopbackTransport.Host(options.HostPort);
    }

    public static void Poll()
    {
        if(started) LoopbackTransport.Poll();
    }

    public static void Stop()
    {
        if(started) LoopbackTransport.Shutdown();
        started = false;
    }
}
