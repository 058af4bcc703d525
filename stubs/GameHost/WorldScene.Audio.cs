/*
 * The world's sound emitters: a prop, a switch with a peck sound, a cowbell, a crate with a
 * collision sound, a radio and an ambience whose sound none of the hooked game methods plays.
 * From 60 frames after the world is entered, every 10 frames one emitter is put two metres from
 * the listener in its own direction and the game plays its sound (the prop is dropped, the switch
 * and the cowbell's held switch pecked, the crate collides, the radio plays feedback); the next
 * frame prints whether the source that played carries an enabled Steam Audio filter and which
 * way the filter hears it, and the emitter goes back out of reach, 50 m below.
 */
using System.Reflection;
using UnityEngine;

namespace GameHost;

internal static partial class WorldScene
{
    private static readonly Vector3 Hidden = new(0f, -50f, 0f);

    static partial void BuildAudio()
    {
        if(AudioManager.Instance == null) new GameObject("AudioManager").AddComponent<AudioManager>();
        var sounds = new GameObject("GameHost World Sounds").AddComponent<WorldSounds>();
        var prop = Prop.Create("Audio Prop", Hidden);
        var @switch = new GameObject("Audio Switch").AddComponent<PeckSwitch>();
        new GameObject("Switch Sound").AddComponent<PeckEffectAudio>().transform.SetParent(@switch.transform, false);
        var cowbell = Prop.Create("Audio Cowbell", Hidden);
        cowbell.useHeldSwitch = new GameObject("Cowbell Held Switch").AddComponent<PeckSwitch>();
        cowbell.useHeldSwitch.transform.SetParent(cowbell.transform, false);
        new GameObject("Cowbell Audio").AddComponent<CowbellAudio>().transform.SetParent(cowbell.useHeldSwitch.transform, false);
        var crate = new GameObject("Audio Crate").AddComponent<CollisionSound>();
        var radio = new GameObject("Audio Radio").AddComponent<RadioVoiceAssigner>();
        var ambience = new GameObject("Audio Ambience").transform;
        foreach(var emitter in new[] { @switch.transform, crate.transform, radio.transform, ambience }) emitter.position = Hidden;
        sounds.Sounds = new (Transform, Vector3, Action)[]
        {
            (prop.transform, Vector3.right, () => prop.SetDropped(WorldManager.localPlayerCharacter, prop.transform.position, Vector3.zero)),
            (@switch.transform, new Vector3(-1f, 0f, 0f), () => @switch.Peck(new PeckContext(WorldManager.localPlayerCharacter, null))),
            (cowbell.transform, Vector3.forward, () => cowbell.useHeldSwitch.Peck(new PeckContext(WorldManager.localPlayerCharacter, cowbell))),
            (crate.transform, new Vector3(0f, 0f, -1f), crate.OnCollisionEnter),
            (radio.transform, Vector3.up, radio.PlayFeedbackSound),
            (ambience, Vector3.down, () => AudioManager.Play(ambience, 1f))
        };
    }

    private sealed class WorldSounds : MonoBehaviour
    {
        public (Transform Emitter, Vector3 Direction, Action Play)[] Sounds = Array.Empty<(Transform, Vector3, Action)>();
        private int frame;

        private void Update()
        {
            var index = (frame - 60) / 10;
            var step = (frame++ - 60) % 10;
            if(index < 0 || index >= Sounds.Length) return;
            var (emitter, direction, play) = Sounds[index];
            if(step == 0)
            {
                Place(emitter, AudioManager.Instance.ListenerController.Listener.transform.TransformPoint(direction * 2f));
                play();
            }
            else if(step == 1)
            {
                Report(emitter);
                Place(emitter, Hidden);
            }
        }

        private static void Place(Transform emitter, Vector3 position) =>
            (emitter.parent != null && emitter.parent.name.EndsWith(" Kernal") ? emitter.parent : emitter).position = position;

        private static void Report(Transform emitter)
        {
            var played = FindObjectsOfType<AudioSourceController>()
                .Where(controller => controller.AudioSource.isPlaying && (controller.transform.position - emitter.position).magnitude < 0.01f)
                .Select(controller => controller.AudioSource).FirstOrDefault();
            var filter = played == null ? null : played.gameObject.GetComponents<MonoBehaviour>().FirstOrDefault(behaviour => behaviour.GetType().Name == "SteamAudioSourceFilter" && behaviour.enabled);
            var heard = filter?.GetType().GetProperty("Direction", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(filter);
            Console.WriteLine($"[GameHost] sound {emitter.name}: " + (played == null ? "not played" : heard != null ? $"spatialised from {heard}" : "left to the game"));
        }
    }
}
