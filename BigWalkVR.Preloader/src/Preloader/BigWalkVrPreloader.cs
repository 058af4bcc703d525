/*
 * Prepares the game process before it starts, in a fixed order: an optional RenderDoc library, a
 * relaunch under DirectX 11 for VR, runtime file deployment, a crash-monitor helper, and the
 * native SPI hooks. The relaunch ends this process, so deployment, the monitor and the hooks run
 * only in the process that continues. The chosen render mode is passed on through the
 * BIGWALKVR_RENDER_MODE environment variable. Any exception thrown by a step escapes Initialize
 * and stops the later steps.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Preloader.Core.Patching;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace BigWalkVR.Preloader;

[PatcherPluginInfo("com.example.bigwalkvr.preloader", "Big Walk VR Preloader", BigWalkVrVersion.Value)]
public sealed class BigWalkVrPreloader : BasePatcher
{
    /// <summary>
    /// Paths are relative to the game root and are deleted before the current runtime is copied in;
    /// any path that does not exist is skipped.
    /// </summary>
    private static readonly string[] ObsoleteRuntimeFiles =
    {
        "openvr_api.dll",
        "bigwalkvr.vrmanifest",
        "bigwalkvr_actions.json",
        "bindings_knuckles.json",
        "bindings_oculus_touch.json",
        @"Big Walk_Data\Plugins\x86_64\XRSDKOpenVR.dll",
        @"Big Walk_Data\Plugins\x86_64\openvr_api.dll",
        @"Big Walk_Data\UnitySubsystems\XRSDKOpenVR\UnitySubsystemsManifest.json",
        @"Big Walk_Data\StreamingAssets\SteamVR\OpenVRSettings.asset",
        @"Big Walk_Data\Plugins\x86_64\UnityOpenXR.dll",
        @"Big Walk_Data\UnitySubsystems\UnityOpenXR\UnitySubsystemsManifest.json"
    };

    /// <summary>
    /// Matches a cdecl export of BigWalkVR.Native.dll; zero means the hooks were installed, and any
    /// other value is a failure code.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int InitializeSpiHooksDelegate();

    /// <summary>
    /// The int flags passed to the native setters are 1 for on and 0 for off.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SetSpiPixelLiftDelegate(int enabled);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SetSpiPixelRepairDelegate(int enabled);

    private static IntPtr renderDocModule;
    private static IntPtr nativeModule;
    private const string RenderDocDllVariable = "BIGWALKVR_RENDERDOC_DLL";
    /// <summary>
    /// Set to "1" in the relaunched child so that the child never relaunches itself again.
    /// </summary>
    private const string RelaunchGuard = "BIGWALKVR_FORCE_D3D11_RELAUNCHED";

    public override void Initialize()
    {
        LoadRenderDocCaptureLibrary();
        EnsureDirectX11();
        DeployRuntime();
        StartCrashMonitor();
        LoadNativeSpiHooks();
        Log.LogInfo("Big Walk VR runtime deployed.");
    }

    private void LoadNativeSpiHooks()
    {
        var arguments = Environment.GetCommandLineArgs();
        if(!BigWalkVrLaunch.IsVrMode(arguments)) return;
        if(BigWalkVrLaunch.HasArgument(arguments, "-bigwalkvr-multipass"))
        {
            Environment.SetEnvironmentVariable("BIGWALKVR_RENDER_MODE", "multipass");
            Log.LogInfo("Big Walk VR multipass rendering requested.");
            return;
        }

        Environment.SetEnvironmentVariable("BIGWALKVR_RENDER_MODE", "spi");
        if(BigWalkVrLaunch.HasArgument(arguments, "-bigwalkvr-spi-hook-off"))
        {
            Log.LogInfo("Big Walk VR native SPI hooks disabled for the unhooked identity baseline.");
            return;
        }

        var nativePath = Path.Combine(Paths.GameRootPath, "BigWalkVR.Native.dll");
        // Load throws when the DLL is missing, and that exception stops Initialize.
        nativeModule = NativeLibrary.Load(nativePath);
        var pixelLift = BigWalkVrLaunch.HasArgument(arguments, "-bigwalkvr-spi-pixel-lift");
        // Repair is on whenever SPI routing is requested, so a plain VR launch with no SPI flags
        // turns on both repair and lift, while -bigwalkvr-spi-identity alone leaves both off.
        var pixelRepair = BigWalkVrLaunch.IsSpiRoutingRequested(arguments) || BigWalkVrLaunch.HasArgument(arguments, "-bigwalkvr-spi-pixel-repair");
        var configureLift = Marshal.GetDelegateForFunctionPointer<SetSpiPixelLiftDelegate>(
            NativeLibrary.GetExport(nativeModule, "SetSpiPixelLift"));
        // Lift is on whenever repair is on, because either flag enables it.
        configureLift(pixelLift || pixelRepair ? 1 : 0);
        var configureRepair = Marshal.GetDelegateForFunctionPointer<SetSpiPixelRepairDelegate>(
            NativeLibrary.GetExport(nativeModule, "SetSpiPixelRepair"));
        configureRepair(pixelRepair ? 1 : 0);
        // Both setters run before InitializeSpiHooks, so the hooks start with their final
        // settings.
        var initialize = Marshal.GetDelegateForFunctionPointer<InitializeSpiHooksDelegate>(
            NativeLibrary.GetExport(nativeModule, "InitializeSpiHooks"));
        var result = initialize();
        if(result != 0)
        {
            // Failure overrides the "spi" value set above, which sends rendering back to
            // multipass.
            Environment.SetEnvironmentVariable("BIGWALKVR_RENDER_MODE", "multipass");
            Log.LogWarning($"SPI hooks unavailable (0x{result:x8}); using multipass rendering.");
            return;
        }

        Log.LogInfo(pixelRepair
            ? "Big Walk VR native SPI hooks installed before Unity graphics initialization (pixel lift and bounded SRV repair enabled)."
            : pixelLift
            ? "Big Walk VR native SPI hooks installed before Unity graphics initialization (pixel lift enabled)."
            : "Big Walk VR native SPI hooks installed before Unity graphics initialization (identity control).");
    }

    private void StartCrashMonitor()
    {
        var processId = Environment.ProcessId;
        // The event exists before the helper starts, and a manual-reset event stays set, so the
        // helper's signal cannot be missed.
        using var ready = new EventWaitHandle(false, EventResetMode.ManualReset, $@"Local\BigWalkVRCrashMonitor-{processId}");
        var helperDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
        var startInfo = new ProcessStartInfo(
            Path.Combine(helperDirectory, "BigWalkVR.CrashMonitor.exe"))
        {
            UseShellExecute = false
        };
        startInfo.ArgumentList.Add(processId.ToString());
        startInfo.ArgumentList.Add(Paths.BepInExRootPath);
        using var process = Process.Start(startInfo)!;
        // The process handle is wrapped with ownsHandle false, so disposing the wrapper leaves the
        // Process object's handle open.
        var processHandle = new ManualResetEvent(false) { SafeWaitHandle = new SafeWaitHandle(process.Handle, false) };
        using var _ = processHandle;
        // WaitAny has no timeout and blocks until the helper signals (index 0) or exits (index 1).
        var index = WaitHandle.WaitAny(new WaitHandle[] { ready, processHandle });
        if(index == 1) Log.LogWarning($"Crash monitor exited with code {process.ExitCode} before attaching. Crashes will not be captured.");
        else Log.LogInfo("Crash monitor attached.");
    }

    private void LoadRenderDocCaptureLibrary()
    {
        var capturePath = Environment.GetEnvironmentVariable(RenderDocDllVariable);
        // An unset or blank variable skips loading; a relative path is resolved against the
        // current directory.
        if(string.IsNullOrWhiteSpace(capturePath)) return;
        capturePath = Path.GetFullPath(capturePath);
        if(!File.Exists(capturePath)) throw new FileNotFoundException($"RenderDoc capture library does not exist: {capturePath}", capturePath);
        renderDocModule = NativeLibrary.Load(capturePath);
        Log.LogInfo($"RenderDoc capture library loaded before Unity graphics initialization: {capturePath}");
    }

    private void EnsureDirectX11()
    {
        var arguments = Environment.GetCommandLineArgs();
        if(!BigWalkVrLaunch.IsVrMode(arguments) || BigWalkVrLaunch.HasArgument(arguments, "-force-d3d11"))
            return;
        // The child already carries the guard but still lacks -force-d3d11, so it continues rather
        // than relaunching again.
        if(string.Equals(Environment.GetEnvironmentVariable(RelaunchGuard), "1", StringComparison.Ordinal))
        {
            Log.LogWarning("-force-d3d11 missing after relaunch; continuing on the current graphics API.");
            return;
        }
        // Falls back to argv[0] when the main module cannot be read.
        var executable = Process.GetCurrentProcess().MainModule?.FileName ?? arguments[0];
        var startInfo = new ProcessStartInfo
        {
            FileName = executable,
            WorkingDirectory = Path.GetDirectoryName(executable) ?? ".",
            UseShellExecute = false
        };
        // The child inherits this environment; clearing these Doorstop variables lets the loader
        // treat the child as a fresh launch.
        startInfo.EnvironmentVariables.Remove("DOORSTOP_DISABLE");
        startInfo.EnvironmentVariables.Remove("DOORSTOP_INITIALIZED");
        startInfo.EnvironmentVariables[RelaunchGuard] = "1";
        // argv[0] is dropped because FileName already names the executable; "game.exe -x" becomes
        // "-x -force-d3d11".
        startInfo.Arguments = BuildArguments(arguments.Skip(1).Append("-force-d3d11"));
        Log.LogWarning($"Relaunching with -force-d3d11 for VR mode: {executable}");
        Process.Start(startInfo);
        // Exits at once, so nothing after EnsureDirectX11 runs in this process.
        Environment.Exit(0);
    }

    /// <summary>
    /// Quotes arguments under the Windows backslash rules, so the child gets back the exact strings
    /// it was given; "a b\" becomes "a b\\" and say "hi" becomes "say \"hi\"".
    /// </summary>
    private static string BuildArguments(IEnumerable<string> arguments)
    {
        var builder = new StringBuilder();
        foreach(var argument in arguments)
        {
            // A non-empty argument with no space, tab or quote goes through as is; an empty one is quoted.
            if(argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            {
                builder.Append(argument).Append(' ');
                continue;
            }
            builder.Append('"');
            for(var index = 0; index < argument.Length; index++)
            {
                var slashes = 0;
                // Counts a run of backslashes and moves index past it; their meaning depends on
                // the character that follows.
                while(index < argument.Length && argument[index] == '\\') { slashes++; index++; }
                if(index == argument.Length)
                {
                    // Backslashes at the end are doubled so the closing quote is not escaped.
                    builder.Append('\\', slashes * 2);
                    break;
                }
                if(argument[index] == '"')
                {
                    // Before a quote, the backslashes are doubled and one more is added to escape
                    // the quote.
                    builder.Append('\\', slashes * 2 + 1);
                    builder.Append('"');
                }
                else
                {
                    // Backslashes before any other character stay literal.
                    builder.Append('\\', slashes);
                    builder.Append(argument[index]);
                }
            }
            builder.Append("\" ");
        }
        return builder.ToString().TrimEnd();
    }

    private static void DeployRuntime()
    {
        foreach(var relativePath in ObsoleteRuntimeFiles)
        {
            var destination = Path.Combine(Paths.GameRootPath, relativePath);
            if(File.Exists(destination)) File.Delete(destination);
        }
        // The source is the BigWalkVR.Runtime folder next to this assembly; GetFiles throws if
        // that folder is missing.
        var directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
        var source = Path.Combine(directory, "BigWalkVR.Runtime");
        foreach(var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, file);
            // The subfolder layout is kept, so Runtime\x\y.dll lands at <game>\x\y.dll.
            var destination = Path.Combine(Paths.GameRootPath, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Only files that are missing or differ are copied, so files that already match are
            // never rewritten.
            if(!FilesMatch(file, destination)) File.Copy(file, destination, true);
        }
    }

    private static bool FilesMatch(string sourcePath, string destinationPath)
    {
        if(!File.Exists(destinationPath)) return false;
        // Reads both files fully into memory and compares them byte for byte.
        return File.ReadAllBytes(sourcePath).SequenceEqual(File.ReadAllBytes(destinationPath));
    }
}
