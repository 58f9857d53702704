// Stand-in for the Unity engine: Object (with Unity's destroyed-equals-null rule), GameObject, Component,
// Behaviour, MonoBehaviour, coroutine yield types and the script attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
    public class Object {
        static int nextId;
        readonly int id = System.Threading.Interlocked.Increment(ref nextId);
        string objectName = "";
        internal bool destroyed;

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => objectName;
        internal virtual void SetName(string value) => objectName = value;

        static bool IsNull(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Clone(original, position, rotation);
        public static Object Instantiate(Object original) => Cloner.Clone(original, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) =>
            Cloner.Clone(original, position, rotation);

        // Inside a frame the object goes at the end of it, as in Unity; outside a frame at once.
        public static void Destroy(Object obj) => EngineHost.Destroy(obj);

        public static void DontDestroyOnLoad(Object target) {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            if (go.transform.parent != null) {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            go.keepOnLoad = true;
        }

        // Objects on active game objects of the loaded scenes.
        public static T[] FindObjectsOfType<T>() where T : Object {
            var found = new List<T>();
            foreach (var go in EngineHost.SceneObjects()) {
                if (!go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go.components) if (c is T t) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        internal bool asset, keepOnLoad, active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            EngineHost.objects.Add(this);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        /// <summary>
        /// Any string can be set as a tag in this stub, but Unity throws when the tag is not
        /// defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        // A prefab made by the host side, and everything under it, is an asset: never woken, updated or found.
        internal bool InScene => !transform.root.gameObject.asset;

        public void SetActive(bool value) {
            if (active == value) return;
            active = value;
            EngineHost.HierarchyChanged(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType) {
            if (componentType == typeof(Transform) || !typeof(Component).IsAssignableFrom(componentType)) {
                Debug.LogError($"AddComponent cannot add {componentType.Name} to {name}");
                return null;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (InScene && activeInHierarchy) EngineHost.Wake(c);
            return c;
        }
        internal void Attach(Component c) { c.go = this; components.Add(c); }

        public T GetComponent<T>() {
            foreach (var c in components) if (c is T t) return t;
            return default;
        }
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() {
            if (!activeInHierarchy) return default;
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var child in transform.children) {
                var found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type) {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube();
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            go.AddComponent<BoxCollider>();
            return go;
        }

        /// <summary>
        /// An undefined tag just gives an empty array here, but Unity throws for a tag that is not
        /// in the project's tag list.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            EngineHost.SceneObjects().Where(go => go.activeInHierarchy && go.tag == tag).ToArray();
    }

    public class Component : Object {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public string tag { get => go.tag; set => go.tag = value; }
        internal override string GetName() => go != null ? go.name : base.GetName();
        internal override void SetName(string value) { if (go != null) go.name = value; else base.SetName(value); }

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
    }

    public class Behaviour : Component {
        [SerializeField] bool m_Enabled = true;
        /// <summary>
        /// Setting enabled here only stores the flag, but Unity also calls OnEnable or OnDisable
        /// when the behaviour's game object is active in the hierarchy.
        /// </summary>
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
    }

    // Messages (Awake, Start, Update, OnDestroy) are found by name, any access, as Unity does.
    public class MonoBehaviour : Behaviour {
        internal bool awoken, started;
        public Coroutine StartCoroutine(IEnumerator routine) => EngineHost.StartCoroutine(this, routine);
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    // A running coroutine: a stack of iterators, the top one runs; a yielded IEnumerator is pushed.
    public sealed class Coroutine : YieldInstruction {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal int waitFrame;
        internal double resumeTime;
        internal Coroutine waitingFor;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
    }

    /// <summary>
    /// Only Cube is defined in this stub; Unity's PrimitiveType also has Sphere, Capsule, Cylinder,
    /// Plane and Quad.
    /// </summary>
    public enum PrimitiveType { Cube = 3 }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute {
        public readonly string header;
        public HeaderAttribute(string header) { this.header = header; }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class SpaceAttribute : Attribute {
        public readonly float height;
        public SpaceAttribute() : this(8) { }
        public SpaceAttribute(float height) { this.height = height; }
    }
}
