/*
 * Wraps the Mirror NetworkManager and KCP transport on this GameObject behind a static Instance,
 * letting other scripts set address, port and scenes, then start a server or client. Each setter
 * and start call uses the cached component fields, so Start or Initialize must run first.
 */
using Mirror;
using UnityEngine;

public class AutoConnection : MonoBehaviour
{
    private NetworkManager    networkManager          = default;
    private kcp2k.KcpTransport networkManagertransport = default;

    private string localHostAdress         = "localhost";
    public  string serverIpV4PublicAdress = "203.0.113.10";
    private int    serverPort              = 8000;

    public static AutoConnection Instance;

    // Start is called before the first frame update
    void Start()
    {
        Debug.Log("Start NetworkManager");
        // Instance stays null for any caller that runs before this Start.
        Instance = this; 
    
        networkManager = GetComponent<NetworkManager>();
        networkManagertransport = GetComponent<kcp2k.KcpTransport>();

        // IsDebug comes from GameMatchConfiguration.Awake, which for objects already in the scene
        // runs before any Start.
        if(GameMatchConfiguration.IsDebug)
        {
            GetComponent<NetworkManagerHUD>().enabled = true;
        }
    }

    /// <summary>
    /// Caches the components without setting Instance, for use before Start has run.
    /// </summary>
    public void Initialize()
    {
        networkManager = GetComponent<NetworkManager>();
        networkManagertransport = GetComponent<kcp2k.KcpTransport>();
    }

    public void SetNetworkManagerServerPort()
    {
        Debug.Log($"Set NetworkManager Port : {serverPort}");

        // The cast keeps the low 16 bits: 8000 passes unchanged, 70000 would become 4464.
        networkManagertransport.Port = (ushort)serverPort;
    }

    public void SetNetworkManagerLocalHostAdress()
    {
        Debug.Log($"Set NetworkManager Adress : {localHostAdress}");

        networkManager.networkAddress = localHostAdress;
    }

    public void SetNetworkManagerServerIpV4PublicAdress()
    {
        Debug.Log($"Set NetworkManager Adress : {serverIpV4PublicAdress}");

        networkManager.networkAddress = serverIpV4PublicAdress;
    }

    public void SetNetworkManagerOnlineScene(string inNameScene)
    {
        Debug.Log($"Set NetworkManager online scene : {inNameScene}");

        networkManager.onlineScene = inNameScene;
    }

    public void SetNetworkManagerOfflineScene(string inNameScene)
    {
        Debug.Log($"Set NetworkManager offline scene : {inNameScene}");

        networkManager.offlineScene = inNameScene;
    }

    public void NetworkManagerStartServer()
    {
        Debug.Log("Connect Server");
        networkManager.StartServer();
    }

    public void NetworkManagerStartClient()
    {
        Debug.Log("Connect Client");
        networkManager.StartClient();
    }

    /// <summary>
    /// Reads Mirror's static flags, so the answer covers the whole process, not this component.
    /// </summary>
    public bool IsConnected(bool inIsServer)
    {
        if (inIsServer)
            return NetworkServer.active;
        else
            return NetworkClient.active;
    }
}
