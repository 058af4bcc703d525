/*
 * Stand-in for the game's audio system: AudioManager with its listener and a pool of
 * AudioSourceControllers (each sound is reset, then set up at its emitter and played),
 * ListenerMover (the enabled mover with the highest priority carries the listener),
 * GlobalAudioEffects with the menu stinger (namespace AudioSystem) and the sound makers the plugin
 * hooks: cowbell, collision sounds and the radio's feedback sounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class AudioSourceController : MonoBehaviour
{
    public AudioSource AudioSource;
    public float volume = 1f;

    public float PlayHead => AudioSource.time;

    public float FinalVolume => volume;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupAudioSource(Transform target, float spatialBlend)
    {
        Console.WriteLine($"[Game] AudioSourceController.SetupAudioSource at {target.name}");
        transform.position = target.position;
        AudioSource.spatialBlend = spatialBlend;
        AudioSource.volume = FinalVolume;
        AudioSource.Play();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetAudioSource()
    {
        AudioSource.Stop();
        AudioSource.spatialBlend = 0f;
    }

    internal static AudioSourceController Create(string name)
    {
        var controller = new GameObject(name).AddComponent<AudioSourceController>();
        controller.AudioSource = controller.gameObject.AddComponent<AudioSource>();
        return controller;
    }
}

[Serializable]
public partial class ListenerController
{
    public AudioListener Listener;
}

public partial class AudioManager : MonoBehaviour
{
    private const int PoolSize = 8;

    public static AudioManager Instance;
    public ListenerController ListenerController = new ListenerController();
    private readonly List<AudioSourceController> pool = new List<AudioSourceController>();
    private int next;

    private void Awake()
    {
        Instance = this;
        ListenerController.Listener = new GameObject("AudioListener").AddComponent<AudioListener>();
    }

    // Plays a pooled sound at target; spatialBlend 0 is a 2D sound.
    public static void Play(Transform target, float spatialBlend)
    {
        if (Instance == null) return;
        if (Instance.pool.Count < PoolSize) Instance.pool.Add(AudioSourceController.Create("AudioSourceController " + Instance.pool.Count));
        AudioSourceController controller = Instance.pool[Instance.next++ % Instance.pool.Count];
        controller.ResetAudioSource();
        controller.SetupAudioSource(target, spatialBlend);
    }
}

public partial class ListenerMover : MonoBehaviour
{
    private static readonly List<ListenerMover> movers = new List<ListenerMover>();

    public int Priority;

    private void Awake() => movers.Add(this);

    private void LateUpdate()
    {
        movers.RemoveAll(mover => mover == null);
        AudioManager manager = AudioManager.Instance;
        if (manager == null || movers.Where(mover => mover.isActiveAndEnabled).OrderByDescending(mover => mover.Priority).FirstOrDefault() != this) return;
        manager.ListenerController.Listener.transform.SetPositionAndRotation(transform.position, transform.rotation);
    }
}

public partial class GlobalAudioEffects : MonoBehaviour
{
    public static GlobalAudioEffects Instance;
    public AudioSystem.MenuAudio MenuAudio = new AudioSystem.MenuAudio();

    private void Awake() => Instance = this;

    private void Update() => MenuAudio.Update();
}

namespace AudioSystem
{
    [Serializable]
    public partial class MenuAudio
    {
        public AudioSourceController _stingerASC;

        // The menu's opening stinger: a 2D sound whose controller is held while it plays, then let go.
        public void PlayStinger(AudioClip clip)
        {
            Console.WriteLine($"[Game] MenuAudio.PlayStinger {clip.name}");
            _stingerASC = AudioSourceController.Create("Menu Stinger");
            UnityEngine.Object.DontDestroyOnLoad(_stingerASC.gameObject); // lives with the global audio effects
            _stingerASC.AudioSource.clip = clip;
            _stingerASC.AudioSource.Play();
        }

        internal void Update()
        {
            if (_stingerASC == null || _stingerASC.AudioSource.isPlaying) return;
            Console.WriteLine("[Game] MenuAudio stinger finished");
            _stingerASC = null;
        }
    }
}

public partial class CowbellAudio : PeckEffect
{
    public Prop CowbellProp => GetComponentInParent<Prop>(true);

    public override void Peck(PeckContext context) => PlayShakeSoundOnPeck();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnChangePinOrHold() => Console.WriteLine($"[Game] CowbellAudio.OnChangePinOrHold {CowbellProp.name}");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayShakeSoundOnPeck() => PlayShakeSound();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayShakeSound()
    {
        Console.WriteLine($"[Game] CowbellAudio.PlayShakeSound {CowbellProp.name}");
        AudioManager.Play(CowbellProp.transform, 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayClangSound()
    {
        Console.WriteLine($"[Game] CowbellAudio.PlayClangSound {CowbellProp.name}");
        AudioManager.Play(CowbellProp.transform, 1f);
    }
}

public partial class CollisionSound : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter() => AudioManager.Play(transform, 1f);
}

public partial class CollisionSoundBasic : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter() => AudioManager.Play(transform, 1f);
}

public partial class RadioVoiceAssigner : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayFeedbackSound()
    {
        Console.WriteLine($"[Game] RadioVoiceAssigner.PlayFeedbackSound {name}");
        AudioManager.Play(transform, 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayFeedbackSimulSound()
    {
        Console.WriteLine($"[Game] RadioVoiceAssigner.PlayFeedbackSimulSound {name}");
        AudioManager.Play(transform, 0f);
    }
}
