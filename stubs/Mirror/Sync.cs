// Stand-in for Mirror: SyncList, SyncDictionary and the reading and writing of a NetworkBehaviour's synced
// state ([SyncVar] fields, then sync collections). The server compares the written state each frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Mirror
{
    internal interface ISyncObject
    {
        void Write(Writer w);
        void Read(Reader r);
    }

    /// <summary>
    /// The whole list is written and read on every change, and no change events are raised.
    /// Mirror's SyncList sends only its recorded changes and offers callbacks for them.
    /// </summary>
    public class SyncList<T> : IList<T>, IReadOnlyList<T>, ISyncObject
    {
        readonly List<T> items = new List<T>();

        public int Count => items.Count;
        public bool IsReadOnly => false;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Add(T item) => items.Add(item);
        public void Insert(int index, T item) => items.Insert(index, item);
        public bool Remove(T item) => items.Remove(item);
        public void RemoveAt(int index) => items.RemoveAt(index);
        public void Clear() => items.Clear();
        public bool Contains(T item) => items.Contains(item);
        public int IndexOf(T item) => items.IndexOf(item);
        public void CopyTo(T[] array, int index) => items.CopyTo(array, index);
        public List<T>.Enumerator GetEnumerator() => items.GetEnumerator();
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

        void ISyncObject.Write(Writer w)
        {
            w.W.Write(items.Count);
            foreach (var item in items) w.Write(item, typeof(T));
        }

        void ISyncObject.Read(Reader r)
        {
            int n = r.R.ReadInt32();
            items.Clear();
            for (int i = 0; i < n; i++) items.Add((T)r.Read(typeof(T)));
        }
    }

    /// <summary>
    /// Like SyncList here, the whole dictionary is written and read on every change, with no change
    /// callbacks. Mirror's SyncDictionary sends only its changes.
    /// </summary>
    public class SyncDictionary<TKey, TValue> : IDictionary<TKey, TValue>, IReadOnlyDictionary<TKey, TValue>, ISyncObject
    {
        readonly Dictionary<TKey, TValue> items = new Dictionary<TKey, TValue>();
        ICollection<KeyValuePair<TKey, TValue>> Pairs => items;

        public int Count => items.Count;
        public bool IsReadOnly => false;
        public TValue this[TKey key] { get => items[key]; set => items[key] = value; }
        public ICollection<TKey> Keys => items.Keys;
        public ICollection<TValue> Values => items.Values;
        IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys => items.Keys;
        IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values => items.Values;
        public void Add(TKey key, TValue value) => items.Add(key, value);
        public void Add(KeyValuePair<TKey, TValue> item) => Pairs.Add(item);
        public bool Remove(TKey key) => items.Remove(key);
        public bool Remove(KeyValuePair<TKey, TValue> item) => Pairs.Remove(item);
        public void Clear() => items.Clear();
        public bool ContainsKey(TKey key) => items.ContainsKey(key);
        public bool Contains(KeyValuePair<TKey, TValue> item) => Pairs.Contains(item);
        public bool TryGetValue(TKey key, out TValue value) => items.TryGetValue(key, out value);
        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int index) => Pairs.CopyTo(array, index);
        public Dictionary<TKey, TValue>.Enumerator GetEnumerator() => items.GetEnumerator();
        IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

        void ISyncObject.Write(Writer w)
        {
            w.W.Write(items.Count);
            foreach (var kv in items) { w.Write(kv.Key, typeof(TKey)); w.Write(kv.Value, typeof(TValue)); }
        }

        void ISyncObject.Read(Reader r)
        {
            int n = r.R.ReadInt32();
            items.Clear();
            for (int i = 0; i < n; i++)
            {
                var key = r.Read(typeof(TKey));
                var value = (TValue)r.Read(typeof(TValue));
                if (key != null) items[(TKey)key] = value; // a key this client does not see is left out
            }
        }
    }

    // The synced members of one NetworkBehaviour type, base class members first.
    internal sealed class SyncInfo
    {
        static readonly Dictionary<Type, SyncInfo> cache = new Dictionary<Type, SyncInfo>();
        readonly List<FieldInfo> vars = new List<FieldInfo>();
        readonly List<MethodInfo> hooks = new List<MethodInfo>();
        readonly List<FieldInfo> objects = new List<FieldInfo>();

        public static SyncInfo Of(Type type)
        {
            if (!cache.TryGetValue(type, out var info)) cache[type] = info = new SyncInfo(type);
            return info;
        }

        SyncInfo(Type type)
        {
            const BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(NetworkBehaviour); t = t.BaseType) chain.Insert(0, t);
            foreach (var f in chain.SelectMany(t => t.GetFields(flags).OrderBy(f => f.MetadataToken)))
            {
                var syncVar = f.GetCustomAttribute<SyncVarAttribute>();
                if (syncVar != null)
                {
                    vars.Add(f);
                    hooks.Add(string.IsNullOrEmpty(syncVar.hook) ? null : FindHook(type, syncVar.hook, f.FieldType));
                }
                else if (typeof(ISyncObject).IsAssignableFrom(f.FieldType)) objects.Add(f);
            }
        }

        static MethodInfo FindHook(Type type, string name, Type fieldType)
        {
            const BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (var t = type; t != null; t = t.BaseType)
            {
                var m = t.GetMethod(name, flags, null, new[] { fieldType, fieldType }, null);
                if (m != null) return m;
            }
            // A missing hook, or one without two parameters of the field's type, is only logged
            // here when the type is first inspected, and the SyncVar then runs with no hook. In
            // Mirror, the Weaver rejects it when the code is built.
            Debug.LogError($"SyncVar hook {name}({fieldType.Name}, {fieldType.Name}) not found in {type.Name}");
            return null;
        }

        public object[] Values(NetworkBehaviour b) => vars.Select(f => f.GetValue(b)).ToArray();

        public byte[] Write(NetworkBehaviour b)
        {
            var w = new Writer();
            foreach (var f in vars) w.Write(f.GetValue(b), f.FieldType);
            foreach (var f in objects)
            {
                var o = (ISyncObject)f.GetValue(b);
                if (o == null) w.W.Write(-1); else o.Write(w);
            }
            return w.ToArray();
        }

        // Client: apply a received state, calling hooks for the SyncVars it changes.
        public void Read(Reader r, NetworkBehaviour b)
        {
            for (int i = 0; i < vars.Count; i++)
            {
                object value = r.Read(vars[i].FieldType), old = vars[i].GetValue(b);
                if (Equals(old, value)) continue;
                vars[i].SetValue(b, value);
                Hook(b, i, old, value);
            }
            foreach (var f in objects) ((ISyncObject)f.GetValue(b)).Read(r);
        }

        // Host: hooks for the SyncVars that differ between two snapshots.
        public void Hooks(NetworkBehaviour b, object[] before, object[] now)
        {
            for (int i = 0; i < vars.Count; i++)
                if (!Equals(before[i], now[i])) Hook(b, i, before[i], now[i]);
        }

        void Hook(NetworkBehaviour b, int i, object old, object value)
        {
            if (hooks[i] == null) return;
            try { hooks[i].Invoke(b, new[] { old, value }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }
}
