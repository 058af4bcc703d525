/*
 * The preloader's jobs, run from GameHost as BepInEx's preloader runs them, and its error paths.
 */
using System.Runtime.Loader;
using System.Text.Json;
using BepInEx;
using BepInEx.Preloader.Core.Patching;
using Xunit;

namespace BigWalkVR.Tests;

public class PreloaderTests
{
    private const string Failed = "patcher com.example.bigwalkvr.preloader failed: ";

    /// <summary>
    /// The three runs use fresh GameHostRun instances, so files written into one game root never
    /// reach the other runs.
    /// </summary>
    [Fact]
    public void RenderDocLibraryIsLoadedWhenSetAndStopsTheLaterStepsWhenMissing()
    {
        // Any native library that exists will load, and this one ships beside the running
        // runtime's core assembly, so the success path needs no real capture tool.
        var library = Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location)!, "libSystem.Native.so");
        var loaded = new GameHostRun().Run(new Dictionary<string, string> { ["BIGWALKVR_RENDERDOC_DLL"] = library }, "-bigwalkvr-non-vr");
        Assert.Contains($"RenderDoc capture library loaded before Unity graphics initialization: {library}", loaded.Output);

        var missing = new GameHostRun();
        // A stale openvr_api.dll is planted so the run shows whether the deploy step, which
        // deletes it in the third test, ran at all.
        File.WriteAllText(Path.Combine(missing.GameRoot, "openvr_api.dll"), "old");
        missing.Run(new Dictionary<string, string> { ["BIGWALKVR_RENDERDOC_DLL"] = Path.Combine(missing.GameRoot, "renderdoc.dll") }, "-bigwalkvr-non-vr");
        Assert.Contains(Failed + "System.IO.FileNotFoundException", missing.Output);
        // The stale file survives, so the missing library throws before deployment starts and
        // every later step is skipped.
        Assert.True(File.Exists(Path.Combine(missing.GameRoot, "openvr_api.dll")));

        // A value that is only whitespace counts as unset: no load is tried, nothing is logged and
        // no error is raised.
        var blank = new GameHostRun().Run(new Dictionary<string, string> { ["BIGWALKVR_RENDERDOC_DLL"] = " " }, "-bigwalkvr-non-vr");
        Assert.DoesNotContain("RenderDoc", blank.Output);
        Assert.DoesNotContain("FileNotFoundException", blank.Output);
    }

    [Fact]
    public void VrModeRelaunchesOnceUnderDirect3D11WithTheSameArguments()
    {
        // The input file's path is relative to the folder the test starts GameHost in, and the relaunched GameHost reads it from there.
        var run = new GameHostRun { StartFolder = Path.GetTempPath() };
        File.WriteAllText(Path.Combine(run.GameRoot, "input.txt"), "0 head 0 1.7 0\n");
        // The path stays relative, so the headset input line checked below, which shows the full
        // path under GameRoot, proves the relaunched process resolved it against its own start
        // folder.
        var input = Path.Combine(Path.GetFileName(run.GameRoot), "input.txt");
        // Arguments with spaces, embedded quotes and a trailing backslash check that each one
        // survives the relaunch unchanged.
        run.Run(null, "-bigwalkvr-vr", "two words", "say \"hi\"", @"C:\dir\ ", "--input", input);
        Assert.Equal(1, run.Count("Relaunching with -force-d3d11 for VR mode"));
        // The parent and the relaunched child each print one arguments line. The second line is
        // the child's, and it is parsed as a JSON array.
        var lines = run.Output.Split('\n').Where(line => line.StartsWith("[GameHost] arguments ")).ToList();
        Assert.Equal(2, lines.Count);
        var child = JsonSerializer.Deserialize<string[]>(lines[1]["[GameHost] arguments ".Length..])!;
        // The child gets --game-dir first, then the original arguments in order, and -force-d3d11
        // once at the end.
        Assert.Equal(new[] { "--game-dir", run.GameRoot, "-bigwalkvr-vr", "two words", "say \"hi\"", @"C:\dir\ ", "--input", input, "-force-d3d11" }, child);
        Assert.DoesNotContain("-force-d3d11 missing after relaunch", run.Output);
        Assert.Contains($"[GameHost] headset input {Path.Combine(run.GameRoot, "input.txt")}: 1 parts", run.Output);
        Assert.Contains("[GameHost] quit after 120 frames", run.Output);
    }

    [Fact]
    public void RuntimeIsDeployedIntoTheGameRootAndTheCrashMonitorStepFailsHere()
    {
        var run = new GameHostRun();
        var runtime = Path.Combine(run.GameRoot, "BepInEx", "patchers", "BigWalkVR", "BigWalkVR.Runtime");
        Directory.CreateDirectory(Path.Combine(runtime, "sub"));
        File.WriteAllText(Path.Combine(runtime, "sub", "changed.txt"), "new");
        File.WriteAllText(Path.Combine(runtime, "same.txt"), "same");
        File.WriteAllText(Path.Combine(run.GameRoot, "openvr_api.dll"), "old");
        File.WriteAllText(Path.Combine(run.GameRoot, "bigwalkvr_actions.json"), "old");
        Directory.CreateDirectory(Path.Combine(run.GameRoot, "sub"));
        File.WriteAllText(Path.Combine(run.GameRoot, "sub", "changed.txt"), "old");
        var same = Path.Combine(run.GameRoot, "same.txt");
        File.WriteAllText(same, "same");
        // An old write time on an unchanged file would be overwritten if deployment rewrote
        // identical content, so an equal stamp afterwards shows same-content files are skipped.
        var stamp = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(same, stamp);

        run.Run(null, "-bigwalkvr-non-vr");

        Assert.False(File.Exists(Path.Combine(run.GameRoot, "openvr_api.dll")));
        Assert.False(File.Exists(Path.Combine(run.GameRoot, "bigwalkvr_actions.json")));
        // A changed file in a subfolder is replaced with the runtime's copy.
        Assert.Equal("new", File.ReadAllText(Path.Combine(run.GameRoot, "sub", "changed.txt")));
        Assert.Equal(stamp, File.GetLastWriteTimeUtc(same));
        // Deployment completes, and then the crash monitor step throws on this platform, so the
        // closing success message never prints.
        Assert.Contains(Failed + "System.PlatformNotSupportedException", run.Output);
        Assert.DoesNotContain("Big Walk VR runtime deployed.", run.Output);
    }

    [Fact]
    public void MissingRuntimeFolderThrows()
    {
        var folder = Directory.CreateTempSubdirectory("bigwalkvr-preloader-").FullName;
        File.Copy(typeof(BigWalkVR.Preloader.BigWalkVrPreloader).Assembly.Location, Path.Combine(folder, "BigWalkVR.Preloader.dll"));
        // A collectible load context gives the copied preloader its own fresh static state and
        // lets it be unloaded after the test.
        var context = new AssemblyLoadContext("preloader", true);
        var assembly = context.LoadFromAssemblyPath(Path.Combine(folder, "BigWalkVR.Preloader.dll"));
        // The game root is an empty folder with no BepInEx/patchers runtime folder inside it.
        Paths.GameRootPath = folder;
        Paths.BepInExRootPath = Path.Combine(folder, "BepInEx");
        var patcher = (BasePatcher)Activator.CreateInstance(assembly.GetType("BigWalkVR.Preloader.BigWalkVrPreloader")!)!;
        Assert.Throws<DirectoryNotFoundException>(patcher.Initialize);
        context.Unload();
    }
}
