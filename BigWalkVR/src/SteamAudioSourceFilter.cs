/*
 * Audio filter that places one source around the listener. Each block is mixed down to mono and
 * panned by the listener-local direction with an equal-power law (unity gain straight ahead);
 * the ear facing away is low-passed as the head's shadow, and both ears are dulled for sounds
 * behind. There is no interaural delay. Gains and filters move smoothly across a block, so a
 * moving source does not click. ProcessedBlocks counts the blocks it has spatialised.
 */
using System;
using System.Diagnostics;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace BigWalkVR;

internal sealed class SteamAudioSourceFilter : MonoBehaviour
{
    private Vector3 direction = Vector3.forward;
    private float leftGain = 1f;
    private float rightGain = 1f;
    private float leftState;
    private float rightState;
    private int processedBlocks;

    public SteamAudioSourceFilter(IntPtr pointer) : base(pointer)
    {
    }

    public SteamAudioSourceFilter()
    {
    }

    /// <summary>Unit vector from the listener in its own space: x right, y up, z ahead.</summary>
    internal Vector3 Direction => direction;

    internal int ProcessedBlocks => processedBlocks;

    /// <summary>
    /// Takes the emitter's position in listener space; a source at the listener is heard from
    /// straight ahead.
    /// </summary>
    internal void SetDirection(Vector3 listenerLocalPoint)
    {
        direction = listenerLocalPoint.sqrMagnitude > 1e-8f ? listenerLocalPoint.normalized : Vector3.forward;
    }

    /// <summary>
    /// Runs on the audio thread, so it uses only System maths and its own fields. Example: a
    /// source hard right gives gains 0 and √2, and the left ear is cut above about 1.5 kHz.
    /// </summary>
    public void OnAudioFilterRead(Il2CppStructArray<float> data, int channels)
    {
        if (channels < 2) return;
        var start = Stopwatch.GetTimestamp();
        var current = direction;
        var pan = Math.Clamp(current.x, -1f, 1f);
        var angle = (pan + 1f) * MathF.PI * 0.25f;
        var targetLeft = MathF.Sqrt(2f) * MathF.Cos(angle);
        var targetRight = MathF.Sqrt(2f) * MathF.Sin(angle);
        var behind = Math.Max(0f, -current.z);
        var leftAlpha = LowPassAlpha(Cutoff(Math.Max(0f, pan), behind));
        var rightAlpha = LowPassAlpha(Cutoff(Math.Max(0f, -pan), behind));
        var frames = data.Length / channels;
        var leftStep = (targetLeft - leftGain) / Math.Max(1, frames);
        var rightStep = (targetRight - rightGain) / Math.Max(1, frames);
        for (var frame = 0; frame < frames; frame++)
        {
            var offset = frame * channels;
            var mono = 0f;
            for (var channel = 0; channel < channels; channel++) mono += data[offset + channel];
            mono /= channels;
            leftState += leftAlpha * (mono - leftState);
            rightState += rightAlpha * (mono - rightState);
            leftGain += leftStep;
            rightGain += rightStep;
            data[offset] = leftState * leftGain;
            data[offset + 1] = rightState * rightGain;
            for (var channel = 2; channel < channels; channel++) data[offset + channel] = 0f;
        }
        leftGain = targetLeft;
        rightGain = targetRight;
        processedBlocks++;
        SteamAudioRuntime.CountBlock(Stopwatch.GetTimestamp() - start);
    }

    /// <summary>
    /// Shadow is how far the sound sits on the other side of this ear (0 ahead, 1 at 90 degrees):
    /// it lowers the cutoff from 20 kHz toward 1.5 kHz; a sound fully behind halves it again.
    /// </summary>
    private static float Cutoff(float shadow, float behind) =>
        (20000f - 18500f * shadow) * (1f - 0.5f * behind);

    /// <summary>One-pole low-pass coefficient; cutoffs near the top of hearing pass unfiltered.</summary>
    private static float LowPassAlpha(float cutoff) =>
        cutoff >= 16000f ? 1f : 1f - MathF.Exp(-2f * MathF.PI * cutoff / SteamAudioRuntime.SampleRate);
}
