/*
 * Times a fixed set of game and VR methods between Begin and End using Harmony prefix and postfix
 * patches, and records call counts, Stopwatch ticks, the slowest call and bytes allocated on the
 * calling thread. Start captures a Stamp that Harmony passes to Finish through __state, and Finish
 * adds the difference to that method's Counter. Begin first patches and runs an empty method to
 * measure the overhead of the patches themselves. End removes the patches, checks they are gone,
 * reports the calibration separately and lists the other methods by total time, in milliseconds
 * and per frame. The counters and the Harmony instance are shared static state, so only one
 * session can run at a time.
 */
using Enviro;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using UnityEngine;
using WaveHarmonic.Crest;

namespace BigWalkVR;

/// <summary>Deep per-method CPU breakdown for VR testing. Game objects are instrumented at their
/// owning script methods, independent of GameObject names. Nested calls are intentionally inclusive.
/// Methods fully inlined by the compiler cannot be observed without a game-wide Harmony patch.</summary>
static class VrCpuProfile
{
    /// <summary>
    /// Running totals for one patched method. Ticks are Stopwatch units, converted to milliseconds
    /// only in End.
    /// </summary>
    sealed class Counter
    {
        internal long Calls;
        internal long Ticks;
        internal long Bytes;
        internal long MaxTicks;
    }

    struct Stamp
    {
        internal long Ticks;
        internal long Bytes;
    }

    const string Owner = "BigWalkVR.Test.CpuProfile";
    /// <summary>
    /// Keyed by the patched method, which Harmony passes to Finish as __originalMethod.
    /// </summary>
    static readonly Dictionary<MethodBase, Counter> counters = new Dictionary<MethodBase, Counter>();
    static Harmony? hooks;
    static int firstFrame;

    internal static void Begin()
    {
        if (hooks != null) throw new InvalidOperationException("CPU profile is already active.");
        hooks = new Harmony(Owner);

        // Measure and discard one unavoidable wrapper before timing the real session.
        Add(typeof(VrCpuProfile), nameof(Calibration));
        // Runs 1024 calls through the prefix and postfix so End can report the average overhead
        // per call.
        for (int index = 0; index < 1024; index++) Calibration();

        Add(typeof(BigWalkVrRuntime), nameof(BigWalkVrRuntime.LateUpdate), nameof(BigWalkVrRuntime.DisableCrosshair));
        Add(typeof(CameraCapture), nameof(CameraCapture.Update));
        Add(typeof(VrRenderer),
            nameof(VrRenderer.RenderFrame), nameof(VrRenderer.ConfigureXrCamera), nameof(VrRenderer.UpdateAudioListener),
            nameof(VrRenderer.UpdateTrackedHands), nameof(VrRenderer.UpdateNetworkPose),
            nameof(VrRenderer.UpdateWorldSpaceMenus), nameof(VrRenderer.UpdateCameraBeforeRender),
            nameof(VrRenderer.ApplyTrackedPoses));
        Add(typeof(OpenVrClient), nameof(OpenVrClient.UpdateTracking), nameof(OpenVrClient.GetControllerState));
        Add(typeof(VrLocomotion), nameof(VrLocomotion.Update));
        Add(typeof(VrGrabbing), nameof(VrGrabbing.Update));
        Add(typeof(VrInteraction), nameof(VrInteraction.Update));
        Add(typeof(VrViewTakeover), nameof(VrViewTakeover.Update));
        Add(typeof(VrDevCamera), nameof(VrDevCamera.Update));
        Add(typeof(VrControllerTooltips), nameof(VrControllerTooltips.Update));
        Add(typeof(VrStereoShaderState), nameof(VrStereoShaderState.Update));
        Add(typeof(SteamAudioRuntime), nameof(SteamAudioRuntime.UpdateSources));
        Add(typeof(PlayerArms), "LateUpdate");
        Add(typeof(PlayerDecisions), nameof(PlayerDecisions.Update));
        Add(typeof(PlayerMover), nameof(PlayerMover.Update), nameof(PlayerMover.FixedUpdate));
        // Frames are counted from here, after patching and calibration have finished.
        firstFrame = Time.frameCount;
    }

