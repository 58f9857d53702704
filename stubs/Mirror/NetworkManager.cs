// Stand-in for Mirror: NetworkManager (starts and stops server, client or host; online/offline scenes;
// the player prefab and the prefabs that can be spawned) and NetworkManagerHUD (its start and stop buttons).
using System.Collections.Generic;
using kcp2k;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Mirror
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton { get; internal set; }
        // The scene this manager last loaded (online or offline); "" until it loads one.
        public static string networkSceneName { get; private set; } = "";

        public string networkAddress = "localhost";
        public string onlineScene = "";
        public string offlineScene = "";
        public GameObject playerPrefab;
        public List<GameObject> spawnPrefabs = new List<GameObject>();

        int Port
        {
            get
            {
                var transport = GetComponent<KcpTransport>();
                return transport != null ? transport.Port : 7777;
            }
        }

        public virtual void Awake()
        {
            if (singleton != null && singleton != this)
            {
                Debug.Log("A NetworkManager already exists: the duplicate is destroyed");
                Destroy(gameObject);
                return;
            }
            singleton = this;
            DontDestroyOnLoad(gameObject);
            Weaver.Ensure();
        }

        public virtual void OnDestroy()
        {
            if (singleton == this) singleton = null;
        }

        public void StartServer()
        {
            if (NetworkServer.active) { Debug.LogWarning("Server already started."); return; }
            Setup();
            if (!NetworkServer.Listen(Port)) return;
            LoadScene(onlineScene);
        }

        public void StartClient()
        {
            if (NetworkClient.active) { Debug.LogWarning("Client already started."); return; }
            Setup();
            NetworkClient.Connect(networkAddress, Port);
        }

        public void StartHost()
        {
            if (NetworkServer.active || NetworkClient.active) { Debug.LogWarning("Server or client already started."); return; }
            StartServer();
            if (NetworkServer.active) NetworkClient.ConnectHost();
        }

        public void StopServer()
        {
            if (!NetworkServer.active) return;
            NetworkServer.Shutdown();
            LoadOfflineScene();
        }

        public void StopClient() => NetworkClient.Disconnect();

        public void StopHost()
        {
            StopClient();
            StopServer();
        }

        // A new client asks for its player: by default an instance of playerPrefab that it owns.
        public virtual void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            if (playerPrefab == null) { Debug.LogError("NetworkManager has no playerPrefab"); return; }
            // The player is always instantiated at the prefab's own position and rotation.
            // Mirror's NetworkManager instead places it at a registered start position when one
            // exists.
            var player = Instantiate(playerPrefab);
            player.name = $"{playerPrefab.name} [connId={conn.connectionId}]";
            NetworkServer.AddPlayerForConnection(conn, player);
        }

        // A client went away: by default its player and owned objects are destroyed.
        public virtual void OnServerDisconnect(NetworkConnectionToClient conn)
        {
            NetworkServer.DestroyPlayerForConnection(conn);
            Debug.Log($"Client {conn} disconnected");
        }

        void Setup()
        {
            NetworkClient.RegisterPrefab(playerPrefab);
            foreach (var prefab in spawnPrefabs) NetworkClient.RegisterPrefab(prefab);
            foreach (var prefab in EngineHost.Prefabs.Values) NetworkClient.RegisterPrefab(prefab);
            NetworkServer.OnAddPlayer = conn => OnServerAddPlayer(conn);
            NetworkServer.OnDisconnected = conn => OnServerDisconnect(conn);
            // Each client loads its own onlineScene as soon as it connects. In Mirror, the client
            // loads whichever scene the server names in a scene message.
            NetworkClient.OnConnected = () => LoadScene(onlineScene);
            NetworkClient.OnDisconnected = () => { if (!NetworkServer.active) LoadOfflineScene(); };
        }

        static void LoadScene(string scene)
        {
            if (string.IsNullOrWhiteSpace(scene) || scene == networkSceneName) return;
            networkSceneName = scene;
            SceneManager.LoadScene(scene);
        }

        // Back from an online scene that this manager loaded.
        void LoadOfflineScene()
        {
            if (networkSceneName != "") LoadScene(offlineScene);
        }
    }

    // Mirror's HUD: with nothing started it offers host, client and server; once started, stop.
    public class NetworkManagerHUD : MonoBehaviour
    {
        /// <summary>
        /// The buttons are only name strings, pressed through Press, and nothing is drawn. Mirror's
        /// HUD draws its buttons and an address field with OnGUI.
        /// </summary>
        public List<string> Buttons()
        {
            if (!enabled) return new List<string>();
            if (!NetworkServer.active && !NetworkClient.active) return new List<string> { "host", "client", "server" };
            return new List<string> { "stop" };
        }

        public bool Press(string button)
        {
            var manager = GetComponent<NetworkManager>();
            if (manager == null || !Buttons().Contains(button)) return false;
            if (button == "host") manager.StartHost();
            else if (button == "client") manager.StartClient();
            else if (button == "server") manager.StartServer();
            else if (NetworkServer.active && NetworkClient.active) manager.StopHost();
            else if (NetworkClient.active) manager.StopClient();
            else manager.StopServer();
            return true;
        }
    }
}
