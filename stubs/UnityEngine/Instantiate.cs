// Stand-in for the Unity engine: Object.Instantiate. Copies a whole hierarchy as Unity does: each component is
// built fresh (its field initialisers run), then only its serialised fields are copied, references into the
// copied hierarchy pointing at the copies; Awake runs once the whole copy is made.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine {
    static class Cloner {
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        internal static Object Clone(Object original, Vector3? position, Quaternion? rotation) {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var source = original as GameObject ?? (original as Component)?.gameObject;
            // Only a GameObject or a component can be copied in this stub, and anything else
            // throws; Unity's Instantiate also copies other objects, such as ScriptableObject
            // assets.
            if (source == null) throw new NotSupportedException($"Instantiate of {original.GetType().Name} is not supported here.");

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var root = CopyTree(source, null, map);
            root.name = source.name + "(Clone)";
            root.transform.localPosition = position ?? source.transform.position;
            root.transform.localRotation = rotation ?? source.transform.rotation;
            foreach (var pair in map.ToList())
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, map);
            if (root.activeInHierarchy) EngineHost.WakeTree(root);
            return map[original];
        }

        static GameObject CopyTree(GameObject src, Transform parent, Dictionary<Object, Object> map) {
            var go = new GameObject(src.name) { tag = src.tag, active = src.activeSelf };
            map[src] = go;
            map[src.transform] = go.transform;
            if (parent != null) go.transform.AttachTo(parent);
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (var c in src.components) {
                if (c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                map[c] = copy;
            }
            foreach (var child in src.transform.children) CopyTree(child.gameObject, go.transform, map);
            return go;
        }

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map) {
            foreach (var f in SerializedFields(src.GetType())) f.SetValue(dst, CopyValue(f.GetValue(src), map));
        }

        // Instance fields that are public or [SerializeField], not readonly, [NonSerialized] nor delegates,
        // of a type Unity serialises; base classes too.
        static FieldInfo[] SerializedFields(Type type) {
            lock (fieldCache) {
                if (fieldCache.TryGetValue(type, out var cached)) return cached;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && Serialisable(f.FieldType))
                            list.Add(f);
                return fieldCache[type] = list.ToArray();
            }
        }

        static bool Serialisable(Type t) {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsPointer) return false;
            if (typeof(Object).IsAssignableFrom(t) || typeof(UnityEventBase).IsAssignableFrom(t)) return true;
            // Jagged arrays such as int[][], and lists of arrays or lists, count as serialisable
            // here and are copied element by element; Unity does not serialise nested containers,
            // so its copy would leave such fields at their initial value.
            if (t.IsArray) return t.GetArrayRank() == 1 && Serialisable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serialisable(t.GetGenericArguments()[0]);
            // User types marked [Serializable]; the framework's own collections and structs are not serialised.
            return t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract && !t.IsInterface && !(t.Namespace ?? "").StartsWith("System");
        }

        static object CopyValue(object v, Dictionary<Object, Object> map) {
            switch (v) {
                // A null field stays null in the copy here, but Unity's serialiser gives the copy
                // an empty array or list, or a new instance of a serialisable class, in place of a
                // null field.
                case null: return null;
                case string _: return v;
                case Object o: return map.TryGetValue(o, out var copy) ? copy : o;
                case UnityEventBase e: return e.CopyRebound(target => target is Object t && map.TryGetValue(t, out var n) ? n : target);
                case Array a: {
                    var r = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) r.SetValue(CopyValue(a.GetValue(i), map), i);
                    return r;
                }
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>): {
                    var r = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var item in l) r.Add(CopyValue(item, map));
                    return r;
                }
            }
            var type = v.GetType();
            if (type.IsPrimitive || type.IsEnum) return v;
            if (type.IsValueType && SerializedFields(type).All(f => f.FieldType.IsPrimitive || f.FieldType.IsEnum)) return v;
            // A boxed struct is already a copy; a class gets a new instance. Then its serialised fields.
            var result = type.IsValueType ? v
                : type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                    ? Activator.CreateInstance(type, true) : RuntimeHelpers.GetUninitializedObject(type);
            CopyFields(v, result, map);
            return result;
        }
    }
}
