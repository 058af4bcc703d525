/*
 * GameHost: stands in for the game's player and BepInEx's loader. It lays out a game folder, runs
 * the preloader as BepInEx's preloader does (an exception from a patcher is logged and the host
 * goes on), then hands over to the plugin host. Its own arguments are the game's command line, so
 * the plugin's flags reach the code through Environment.GetCommandLineArgs().
 */
using System.Reflection;
using System.Text.Json;
using BepInEx;
using BepInEx.Preloader.Core.Patching;

namespace GameHost;

internal static class Program
{
    private static int Main(string[] args)
    {
        var options = HostOptions.Parse(args);
        Console.WriteLine($"[GameHost] arguments {JsonSerializer.Serialize(args)}");
        var layout = GameLayout.Create(options.GameDirectory);
        Paths.GameRootPath = layout.GameRoot;
        Paths.BepInExRootPath = layout.BepInExRoot;
        RunPreloader(layout);
        return 0;
    }

    private static void RunPreloader(GameLayout layout)
    {
        var assembly = Assembly.LoadFrom(layout.PreloaderAssembly);
        foreach(var type in assembly.GetTypes().Where(type => typeof(BasePatcher).IsAssignableFrom(type) && !type.IsAbstract))
        {
            var info = type.GetCustomAttribute<PatcherPluginInfoAttribute>();
            Console.WriteLine($"[GameHost] preloader patcher {info?.GUID} {info?.Version}");
            try
            {
                var patcher = (BasePatcher)Activator.CreateInstance(type)!;
                patcher.Initialize();
            }
            catch(Exception exception)
            {
                Console.WriteLine($"[GameHost] patcher {info?.GUID} failed: {exception.GetType().FullName}: {exception.Message}");
            }
        }
    }
}
