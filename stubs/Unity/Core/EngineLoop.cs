/*
 * The engine loop driver GameHost calls in place of Unity's player loop, plus the stand-ins for
 * UnityEngine.Time and SceneManagement it keeps. Step(deltaTime) runs one frame: Start for
 * new behaviours, FixedUpdate at Time.fixedDeltaTime steps, Update, coroutines, LateUpdate, the
 * deferred Destroys, BeforeRender, the camera render events (enabled cameras on active objects,
 * by depth) and the audio filters (OnAudioFilterRead on behaviours beside a playing AudioSource,
 * 1024 frames x 2 channels). Behaviour methods are found by name (any visibility, on the type or
 * its bases); their exceptions print as "[Unity] Exception in X.Update: ..." and the loop goes on.
 * Quit runs OnApplicationQuit and then destroys every object, as a quitting player does.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> tracked = new HashSet<MonoBehaviour>(ReferenceEqualityComparer.Instance);
        private static readonly List<(Object target, float at)> pendingDestroys = new List<(Object, float)>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        private static float fixedAccumulator;

        public static event Action BeforeRender;

        public static int Frame { get; private set; }

        internal static bool InFrame { get; private set; }

        public static void Step(float deltaTime)
        {
            InFrame = true;
            Frame++;
            Time.Advance(deltaTime);
            RunStarts();
            fixedAccumulator = Math.Min(fixedAccumulator + deltaTime * Time.timeScale, 0.3333f);
            while (fixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                CallAll("FixedUpdate");
            }
            RunStarts();
            CallAll("Update");
            RunCoroutines();
            CallAll("LateUpdate");
            FlushDestroys();
            BeforeRender?.Invoke();
            RenderCameras();
            FeedAudioFilters();
            FlushDestroys();
            InFrame = false;
        }

        // As Unity quits: OnApplicationQuit on every awoken behaviour, then every object is destroyed.
        public static void Quit()
        {
            foreach (var behaviour in behaviours.ToArray())
            {
                if (behaviour.awoken && !behaviour.core.destroyed) Call(behaviour, "OnApplicationQuit");
            }
            foreach (var go in Object.live.OfType<GameObject>().Where(g => g.transform.parent == null).ToArray())
            {
                if (!go.core.destroyed) go.DestroyObject();
            }
        }

        internal static void Added(MonoBehaviour behaviour)
        {
            if (!tracked.Add(behaviour)) return;
            behaviours.Add(behaviour);
            Refresh(behaviour);
        }

        internal static void RefreshHierarchy(GameObject gameObject)
        {
            foreach (var behaviour in gameObject.GetComponentsInChildren<MonoBehaviour>(true)) Refresh(behaviour);
        }

        internal static void Refresh(MonoBehaviour behaviour)
        {
            if (!tracked.Contains(behaviour) || behaviour.core.destroyed) return;
            bool active = behaviour.gameObject.activeInHierarchy;
            if (active && !behaviour.awoken)
            {
                behaviour.awoken = true;
                Call(behaviour, "Awake");
                active = !behaviour.core.destroyed && behaviour.gameObject.activeInHierarchy;
            }
            bool run = active && behaviour.core.enabled;
            if (run && !behaviour.running)
            {
                behaviour.running = true;
                Call(behaviour, "OnEnable");
            }
            else if (!run && behaviour.running)
            {
                behaviour.running = false;
                Call(behaviour, "OnDisable");
            }
        }

        internal static void Destroyed(MonoBehaviour behaviour)
        {
            if (!tracked.Remove(behaviour)) return;
            if (behaviour.running)
            {
                behaviour.running = false;
                Call(behaviour, "OnDisable");
            }
            if (behaviour.awoken) Call(behaviour, "OnDestroy");
            behaviours.Remove(behaviour);
            StopAllCoroutines(behaviour);
        }

        internal static void QueueDestroy(Object target, float at) => pendingDestroys.Add((target, at));

        private static void FlushDestroys()
        {
            var due = pendingDestroys.Where(p => p.at <= Time.time).ToList();
            pendingDestroys.RemoveAll(p => p.at <= Time.time);
            foreach (var (target, _) in due)
            {
                if (!target.core.destroyed) target.DestroyObject();
            }
        }

        private static void RunStarts()
        {
            foreach (var behaviour in behaviours.ToArray())
            {
                if (behaviour.running && !behaviour.started && !behaviour.core.destroyed)
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }
            }
        }

        private static void CallAll(string name)
        {
            foreach (var behaviour in behaviours.ToArray())
            {
                if ((behaviour.running && behaviour.started && !behaviour.core.destroyed)) Call(behaviour, name);
            }
        }

        private static MethodInfo Find(Type type, string name, Type[] parameters)
        {
            lock (methods)
            {
                if (methods.TryGetValue((type, name), out var cached)) return cached;
                MethodInfo found = null;
                for (var t = type; t != null && found == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, parameters, null);
                }
                methods[(type, name)] = found;
                return found;
            }
        }

        private static void Call(MonoBehaviour behaviour, string name, params object[] arguments)
        {
            var method = Find(behaviour.GetType(), name, arguments.Length == 0 ? Type.EmptyTypes : arguments.Select(a => a.GetType()).ToArray());
            if (method == null) return;
            try
            {
                method.Invoke(behaviour, arguments);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine($"[Unity] Exception in {behaviour.GetType().Name}.{name}: {e.InnerException}");
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = owner, routine = routine };
            coroutines.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var coroutine in coroutines.Where(c => ReferenceEquals(c.owner, owner))) coroutine.stopped = true;
        }

        private static void RunCoroutines()
        {
            foreach (var coroutine in coroutines.ToArray())
            {
                // Coroutines of a behaviour that is not running are paused here and resume when it
                // runs again; in Unity, disabling a behaviour leaves its coroutines running, and
                // deactivating its GameObject stops them for good.
                if (!coroutine.stopped && coroutine.owner.running && Time.time >= coroutine.resumeAt) Advance(coroutine);
            }
            coroutines.RemoveAll(c => c.stopped || c.owner.core.destroyed);
        }

        private static void Advance(Coroutine coroutine)
        {
            try
            {
                if (!coroutine.routine.MoveNext())
                {
                    coroutine.stopped = true;
                    return;
                }
            }
            catch (Exception e)
            {
                coroutine.stopped = true;
                Console.WriteLine($"[Unity] Exception in {coroutine.owner.GetType().Name} coroutine: {e}");
                return;
            }
            // Only WaitForSeconds delays a coroutine here; any other yielded value, including a
            // nested IEnumerator, a Coroutine or WaitForEndOfFrame, lets it resume next frame,
            // whereas Unity runs a nested routine to its end first and waits for the end of the
            // frame.
            coroutine.resumeAt = coroutine.routine.Current is WaitForSeconds wait ? Time.time + wait.seconds : 0f;
        }

        private static void RenderCameras()
        {
            var context = new ScriptableRenderContext();
            foreach (var camera in Camera.allCameras.OrderBy(c => c.depth).ToArray())
            {
                if (!camera.isActiveAndEnabled) continue;
                camera.RaiseRender(context);
            }
        }

        private static void FeedAudioFilters()
        {
            AudioSettings.dspTime += Time.unscaledDeltaTime;
            var filterArguments = new[] { typeof(Il2CppStructArray<float>), typeof(int) };
            // Filters are fed on the calling thread once per frame, and only beside an
            // AudioSource; Unity calls OnAudioFilterRead on the audio thread, including for a
            // filter beside the AudioListener.
            foreach (var source in Object.live.OfType<AudioSource>().ToArray())
            {
                if (source.core.destroyed || !source.isActiveAndEnabled) continue;
                source.Advance(Time.unscaledDeltaTime);
                if (!source.isPlaying) continue;
                Il2CppStructArray<float> data = null;
                foreach (var behaviour in source.gameObject.components.OfType<MonoBehaviour>().ToArray())
                {
                    if (!behaviour.running || Find(behaviour.GetType(), "OnAudioFilterRead", filterArguments) == null) continue;
                    data ??= new(source.ReadFrames(1024, 2));
                    Call(behaviour, "OnAudioFilterRead", data, 2);
                }
            }
        }
    }

    public static partial class Time
    {
        /// <summary>
        /// The clock starts when Time is first touched, so realtimeSinceStartup counts from then
        /// rather than from application start as in Unity.
        /// </summary>
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => EngineLoop.Frame;
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;

        internal static void Advance(float delta)
        {
            unscaledDeltaTime = delta;
            unscaledTime += delta;
            time += delta * timeScale;
        }
    }

}

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        internal Scene(string name)
        {
            this.name = name;
        }

        public string name { get; }

        public bool IsValid() => name != null;
    }

    public static partial class SceneManager
    {
        internal static readonly Scene dontDestroyOnLoadScene = new Scene("DontDestroyOnLoad");
        internal static Scene activeScene = new Scene("MainMenu");

        // Unloads the objects of the current scene (all but DontDestroyOnLoad ones); GameHost then
        // builds the scene's objects, which go to it.
        public static void LoadScene(string sceneName)
        {
            // Unloading and the scene switch happen at once, with objects destroyed immediately;
            // in Unity, LoadScene completes the load in the next frame.
            foreach (var go in Object.live.OfType<GameObject>().Where(g => g.transform.parent == null && g.sceneValue.name != dontDestroyOnLoadScene.name).ToArray())
            {
                if (!go.core.destroyed) go.DestroyObject();
            }
            activeScene = new Scene(sceneName);
        }
    }
}
