/*
 * Runs GameHost as the game would be started, with a fresh game folder, and keeps what it printed.
 */
using System.Diagnostics;
using Xunit;

// GameHost runs are timed at 90 frames a second and share two cores: one at a time keeps them honest.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BigWalkVR.Tests;

internal sealed class GameHostRun
{
    public static string HostDirectory => Path.GetDirectoryName(typeof(GameHost.HostOptions).Assembly.Location)!;

    public string GameRoot { get; }
    public string Output { get; private set; } = "";
    public int ExitCode { get; private set; }

    public GameHostRun(string? gameRoot = null)
    {
        GameRoot = gameRoot ?? Directory.CreateTempSubdirectory("bigwalkvr-game-").FullName;
    }

    /// <summary>The folder GameHost is started in; the tests' own when null.</summary>
    public string? StartFolder { get; init; }

    public GameHostRun Run(IDictionary<string, string>? environment = null, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(Path.Combine(HostDirectory, "GameHost"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        if(StartFolder != null) startInfo.WorkingDirectory = StartFolder;
        startInfo.ArgumentList.Add("--game-dir");
        startInfo.ArgumentList.Add(GameRoot);
        foreach(var argument in arguments) startInfo.ArgumentList.Add(argument);
        startInfo.EnvironmentVariables.Remove("BIGWALKVR_RENDERDOC_DLL");
        startInfo.EnvironmentVariables.Remove("BIGWALKVR_FORCE_D3D11_RELAUNCHED");
        foreach(var pair in environment ?? new Dictionary<string, string>()) startInfo.EnvironmentVariables[pair.Key] = pair.Value;
        using var process = Process.Start(startInfo)!;
        var error = process.StandardError.ReadToEndAsync();
        Output = process.StandardOutput.ReadToEnd() + error.Result;
        if(!process.WaitForExit(120_000)) process.Kill(true);
        ExitCode = process.ExitCode;
        return this;
    }

    /// <summary>
    /// Runs with the bigwalkvr-auto-continue file in GameHost's own folder, where the plugin looks
    /// for it; FlagLeft says whether the run left it there.
    /// </summary>
    public GameHostRun RunAutoContinued(params string[] arguments)
    {
        var flag = Path.Combine(HostDirectory, "bigwalkvr-auto-continue");
        File.WriteAllText(flag, "");
        try
        {
            Run(null, arguments);
            FlagLeft = File.Exists(flag);
        }
        finally
        {
            File.Delete(flag);
        }
        return this;
    }

    public bool FlagLeft { get; private set; }

    public int Count(string text)
    {
        var count = 0;
        for(var index = Output.IndexOf(text, StringComparison.Ordinal); index >= 0; index = Output.IndexOf(text, index + 1, StringComparison.Ordinal)) count++;
        return count;
    }
}
