/*
 * Player object with a synced name. BeginGame broadcasts an RPC that only the client owning the
 * targeted identity acts on by loading the match scene. ClientIsReady adds the sender to a static
 * server-side set that ClientsAreReady checks against every connection.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;

public class Player : NetworkBehaviour
{
   public static Player Local;

   [SerializeField, SyncVar] private string nameId = "Billy";
   public string NameId { get { return nameId; } set { nameId = value; } }

   private bool isStartingGame = false;
   public bool IsStartingGame { get { return isStartingGame; } set { isStartingGame = value; } }

   //keep track of ready clients
   private static HashSet<NetworkIdentity> ReadyClients = new HashSet<NetworkIdentity>();

    /// <summary>
    /// Local is assigned a frame late, and only on the client that owns this object.
    /// </summary>
    private IEnumerator Start()
    {
        yield return null;
        Debug.Log("Start");
        if (isLocalPlayer)
        {
            Local = this;
        }
    }

    public void RegisterPlayerReady()
    {
        MatchNetworkManager network = (MatchNetworkManager)NetworkManager.singleton;
        network.RegisterPlayerReady(netIdentity);
    }

    [Command]
    public void CmdSetName(string inName)
    {
        nameId = inName;
    }

    [Server]
    public void BeginGame(NetworkIdentity inNetworkIdentity, bool inIsStartingGame, int inNumberOfPlayer)
    {
        RpcBeginGame(inNetworkIdentity, inIsStartingGame, inNumberOfPlayer);
    }

    [ClientRpc]
    void RpcBeginGame(NetworkIdentity inNetworkIdentity, bool inIsStartingGame, int inNumberOfPlayer)
    {
        // Skips every client except the one whose local player is the targeted identity.
        if (Local.netIdentity != inNetworkIdentity) return;

        GameMatchConfiguration.Local.LoadScene(inIsStartingGame, inNumberOfPlayer, isClientOnly);
    }

    public void ClientIsReady()
    {
        CmdClientIsReady(netIdentity);
    }

    [Command]
    void CmdClientIsReady(NetworkIdentity inNetId)
    {
        // Ignores identities other than the sender's own object.
        if (inNetId != netIdentity) return;

        ReadyClients.Add(inNetId);
    }

    [Server]
    public static bool ClientsAreReady()
    {
        // Returns false when no server is running, otherwise whether every connected player has
        // told the server that it is ready.
        if (!NetworkServer.active) return false;

        // A connection whose identity is null or unreported counts as not ready; with no
        // connections All returns true.
        return NetworkServer.connections.Values.All(conn => ReadyClients.Contains(conn.identity));
    }
}
