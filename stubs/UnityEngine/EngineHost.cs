// Stand-in for the Unity engine: its host side. The frame loop (Awake, Start, Update, coroutines, deferred
// Destroy and scene loads), prefab and scene registration, input from the host, and the renderer stand-in that
// prints what the screen shows. This class is the only API here that Unity itself does not have.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

namespace UnityEngine {
    public static class EngineHost {
        public static event Action FrameStarting; // after input and time are updated, before Start/Update
        public static event Action FrameEnded;    // after Update and coroutines, before destroys and scene loads

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        static readonly Dictionary<int, (string name, Action build)> scenes = new Dictionary<int, (string, Action)>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> pendingDestroys = new List<Object>();
        static readonly List<(string name, int index, LoadSceneMode mode)> pendingLoads = new List<(string, int, LoadSceneMode)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static bool inStep;

        public static IReadOnlyDictionary<string, GameObject> Prefabs => prefabs;
        public static string ResourcesFolder { get; set; } = Path.Combine(AppContext.BaseDirectory, "Resources");

        /// <summary>
        /// Unity takes isBatchMode from the process's own command line, but here it comes only from
        /// the args passed to this method.
        /// </summary>
        public static void Init(string[] args) =>
            Application.isBatchMode = args != null && args.Contains("-batchmode", StringComparer.OrdinalIgnoreCase);

        // ---- Frame loop ----

        public static void Step(float deltaTime) {
            inStep = true;
            try {
                Time.frameCount++;
                Time.deltaTime = deltaTime;
                Time.now += deltaTime;
                Input.BeginFrame();
                Raise(FrameStarting);
                // Unity leaves the order of Start calls open: here the newest objects, and children before their
                // parents, start first, so that a parent's Start finds its children started.
                foreach (var mb in Behaviours().Reverse())
                    if (!mb.started && mb.awoken && Live(mb)) {
                        mb.started = true;
                        if (Call(mb, "Start") is IEnumerator routine) StartCoroutine(mb, routine);
                    }
                // This loop sends only Start and Update, whereas Unity also sends FixedUpdate and
                // LateUpdate every frame.
                foreach (var mb in Behaviours())
                    if (mb.started && Live(mb)) Call(mb, "Update");
                StopOrphanCoroutines();
                foreach (var c in coroutines.ToArray())
                    if (!c.done && Time.frameCount > c.waitFrame && Time.now + 1e-6 >= c.resumeTime && (c.waitingFor == null || c.waitingFor.done))
                        Advance(c);
                coroutines.RemoveAll(c => c.done);
                Raise(FrameEnded);
                while (pendingDestroys.Count > 0 || pendingLoads.Count > 0) {
                    while (pendingDestroys.Count > 0) {
                        var batch = pendingDestroys.ToArray();
                        pendingDestroys.Clear();
                        foreach (var o in batch) DestroyNow(o);
                    }
                    if (pendingLoads.Count > 0) {
                        var load = pendingLoads[0];
                        pendingLoads.RemoveAt(0);
                        LoadNow(load.name, load.index, load.mode);
                    }
                }
            } finally {
                inStep = false;
            }
        }

