/*
 * Keeps the lobby's network link alive. One frame after start it sets the port and public IPv4
 * address, then every three seconds asks AutoConnection whether it is connected and restarts it if
 * not. In debug mode it only ever starts a client. Otherwise a batch-mode process starts a server,
 * and any other process starts a client unless a server is already active.
 */
using System.Collections;
using UnityEngine;

public class ConnectLobby : MonoBehaviour
{
    IEnumerator Start()
    {

        // Waits one frame so the setup below runs after the first frame's Start calls.
        yield return null;

        SetNetworkManagerForLobby();

        StartCoroutine(VerifyConnection());
    }

    IEnumerator VerifyConnection()
    {
        yield return null;

        if (GameMatchConfiguration.IsDebug)
        {
            while (true)
            {
                if (!AutoConnection.Instance.IsConnected(Mirror.NetworkServer.active))
                {
                    DEBUGConnectLobbyNetworkManager();
                }
                yield return new WaitForSeconds(3f);
            }
        }
        else
        {
            while (true)
            {
                if (!AutoConnection.Instance.IsConnected(Application.isBatchMode))
                {
                    ConnectLobbyNetworkManager();
                }
                yield return new WaitForSeconds(3f);
            }
        }
    }

    public void ConnectLobbyNetworkManager()
    {
        Debug.Log("Try to connect NetworkManager : Lobby");
        // Failures are only logged, so the check loop keeps running and retries three seconds
        // later.
        try
        {
            if (Application.isBatchMode) AutoConnection.Instance.NetworkManagerStartServer();
            else if (!Mirror.NetworkServer.active) AutoConnection.Instance.NetworkManagerStartClient();
        }
        catch
        {
            Debug.Log("Error at connection");
        }
    }

    public void DEBUGConnectLobbyNetworkManager()
    {
        Debug.Log("Try to connect NetworkManager : Lobby");
        try
        {
            AutoConnection.Instance.NetworkManagerStartClient();
        }
        catch
        {
            Debug.Log("Error at connection");
        }
    }

    void SetNetworkManagerForLobby()
    {
        // Batch-mode and debug runs keep the NetworkManager's existing port and address.
        if (Application.isBatchMode || GameMatchConfiguration.IsDebug)
        {
            return;
        }
        AutoConnection.Instance.SetNetworkManagerServerPort();
        AutoConnection.Instance.SetNetworkManagerServerIpV4PublicAdress();
    }
}
