// Stand-in for Mirror: NetworkIdentity (a networked object), NetworkBehaviour (its scripts) and NetworkMatch
// (which match an object belongs to, for interest).
using System;
using UnityEngine;

namespace Mirror
{
    public sealed class NetworkIdentity : MonoBehaviour
    {
        // Name of the registered prefab this object is made from; serialised, so copies keep it.
        public string assetId;

        public uint netId { get; internal set; }
        public bool isServer { get; internal set; }
        public bool isClient { get; internal set; }
        public bool isLocalPlayer { get; internal set; }
        public bool isOwned { get; internal set; }
        public NetworkConnectionToClient connectionToClient { get; internal set; }

        // Server side: the state of each NetworkBehaviour last sent, and its SyncVar values then.
        internal byte[][] sentState;
        internal object[][] sentValues;

        void Awake() => Weaver.Ensure();

        void OnDestroy()
        {
            if (isServer) NetworkServer.Unspawn(this);
            else if (isClient) NetworkClient.Forget(this);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        NetworkIdentity identity;

        public NetworkIdentity netIdentity => identity != null ? identity : (identity = GetComponent<NetworkIdentity>());
        public uint netId => netIdentity != null ? netIdentity.netId : 0;
        public bool isServer => netIdentity != null && netIdentity.isServer;
        public bool isClient => netIdentity != null && netIdentity.isClient;
        public bool isLocalPlayer => netIdentity != null && netIdentity.isLocalPlayer;
        public bool isClientOnly => isClient && !isServer;
        public bool isOwned => netIdentity != null && netIdentity.isOwned;
        public NetworkConnectionToClient connectionToClient => netIdentity != null ? netIdentity.connectionToClient : null;

        internal int ComponentIndex => Array.IndexOf(netIdentity.GetComponents<NetworkBehaviour>(), this);
    }

    // Mirror's match interest: an object with a matchId is seen only by players of the same matchId.
    public class NetworkMatch : MonoBehaviour
    {
        public Guid matchId;
    }
}
