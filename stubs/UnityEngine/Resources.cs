// Stand-in for the Unity engine: Resources.Load (prefabs registered by the host side, art files read from the
// Resources folder) and SceneManager (scenes built by code that the host side registers).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine {
    public static class Resources {
        static readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();

        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        // A prefab registered at path (or its component of that type); else a file at path with any extension
        // gives a Material or Sprite named after it; else null.
        public static Object Load(string path, Type systemTypeInstance) {
            if (EngineHost.prefabs.TryGetValue(path, out var prefab)) {
                if (systemTypeInstance.IsAssignableFrom(typeof(GameObject))) return prefab;
                if (typeof(Component).IsAssignableFrom(systemTypeInstance)) {
                    var c = prefab.GetComponent(systemTypeInstance);
                    if (c != null) return c;
                }
            }
            var file = FindFile(path);
            if (file == null) return null;
            var ext = Path.GetExtension(file).ToLowerInvariant();
            Type kind = systemTypeInstance == typeof(Material) || systemTypeInstance == typeof(Object) && ext == ".mat" ? typeof(Material)
                : systemTypeInstance == typeof(Sprite) || systemTypeInstance == typeof(Object) && (ext == ".png" || ext == ".jpg") ? typeof(Sprite)
                : null;
            if (kind == null) return null;
            // The same asset object on each load, as in Unity.
            if (!loaded.TryGetValue((file, kind), out var asset) || asset == null) {
                var name = Path.GetFileNameWithoutExtension(file);
                asset = kind == typeof(Material) ? new Material(name) : (Object)new Sprite(name);
                loaded[(file, kind)] = asset;
            }
            return asset;
        }

        static string FindFile(string path) {
            var full = Path.Combine(EngineHost.ResourcesFolder, path.Replace('/', Path.DirectorySeparatorChar));
            var dir = Path.GetDirectoryName(full);
            var stem = Path.GetFileName(full);
            if (!Directory.Exists(dir)) return null;
            return Directory.EnumerateFiles(dir)
                .Where(f => !f.EndsWith(".meta") && string.Equals(Path.GetFileNameWithoutExtension(f), stem, StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
        }

        internal static void Clear() => loaded.Clear();
    }
}

namespace UnityEngine.SceneManagement {
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    // Loads happen at the end of the current (or next) frame, as Unity completes them in the next frame.
    public static class SceneManager {
        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => EngineHost.QueueLoad(null, sceneBuildIndex, mode);
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => EngineHost.QueueLoad(sceneName, -1, mode);
    }
}
