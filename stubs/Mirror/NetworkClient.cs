// Stand-in for Mirror: the client. Connects to the server, makes the objects it is sent from registered
// prefabs, applies synced state (calling hooks), runs received RPCs and hands messages to their handlers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Mirror
{
    public static class NetworkClient
    {
        public static bool active { get; private set; }      // connecting or connected
        public static bool isConnected { get; private set; }
        public static bool ready { get; private set; }
        public static bool isHostClient { get; private set; }
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        internal static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        internal static readonly ConcurrentQueue<byte[]> localMessages = new ConcurrentQueue<byte[]>();
        internal static Action OnConnected, OnDisconnected; // set by the NetworkManager

        static readonly Dictionary<string, (Type type, Action<object> handler)> handlers = new Dictionary<string, (Type, Action<object>)>();
        static readonly ConcurrentQueue<(Link, NetEvent, byte[])> queue = new ConcurrentQueue<(Link, NetEvent, byte[])>();
        static readonly List<(NetworkIdentity id, int index, byte[] state)> unresolved = new List<(NetworkIdentity, int, byte[])>();
        static Link link;
        static int framesUntilReady = -1;

        public static void RegisterHandler<T>(Action<T> handler) where T : struct, NetworkMessage
        {
            handlers[typeof(T).FullName] = (typeof(T), message => handler((T)message));
        }

        public static void RegisterPrefab(GameObject prefab)
        {
            var id = prefab != null ? prefab.GetComponent<NetworkIdentity>() : null;
            // A null prefab, or one with no NetworkIdentity, is skipped here without a message,
            // whereas Mirror logs an error for both.
            if (id == null) return;
            // An empty assetId takes the prefab's name, whereas Mirror's prefab asset ids are
            // assigned by its editor tooling rather than taken from names.
            if (string.IsNullOrEmpty(id.assetId)) id.assetId = prefab.name;
            prefabs[id.assetId] = prefab;
        }

        public static void Connect(string address, int port)
        {
            Weaver.Ensure();
            if (active) return;
            active = true;
            Hook();
            link = Link.Connect(address, port, queue);
        }

        // Host: the client lives in the server's process and shares its objects.
        internal static void ConnectHost()
        {
            active = isConnected = isHostClient = true;
            NetworkServer.AddLocalConnection();
            Hook();
            framesUntilReady = 2; // after the online scene, if any, has loaded
        }

        public static void Disconnect()
        {
            if (!active) return;
            link?.Close();
            Stopped();
        }

        static void Hook()
        {
            EngineHost.FrameStarting -= Receive;
            EngineHost.FrameStarting += Receive;
            EngineHost.FrameEnded -= Flush;
            EngineHost.FrameEnded += Flush;
        }

        static void Flush() => link?.Flush();

        // Connection failed, dropped or stopped: no longer active; the objects it was sent are destroyed.
        static void Stopped()
        {
            bool host = isHostClient;
            active = isConnected = ready = isHostClient = false;
            link = null;
            framesUntilReady = -1;
            unresolved.Clear();
            while (localMessages.TryDequeue(out _)) { }
            foreach (var id in spawned.Values.ToList())
            {
                if (id == null) continue;
                if (host) id.isClient = id.isLocalPlayer = id.isOwned = false;
                else UnityEngine.Object.Destroy(id.gameObject);
            }
            spawned.Clear();
            if (host) NetworkServer.RemoveLocal();
            EngineHost.FrameStarting -= Receive;
            EngineHost.FrameEnded -= Flush;
            OnDisconnected?.Invoke();
        }

        internal static void Forget(NetworkIdentity id)
        {
            if (spawned.TryGetValue(id.netId, out var known) && ReferenceEquals(known, id)) spawned.Remove(id.netId);
        }

        internal static void SendCommand(NetworkBehaviour b, RemoteCall call, object[] args)
        {
            var w = new Writer(Msg.Command);
            w.W.Write(b.netId);
            w.W.Write(b.ComponentIndex);
            w.W.Write(call.Key);
            w.Args(call.Parameters, args);
            link?.Send(w.ToArray());
        }

        static void Receive()
        {
            if (framesUntilReady >= 0 && framesUntilReady-- == 0)
            {
                ready = true;
                if (isHostClient) NetworkServer.LocalAddPlayer();
                else link?.Send(new Writer(Msg.AddPlayer).ToArray());
            }
            while (active && queue.TryDequeue(out var e))
            {
                var (from, kind, data) = e;
                if (from != link) continue; // from an earlier connection
                if (kind == NetEvent.Connected)
                {
                    isConnected = true;
                    Debug.Log("Client connected");
                    OnConnected?.Invoke();
                    framesUntilReady = 2; // after the online scene, if any, has loaded
                }
                else if (kind == NetEvent.Disconnected)
                {
                    Debug.Log(isConnected ? $"Client disconnected {from.Error}" : $"Client could not connect: {from.Error}");
                    Stopped();
                }
                else Handle(data);
            }
            while (active && localMessages.TryDequeue(out var message)) Handle(message);
        }

        static void Handle(byte[] data)
        {
            try
            {
                var r = new Reader(data, false);
                var kind = (Msg)r.R.ReadByte();
                if (kind == Msg.User)
                {
                    string name = r.R.ReadString();
                    if (handlers.TryGetValue(name, out var h)) h.handler(r.Read(h.type));
                    else Debug.LogWarning($"No handler for message {name}");
                    return;
                }
                uint netId = r.R.ReadUInt32();
                spawned.TryGetValue(netId, out var id);
                if (kind == Msg.Spawn) Spawn(netId, r, id);
                else if (id == null) return;
                else if (kind == Msg.Unspawn)
                {
                    spawned.Remove(netId);
                    UnityEngine.Object.Destroy(id.gameObject);
                }
                else if (kind == Msg.Owner) id.isLocalPlayer = id.isOwned = true;
                else if (kind == Msg.State) Apply(id, r.R.ReadInt32(), r.Bytes());
                else if (kind == Msg.Rpc)
                {
                    int index = r.R.ReadInt32();
                    var bs = id.GetComponents<NetworkBehaviour>();
                    if (!Weaver.byKey.TryGetValue(r.R.ReadString(), out var call) || call.Kind != CallKind.ClientRpc) return;
                    if (index < bs.Length && call.Method.DeclaringType.IsInstanceOfType(bs[index]))
                        Weaver.Run(call, bs[index], r.Args(call.Parameters));
                }
            }
            catch (Exception ex) { Debug.LogException(ex); }
        }

        static void Spawn(uint netId, Reader r, NetworkIdentity id)
        {
            string assetId = r.R.ReadString();
            bool localPlayer = r.R.ReadBoolean(), owned = r.R.ReadBoolean();
            var position = (Vector3)r.Read(typeof(Vector3));
            var rotation = (Quaternion)r.Read(typeof(Quaternion));
            if (id == null)
            {
                if (!prefabs.TryGetValue(assetId, out var prefab))
                {
                    Debug.LogError($"No registered prefab '{assetId}' to spawn object {netId}");
                    return;
                }
                var obj = UnityEngine.Object.Instantiate(prefab, position, rotation);
                id = obj.GetComponent<NetworkIdentity>();
                id.netId = netId;
                id.isClient = true;
                spawned[netId] = id;
            }
            id.isLocalPlayer = localPlayer;
            id.isOwned = owned;
            int count = r.R.ReadInt32();
            for (int i = 0; i < count; i++) Apply(id, i, r.Bytes());
            // states that named this object before it came can now be completed
            foreach (var (other, index, state) in unresolved.ToList())
            {
                unresolved.Remove((other, index, state));
                if (other != null) Apply(other, index, state);
            }
        }

        static void Apply(NetworkIdentity id, int index, byte[] state)
        {
            var bs = id.GetComponents<NetworkBehaviour>();
            if (index >= bs.Length) return;
            unresolved.RemoveAll(u => ReferenceEquals(u.id, id) && u.index == index);
            var r = new Reader(state, false);
            SyncInfo.Of(bs[index].GetType()).Read(r, bs[index]);
            if (r.Unresolved) unresolved.Add((id, index, state));
        }
    }
}
