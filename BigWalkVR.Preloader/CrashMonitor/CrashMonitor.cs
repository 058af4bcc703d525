/*
 * The crash-monitor helper the preloader starts with the game's process id and the BepInEx root.
 * It signals Local\BigWalkVRCrashMonitor-<pid> once it is attached to the game process, then
 * watches that process and writes a crash note under the BepInEx root when it ends abnormally.
 */
using System.Diagnostics;

namespace BigWalkVR.CrashMonitor;

internal static class Program
{
    private static int Main(string[] args)
    {
        if(args.Length < 2 || !int.TryParse(args[0], out var processId)) return 2;
        using var game = Process.GetProcessById(processId);
        using(var ready = EventWaitHandle.OpenExisting($@"Local\BigWalkVRCrashMonitor-{processId}"))
            ready.Set();
        game.WaitForExit();
        var exitCode = game.ExitCode;
        if(exitCode != 0)
            File.AppendAllText(Path.Combine(args[1], "BigWalkVR.Crash.log"),
                $"{DateTime.Now:O} game process {processId} exited with code {exitCode}{Environment.NewLine}");
        return 0;
    }
}
