/*
 * Headset audio: Steam Audio's diagnostics, the world's sounds and the spatial menu chime through
 * GameHost, and in process the rules they rest on: the runtime starts and stops safely, attaches,
 * disables and aims its filters, the filter pans by direction and counts blocks, only hooked world
 * sounds are attached and a reset takes the filter off, and the chime's split, fades and release.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BigWalkVR.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel with each other, so these tests and any
/// others in "Native headset" take turns with the in-process runtime and the headset.
/// </summary>
[Collection("Native headset")]
public class AudioTests
{
    /// <summary>
    /// These are spread into every headset-mode GameHost argument list below.
    /// </summary>
    private static readonly string[] Vr = { "-bigwalkvr-vr", "-force-d3d11" };

    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts with VrLog bound to a fresh
    /// log source.
    /// </summary>
    public AudioTests() => VrLog.Initialize(new BepInEx.Logging.ManualLogSource("AudioTests"));

    [Fact]
    public void DiagnosticsLogTheSpatialisationCosts()
    {
        // Only this run passes the diagnostics flag, which is what makes the per-block cost
        // summary appear.
        var run = new GameHostRun().Run(null, [.. Vr, "-bigwalkvr-audio-diagnostics", "--world", "5", "--frames", "500"]);
        // Counting exactly one start line shows the runtime is started once for the whole
        // 500-frame run.
        Assert.Equal(1, run.Count("[Info] Steam Audio spatialisation started at 48000 Hz."));
        // Entering the world while the menu stinger plays releases its eight split copies; the world's five hooked sounds remain.
        Assert.Matches(@"Steam Audio: 5 sources, [1-9]\d* blocks, \d+\.\d{4} ms per block, \d+\.\d{4} ms per update\.", run.Output);
        // One stop line pairs with the one start line.
        Assert.Equal(1, run.Count("[Info] Steam Audio spatialisation stopped."));
    }

    [Fact]
    public void WorldSoundsAreHeardFromTheirEmitters()
    {
        // This is the same world and frame count as the diagnostics test but without the flag.
        var run = new GameHostRun().Run(null, [.. Vr, "--world", "5", "--frames", "500"]);
        // Five hooked sounds report unit directions along ±x, ±z and +y, while Ambience is left
        // unattached.
        foreach(var sound in new[] { "Prop: spatialised from (1.00, 0.00, 0.00)", "Switch: spatialised from (-1.00, 0.00, 0.00)",
            "Cowbell: spatialised from (0.00, 0.00, 1.00)", "Crate: spatialised from (0.00, 0.00, -1.00)",
            "Radio: spatialised from (0.00, 1.00, 0.00)", "Ambience: left to the game" })
            Assert.Contains("[GameHost] sound Audio " + sound, run.Output);
        // Without the diagnostics flag the "Steam Audio: " summary line must not be logged.
        Assert.DoesNotContain("Steam Audio: ", run.Output);
    }

    [Fact]
    public void RuntimeAttachesAimsAndStopsSafely()
    {
        // Shutting down first makes the test start from a stopped runtime whatever earlier
        // in-process tests left, and the second Initialize checks that a repeat start is harmless.
        SteamAudioRuntime.Shutdown();
        SteamAudioRuntime.Initialize();
        SteamAudioRuntime.Initialize();
        var source = new GameObject("Source").AddComponent<AudioSource>();
        source.spread = 30f;
        var emitter = new GameObject("Emitter").transform;
        // Attaching widens spread to 180 while the filter is active, and Disable puts the saved 30
        // back.
        var filter = SteamAudioRuntime.Attach(source, emitter);
        Assert.Same(filter, source.GetComponent<SteamAudioSourceFilter>());
        Assert.Equal(180f, source.spread);
        SteamAudioRuntime.Disable(source);
        Assert.False(filter.enabled);
        Assert.Equal(30f, source.spread);
        // Re-attaching to the same source returns the existing component and re-enables it instead
        // of adding a second filter.
        Assert.Same(filter, SteamAudioRuntime.Attach(source, emitter));
        Assert.True(filter.enabled);
        // Shutting down twice must not throw, and it destroys the filter and restores the spread
        // the source had before it was attached.
        SteamAudioRuntime.Shutdown();
        SteamAudioRuntime.Shutdown();
        // Unity's overloaded == reports a destroyed object as null, which is how the destroyed
        // filter is detected.
        Assert.True(filter == null);
        Assert.Equal(30f, source.spread);
    }

    [Fact]
    public void FilterPansByDirectionAndCountsBlocks()
    {
        // Each block holds 64 interleaved frames with every sample at 0.5, so a stereo block has
        // 128 floats.
        Il2CppStructArray<float> Block(int channels) => new(Enumerable.Repeat(0.5f, 64 * channels).ToArray());
        var filter = new GameObject("Filter").AddComponent<SteamAudioSourceFilter>();
        var ahead = Block(2);
        // Before any direction is set, a stereo block passes through unchanged.
        filter.OnAudioFilterRead(ahead, 2);
        Assert.All(ahead, sample => Assert.Equal(0.5f, sample));
        filter.SetDirection(new Vector3(3f, 0f, 0f));
        // This first block after the direction change is thrown away, and only the block after it
        // is checked.
        filter.OnAudioFilterRead(Block(2), 2);
        var right = Block(2);
        filter.OnAudioFilterRead(right, 2);
        // [^2] and [^1] are the left and right samples of the last frame, and they round to 0 and
        // 0.7071 for a source 3 units to the right.
        Assert.Equal((0f, 0.7071f), (MathF.Round(right[^2], 4), MathF.Round(right[^1], 4)));
        var mono = Block(1);
        filter.OnAudioFilterRead(mono, 1);
        // A mono block is left at 0.5, so the direction only changes stereo output.
        Assert.All(mono, sample => Assert.Equal(0.5f, sample));
        // Four blocks went through OnAudioFilterRead, and three of them are counted as processed.
        Assert.Equal(3, filter.ProcessedBlocks);
        filter.SetDirection(Vector3.zero);
        // A zero direction falls back to forward and is not normalised.
        Assert.Equal(Vector3.forward, filter.Direction);
        var behind = new GameObject("Behind").AddComponent<SteamAudioSourceFilter>();
        behind.SetDirection(new Vector3(0f, 0f, -1f));
        var dulled = Block(2);
        behind.OnAudioFilterRead(dulled, 2);
        // A source straight behind comes out quieter, with the first sample between 0.3 and 0.4
        // instead of 0.5.
        Assert.InRange(dulled[0], 0.3f, 0.4f);
    }

    [Fact]
    public void OnlyHookedSoundsAreAttachedAndAResetTakesTheFilterOff()
    {
        // These patches are removed in the finally block so later tests see the methods unpatched.
        var harmony = new Harmony("AudioTests");
        WorldAudioSpatializer.Install(harmony);
        try
        {
            new GameObject("AudioManager").AddComponent<AudioManager>();
            var radio = new GameObject("Radio").AddComponent<RadioVoiceAssigner>();
            radio.transform.position = new Vector3(0f, 0f, 3f);
            // The last controller that FindObjectsOfType returns is taken as the one just played.
            AudioSourceController Played() => Object.FindObjectsOfType<AudioSourceController>().Last();
            // A 2D sound is the game's inside a hooked method, unless it is the radio's feedback.
            WorldAudioSpatializer.BeginTargetSound();
            AudioManager.Play(radio.transform, 0f);
            WorldAudioSpatializer.EndTargetSound();
            // Even inside the target bracket, this 2D sound gets no filter.
            Assert.Null(Played().GetComponent<SteamAudioSourceFilter>());
            radio.PlayFeedbackSound();
            var feedback = Played();
            var filter = feedback.GetComponent<SteamAudioSourceFilter>();
            Assert.True(filter.enabled && filter.Direction == Vector3.forward);
            // Resetting the controller disables the filter and sets spread to 0.
            feedback.ResetAudioSource();
            Assert.False(filter.enabled);
            Assert.Equal(0f, feedback.AudioSource.spread);
        }
        finally
        {
            // UnpatchAll with this instance's id removes only the patches installed above.
            harmony.UnpatchAll(harmony.Id);
            SteamAudioRuntime.Shutdown();
        }
    }

    [Fact]
    public void StingerIsSplitIntoEightFadingSegmentsAndReleased()
    {
        var menuAudio = new GameObject("GlobalAudioEffects").AddComponent<GlobalAudioEffects>().MenuAudio;
        var head = new GameObject("Head").transform;
        head.position = new Vector3(1f, 2f, 3f);
        // The clip is 5 seconds of stereo at 48000 Hz, so the eight segments have audio to split.
        var clip = AudioClip.Create("Stinger", 48000 * 5, 2, 48000, false);
        menuAudio.PlayStinger(clip);
        var first = menuAudio._stingerASC;
        // The first Update splits the stinger and mutes its original source.
        MenuChimeSpatializer.Update(head);
        Assert.True(first.AudioSource.mute);
        // A new stinger replaces the split; its play head sits 20 ms before the first segment's end.
        menuAudio.PlayStinger(clip);
        var stinger = menuAudio._stingerASC;
        stinger.volume = 0.8f;
        // The chime times below start at 1.605 and the next segment starts at 1.914, so the play
        // head sits in the first segment.
        stinger.AudioSource.time = 1.894f;
        MenuChimeSpatializer.Update(head);
        // Replacing the stinger unmutes the earlier source.
        Assert.False(first.AudioSource.mute);
        Assert.True(stinger.AudioSource.mute);
        // Ordering by name makes array index i the chime numbered i + 1.
        var chimes = Object.FindObjectsOfType<AudioSource>().Where(source => source.name.StartsWith("BigWalkVR Menu Chime ")).OrderBy(source => source.name).ToArray();
        Assert.Equal(8, chimes.Length);
        // Each chime is 2D in Unity's mixer (spatialBlend 0), plays the stinger clip, sits 2.5 m
        // from the head and is spatialised by its own enabled filter.
        Assert.All(chimes, chime => Assert.True(chime.clip == clip && chime.isPlaying && chime.spatialBlend == 0f
            && Math.Abs((chime.transform.position - head.position).magnitude - 2.5f) < 1e-3f && chime.GetComponent<SteamAudioSourceFilter>().enabled));
        Assert.Equal(8, chimes.Select(chime => chime.transform.position.ToString()).Distinct().Count());
        Assert.Equal(new[] { 1.605f, 1.914f, 2.221f, 2.538f, 2.861f, 3.159f, 3.485f, 3.789f }, chimes.Select(chime => MathF.Round(chime.time, 3)));
        // The first chime plays at half the stinger's 0.8 volume, while the second and last play
        // at the full 0.8.
        Assert.Equal(new[] { 0.4f, 0.8f, 0.8f }, new[] { chimes[0], chimes[1], chimes[7] }.Select(chime => MathF.Round(chime.volume, 3)));
        // 50 ms on, the first segment has ended at the second's start and the second plays.
        EngineLoop.Step(0.05f);
        Assert.Equal((false, true), (chimes[0].isPlaying, chimes[1].isPlaying));
        menuAudio._stingerASC = null;
        // With no stinger left, Update unmutes the replaced source and destroys all eight chimes.
        MenuChimeSpatializer.Update(head);
        Assert.False(stinger.AudioSource.mute);
        Assert.All(chimes, chime => Assert.True(chime == null));
        SteamAudioRuntime.Shutdown();
    }
}

/// <summary>
/// This class shares the "Auto continue" collection, so it never runs in parallel with other tests
/// in that collection.
/// </summary>
[Collection("Auto continue")]
public class MenuChimeRunTests
{
    [Fact]
    public void MenuChimeComesFromEightDirectionsAroundTheHead()
    {
        var run = new GameHostRun().RunAutoContinued("-bigwalkvr-vr", "-force-d3d11", "--frames", "600");
        Assert.Contains("[Info] Split the menu stinger across 8 fixed spatial sources around the HMD.", run.Output);
        Vector3 Parse(Group group)
        {
            var parts = group.Value.Trim('(', ')').Split(", ").Select(part => float.Parse(part, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(parts[0], parts[1], parts[2]);
        }
        // Each match gives the chime's number, its local offset and its HRTF direction, and
        // requires a non-zero block count.
        var chimes = Regex.Matches(run.Output, @"Menu chime (\d): local (\(.*?\)), distance 2\.50, HRTF direction (\(.*?\)), blocks [1-9]");
        // The chimes are logged once each, numbered 1 to 8 in order.
        Assert.Equal("12345678", string.Concat(chimes.Select(chime => chime.Groups[1].Value)));
        Assert.Equal(8, chimes.Select(chime => chime.Groups[2].Value).Distinct().Count());
        // A local offset of 2.5 m scaled by 0.4 has length 1, so the HRTF direction must match the
        // normalised offset to within 0.02.
        Assert.All(chimes, chime => Assert.True((Parse(chime.Groups[2]) * 0.4f - Parse(chime.Groups[3])).magnitude < 0.02f));
        Assert.Contains("[Info] Released all split menu chime sources.", run.Output);
    }
}
