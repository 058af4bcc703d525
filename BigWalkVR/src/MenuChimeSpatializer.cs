/*
 * Splits the menu stinger sound into eight separately placed sources around the headset so each
 * chime comes from a different direction. Each frame, Update compares the game's active stinger
 * controller with the captured one. A new controller mutes the original source and schedules eight
 * copies of its clip, each playing one segment from a random spherical layout. A vanished
 * controller unmutes the original and destroys the copies. Volumes follow the controller's volume
 * with a short fade before each segment ends, and Diagnostics only adds logging.
 */
using System;
using UnityEngine;

namespace BigWalkVR;

internal static class MenuChimeSpatializer
{
    internal static bool Diagnostics { get; set; }

    /// <summary>
    /// Start time in seconds of each chime within the stinger clip; segment i plays from
    /// chimeTimes[i] minus the lead time until the next chime's start minus the lead time.
    /// </summary>
    private static readonly float[] chimeTimes =
    {
        1.635f, 1.944f, 2.251f, 2.568f, 2.891f, 3.189f, 3.515f, 3.819f
    };

    private static readonly Vector3[] positions = new Vector3[ChimeCount];
    private static readonly AudioSource?[] chimeSources = new AudioSource?[ChimeCount];
    private static readonly SteamAudioSourceFilter?[] chimeFilters = new SteamAudioSourceFilter?[ChimeCount];
    private static readonly System.Random random = new();
    private static AudioSourceController? controller;
    private static AudioSource? originalSource;
    private static int nextChime;
    private const int ChimeCount = 8;
    private const float SphereRadius = 2.5f;
    private const float SphericalJitter = 8f;
    private const float GoldenAngle = 137.50777f;
    /// <summary>
    /// Segments start 30 ms early and fade out over the 40 ms before their scheduled end.
    /// </summary>
    private const float SegmentLeadTime = 0.03f;
    private const float SegmentFadeTime = 0.04f;

    internal static void Reset()
    {
        if (controller != null) EndStinger();
    }

    internal static void Update(Transform hmd)
    {
        // A different non-null controller restarts the split, even while another stinger is still
        // captured.
        var activeController = GlobalAudioEffects.Instance.MenuAudio._stingerASC;
        if (activeController != null && activeController != controller)
            CaptureStinger(activeController, hmd);
        if (controller == null) return;
        if (activeController == null)
        {
            EndStinger();
            return;
        }

        // Keep the original voice alive but silent.
        originalSource!.mute = true;
        var playHead = activeController.PlayHead;
        UpdateVolumes(playHead);
        // Advances nextChime past every chime whose start has been reached, only so each is logged
        // once; playback itself is already scheduled.
        while (nextChime < ChimeCount && playHead >= chimeTimes[nextChime] - SegmentLeadTime)
        {
            if (Diagnostics) LogChime(nextChime, hmd);
            nextChime++;
        }
    }

    private static void CaptureStinger(AudioSourceController stinger, Transform listener)
    {
        if (controller != null) EndStinger();
        controller = stinger;
        originalSource = stinger.AudioSource;
        originalSource.mute = true;
        GenerateLayout();
        CreateChimeSources(listener);
        nextChime = 0;
        if (Diagnostics)
            VrLog.Info("Split the menu stinger across 8 fixed spatial sources around the HMD.");
    }

    private static void CreateChimeSources(Transform listener)
    {
        var original = controller!.AudioSource;
        // DSP time at which the clip's position zero would have played, so scheduling at
        // clipZeroTime plus an offset keeps each segment in step with the original's play head.
        // Example: dspTime 100.0 and PlayHead 0.5 give clipZeroTime 99.5; chime 1 starts at
        // 99.5 + 1.605 = 101.105 with its clip position at 1.605.
        var clipZeroTime = AudioSettings.dspTime - controller.PlayHead;
        for (var index = 0; index < ChimeCount; index++)
        {
            var gameObject = new GameObject($"BigWalkVR Menu Chime {index + 1}");
            UnityEngine.Object.DontDestroyOnLoad(gameObject);
            // Wraps the added component's native pointer in a new managed AudioSource.
            var source = new AudioSource(gameObject.AddComponent<AudioSource>().Pointer);
            CopySourceSettings(original, source);
            source.transform.position = listener.TransformPoint(positions[index]);
            chimeFilters[index] = SteamAudioRuntime.Attach(source);
            // Each segment starts at its lead-adjusted time and, except the last, which plays to
            // the clip's end, is stopped at the next segment's start.
            var clipStart = chimeTimes[index] - SegmentLeadTime;
            source.time = clipStart;
            source.PlayScheduled(clipZeroTime + clipStart);
            // Stop every segment independently.
            if (index < 7)
                source.SetScheduledEndTime(clipZeroTime + chimeTimes[index + 1] - SegmentLeadTime);
            chimeSources[index] = source;
        }
    }