    static void Add(Type type, params string[] names)
    {
        foreach (string name in names)
        {
            MethodInfo? original = AccessTools.Method(type, name);
            // Dictionary.Add throws on a duplicate, so patching the same method twice fails
            // instead of counting it twice.
            counters.Add(original!, new Counter());
            hooks!.Patch(original,
                prefix: new HarmonyMethod(typeof(VrCpuProfile), nameof(Start)),
                postfix: new HarmonyMethod(typeof(VrCpuProfile), nameof(Finish)));
        }
    }

    /// <summary>
    /// NoInlining keeps Calibration a real call that the patch can intercept.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void Calibration()
    {
    }

    static void Start(out Stamp __state)
    {
        // Bytes are per managed thread. Unity main-thread allocation deltas are sufficient here.
        __state = new Stamp { Bytes = GC.GetAllocatedBytesForCurrentThread(), Ticks = Stopwatch.GetTimestamp() };
    }

    static void Finish(MethodBase __originalMethod, Stamp __state)
    {
        long elapsed = Stopwatch.GetTimestamp() - __state.Ticks;
        long allocated = GC.GetAllocatedBytesForCurrentThread() - __state.Bytes;
        Counter counter = counters[__originalMethod];
        counter.Calls++;
        counter.Ticks += elapsed;
        counter.Bytes += allocated;
        counter.MaxTicks = Math.Max(counter.MaxTicks, elapsed);
    }

    internal static object End()
    {
        int frames = Time.frameCount - firstFrame;
        // A self-patched instance unpatches only Harmony patches it applied. Verify retirement below.
        hooks!.UnpatchSelf();
        // Checks only methods that were counted, and fails if any still lists this owner. If it
        // throws, hooks and counters are kept.
        if (Harmony.GetAllPatchedMethods().Where(counters.ContainsKey).Any(method =>
            Harmony.GetPatchInfo(method).Owners.Contains(Owner)))
            throw new InvalidOperationException("CPU profile observer remains installed.");
        hooks = null;

        // Taken out of the report so the overhead appears only as observerCalibration. Example:
        // 1024 calls over 20,480 ticks at a frequency of 10,000,000 gives 0.002 ms per call.
        Counter calibration = counters[AccessTools.Method(typeof(VrCpuProfile), nameof(Calibration))!];
        counters.Remove(AccessTools.Method(typeof(VrCpuProfile), nameof(Calibration))!);
        var overhead = new
        {
            calls = calibration.Calls,
            msPerCall = calibration.Ticks * 1000.0 / Stopwatch.Frequency / calibration.Calls,
            bytesPerCall = (double)calibration.Bytes / calibration.Calls
        };
        // Each tick value times 1000 over Stopwatch.Frequency gives milliseconds. For example,
        // 25,000 ticks at 10,000,000 per second is 2.5 ms. The per-frame values divide by the
        // number of frames since Begin.
        var methods = counters.Select(pair => new
        {
            name = pair.Key.DeclaringType!.Name + "." + pair.Key.Name,
            calls = pair.Value.Calls,
            totalMs = pair.Value.Ticks * 1000.0 / Stopwatch.Frequency,
            msPerFrame = pair.Value.Ticks * 1000.0 / Stopwatch.Frequency / frames,
            maxCallMs = pair.Value.MaxTicks * 1000.0 / Stopwatch.Frequency,
            allocatedBytes = pair.Value.Bytes,
            bytesPerFrame = (double)pair.Value.Bytes / frames
        }).OrderByDescending(value => value.totalMs).ToArray();
        // Emptying the counters lets Begin start a new session without duplicate-key errors.
        counters.Clear();
        return new
        {
            frames,
            restored = true,
            observerCalibration = overhead,
            interpretation = "Inclusive method timings and CLR allocations. Nested methods overlap. Native allocations are not counted. Observer overhead is included. Previously inlined calls are not intercepted.",
            methods
        };
    }
}
