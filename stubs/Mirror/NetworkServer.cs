// Stand-in for Mirror: the server. Accepts clients, spawns objects to the clients that see them (match
// interest), finds changed synced state each frame and sends it, runs received commands.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Mirror
{
    public static class NetworkServer
    {
        public static bool active { get; private set; }
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        public static NetworkConnectionToClient localConnection { get; private set; }

        // Set by the NetworkManager: a ready client asks for its player; a client went away.
        internal static Action<NetworkConnectionToClient> OnAddPlayer, OnDisconnected;

        static readonly ConcurrentQueue<(Link, NetEvent, byte[])> queue = new ConcurrentQueue<(Link, NetEvent, byte[])>();
        static Link.Listener listener;
        static uint nextNetId = 1;
        static int nextConnectionId = 1;
        static bool localDisconnectPending;

        public static bool Listen(int port)
        {
            Weaver.Ensure();
            if (active) return true;
            try { listener = new Link.Listener(port, queue); }
            catch (Exception e)
            {
                Debug.LogError($"Server cannot listen on port {port}: {e.Message}");
                return false;
            }
            active = true;
            EngineHost.FrameStarting -= Receive;
            EngineHost.FrameStarting += Receive;
            EngineHost.FrameEnded -= Update;
            EngineHost.FrameEnded += Update;
            Debug.Log($"Server listening on port {port}");
            return true;
        }

        public static void Shutdown()
        {
            if (!active) return;
            if (localConnection != null) NetworkClient.Disconnect();
            active = false;
            listener?.Stop();
            listener = null;
            var all = spawned.Values.ToList();
            foreach (var conn in connections.Values) conn.link?.Close();
            connections.Clear();
            spawned.Clear();
            localConnection = null;
            localDisconnectPending = false;
            // Every spawned object is destroyed, scene objects included. Mirror's Shutdown instead
            // resets and deactivates scene objects and destroys only the rest.
            foreach (var id in all)
                if (id != null) { id.isServer = false; UnityEngine.Object.Destroy(id.gameObject); }
            while (queue.TryDequeue(out _)) { }
            EngineHost.FrameStarting -= Receive;
            EngineHost.FrameEnded -= Update;
        }

        public static void Spawn(GameObject obj, NetworkConnectionToClient ownerConnection = null)
        {
            if (!active) { Debug.LogError("Spawn needs an active server"); return; }
            var id = obj != null ? obj.GetComponent<NetworkIdentity>() : null;
            if (id == null) { Debug.LogError($"Spawn: {obj} has no NetworkIdentity"); return; }
            if (id.isServer && spawned.ContainsKey(id.netId)) return;
            id.netId = nextNetId++;
            id.isServer = true;
            if (ownerConnection != null) id.connectionToClient = ownerConnection;
            spawned[id.netId] = id;
            Track(id);
            foreach (var conn in connections.Values.ToList())
                if (conn.isReady && Sees(conn, id)) Show(conn, id);
        }

        // Destroys the object; NetworkIdentity.OnDestroy then removes it from the clients.
        public static void Destroy(GameObject obj)
        {
            // Clients learn of the removal only when Unity actually destroys the object, later in
            // the frame, through NetworkIdentity.OnDestroy and Unspawn. Mirror's
            // NetworkServer.Destroy unspawns on the observers at once and then destroys the
            // object.
            if (obj != null) UnityEngine.Object.Destroy(obj);
        }

        public static bool AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            var id = player != null ? player.GetComponent<NetworkIdentity>() : null;
            if (id == null) { Debug.LogError("AddPlayerForConnection: the player has no NetworkIdentity"); return false; }
            // A connection that already has a player simply gets the new one here, and the old one
            // is kept. Mirror refuses in that case and returns false.
            conn.identity = id;
            id.connectionToClient = conn;
            if (!id.isServer) { Spawn(player, conn); return true; }
            if (conn.observing.Contains(id))
            {
                if (conn.link == null) { id.isLocalPlayer = id.isOwned = true; return true; }
                var w = new Writer(Msg.Owner);
                w.W.Write(id.netId);
                conn.link.Send(w.ToArray());
            }
            return true;
        }

        // The connection's player and every object it owns are destroyed.
        public static void DestroyPlayerForConnection(NetworkConnectionToClient conn)
        {
            var owned = spawned.Values.Where(i => i != null && i.connectionToClient == conn).ToList();
            if (conn.identity != null && !owned.Contains(conn.identity)) owned.Add(conn.identity);
            foreach (var id in owned) UnityEngine.Object.Destroy(id.gameObject);
            conn.identity = null;
        }

        internal static NetworkConnectionToClient AddLocalConnection()
        {
            localConnection = new NetworkConnectionToClient(0, null);
            connections[0] = localConnection;
            return localConnection;
        }

        internal static void LocalAddPlayer()
        {
            if (localConnection == null) return;
            localConnection.isReady = true;
            OnAddPlayer?.Invoke(localConnection);
        }

        internal static void DisconnectLocal() => localDisconnectPending = true;

        // The host's client stopped: its connection goes, as a remote one would.
        internal static void RemoveLocal()
        {
            if (localConnection != null) Disconnected(localConnection);
        }

        static void Receive()
        {
            if (localDisconnectPending)
            {
                localDisconnectPending = false;
                if (localConnection != null) NetworkClient.Disconnect();
            }
            while (active && queue.TryDequeue(out var e))
            {
                var (link, kind, data) = e;
                if (kind == NetEvent.Connected)
                {
                    link.Connection = new NetworkConnectionToClient(nextConnectionId++, link);
                    connections[link.Connection.connectionId] = link.Connection;
                }
                else if (link.Connection == null) continue;
                else if (kind == NetEvent.Disconnected) Disconnected(link.Connection);
                else
                {
                    try { Handle(link.Connection, data); }
                    catch (Exception ex) { Debug.LogException(ex); }
                }
            }
        }

        static void Disconnected(NetworkConnectionToClient conn)
        {
            if (!connections.Remove(conn.connectionId)) return;
            if (conn == localConnection) localConnection = null;
            conn.isReady = false;
            if (OnDisconnected != null) OnDisconnected(conn);
            else DestroyPlayerForConnection(conn);
            conn.observing.Clear();
        }

        static void Handle(NetworkConnectionToClient conn, byte[] data)
        {
            var r = new Reader(data, true, conn);
            var kind = (Msg)r.R.ReadByte();
            if (kind == Msg.AddPlayer)
            {
                conn.isReady = true;
                if (conn.identity == null) OnAddPlayer?.Invoke(conn);
                return;
            }
            if (kind != Msg.Command) return;
            uint netId = r.R.ReadUInt32();
            int index = r.R.ReadInt32();
            string key = r.R.ReadString();
            if (!spawned.TryGetValue(netId, out var id) || id == null) return;
            if (!Weaver.byKey.TryGetValue(key, out var call) || call.Kind != CallKind.Command) return;
            var bs = id.GetComponents<NetworkBehaviour>();
            if (index >= bs.Length || !call.Method.DeclaringType.IsInstanceOfType(bs[index])) return;
            if (call.RequiresAuthority && id.connectionToClient != conn)
            {
                Debug.LogWarning($"Command {call.Method.Name} from {conn} on an object it does not own: ignored");
                return;
            }
            Weaver.Run(call, bs[index], r.Args(call.Parameters));
        }

        // The objects a connection sees: its own player, those without a match, those of its player's match.
        static bool Sees(NetworkConnectionToClient conn, NetworkIdentity id)
        {
            // Match interest applies here to every object that has a NetworkMatch. In Mirror,
            // interest is only limited when an interest management component such as
            // MatchInterestManagement is present; otherwise every object is visible to every
            // client.
            if (conn.identity == id) return true;
            var match = id.GetComponent<NetworkMatch>();
            if (match == null) return true;
            var own = conn.identity != null ? conn.identity.GetComponent<NetworkMatch>() : null;
            return own != null && own.matchId == match.matchId;
        }

        static void Show(NetworkConnectionToClient conn, NetworkIdentity id)
        {
            conn.observing.Add(id);
            if (conn.link == null)
            {
                id.isClient = true;
                id.isLocalPlayer = id.isOwned = id.connectionToClient == conn;
                NetworkClient.spawned[id.netId] = id;
                return;
            }
            var w = new Writer(Msg.Spawn);
            w.W.Write(id.netId);
            w.W.Write(id.assetId ?? "");
            w.W.Write(conn.identity == id);
            w.W.Write(id.connectionToClient == conn);
            w.Write(id.transform.position, typeof(Vector3));
            w.Write(id.transform.rotation, typeof(Quaternion));
            var bs = id.GetComponents<NetworkBehaviour>();
            w.W.Write(bs.Length);
            foreach (var b in bs) w.Bytes(SyncInfo.Of(b.GetType()).Write(b));
            conn.link.Send(w.ToArray());
        }

        static void Hide(NetworkConnectionToClient conn, NetworkIdentity id)
        {
            conn.observing.Remove(id);
            if (conn.link == null) return; // the host's client shares the server's objects
            var w = new Writer(Msg.Unspawn);
            w.W.Write(id.netId);
            conn.link.Send(w.ToArray());
        }

        internal static void Unspawn(NetworkIdentity id)
        {
            if (!spawned.TryGetValue(id.netId, out var known) || !ReferenceEquals(known, id)) return;
            spawned.Remove(id.netId);
            foreach (var conn in connections.Values)
                if (conn.observing.Contains(id)) Hide(conn, id);
            if (NetworkClient.spawned.TryGetValue(id.netId, out var local) && ReferenceEquals(local, id)) NetworkClient.spawned.Remove(id.netId);
        }

        // Sends an RPC to every connection that sees the object (spawning it there first if needed);
        // true when the host's own client sees it, so that it runs here too.
        internal static bool SendRpc(NetworkBehaviour b, RemoteCall call, object[] args)
        {
            var id = b.netIdentity;
            if (id == null || !id.isServer || !spawned.ContainsKey(id.netId))
            {
                Debug.LogWarning($"ClientRpc {call.Method.Name} called on an object that is not spawned");
                return false;
            }
            byte[] payload = null;
            bool local = false;
            foreach (var conn in connections.Values)
            {
                if (!conn.isReady) continue;
                // An RPC can spawn the object on a ready connection that should see it but does
                // not yet observe it. Mirror sends a ClientRpc only to the object's current
                // observers.
                if (!conn.observing.Contains(id))
                {
                    if (!Sees(conn, id)) continue;
                    Show(conn, id);
                }
                if (conn.link == null) { local = true; continue; }
                if (payload == null)
                {
                    var w = new Writer(Msg.Rpc);
                    w.W.Write(id.netId);
                    w.W.Write(b.ComponentIndex);
                    w.W.Write(call.Key);
                    w.Args(call.Parameters, args);
                    payload = w.ToArray();
                }
                conn.link.Send(payload);
            }
            return local;
        }

        // Remembers the state just spawned; on a host, hooks run for SyncVars that differ from the prefab's.
        static void Track(NetworkIdentity id)
        {
            var bs = id.GetComponents<NetworkBehaviour>();
            id.sentState = new byte[bs.Length][];
            id.sentValues = new object[bs.Length][];
            NetworkBehaviour[] prefab = null;
            if (localConnection != null && NetworkClient.prefabs.TryGetValue(id.assetId ?? "", out var p))
                prefab = p.GetComponents<NetworkBehaviour>();
            for (int i = 0; i < bs.Length; i++)
            {
                var info = SyncInfo.Of(bs[i].GetType());
                id.sentState[i] = info.Write(bs[i]);
                id.sentValues[i] = info.Values(bs[i]);
                if (prefab != null && i < prefab.Length && prefab[i].GetType() == bs[i].GetType())
                    info.Hooks(bs[i], info.Values(prefab[i]), id.sentValues[i]);
            }
        }

        // End of each frame: send changed state, update what each connection sees, write out.
        static void Update()
        {
            foreach (var id in spawned.Values.ToList())
            {
                if (id == null || id.sentState == null) continue;
                var bs = id.GetComponents<NetworkBehaviour>();
                for (int i = 0; i < bs.Length && i < id.sentState.Length; i++)
                {
                    var info = SyncInfo.Of(bs[i].GetType());
                    var state = info.Write(bs[i]);
                    // The full written state of each behaviour is compared every frame and resent
                    // whole when any byte differs. Mirror instead tracks dirty SyncVars and sends
                    // only those changes, at each behaviour's sync interval.
                    if (state.AsSpan().SequenceEqual(id.sentState[i])) continue;
                    var values = info.Values(bs[i]);
                    // On a host, hooks for SyncVars changed during the frame run here, once, with
                    // the values from the last send. Mirror runs a host's hook immediately inside
                    // the SyncVar setter.
                    if (localConnection != null) info.Hooks(bs[i], id.sentValues[i], values);
                    id.sentState[i] = state;
                    id.sentValues[i] = values;
                    var w = new Writer(Msg.State);
                    w.W.Write(id.netId);
                    w.W.Write(i);
                    w.Bytes(state);
                    var payload = w.ToArray();
                    foreach (var conn in connections.Values)
                        if (conn.link != null && conn.observing.Contains(id)) conn.link.Send(payload);
                }
            }
            var order = spawned.Values.Where(i => i != null).OrderBy(i => i.netId).ToList();
            foreach (var conn in connections.Values.Where(c => c.isReady).ToList())
            {
                conn.observing.RemoveWhere(i => i == null);
                foreach (var id in order)
                {
                    bool sees = Sees(conn, id), has = conn.observing.Contains(id);
                    if (sees && !has) Show(conn, id);
                    else if (!sees && has) Hide(conn, id);
                }
            }
            foreach (var conn in connections.Values) conn.link?.Flush();
        }
    }
}
