/*
 * Collects OpenVR frame timings through Sample, which must be called every frame and skips
 * repeated frame indices, and logs one percentile summary from 450 samples taken after 90 warm-up
 * frames, until Reset starts another round. A separate static profile window, opened by
 * BeginProfile, records every new frame that Sample sees, plus save durations timed by Harmony
 * hooks on SaveManager.WriteCurrentSaveData, while native hook profiling is switched on.
 * EndProfile stops all three and returns an anonymous summary object. CancelProfile stops them and
 * discards the data.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BigWalkVR;

sealed class VrPerformanceMonitor
{
    const int WarmupFrames = 90;
    const int SampleCount = 450;

    readonly float[] appCpuSamples = new float[SampleCount];
    readonly float[] appGpuSamples = new float[SampleCount];
    readonly float[] frameIntervalSamples = new float[SampleCount];
    /// <summary>
    /// Compared with each new timing so a compositor frame is counted once. After Reset it is 0, so
    /// a timing whose frame index is 0 is skipped.
    /// </summary>
    uint previousFrameIndex;
    int warmupCount;
    int sampleCount;
    uint droppedFrames;
    bool reported;
    /// <summary>
    /// Static, so Sample on any instance feeds the same window.
    /// </summary>
    static ProfileWindow profile;
    static Harmony saveProfileHooks;

    sealed class ProfileWindow
    {
        const int Capacity = 16384;
        readonly float[] cpu = new float[Capacity];
        readonly float[] gpu = new float[Capacity];
        readonly float[] interval = new float[Capacity];
        readonly float[] elapsed = new float[Capacity];
        readonly uint[] frameIndices = new uint[Capacity];
        readonly float startedAt = Time.realtimeSinceStartup;
        readonly long startedAtTicks = Stopwatch.GetTimestamp();
        /// <summary>
        /// Locked both when appending and when snapshotting, so Describe never reads the list while
        /// a save is being added.
        /// </summary>
        readonly List<(double Start, double Milliseconds)> saves = new(4);
        int count;
        uint dropped;

        internal void Add(VrFrameTiming timing)
        {
            // Once 16384 frames are stored, later frames are dropped entirely, and their
            // dropped-frame counts are not added either.
            if(count == cpu.Length)
                return;
            cpu[count] = timing.AppCpuMs;
            gpu[count] = timing.AppGpuMs;
            interval[count] = timing.ClientFrameIntervalMs;
            elapsed[count] = Time.realtimeSinceStartup - startedAt;
            frameIndices[count] = timing.FrameIndex;
            dropped += timing.DroppedFrames;
            count++;
        }

        /// <summary>
        /// Takes Stopwatch ticks and stores the start as seconds since the window opened and the
        /// length in milliseconds. With a frequency of 10,000,000, a gap of 2,500,000 ticks gives
        /// 250 ms. Only the first 64 saves are kept.
        /// </summary>
        internal void RecordSave(long start, long end)
        {
            double frequency = Stopwatch.Frequency;
            lock (saves)
                if (saves.Count < 64)
                    saves.Add(((start - startedAtTicks) / frequency, (end - start) * 1000d / frequency));
        }

        internal object Describe()
        {
            if(count == 0)
                throw new InvalidOperationException("OpenVR returned no timing samples.");
            string[] names = { "pixel rule lookup", "source prefix lookup", "producer group lookup", "shader creation",
                "pixel shader hook", "pixel resource hook", "output target hook",
                "pixel shader driver bind", "reapplied resource driver bind" };
            var hookMilliseconds = new double[names.Length];
            var hookCalls = new ulong[names.Length];
            // The native call fills both arrays by index, and the names array gives each index its
            // label.
            GetSpiHookProfile(hookMilliseconds, hookCalls);
            var native = names.Select((name, index) => new { name, calls = hookCalls[index],
                totalMs = hookMilliseconds[index] }).ToArray();
            // Ranks frames by the largest of CPU, GPU and interval. It is materialised before the
            // stats below sort the arrays in place, which would otherwise break the pairing of
            // values with frame indices.
            var slowest = Enumerable.Range(0, count).OrderByDescending(i => Math.Max(cpu[i], Math.Max(gpu[i], interval[i]))).Take(12)
                .Select(i => new { sample = i, frame = frameIndices[i], elapsedSeconds = elapsed[i], appCpuMs = cpu[i], appGpuMs = gpu[i], clientIntervalMs = interval[i] }).ToArray();
            object[] savesSnapshot;
            lock (saves)
                savesSnapshot = saves.Select(item => (object)new { elapsedSeconds = item.Start, durationMs = item.Milliseconds }).ToArray();
            return new
            {
                count,
                droppedFrames = dropped,
                hooks = native,
                worstFrames = slowest,
                saveEvents = savesSnapshot,
                stats = new object[]
                {
                    Describe("OpenVR app CPU", cpu),
                    Describe("OpenVR app GPU", gpu),
                    Describe("OpenVR client interval", interval)
                }
            };
        }

        /// <summary>
        /// Sorts only the first count entries, in place. With count 101, p50 is index 50, p95 is
        /// index 95 (truncated) and max is index 100.
        /// </summary>
        object Describe(string name, float[] values)
        {
            Array.Sort(values, 0, count);
            return new
            {
                name,
                count,
                p50 = values[(count - 1) / 2],
                p95 = values[(int)((count - 1) * 0.95)],
                max = values[count - 1],
                unit = "ms"
            };
        }
    }

    [DllImport("BigWalkVR.Native", CallingConvention = CallingConvention.Cdecl)]
    static extern void SetSpiHookProfiling(int enabled);

    [DllImport("BigWalkVR.Native", CallingConvention = CallingConvention.Cdecl)]
    static extern void GetSpiHookProfile(
        [Out] double[] milliseconds,
        [Out] ulong[] calls);

    internal void Sample(OpenVrClient openVr)
    {
        // Once the summary is logged and no profile is open, it returns without querying OpenVR.
        if (reported && profile == null)
            return;
        if (!openVr.GetLatestFrameTiming(out VrFrameTiming timing)
            || timing.FrameIndex == previousFrameIndex)
            return;
        previousFrameIndex = timing.FrameIndex;
        // The profile receives frames during warm-up and after reporting, not only the sampled
        // ones.
        profile?.Add(timing);
        if (reported)
            return;
        if (warmupCount < WarmupFrames)
        {
            warmupCount++;
            return;
        }

        appCpuSamples[sampleCount] = timing.AppCpuMs;
        appGpuSamples[sampleCount] = timing.AppGpuMs;
        frameIntervalSamples[sampleCount] = timing.ClientFrameIntervalMs;
        droppedFrames += timing.DroppedFrames;
        sampleCount++;
        if (sampleCount < SampleCount)
            return;

        // The summary is logged once per round and stays suppressed until Reset clears this flag.
        reported = true;
        Array.Sort(appCpuSamples);
        Array.Sort(appGpuSamples);
        Array.Sort(frameIntervalSamples);
        VrLog.Info($"VR performance: app CPU p50 {Percentile(appCpuSamples, 0.50f):F2} ms, " +
            $"p95 {Percentile(appCpuSamples, 0.95f):F2} ms; app GPU p50 " +
            $"{Percentile(appGpuSamples, 0.50f):F2} ms, p95 {Percentile(appGpuSamples, 0.95f):F2} ms; " +
            $"frame interval p95 {Percentile(frameIntervalSamples, 0.95f):F2} ms; " +
            $"dropped {droppedFrames}/{SampleCount}.");
    }

    /// <summary>
    /// The sample arrays are not cleared, because a new round overwrites them from index 0. Any
    /// open profile is left running.
    /// </summary>
    internal void Reset()
    {
        previousFrameIndex = 0;
        warmupCount = 0;
        sampleCount = 0;
        droppedFrames = 0;
        reported = false;
    }

    /// <summary>
    /// Uses the nearest rank. With 450 samples, 0.95 gives 426.55, which rounds to index 427. 0.50
    /// gives 224.5, which Mathf.RoundToInt rounds to the even value 224.
    /// </summary>
    static float Percentile(float[] samples, float percentile) =>
        samples[Mathf.RoundToInt((samples.Length - 1) * percentile)];

    internal static void BeginProfile()
    {
        if (profile != null)
            throw new InvalidOperationException("A native timing profile is already active.");
        // The hooks are installed before the profile exists. A save ending in that gap is ignored
        // because EndSaveTiming checks for null.
        saveProfileHooks = new("BigWalkVR.Test.SaveProfile");
        saveProfileHooks.Patch(AccessTools.Method(typeof(SaveManager), "WriteCurrentSaveData"),
            prefix: new(typeof(VrPerformanceMonitor), nameof(BeginSaveTiming)),
            postfix: new(typeof(VrPerformanceMonitor), nameof(EndSaveTiming)));
        profile = new();
        SetSpiHookProfiling(1);
    }

    internal static object EndProfile()
    {
        // The profile is cleared and the native and save hooks are shut off before the null check,
        // so a call with no active profile still leaves everything stopped before it throws.
        ProfileWindow active = profile;
        profile = null;
        SetSpiHookProfiling(0);
        RemoveSaveProfileHooks();
        if (active == null)
            throw new InvalidOperationException("No native timing profile is active.");
        return active.Describe();
    }

    internal static void CancelProfile()
    {
        profile = null;
        SetSpiHookProfiling(0);
        RemoveSaveProfileHooks();
    }

    /// <summary>
    /// Harmony carries the prefix's __state timestamp into the postfix's __state parameter.
    /// </summary>
    static void BeginSaveTiming(out long __state) => __state = Stopwatch.GetTimestamp();
    static void EndSaveTiming(long __state)
    {
        long end = Stopwatch.GetTimestamp();
        profile?.RecordSave(__state, end);
    }
    static void RemoveSaveProfileHooks()
    {
        if (saveProfileHooks == null)
            return;
        MethodInfo saveWrite = AccessTools.Method(typeof(SaveManager), "WriteCurrentSaveData");
        // Removes only the patches owned by this ID, leaving other patches on the method alone.
        saveProfileHooks.Unpatch(saveWrite, HarmonyPatchType.All, "BigWalkVR.Test.SaveProfile");
        // Cleared before verification, so if the check below throws, a later call does not attempt
        // the unpatch again.
        saveProfileHooks = null;
        Patches patchInfo = Harmony.GetPatchInfo(saveWrite);
        if (patchInfo?.Owners?.Contains("BigWalkVR.Test.SaveProfile") == true)
            throw new InvalidOperationException("Save profiling observer was not removed.");
    }
}
