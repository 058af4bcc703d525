/*
 * Lays out the game folder as the game and BepInEx have it: the game root, BepInEx/ with its
 * config folder, the patchers folder holding the preloader, its crash monitor and its
 * BigWalkVR.Runtime/ folder, and the plugins folder holding the plugin and its data files.
 */
namespace GameHost;

internal sealed class GameLayout
{
    public string GameRoot { get; private init; } = "";
    public string BepInExRoot { get; private init; } = "";
    public string PatcherDirectory { get; private init; } = "";
    public string PluginDirectory { get; private init; } = "";
    public string PreloaderAssembly => Path.Combine(PatcherDirectory, "BigWalkVR.Preloader.dll");
    public string PluginAssembly => Path.Combine(PluginDirectory, "BigWalkVR.dll");

    public static GameLayout Create(string gameRoot)
    {
        var bepInEx = Path.Combine(gameRoot, "BepInEx");
        var layout = new GameLayout
        {
            GameRoot = gameRoot,
            BepInExRoot = bepInEx,
            PatcherDirectory = Path.Combine(bepInEx, "patchers", "BigWalkVR"),
            PluginDirectory = Path.Combine(bepInEx, "plugins", "BigWalkVR")
        };
        Directory.CreateDirectory(Path.Combine(bepInEx, "config"));
        // The installer's session marker, which the plugin deletes on a clean exit.
        var session = Path.Combine(gameRoot, "UserData", "BigWalkVRInstaller");
        Directory.CreateDirectory(session);
        File.WriteAllText(Path.Combine(session, "GameSession.lock"), "");
        var host = AppContext.BaseDirectory;
        CopyFiles(host, layout.PatcherDirectory, "BigWalkVR.Preloader.dll", "BigWalkVR.CrashMonitor*");
        CopyTree(Path.Combine(host, "BigWalkVR.Runtime"), Path.Combine(layout.PatcherDirectory, "BigWalkVR.Runtime"));
        CopyFiles(host, layout.PluginDirectory, "BigWalkVR.dll", "BigWalkVR.ItemOffsets.json", "bigwalkvr_binocular_lens",
            "libBigWalkVR.Native.so", "libXRSDKOpenVR.so");
        return layout;
    }

    private static void CopyFiles(string source, string destination, params string[] patterns)
    {
        Directory.CreateDirectory(destination);
        foreach(var pattern in patterns)
        foreach(var file in Directory.GetFiles(source, pattern))
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
    }

    private static void CopyTree(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        if(!Directory.Exists(source)) return;
        foreach(var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(destination, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
    }
}
