// Stand-in for Mirror: what crosses the wire (numbers, bool, string, Guid, enums, Vector3, Quaternion,
// networked objects and behaviours, lists of these, message structs), with .NET's binary writer and reader.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Mirror
{
    internal enum Msg : byte { AddPlayer = 1, Command, Spawn, Unspawn, State, Rpc, Owner, User }

    internal sealed class Writer
    {
        readonly MemoryStream ms = new MemoryStream();
        public readonly BinaryWriter W;

        public Writer() { W = new BinaryWriter(ms); }
        public Writer(Msg kind) : this() { W.Write((byte)kind); }

        public byte[] ToArray() { W.Flush(); return ms.ToArray(); }
        public void Bytes(byte[] b) { W.Write(b.Length); W.Write(b); }

        public void Args(ParameterInfo[] ps, object[] args)
        {
            for (int i = 0; i < ps.Length; i++) Write(args[i], ps[i].ParameterType);
        }

        public void Write(object v, Type t)
        {
            if (t == typeof(int)) W.Write((int)v);
            else if (t == typeof(uint)) W.Write((uint)v);
            else if (t == typeof(short)) W.Write((short)v);
            else if (t == typeof(ushort)) W.Write((ushort)v);
            else if (t == typeof(byte)) W.Write((byte)v);
            else if (t == typeof(long)) W.Write((long)v);
            else if (t == typeof(float)) W.Write((float)v);
            else if (t == typeof(double)) W.Write((double)v);
            else if (t == typeof(bool)) W.Write((bool)v);
            else if (t == typeof(string)) { W.Write(v != null); if (v != null) W.Write((string)v); }
            else if (t == typeof(Guid)) W.Write(((Guid)v).ToByteArray());
            else if (t.IsEnum) W.Write(Convert.ToInt64(v));
            else if (t == typeof(Vector3)) { var x = (Vector3)v; W.Write(x.x); W.Write(x.y); W.Write(x.z); }
            else if (t == typeof(Quaternion)) { var q = (Quaternion)v; W.Write(q.x); W.Write(q.y); W.Write(q.z); W.Write(q.w); }
            else if (t == typeof(NetworkIdentity)) W.Write(NetId(v as NetworkIdentity));
            else if (typeof(NetworkBehaviour).IsAssignableFrom(t))
            {
                var b = v as NetworkBehaviour;
                bool alive = b != null && b.netIdentity != null;
                W.Write(alive ? b.netIdentity.netId : 0u);
                W.Write(alive ? b.ComponentIndex : 0);
            }
            else if (t == typeof(NetworkConnectionToClient)) { } // the receiver fills in the sender
            else if (Wire.IsList(t))
            {
                var list = (IList)v;
                W.Write(list == null ? -1 : list.Count);
                if (list != null) foreach (var e in list) Write(e, t.GetGenericArguments()[0]);
            }
            else if (Wire.IsMessage(t)) foreach (var f in Wire.Fields(t)) Write(f.GetValue(v), f.FieldType);
            else throw new NotSupportedException("The network cannot carry " + t.FullName);
        }

        static uint NetId(NetworkIdentity id) => id == null ? 0u : id.netId;
    }

    internal sealed class Reader
    {
        public readonly BinaryReader R;
        readonly bool serverSide;
        readonly NetworkConnectionToClient sender;
        public bool Unresolved; // a reference to an object this side has not spawned (yet)

        public Reader(byte[] data, bool serverSide, NetworkConnectionToClient sender = null)
        {
            R = new BinaryReader(new MemoryStream(data));
            this.serverSide = serverSide;
            this.sender = sender;
        }

        public byte[] Bytes() => R.ReadBytes(R.ReadInt32());
        public object[] Args(ParameterInfo[] ps) => ps.Select(p => Read(p.ParameterType)).ToArray();

        public object Read(Type t)
        {
            if (t == typeof(int)) return R.ReadInt32();
            if (t == typeof(uint)) return R.ReadUInt32();
            if (t == typeof(short)) return R.ReadInt16();
            if (t == typeof(ushort)) return R.ReadUInt16();
            if (t == typeof(byte)) return R.ReadByte();
            if (t == typeof(long)) return R.ReadInt64();
            if (t == typeof(float)) return R.ReadSingle();
            if (t == typeof(double)) return R.ReadDouble();
            if (t == typeof(bool)) return R.ReadBoolean();
            if (t == typeof(string)) return R.ReadBoolean() ? R.ReadString() : null;
            if (t == typeof(Guid)) return new Guid(R.ReadBytes(16));
            if (t.IsEnum) return Enum.ToObject(t, R.ReadInt64());
            if (t == typeof(Vector3)) return new Vector3(R.ReadSingle(), R.ReadSingle(), R.ReadSingle());
            if (t == typeof(Quaternion)) return new Quaternion(R.ReadSingle(), R.ReadSingle(), R.ReadSingle(), R.ReadSingle());
            if (t == typeof(NetworkIdentity)) return Find(R.ReadUInt32());
            if (typeof(NetworkBehaviour).IsAssignableFrom(t))
            {
                var id = Find(R.ReadUInt32());
                int index = R.ReadInt32();
                if (id == null) return null;
                var bs = id.GetComponents<NetworkBehaviour>();
                return index < bs.Length && t.IsInstanceOfType(bs[index]) ? bs[index] : null;
            }
            if (t == typeof(NetworkConnectionToClient)) return sender;
            if (Wire.IsList(t))
            {
                int n = R.ReadInt32();
                if (n < 0) return null;
                var list = (IList)Activator.CreateInstance(t);
                for (int i = 0; i < n; i++) list.Add(Read(t.GetGenericArguments()[0]));
                return list;
            }
            if (Wire.IsMessage(t))
            {
                object box = Activator.CreateInstance(t);
                foreach (var f in Wire.Fields(t)) f.SetValue(box, Read(f.FieldType));
                return box;
            }
            throw new NotSupportedException("The network cannot carry " + t.FullName);
        }

        /// <summary>
        /// An unknown netId gives null, as in Mirror, but it also sets Unresolved, a flag Mirror's
        /// reader does not have, so the caller can tell a missing object from a reference that was
        /// sent as null.
        /// </summary>
        NetworkIdentity Find(uint netId)
        {
            if (netId == 0) return null;
            var spawned = serverSide ? NetworkServer.spawned : NetworkClient.spawned;
            if (spawned.TryGetValue(netId, out var id) && id != null) return id;
            Unresolved = true;
            return null;
        }
    }

    internal static class Wire
    {
        public static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        public static bool IsMessage(Type t) => t.IsValueType && typeof(NetworkMessage).IsAssignableFrom(t);
        public static IEnumerable<FieldInfo> Fields(Type t) =>
            t.GetFields(BindingFlags.Public | BindingFlags.Instance).OrderBy(f => f.MetadataToken);

        public static byte[] UserMessage<T>(T message)
        {
            var w = new Writer(Msg.User);
            w.W.Write(typeof(T).FullName);
            w.Write(message, typeof(T));
            return w.ToArray();
        }
    }
}
