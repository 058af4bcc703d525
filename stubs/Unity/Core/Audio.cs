/*
 * Stand-in for UnityEngine's audio: AudioSource (settings and playback state in an object shared
 * with wrappers made from its Pointer; playback time advances with the EngineLoop, scheduled
 * starts and ends follow AudioSettings.dspTime; a clip with a length ends or loops), AudioClip
 * (length from Create), AudioListener, AudioSettings and UnityEngine.Audio.AudioMixerGroup. The
 * loop reads a playing source's next frames for its filters: a quiet 440 Hz tone (the stand-in
 * clips carry no samples), silent before a scheduled start.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    /// <summary>
    /// Only Logarithmic exists here; Unity's AudioRolloffMode also has Linear and Custom.
    /// </summary>
    public enum AudioRolloffMode
    {
        Logarithmic
    }

    public partial class AudioSource : Behaviour
    {
        internal sealed class State
        {
            public AudioClip clip;
            public AudioMixerGroup outputAudioMixerGroup;
            public int priority = 128;
            public float pitch = 1f, volume = 1f, minDistance = 1f, maxDistance = 500f, reverbZoneMix = 1f, dopplerLevel = 1f;
            public float spatialBlend, spread, panStereo;
            public bool mute, bypassEffects, bypassListenerEffects, bypassReverbZones, loop, spatialize, spatializePostEffects;
            public bool playOnAwake = true;
            public AudioRolloffMode rolloffMode;
            public bool playing;
            public double time, startDsp, endDsp = double.MaxValue;
            public long toneFrame;
        }

        internal State s;

        public AudioSource()
        {
            s = new State();
        }

        public AudioSource(IntPtr pointer) : base(pointer)
        {
            s = (core.primary as AudioSource)?.s ?? new State();
        }

        internal override void CloneState(Dictionary<Object, Object> map) => s = (State)s.MemberwiseCloneState();

        public AudioClip clip { get => s.clip; set => s.clip = value; }
        public AudioMixerGroup outputAudioMixerGroup { get => s.outputAudioMixerGroup; set => s.outputAudioMixerGroup = value; }
        public int priority { get => s.priority; set => s.priority = value; }
        public float pitch { get => s.pitch; set => s.pitch = value; }
        public float volume { get => s.volume; set => s.volume = Mathf.Clamp01(value); }
        public bool mute { get => s.mute; set => s.mute = value; }
        public bool bypassEffects { get => s.bypassEffects; set => s.bypassEffects = value; }
        public bool bypassListenerEffects { get => s.bypassListenerEffects; set => s.bypassListenerEffects = value; }
        public bool bypassReverbZones { get => s.bypassReverbZones; set => s.bypassReverbZones = value; }
        public AudioRolloffMode rolloffMode { get => s.rolloffMode; set => s.rolloffMode = value; }
        public float minDistance { get => s.minDistance; set => s.minDistance = value; }
        public float maxDistance { get => s.maxDistance; set => s.maxDistance = value; }
        public float reverbZoneMix { get => s.reverbZoneMix; set => s.reverbZoneMix = value; }
        public bool loop { get => s.loop; set => s.loop = value; }
        public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
        public float spatialBlend { get => s.spatialBlend; set => s.spatialBlend = Mathf.Clamp01(value); }
        public bool spatialize { get => s.spatialize; set => s.spatialize = value; }
        public bool spatializePostEffects { get => s.spatializePostEffects; set => s.spatializePostEffects = value; }
        public float spread { get => s.spread; set => s.spread = value; }
        public float dopplerLevel { get => s.dopplerLevel; set => s.dopplerLevel = value; }
        public float panStereo { get => s.panStereo; set => s.panStereo = value; }

        public bool isPlaying => s.playing;

        public float time
        {
            get => (float)s.time;
            set => s.time = Math.Max(0f, value);
        }

        public void Play() => PlayScheduled(AudioSettings.dspTime);

        public void PlayScheduled(double time)
        {
            s.playing = true;
            s.startDsp = time;
            s.endDsp = double.MaxValue;
        }

        public void SetScheduledEndTime(double time) => s.endDsp = time;

        public void Stop()
        {
            s.playing = false;
            s.time = 0;
        }

        internal void Advance(float deltaTime)
        {
            if (!isPlaying || AudioSettings.dspTime < s.startDsp) return;
            if (AudioSettings.dspTime >= s.endDsp)
            {
                Stop();
                return;
            }
            s.time += deltaTime * s.pitch;
            if (s.clip != null && s.clip.length > 0f && s.time >= s.clip.length)
            {
                if (s.loop) s.time %= s.clip.length;
                else Stop();
            }
        }

        internal float[] ReadFrames(int frames, int channels)
        {
            var data = new float[frames * channels];
            if (AudioSettings.dspTime < s.startDsp) return data;
            for (int f = 0; f < frames; f++, s.toneFrame++)
            {
                float sample = 0.1f * MathF.Sin(2f * MathF.PI * 440f * s.toneFrame / AudioSettings.outputSampleRate);
                for (int c = 0; c < channels; c++) data[f * channels + c] = sample;
            }
            return data;
        }
    }

    public sealed partial class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 48000;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>
        /// The stream argument is ignored and the clip holds no sample data; in Unity, stream
        /// selects a streamed clip whose samples are supplied through a reader callback.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            var clip = new AudioClip { samples = lengthSamples, channels = channels, frequency = frequency };
            clip.name = name;
            return clip;
        }
    }

    public sealed partial class AudioListener : Behaviour
    {
    }

    public sealed partial class AudioSettings
    {
        public static double dspTime { get; internal set; }

        /// <summary>
        /// A fixed 48000 here; Unity reports the output device's actual mixing rate.
        /// </summary>
        public static int outputSampleRate => 48000;
    }
}

namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object
    {
    }
}
