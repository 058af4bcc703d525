/*
 * Plugin entry point that sets up logging, Harmony patching and the runtime, then attaches a Unity
 * component that forwards Start, LateUpdate and quit to the runtime. The two custom component
 * types are registered with IL2CPP before the runtime loads or any component is added, because
 * injected types must be registered before use. Unload and quit both call Shutdown, which guards
 * against running twice.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Configuration;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace BigWalkVR;

[BepInPlugin("com.circuit.bigwalkvr", "Big Walk VR", "1.1.5")]
public sealed class BigWalkVrPlugin : BasePlugin
{
    internal const string Id = "com.circuit.bigwalkvr";
    internal const string Version = "1.1.5";
    private Harmony harmony = null!;

    public override void Load()
    {
        VrLog.Initialize(Log);
        harmony = new Harmony(Id);
        ClassInjector.RegisterTypeInIl2Cpp<BigWalkVrLifecycle>();
        ClassInjector.RegisterTypeInIl2Cpp<SteamAudioSourceFilter>();
        BigWalkVrRuntime.Load(harmony, Config);
        AddComponent<BigWalkVrLifecycle>();
    }

    public override bool Unload()
    {
        BigWalkVrRuntime.Shutdown();
        harmony.UnpatchSelf();
        return true;
    }
}

internal sealed class BigWalkVrLifecycle : MonoBehaviour
{
    public void Start() => BigWalkVrRuntime.Start();
    public void LateUpdate() => BigWalkVrRuntime.LateUpdate();

    public void OnApplicationQuit()
    {
        BigWalkVrRuntime.MarkCleanExit();
        BigWalkVrRuntime.Shutdown();
    }
}