    private static void CopySourceSettings(AudioSource original, AudioSource source)
    {
        source.clip = original.clip;
        source.outputAudioMixerGroup = original.outputAudioMixerGroup;
        source.priority = original.priority;
        source.pitch = original.pitch;
        source.volume = original.volume;
        source.bypassEffects = original.bypassEffects;
        source.bypassListenerEffects = original.bypassListenerEffects;
        source.bypassReverbZones = original.bypassReverbZones;
        source.rolloffMode = original.rolloffMode;
        source.minDistance = original.minDistance;
        source.maxDistance = original.maxDistance;
        source.reverbZoneMix = original.reverbZoneMix;
        // The copies never loop, pan or use Unity's 3D blend, leaving their direction to the
        // filter attached by SteamAudioRuntime.
        source.loop = false;
        source.playOnAwake = false;
        source.spatialBlend = 0f;
        source.spatialize = false;
        source.spatializePostEffects = false;
        source.spread = 0f;
        source.dopplerLevel = 0f;
        source.panStereo = 0f;
    }

    private static void UpdateVolumes(float playHead)
    {
        var requested = controller!.FinalVolume;
        for (var index = 0; index < ChimeCount; index++)
        {
            var source = chimeSources[index];
            if (source == null) continue;
            var fade = 1f;
            // Example: for chime 1 the segment ends at 1.914; at play head 1.894 fade is 0.5, and
            // at 1.874 or earlier it is 1.
            if (index < 7)
            {
                fade = Mathf.Clamp01((chimeTimes[index + 1] - SegmentLeadTime - playHead) /
                    SegmentFadeTime);
            }
            source.volume = requested * fade;
        }
    }

    private static void GenerateLayout()
    {
        var baseRotation = NextRotation();
        for (var index = 0; index < ChimeCount; index++)
        {
            // Fibonacci sphere points give an even nearly 3D distribution.
            // A small random tilt per sound prevents a visible fixed pattern.
            var y = 1f - 2f * (index + 0.5f) / ChimeCount;
            // y runs from 0.875 down to -0.875 in steps of 0.25, and radius keeps each point on
            // the unit sphere.
            var radius = Mathf.Sqrt(1f - y * y);
            var azimuth = GoldenAngle * index * Mathf.Deg2Rad;
            var direction = new Vector3(
                Mathf.Cos(azimuth) * radius,
                y,
                Mathf.Sin(azimuth) * radius);
            direction = Quaternion.AngleAxis(NextFloat(-SphericalJitter, SphericalJitter),
                NextUnitVector()) * direction;
            // One shared random rotation turns the whole layout, and every point is scaled out to
            // 2.5 units.
            positions[index] = baseRotation * direction * SphereRadius;
        }

        // Fisher–Yates shuffle so the chime order does not follow the spiral from top to bottom.
        for (var index = ChimeCount - 1; index > 0; index--)
        {
            var swap = random.Next(index + 1);
            (positions[index], positions[swap]) = (positions[swap], positions[index]);
        }
    }

    private static void LogChime(int index, Transform listener)
    {
        var source = chimeSources[index]!;
        var local = listener.InverseTransformPoint(source.transform.position);
        VrLog.Info($"Menu chime {index + 1}: local {local}, distance {local.magnitude:F2}, " +
            $"HRTF direction {chimeFilters[index]!.Direction}, blocks " +
            $"{chimeFilters[index]!.ProcessedBlocks}.");
    }

    private static void EndStinger()
    {
        // Called only while a stinger is captured, so originalSource is set here.
        originalSource!.mute = false;
        originalSource = null;
        controller = null;
        DestroyChimeSources();
        if (Diagnostics) VrLog.Info("Released all split menu chime sources.");
    }

    private static void DestroyChimeSources()
    {
        for (var index = 0; index < ChimeCount; index++)
        {
            var source = chimeSources[index];
            if (source != null) UnityEngine.Object.Destroy(source.gameObject);
            chimeSources[index] = null;
            chimeFilters[index] = null;
        }
    }

    private static Vector3 NextUnitVector()
    {
        // A uniform z with a uniform angle gives a uniformly random direction on the unit sphere.
        var z = NextFloat(-1f, 1f);
        var ring = Mathf.Sqrt(1f - z * z);
        var angle = NextFloat(0f, Mathf.PI * 2f);
        return new Vector3(Mathf.Cos(angle) * ring, z, Mathf.Sin(angle) * ring);
    }

    private static Quaternion NextRotation()
    {
        // This mapping samples all unit quaternions uniformly.
        var weight = NextFloat(0f, 1f);
        var a = NextFloat(0f, Mathf.PI * 2f);
        var b = NextFloat(0f, Mathf.PI * 2f);
        return new Quaternion(
            Mathf.Sqrt(1f - weight) * Mathf.Sin(a), Mathf.Sqrt(1f - weight) * Mathf.Cos(a),
            Mathf.Sqrt(weight) * Mathf.Sin(b), Mathf.Sqrt(weight) * Mathf.Cos(b));
    }

    private static float NextFloat(float minimum, float maximum) =>
        minimum + (float)random.NextDouble() * (maximum - minimum);
}
