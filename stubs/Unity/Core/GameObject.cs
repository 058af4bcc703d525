/*
 * Stand-in for UnityEngine.GameObject: components (the Transform first), active state through the
 * hierarchy (raising Awake/OnEnable/OnDisable through the EngineLoop), layer, tag, scene, Find,
 * CreatePrimitive, and the hierarchy copy behind Object.Instantiate (references inside the copied
 * hierarchy are remapped to the copies, as Unity does).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
        Plane,
        Quad
    }

    public partial class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        internal Scene sceneValue = SceneManager.activeScene;
        private bool activeSelfValue = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            core.name = name;
            Attach(new Transform());
        }

        public GameObject(string name, params Il2CppSystem.Type[] components) : this(name)
        {
            foreach (var type in components) AddComponent(type.ManagedType);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform { get; private set; }

        public GameObject gameObject => this;

        /// <summary>
        /// Any int is accepted here; Unity allows only layers 0 to 31 and reports an error for
        /// other values.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted here; Unity throws when a tag that is not defined in the tag
        /// manager is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool CompareTag(string tag) => this.tag == tag;

        public Scene scene => transform.root.gameObject.sceneValue;

        public bool activeSelf => activeSelfValue;

        public bool activeInHierarchy => activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            activeSelfValue = value;
            EngineLoop.RefreshHierarchy(this);
        }

        public static GameObject Find(string name)
        {
            if (name.Contains('/'))
            {
                string path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string rootName = slash < 0 ? path : path.Substring(0, slash);
                foreach (var root in live.OfType<GameObject>().Where(g => g.activeInHierarchy && g.transform.parent == null && g.name == rootName))
                {
                    var found = slash < 0 ? root.transform : root.transform.Find(path.Substring(slash + 1));
                    if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
                }
                return null;
            }
            return live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var size = type == PrimitiveType.Plane ? new Vector3(10f, 0f, 10f) : type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f)
                : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f) : Vector3.one;
            // The primitive's mesh carries only a name and bounds, with no vertices or triangles,
            // unlike the full meshes Unity gives its built-in primitives.
            var mesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder) go.AddComponent<CapsuleCollider>();
            else if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Il2CppSystem.Type componentType) => AddComponent(componentType.ManagedType);

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(transform)) return transform;
                var replacement = (Transform)Create(componentType);
                replacement.AdoptHierarchy(transform);
                var old = transform;
                components.Remove(old);
                old.core.destroyed = true;
                live.Remove(old);
                Attach(replacement);
                return replacement;
            }
            var component = (Component)Create(componentType);
            Attach(component);
            // A TextMesh requires a MeshRenderer, which Unity adds with it.
            if (component is TextMesh && GetComponent<MeshRenderer>() == null) AddComponent<MeshRenderer>();
            if (component is MonoBehaviour behaviour) EngineLoop.Added(behaviour);
            return component;
        }

        private static object Create(Type type)
        {
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (ctor != null) return ctor.Invoke(null);
            ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IntPtr) }, null);
            if (ctor != null) return ctor.Invoke(new object[] { IntPtr.Zero });
            throw new MissingMethodException($"{type.FullName} has no parameterless or IntPtr constructor");
        }

        private void Attach(Component component)
        {
            component.core.gameObject = this;
            if (component is Transform t)
            {
                transform = t;
                components.Insert(0, t);
            }
            else
            {
                components.Add(component);
            }
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            CollectChildren(this, includeInactive, found);
            return found.ToArray();
        }

        private static void CollectChildren<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (var child in go.transform.Children) CollectChildren(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    var found = t.gameObject.GetComponent<T>();
                    if (found != null) return found;
                }
            }
            return default;
        }

        internal override void DestroyObject()
        {
            foreach (var child in transform.Children.ToArray()) child.gameObject.DestroyObject();
            foreach (var behaviour in components.OfType<MonoBehaviour>().ToArray()) EngineLoop.Destroyed(behaviour);
            foreach (var component in components.ToArray())
            {
                component.core.destroyed = true;
                live.Remove(component);
            }
            transform.Detach();
            base.DestroyObject();
        }

        // Copies this hierarchy under parent; returns original -> copy for the objects and components.
        internal Dictionary<Object, Object> CloneHierarchy(Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var copy = CloneTree(map);
            copy.name = name + "(Clone)";
            copy.sceneValue = SceneManager.activeScene;
            foreach (var clone in map.Values.ToArray()) clone.CloneState(map);
            foreach (var clone in map.Values) clone.RemapReferences(map);
            if (parent != null) copy.transform.SetParent(parent, worldPositionStays);
            foreach (var go in map.Values.OfType<GameObject>().ToArray())
            {
                foreach (var behaviour in go.components.OfType<MonoBehaviour>().ToArray()) EngineLoop.Added(behaviour);
            }
            return map;
        }

        private GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = (GameObject)CloneShallow();
            map[this] = copy;
            copy.components = new List<Component>();
            copy.transform = null;
            foreach (var component in components)
            {
                var componentCopy = (Component)component.CloneShallow();
                map[component] = componentCopy;
                if (componentCopy is MonoBehaviour behaviour) behaviour.awoken = behaviour.started = behaviour.running = false;
                copy.Attach(componentCopy);
            }
            copy.transform.NewHierarchy(transform);
            foreach (var child in transform.Children)
            {
                var childCopy = child.gameObject.CloneTree(map);
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }
    }
}
