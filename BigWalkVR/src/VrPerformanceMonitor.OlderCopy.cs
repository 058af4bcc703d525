/*
 * Collects VR frame timing from OpenVrClient and logs one summary. It skips 90 new frames, then
 * stores app CPU, app GPU and frame-interval times for 450 frames with different indices. It then
 * sorts each series and logs their 50th and 95th percentiles along with the dropped-frame total.
 * Sample is meant to be called repeatedly: calls with no timing or a repeated frame index are
 * ignored, and nothing is sampled after the report until Reset starts a new warm-up.
 */
using UnityEngine;

namespace BigWalkVR;

sealed class VrPerformanceMonitor
{
    const int WarmupFrames = 90;
    const int SampleCount = 450;
    readonly float[] appCpuSamples = new float[SampleCount];
    readonly float[] appGpuSamples = new float[SampleCount];
    readonly float[] frameIntervalSamples = new float[SampleCount];
    uint previousFrameIndex;
    int warmupCount;
    int sampleCount;
    uint droppedFrames;
    bool reported;

    internal void Sample(OpenVrClient openVr)
    {
        if (reported ||
            !openVr.GetLatestFrameTiming(out var timing) ||
            timing.FrameIndex == previousFrameIndex)
        {
            return;
        }

        previousFrameIndex = timing.FrameIndex;
        if (warmupCount < WarmupFrames)
        {
            warmupCount++;
            return;
        }

        appCpuSamples[sampleCount] = timing.AppCpuMs;
        appGpuSamples[sampleCount] = timing.AppGpuMs;
        frameIntervalSamples[sampleCount] = timing.ClientFrameIntervalMs;
        // Adds up the dropped-frame counts reported across all sampled frames.
        droppedFrames += timing.DroppedFrames;
        sampleCount++;
        if (sampleCount < SampleCount)
        {
            return;
        }

        reported = true;
        // The arrays are sorted in place. This is done only once all 450 slots are filled, and no
        // more samples are taken until Reset.
        System.Array.Sort(appCpuSamples);
        System.Array.Sort(appGpuSamples);
        System.Array.Sort(frameIntervalSamples);
        VrLog.Info(
            $"VR performance: app CPU p50 {Percentile(appCpuSamples, 0.50f):F2} ms, " +
            $"p95 {Percentile(appCpuSamples, 0.95f):F2} ms; " +
            $"app GPU p50 {Percentile(appGpuSamples, 0.50f):F2} ms, " +
            $"p95 {Percentile(appGpuSamples, 0.95f):F2} ms; " +
            $"frame interval p95 {Percentile(frameIntervalSamples, 0.95f):F2} ms; " +
            $"dropped {droppedFrames}/{SampleCount}.");
    }

    internal void Reset()
    {
        previousFrameIndex = 0;
        warmupCount = 0;
        sampleCount = 0;
        droppedFrames = 0;
        reported = false;
    }

    /// <summary>
    /// Picks the element nearest to the wanted rank in a sorted array. For 450 samples, p95 gives
    /// round(449 × 0.95 = 426.55) = index 427.
    /// </summary>
    static float Percentile(float[] samples, float percentile)
    {
        return samples[Mathf.RoundToInt((samples.Length - 1) * percentile)];
    }
}