        // Real time: each frame takes at least frameSeconds; deltaTime is the measured frame time (at most 1/3 s).
        public static void Run(float frameSeconds, Action beforeFrame) {
            var clock = Stopwatch.StartNew();
            float dt = frameSeconds;
            while (!Application.quitRequested) {
                double start = clock.Elapsed.TotalSeconds;
                try { beforeFrame?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
                if (Application.quitRequested) break;
                Step(dt);
                double spent = clock.Elapsed.TotalSeconds - start;
                if (spent < frameSeconds) Thread.Sleep(TimeSpan.FromSeconds(frameSeconds - spent));
                dt = (float)Math.Min(clock.Elapsed.TotalSeconds - start, 1.0 / 3);
            }
        }

        static bool Live(MonoBehaviour mb) => !mb.destroyed && mb.enabled && mb.gameObject.activeInHierarchy;

        static MonoBehaviour[] Behaviours() =>
            SceneObjects().SelectMany(go => go.components.OfType<MonoBehaviour>()).ToArray();

        static void Raise(Action handlers) {
            if (handlers == null) return;
            foreach (Action h in handlers.GetInvocationList())
                try { h(); } catch (Exception e) { Debug.LogException(e); }
        }

        // Calls a message method (any access, inherited); an exception is logged and the loop goes on.
        internal static object Call(MonoBehaviour mb, string message) {
            MethodInfo method;
            lock (messages) {
                var key = (mb.GetType(), message);
                if (!messages.TryGetValue(key, out method)) {
                    for (var t = mb.GetType(); t != null && t != typeof(MonoBehaviour) && method == null; t = t.BaseType)
                        method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    messages[key] = method;
                }
            }
            if (method == null) return null;
            try {
                return method.Invoke(mb, null);
            } catch (TargetInvocationException e) {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        internal static void Wake(Component c) {
            if (c is MonoBehaviour mb && !mb.awoken && !mb.destroyed) {
                mb.awoken = true;
                // Only Awake is sent here, whereas Unity follows Awake with OnEnable for an
                // enabled behaviour.
                Call(mb, "Awake");
            }
        }

        internal static void WakeTree(GameObject go) {
            foreach (var c in go.components.ToArray()) Wake(c);
            foreach (var child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) WakeTree(child.gameObject);
        }

        // After SetActive or SetParent: newly active objects wake, coroutines of inactive ones stop.
        internal static void HierarchyChanged(GameObject go) {
            if (!go.InScene) return;
            if (go.activeInHierarchy) WakeTree(go);
            else StopOrphanCoroutines();
        }

        internal static IEnumerable<GameObject> SceneObjects() => objects.Where(go => go.InScene).ToArray();

        // Roots in creation order, each followed by its children, depth first.
        static IEnumerable<GameObject> HierarchyOrder() {
            var list = new List<GameObject>();
            void Add(GameObject go) { list.Add(go); foreach (var child in go.transform.children) Add(child.gameObject); }
            foreach (var go in SceneObjects()) if (go.transform.parent == null) Add(go);
            return list;
        }

        // ---- Coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine) {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.gameObject.activeInHierarchy) {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            var c = new Coroutine(owner, routine);
            coroutines.Add(c);
            Advance(c);
            return c;
        }

        // Runs the coroutine up to its next wait: a yielded IEnumerator runs nested, at once, to its end first.
        static void Advance(Coroutine c) {
            c.waitingFor = null;
            while (c.stack.Count > 0) {
                var top = c.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); } catch (Exception e) { Debug.LogException(e); break; }
                if (!moved) { c.stack.Pop(); continue; }
                c.waitFrame = Time.frameCount;
                c.resumeTime = 0;
                switch (top.Current) {
                    case IEnumerator nested: c.stack.Push(nested); continue;
                    case WaitForSeconds w: c.resumeTime = Time.now + w.seconds; return;
                    case Coroutine other: c.waitingFor = other; return;
                    default: return; // null or anything else: the next frame
                }
            }
            c.done = true;
        }

        static void StopOrphanCoroutines() {
            foreach (var c in coroutines)
                if (c.owner.destroyed || c.owner.gameObject == null || !c.owner.gameObject.activeInHierarchy) c.done = true;
        }

        // ---- Destroy and scenes ----

        internal static void Destroy(Object obj) {
            if (obj is null || obj.destroyed) return;
            if ((obj as GameObject ?? (obj as Component)?.gameObject)?.InScene == false) {
                Debug.LogError("Destroying assets is not permitted to avoid data loss.");
                return;
            }
            // Outside Step the object goes at once, as with DestroyImmediate, whereas Unity's
            // Destroy always waits until after the current frame's update loop.
            if (inStep) { if (!pendingDestroys.Contains(obj)) pendingDestroys.Add(obj); }
            else DestroyNow(obj);
        }

