/*
 * GameHost: stands in for the game's player and BepInEx's loader. It lays out a game folder, runs
 * the preloader as BepInEx's preloader does (an exception from a patcher is logged and the host
 * goes on), creates the plugin with its Log and Config and calls Load, builds the main menu, enters
 * and leaves the world on request, steps Unity's loop for the given number of frames and quits.
 * Its own arguments are the game's command line, so the plugin's flags reach the code through
 * Environment.GetCommandLineArgs().
 */
using System.Reflection;
using System.Text.Json;
using BepInEx;
using BepInEx.Preloader.Core.Patching;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace GameHost;

internal static class Program
{
    // The folder the first GameHost was started in; the preloader's relaunch starts the child in the
    // executable's folder, and the child inherits this variable and goes back to it.
    private const string StartFolder = "GAMEHOST_START_FOLDER";

    private static int Main(string[] args)
    {
        Directory.SetCurrentDirectory(Environment.GetEnvironmentVariable(StartFolder) ?? Environment.CurrentDirectory);
        Environment.SetEnvironmentVariable(StartFolder, Environment.CurrentDirectory);
        var options = HostOptions.Parse(args);
        Console.WriteLine($"[GameHost] arguments {JsonSerializer.Serialize(args)}");
        var layout = GameLayout.Create(options.GameDirectory);
        Directory.SetCurrentDirectory(layout.GameRoot); // the game runs in its own folder
        Paths.GameRootPath = layout.GameRoot;
        Paths.BepInExRootPath = layout.BepInExRoot;
        if(options.ItemOffsetsFile != null) File.Copy(options.ItemOffsetsFile, Path.Combine(layout.PluginDirectory, "BigWalkVR.ItemOffsets.json"), true);
        RunPreloader(layout);
        var plugin = options.Vanilla ? null : LoadPlugin(layout);
        PrintPatches("after load");
        var input = options.InputFile == null ? null : HeadsetInput.Load(options.InputFile);
        var driver = options.CallsFile == null ? null : TestDriver.Load(options.CallsFile, plugin?.GetType().Assembly);
        MenuScene.Build();
        GameNetwork.Connect(options);
        for(var frame = 0; frame < options.Frames; frame++)
        {
            input?.Apply(frame);
            if(frame == options.WorldFrame) WorldScene.Enter(options);
            GameNetwork.Poll();
            if(frame == options.LeaveFrame) WorldScene.Leave();
            driver?.Run(frame);
            EngineLoop.Step(options.FrameSeconds);
        }
        if(options.Unload && plugin != null)
        {
            PrintPatches("before unload");
            plugin.Unload();
            PrintPatches("after unload");
        }
        GameNetwork.Stop();
        EngineLoop.Quit();
        Console.WriteLine($"[GameHost] quit after {options.Frames} frames");
        return 0;
    }

    private static void PrintPatches(string when)
    {
        var methods = HarmonyLib.Harmony.GetAllPatchedMethods().Where(method => HarmonyLib.Harmony.GetPatchInfo(method)!.Owners.Count > 0)
            .Select(method => $"{method.DeclaringType?.Name}.{method.Name}").OrderBy(name => name).ToList();
        Console.WriteLine($"[GameHost] {methods.Count} patched methods {when}: {string.Join(", ", methods)}");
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

    private static BasePlugin? LoadPlugin(GameLayout layout)
    {
        var assembly = Assembly.LoadFrom(layout.PluginAssembly);
        var type = assembly.GetTypes().Single(type => typeof(BasePlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null);
        var info = type.GetCustomAttribute<BepInPlugin>()!;
        Console.WriteLine($"[GameHost] loading plugin {info.GUID} {info.Version}");
        var plugin = (BasePlugin)Activator.CreateInstance(type)!;
        try
        {
            plugin.Load();
        }
        catch(Exception exception)
        {
            Console.WriteLine($"[GameHost] plugin {info.GUID} failed to load: {exception}");
        }
        return plugin;
    }
}
