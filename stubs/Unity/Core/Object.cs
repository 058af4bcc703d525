/*
 * Stand-in for UnityEngine.Object, Component, Behaviour, MonoBehaviour, ScriptableObject and
 * HideFlags. An object's identity (name, instance id, destroyed flag, owning GameObject, enabled
 * flag) lives in a shared core, so a wrapper made from a Pointer is the same object: == compares
 * cores and treats destroyed objects as null. Destroy defers to the end of the frame while the
 * loop runs; destroying a GameObject destroys its components and children.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public partial class Object : Il2CppObjectBase
    {
        internal sealed class ObjectCore
        {
            public Object primary;
            public string name = "";
            public int id;
            public bool destroyed;
            public bool enabled = true;
            public HideFlags hideFlags;
            public GameObject gameObject;
        }

        internal static readonly List<Object> live = new List<Object>();
        private static int nextId;
        internal ObjectCore core;

        public Object()
        {
            core = new ObjectCore { primary = this, id = --nextId };
            live.Add(this);
        }

        public Object(IntPtr pointer) : base(pointer)
        {
            if (!ReferenceEquals(Original, this) && Original is Object original)
            {
                core = original.core;
            }
            else
            {
                core = new ObjectCore { primary = this, id = --nextId };
                live.Add(this);
            }
        }

        public string name
        {
            get => core.gameObject != null ? core.gameObject.core.name : core.name;
            set
            {
                if (core.gameObject != null) core.gameObject.core.name = value;
                else core.name = value;
            }
        }

        public HideFlags hideFlags
        {
            get => core.hideFlags;
            set => core.hideFlags = value;
        }

        public int GetInstanceID() => core.id;

        public override string ToString() => $"{name} ({GetType().FullName})";

        public override bool Equals(object other) => other is Object o && o.core == core;

        public override int GetHashCode() => core.id;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.core.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            return aNull || bNull ? aNull && bNull : a.core == b.core;
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// <summary>
        /// When the loop is not inside a frame, a zero delay destroys the object at once in this
        /// stub. Unity always waits until after the current update loop before destroying.
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (t > 0f || EngineLoop.InFrame) EngineLoop.QueueDestroy(obj.core.primary, Time.time + t);
            else obj.core.primary.DestroyObject();
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// allowDestroyingAssets is ignored here. Unity refuses to destroy an asset unless it is
        /// true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsNull(obj)) obj.core.primary.DestroyObject();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.sceneValue = SceneManagement.SceneManager.dontDestroyOnLoadScene;
        }

        internal virtual void DestroyObject()
        {
            core.destroyed = true;
            live.Remove(this);
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object =>
            live.OfType<T>().Where(o => (o as GameObject ?? (o as Component)?.gameObject)?.activeInHierarchy ?? true).ToArray();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var source = original.core.primary;
            GameObject sourceObject = source as GameObject ?? (source as Component)?.gameObject;
            if (sourceObject == null)
            {
                var copy = source.CloneShallow();
                copy.name = source.name + "(Clone)";
                copy.CloneState(new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance));
                return (T)copy;
            }
            var map = sourceObject.CloneHierarchy(parent, worldPositionStays);
            return (T)map[source];
        }

        internal Object CloneShallow()
        {
            var copy = (Object)MemberwiseClone();
            copy.Register();
            copy.core = new ObjectCore { primary = copy, id = --nextId, name = core.name, hideFlags = core.hideFlags, enabled = core.enabled };
            live.Add(copy);
            return copy;
        }

        // Types keeping state in shared reference objects copy it here; map holds original -> clone.
        internal virtual void CloneState(Dictionary<Object, Object> map)
        {
        }

        internal void RemapReferences(Dictionary<Object, Object> map)
        {
            for (var type = GetType(); type != typeof(Object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(this);
                    object mapped = Remap(value, map);
                    if (!ReferenceEquals(mapped, value)) field.SetValue(this, mapped);
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o.core.primary, out var clone) ? clone : value;
                case Array array:
                    var arrayCopy = (Array)array.Clone();
                    if (!array.GetType().GetElementType().IsValueType)
                    {
                        for (int i = 0; i < arrayCopy.Length; i++) arrayCopy.SetValue(Remap(arrayCopy.GetValue(i), map), i);
                    }
                    return arrayCopy;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) listCopy.Add(Remap(item, map));
                    return listCopy;
                case IEnumerable items when value.GetType().IsGenericType && value.GetType().Name.StartsWith("Il2CppReferenceArray"):
                    var elementType = value.GetType().GetGenericArguments()[0];
                    var elements = items.Cast<object>().Select(item => Remap(item, map)).ToArray();
                    var typed = Array.CreateInstance(elementType, elements.Length);
                    Array.Copy(elements, typed, elements.Length);
                    return Activator.CreateInstance(value.GetType(), typed);
                default:
                    return value;
            }
        }
    }

    public partial class Component : Object
    {
        public Component()
        {
        }

        public Component(IntPtr pointer) : base(pointer)
        {
        }

        public GameObject gameObject => core.gameObject;

        public Transform transform => core.gameObject?.transform;

        public string tag
        {
            get => gameObject.tag;
            set => gameObject.tag = value;
        }

        public bool CompareTag(string tag) => gameObject.CompareTag(tag);

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => gameObject.GetComponent(type);

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);


        internal override void DestroyObject()
        {
            if (this is Transform && gameObject != null && !gameObject.core.destroyed)
            {
                Console.WriteLine("[Unity] Error: Destroying the transform component is not allowed.");
                return;
            }
            if (this is MonoBehaviour behaviour) EngineLoop.Destroyed(behaviour);
            gameObject?.components.Remove(this);
            base.DestroyObject();
        }
    }

    public partial class Behaviour : Component
    {
        public Behaviour()
        {
        }

        public Behaviour(IntPtr pointer) : base(pointer)
        {
        }

        public bool enabled
        {
            get => core.enabled;
            set
            {
                if (core.enabled == value) return;
                core.enabled = value;
                if (core.primary is MonoBehaviour behaviour) EngineLoop.Refresh(behaviour);
            }
        }

        public bool isActiveAndEnabled => core.enabled && !core.destroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, running;

        public MonoBehaviour()
        {
        }

        public MonoBehaviour(IntPtr pointer) : base(pointer)
        {
        }

        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine((MonoBehaviour)core.primary, routine);
    }

    public partial class ScriptableObject : Object
    {
        public ScriptableObject()
        {
        }

        public ScriptableObject(IntPtr pointer) : base(pointer)
        {
        }

        /// <summary>
        /// Only the constructor runs here, and it may be a non-public one. Unity's CreateInstance
        /// also calls Awake and OnEnable on the new instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed partial class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal float resumeAt;
        internal bool stopped;
    }

    public partial class YieldInstruction
    {
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }
}
