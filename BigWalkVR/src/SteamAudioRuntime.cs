/*
 * Headset audio spatialisation. Attach puts a SteamAudioSourceFilter on an audio source and keeps
 * the transform it is heard from; UpdateSources, run every frame with the listener, turns each
 * emitter's position into a listener-local direction for its filter. Unity's own panning is
 * spread out for attached sources so that only the filter places them, while distance attenuation
 * stays Unity's; Disable puts the spread back and turns the filter off. Shutdown removes every
 * filter and is safe when nothing started and when called twice. With PerformanceDiagnostics on,
 * the filter and update costs are logged every five seconds.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace BigWalkVR;

internal static class SteamAudioRuntime
{
    private const float DiagnosticsInterval = 5f;

    private sealed class AttachedSource
    {
        internal AudioSource Source;
        internal SteamAudioSourceFilter Filter;
        internal Transform Emitter;
        internal float OriginalSpread;
    }

    /// <summary>Keyed by the audio source's instance ID.</summary>
    private static readonly Dictionary<int, AttachedSource> sources = new();
    private static readonly List<int> staleSources = new();
    private static bool initialized;
    private static long filterTicks;
    private static long filterBlocks;
    private static long updateTicks;
    private static int updateCalls;
    private static float nextDiagnosticsTime;

    internal static bool PerformanceDiagnostics { get; set; }

    /// <summary>
    /// Read on the audio thread, so it is cached here rather than asked of Unity there.
    /// </summary>
    internal static int SampleRate { get; private set; } = 48000;

    internal static void Initialize()
    {
        if (initialized) return;
        SampleRate = AudioSettings.outputSampleRate;
        nextDiagnosticsTime = Time.unscaledTime + DiagnosticsInterval;
        initialized = true;
        VrLog.Info($"Steam Audio spatialisation started at {SampleRate} Hz.");
    }

    internal static void Shutdown()
    {
        foreach (var attached in sources.Values)
        {
            if (attached.Source != null) attached.Source.spread = attached.OriginalSpread;
            if (attached.Filter != null) UnityEngine.Object.Destroy(attached.Filter);
        }
        sources.Clear();
        if (!initialized) return;
        initialized = false;
        VrLog.Info("Steam Audio spatialisation stopped.");
    }

    internal static SteamAudioSourceFilter Attach(AudioSource source) => Attach(source, source.transform);

    /// <summary>
    /// Attaching again only changes the emitter. A filter left disabled by Disable is reused, since
    /// a destroyed one would stay findable until the end of the frame.
    /// </summary>
    internal static SteamAudioSourceFilter Attach(AudioSource source, Transform emitter)
    {
        var id = source.GetInstanceID();
        if (sources.TryGetValue(id, out var attached) && attached.Filter != null)
        {
            attached.Emitter = emitter;
            attached.Filter.enabled = true;
            return attached.Filter;
        }
        var filter = source.GetComponent<SteamAudioSourceFilter>();
        if (filter == null) filter = source.gameObject.AddComponent<SteamAudioSourceFilter>();
        filter.enabled = true;
        sources[id] = new AttachedSource { Source = source, Filter = filter, Emitter = emitter, OriginalSpread = source.spread };
        // A stereo signal spread over 180 degrees reaches the speakers as the filter panned it.
        source.spread = 180f;
        return filter;
    }

    internal static void Disable(AudioSource source)
    {
        if (source == null || !sources.Remove(source.GetInstanceID(), out var attached)) return;
        source.spread = attached.OriginalSpread;
        if (attached.Filter != null) attached.Filter.enabled = false;
    }

    internal static void UpdateSources(Transform listener)
    {
        var start = Stopwatch.GetTimestamp();
        staleSources.Clear();
        foreach (var pair in sources)
        {
            var attached = pair.Value;
            if (attached.Filter == null || attached.Source == null) staleSources.Add(pair.Key);
            // An emitter destroyed before its sound ends leaves the last direction in place.
            else if (attached.Emitter != null)
                attached.Filter.SetDirection(listener.InverseTransformPoint(attached.Emitter.position));
        }
        foreach (var id in staleSources) sources.Remove(id);
        if (!PerformanceDiagnostics) return;
        updateTicks += Stopwatch.GetTimestamp() - start;
        updateCalls++;
        if (Time.unscaledTime < nextDiagnosticsTime) return;
        nextDiagnosticsTime = Time.unscaledTime + DiagnosticsInterval;
        var blocks = Interlocked.Exchange(ref filterBlocks, 0);
        var ticks = Interlocked.Exchange(ref filterTicks, 0);
        VrLog.Info($"Steam Audio: {sources.Count} sources, {blocks} blocks, " +
            $"{(blocks == 0 ? 0 : ticks * 1000.0 / Stopwatch.Frequency / blocks):F4} ms per block, " +
            $"{updateTicks * 1000.0 / Stopwatch.Frequency / updateCalls:F4} ms per update.");
        updateTicks = 0;
        updateCalls = 0;
    }

    /// <summary>Called by the filters on the audio thread.</summary>
    internal static void CountBlock(long ticks)
    {
        if (!PerformanceDiagnostics) return;
        Interlocked.Add(ref filterTicks, ticks);
        Interlocked.Increment(ref filterBlocks);
    }
}