        static void DestroyNow(Object obj) {
            if (obj is null || obj.destroyed) return;
            switch (obj) {
                case GameObject go:
                    DestroyTree(go);
                    go.transform.Detach();
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    // Only OnDestroy is sent here, whereas Unity first sends OnDisable to an
                    // enabled behaviour that is being destroyed; DestroyTree below does the same
                    // for whole objects.
                    if (c is MonoBehaviour mb && mb.awoken) Call(mb, "OnDestroy");
                    c.gameObject.components.RemoveAll(x => ReferenceEquals(x, c));
                    c.destroyed = true;
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        // OnDestroy on each woken behaviour, the object first and then its children.
        static void DestroyTree(GameObject go) {
            foreach (var c in go.components.ToArray())
                if (c is MonoBehaviour mb && mb.awoken && !mb.destroyed) Call(mb, "OnDestroy");
            foreach (var child in go.transform.children.ToArray()) DestroyTree(child.gameObject);
            objects.RemoveAll(o => ReferenceEquals(o, go));
            foreach (var c in go.components) c.destroyed = true;
            go.destroyed = true;
        }

        internal static void QueueLoad(string name, int index, LoadSceneMode mode) => pendingLoads.Add((name, index, mode));

        static void LoadNow(string name, int index, LoadSceneMode mode) {
            var found = scenes.Where(s => name == null ? s.Key == index : s.Value.name == name).Select(s => s.Value.build).FirstOrDefault();
            if (found == null) {
                Debug.LogError($"Scene '{name ?? index.ToString()}' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            if (mode == LoadSceneMode.Single)
                foreach (var go in SceneObjects().Where(o => o.transform.parent == null && !o.keepOnLoad).ToList()) DestroyNow(go);
            try { found(); } catch (Exception e) { Debug.LogException(e); }
        }

        // ---- Assets ----

        // An asset object: not in any scene, never woken, started or updated, not found by Find*.
        public static GameObject CreatePrefab(string name) => new GameObject(name) { asset = true };
        public static void RegisterPrefab(string path, GameObject prefab) => prefabs[path] = prefab;
        public static void RegisterScene(int buildIndex, string name, Action build) => scenes[buildIndex] = (name, build);

        // ---- Input ----

        public static void SetMousePosition(float x, float y) => Input.hostMouse = new Vector3(x, y, 0);
        public static void SetMouseButton(int button, bool down) => Input.hostButtons[Input.Check(button)] = down;
        public static void SetKey(KeyCode key, bool down) { if (down) Input.hostKeys.Add(key); else Input.hostKeys.Remove(key); }
        public static void Scroll(float delta) => Input.hostScroll += delta;

        // Presses the active, enabled, interactable Button on an active object of that name.
        public static bool ClickButton(string name) {
            foreach (var go in HierarchyOrder())
                if (go.name == name && go.activeInHierarchy)
                    foreach (var b in go.components.OfType<Button>())
                        if (b.enabled && b.interactable) {
                            try { b.onClick.Invoke(); } catch (Exception e) { Debug.LogException(e); }
                            return true;
                        }
            return false;
        }

        // ---- Renderer stand-in ----

        public static List<string> Screen() {
            var lines = new List<string>();
            var shown = HierarchyOrder().Where(go => go.activeInHierarchy).ToList();
            foreach (var go in shown)
                foreach (var c in go.components) {
                    if (c is Behaviour b && !b.enabled) continue;
                    if (c is Text t) lines.Add($"ui {go.name} text \"{Quote(t.text)}\" {ColorText(t.color)}");
                    else if (c is TextMeshProUGUI tmp) lines.Add($"ui {go.name} text \"{Quote(tmp.text)}\" {ColorText(tmp.color)}");
                    else if (c is Image i) lines.Add($"ui {go.name} image {(i.sprite != null ? i.sprite.name : "none")} {ColorText(i.color)}");
                    else if (c is Button btn && btn.interactable) lines.Add($"ui {go.name} button");
                }
            foreach (var cam in shown.SelectMany(go => go.components.OfType<Camera>()).Where(cam => cam.enabled)) {
                lines.Add(cam.orthographic ? $"camera {cam.name} size {Num(cam.orthographicSize)}" : $"camera {cam.name} fov {Num(cam.fieldOfView)}");
                foreach (var go in shown) {
                    var renderers = go.components.OfType<Renderer>().Where(r => r.enabled).ToList();
                    bool collider = go.components.OfType<Collider>().Any(col => col.enabled);
                    var text = go.components.OfType<TextMeshPro>().FirstOrDefault(tm => tm.enabled);
                    if (renderers.Count == 0 && !collider && text == null) continue;
                    var p = cam.WorldToScreenPoint(go.transform.position);
                    int x = (int)Math.Round(p.x), y = (int)Math.Round(p.y);
                    if (x < 0 || x >= cam.pixelWidth || y < 0 || y >= cam.pixelHeight || p.z < cam.nearClipPlane || p.z > cam.farClipPlane) continue;
                    var materials = renderers.SelectMany(r => r.sharedMaterials).Where(m => m != null).Select(m => m.name).ToList();
                    var line = $"obj {go.name} [{go.tag}] at {x} {y} {(materials.Count > 0 ? string.Join(",", materials) : "none")}";
                    if (text != null) line += $" \"{Quote(text.text)}\" {ColorText(text.color)}";
                    lines.Add(line);
                }
            }
            return lines;
        }

        static readonly (string name, Color color)[] namedColors = {
            ("white", Color.white), ("black", Color.black), ("red", Color.red), ("green", Color.green), ("blue", Color.blue),
            ("yellow", Color.yellow), ("cyan", Color.cyan), ("magenta", Color.magenta), ("gray", Color.gray), ("clear", Color.clear),
        };

        static string ColorText(Color c) {
            foreach (var (name, color) in namedColors) if (color == c) return name;
            return string.Format(CultureInfo.InvariantCulture, "rgba({0:F2},{1:F2},{2:F2},{3:F2})", c.r, c.g, c.b, c.a);
        }

        static string Num(float f) => f.ToString("0.##", CultureInfo.InvariantCulture);
        static string Quote(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n");

        // ---- Tests ----

        // Destroys every object (kept and prefab ones too) and clears prefabs, scenes, input, time and quit.
        public static void Reset() {
            foreach (var go in objects.Where(o => o.transform.parent == null).ToList()) DestroyNow(go);
            foreach (var go in objects.ToList()) DestroyNow(go);
            objects.Clear();
            prefabs.Clear();
            scenes.Clear();
            coroutines.Clear();
            pendingDestroys.Clear();
            pendingLoads.Clear();
            Resources.Clear();
            Input.Clear();
            Time.now = 0;
            Time.deltaTime = 0;
            Time.frameCount = 0;
            Application.quitRequested = false;
            inStep = false;
        }
    }
}
