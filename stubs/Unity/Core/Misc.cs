/*
 * Stand-in for UnityEngine.Events (UnityEvent with listeners; UnityAction converts from
 * System.Action as the interop's delegates do), LayerMask, ParticleSystem (emitted particle
 * count only) and its renderer, LODGroup/LOD and AssetBundle (a bundle for any existing file;
 * LoadAsset makes a new asset of the asked type with that name) and Cursor (state only).
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Events
{
    public sealed partial class UnityAction
    {
        private readonly Action action;

        public UnityAction(Action action)
        {
            this.action = action;
        }

        public void Invoke() => action();

        public static implicit operator UnityAction(Action action) => action == null ? null : new UnityAction(action);
    }

    public sealed partial class UnityAction<T0>
    {
        private readonly Action<T0> action;

        public UnityAction(Action<T0> action)
        {
            this.action = action;
        }

        public void Invoke(T0 arg0) => action(arg0);

        public static implicit operator UnityAction<T0>(Action<T0> action) => action == null ? null : new UnityAction<T0>(action);
    }

    public partial class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void Invoke()
        {
            foreach (var listener in listeners.ToArray()) listener.Invoke();
        }
    }

    public partial class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (var listener in listeners.ToArray()) listener.Invoke(arg0);
        }
    }
}

namespace UnityEngine
{
    public enum CursorLockMode
    {
        None,
        Locked
    }

    public static partial class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public partial struct LayerMask
    {
        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;

        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };
    }

    public partial class ParticleSystem : Component
    {
        public bool useAutoRandomSeed { get; set; } = true;
        public uint randomSeed { get; set; }
        public int particleCount { get; private set; }

        public void Emit(int count) => particleCount += count;

        /// <summary>
        /// The time and fixed-step arguments are ignored, and only restart has an effect, by
        /// clearing the count; Unity advances the simulation by t seconds.
        /// </summary>
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            if (restart) particleCount = 0;
        }

        public void Pause(bool withChildren)
        {
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
        }
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting
    }

    public enum ParticleSystemRenderMode
    {
        Billboard,
        Stretch,
        HorizontalBillboard,
        VerticalBillboard,
        Mesh,
        None
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    public enum LODFadeMode
    {
        None
    }

    public partial struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public partial class LODGroup : Component
    {
        private LOD[] lods = new LOD[0];

        public LODFadeMode fadeMode { get; set; }
        public bool animateCrossFading { get; set; }

        public LOD[] GetLODs() => (LOD[])lods.Clone();

        public void SetLODs(LOD[] lods) => this.lods = (LOD[])lods.Clone();
    }

    public sealed partial class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle();
            bundle.name = Path.GetFileName(path);
            return bundle;
        }

        /// <summary>
        /// Makes a fresh asset named after the request without reading the bundle, so a name the
        /// bundle lacks still gives an object; Unity returns null then.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            var asset = typeof(T) == typeof(Shader) ? new Shader(name) : (Object)Activator.CreateInstance(typeof(T), true);
            asset.name = name;
            return (T)asset;
        }

        public void Unload(bool unloadAllLoadedObjects) => DestroyObject();
    }
}
