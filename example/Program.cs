// The start program: does the Unity engine's part for the game on the engine and network
// stand-ins. It builds the scenes and prefabs in code (Unity's scene and prefab files are not
// written), runs the frame loop in real time, and reads a user's mouse and keyboard from standard
// input. "-batchmode" starts the lobby's server, "-debug" turns on GameMatchConfiguration.isDebug.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using kcp2k;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds every scene and prefab in code and feeds the typed input lines to the engine one frame at
/// a time.
/// </summary>
public static class Program
{
    /// <summary>
    /// Init gets the arguments before any scene is built; Run then steps frames of 1 / 60f, about
    /// 0.0167 seconds, and calls the lambda once in each frame.
    /// </summary>
    public static void Main(string[] args)
    {
        EngineHost.Init(args);
        Load(args.Contains("-debug"));

        var lines = new ConcurrentQueue<string>();
        // Console.ReadLine blocks, so a background thread reads standard input and queues each
        // line, and it does not hold the process open. It stops when input ends and ReadLine gives
        // null.
        new Thread(() => { string line; while ((line = Console.ReadLine()) != null) lines.Enqueue(line); }) { IsBackground = true }.Start();
        // One input line a frame, so that a press and its release fall on different frames.
        EngineHost.Run(1 / 60f, () => { if (lines.TryDequeue(out var line)) Execute(line.Trim().Split(' ', 2)); });
    }

    // Registers the prefabs and the three scenes, then opens the lobby.
    public static void Load(bool inIsDebug)
    {
        // The prefabs go first because BuildLobby looks them up in EngineHost.Prefabs by these
        // same keys.
        RegisterPrefabs();
        // The lambda captures the debug flag, so every later load of scene 0 builds the lobby with
        // the same setting. Scene 2 gets an empty builder and so starts with no objects of its
        // own.
        EngineHost.RegisterScene(0, "Lobby", () => BuildLobby(inIsDebug));
        EngineHost.RegisterScene(1, "Game", BuildSandbox);
        EngineHost.RegisterScene(2, "Match", () => { });
        UnityEngine.SceneManagement.SceneManager.LoadScene(0);
    }

    // The user's input: see README.
    public static void Execute(string[] inCommand)
    {
        // Split(' ', 2) keeps everything after the first space together, so "mouse 120 45" gives
        // the command "mouse" and the argument "120 45". A line with no space gets an empty
        // argument.
        string arg = inCommand.Length > 1 ? inCommand[1] : "";
        switch (inCommand[0])
        {
            case "mouse":
                // The argument is split again and parsed as floats in the current culture. A bad
                // number throws, and a single value makes xy[1] throw IndexOutOfRangeException,
                // since Execute catches nothing.
                var xy = arg.Split(' ').Select(float.Parse).ToArray();
                EngineHost.SetMousePosition(xy[0], xy[1]);
                break;
            case "down": EngineHost.SetMouseButton(int.Parse(arg), true); break;
            case "up": EngineHost.SetMouseButton(int.Parse(arg), false); break;
            // Key names are matched case-sensitively against KeyCode's members, as in "key Space";
            // an unknown name throws ArgumentException.
            case "key": EngineHost.SetKey(Enum.Parse<KeyCode>(arg), true); break;
            case "keyup": EngineHost.SetKey(Enum.Parse<KeyCode>(arg), false); break;
            case "scroll": EngineHost.Scroll(float.Parse(arg)); break;
            // Buttons are found by their object name, such as the OpenGameSceneButton and
            // ExitAppButton that BuildLobby makes.
            case "button": if (!EngineHost.ClickButton(arg)) Console.WriteLine("no button " + arg); break;
            case "hud":
                // BuildLobby adds one NetworkManagerHUD, disabled, to the network object, and the
                // first one found takes the press. Finding none prints the same message as a
                // failed press.
                var hud = UnityEngine.Object.FindObjectsOfType<NetworkManagerHUD>().FirstOrDefault();
                if (hud == null || !hud.Press(arg)) Console.WriteLine("no hud button " + arg);
                break;
            // With no local Player the null-conditional call does nothing and prints nothing.
            case "name": Player.Local?.CmdSetName(arg); break;
            case "screen":
                // The begin and end markers frame the dump, so a reader of standard output knows
                // where it stops. HUD lines appear only for HUDs listing at least one button, and
                // the player line only once a local Player exists.
                Console.WriteLine("screen begin");
                foreach (var line in EngineHost.Screen()) Console.WriteLine(line);
                foreach (var hudButtons in UnityEngine.Object.FindObjectsOfType<NetworkManagerHUD>().Select(h => h.Buttons()).Where(b => b.Count > 0))
                    Console.WriteLine("hud " + string.Join(" ", hudButtons));
                if (Player.Local != null) Console.WriteLine("player " + Player.Local.NameId);
                Console.WriteLine("screen end");
                break;
            case "quit": Application.Quit(); break;
            // An empty input line splits into one empty string and lands here as an unknown
            // command with an empty name.
            default: Console.WriteLine("unknown command " + inCommand[0]); break;
        }
    }

    static void RegisterPrefabs()
    {
        // NetworkIdentity lets the prefab be spawned over the network, and NetworkMatch carries
        // the matchId that MatchNetworkManager sets to group a match's players.
        var player = Prefab("Player", typeof(Player), typeof(NetworkIdentity), typeof(NetworkMatch));
        EngineHost.RegisterPrefab("Prefabs/Player", player);

        var gameManager = Prefab("GameManager", typeof(GameManager), typeof(NetworkIdentity), typeof(NetworkMatch));
        // The game camera is a child of the GameManager prefab, so each GameManager made from it
        // brings its own camera, framed by LookAtTable and stored in GameManager.cameraGame.
        var camera = Child(gameManager, "CameraGame", typeof(Camera), typeof(CameraGame));
        LookAtTable(camera);
        gameManager.GetComponent<GameManager>().cameraGame = camera.GetComponent<CameraGame>();
        EngineHost.RegisterPrefab("Prefabs/GameManager", gameManager);

        var card = Prefab("Card", typeof(Card), typeof(NetworkIdentity), typeof(NetworkMatch), typeof(BoxCollider));
        card.tag = "Deck Card";
        // The box is 25 by 35 and 1 thick, centred on the card's origin, so it spans y from -0.5
        // to 0.5.
        card.GetComponent<BoxCollider>().size = new Vector3(25, 1, 35);
        // The face (top) is on the card's up side, which faces the table until the card is turned over.
        card.GetComponent<Card>().quadTop = Child(card, "QuadTop", typeof(Quad), typeof(MeshRenderer)).GetComponent<Quad>();
        card.GetComponent<Card>().quadBottom = Child(card, "QuadBottom", typeof(Quad), typeof(MeshRenderer)).GetComponent<Quad>();
        // The quads sit at y = 0.5 and -0.5, exactly on the top and bottom faces of the collider
        // box.
        card.GetComponent<Card>().quadTop.transform.localPosition = new Vector3(0, 0.5f, 0);
        card.GetComponent<Card>().quadBottom.transform.localPosition = new Vector3(0, -0.5f, 0);
        EngineHost.RegisterPrefab("Prefabs/Card", card);

        EngineHost.RegisterPrefab("Prefabs/PlaneToPlaceObject", Prefab("PlaneToPlaceObject", typeof(PlaneToPlaceObject)));
        // PolygonRenderer's Awake fetches MeshFilter and MeshRenderer with GetComponent, so both
        // are put on the same prefab.
        EngineHost.RegisterPrefab("Prefabs/BordPolygon",
            Prefab("BordPolygon", typeof(BordPolygon), typeof(MeshFilter), typeof(MeshRenderer), typeof(PolygonRenderer)));
        var namePlayer = Prefab("NamePlayer", typeof(TextMeshPro), typeof(NamePlayer));
        EngineHost.RegisterPrefab("Prefabs/NamePlayer", namePlayer);

        // Each text and image child is named after the private field it fills, with the first
        // letter raised: textNumberOfSecure is filled from the child TextNumberOfSecure.
        var canvas = Prefab("CanvasGameManager", typeof(CanvasGameManager));
        var canvasGameManager = canvas.GetComponent<CanvasGameManager>();
        // Serialize finds private instance fields only. A name in these lists that is not such a
        // field of CanvasGameManager gives a null FieldInfo and a NullReferenceException.
        foreach (var field in new[] { "textNumberOfSecure", "textNumberOfDefuser", "textNumberOfBomb", "textNumberOfDefuserRemaining", "textNameRole" })
            Serialize(canvasGameManager, field, Child(canvas, Capitalize(field), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>());
        foreach (var field in new[] { "imageRole", "imageAllyWin", "imageEnemyWin", "imageYourTurn" })
            Serialize(canvasGameManager, field, Child(canvas, Capitalize(field), typeof(Image)).GetComponent<Image>());
        // The quit button both calls RequestQuitGame when clicked and is stored in the private
        // quitButton field.
        var quitButton = Child(canvas, "QuitButton", typeof(Button)).GetComponent<Button>();
        quitButton.onClick.AddListener(canvasGameManager.RequestQuitGame);
        Serialize(canvasGameManager, "quitButton", quitButton);
        Serialize(canvasGameManager, "bordMaterial", Resources.Load<Material>("Material/Bord"));
        EngineHost.RegisterPrefab("Prefabs/CanvasGameManager", canvas);
    }

    static void BuildLobby(bool inIsDebug)
    {
        // Made inactive and woken once set, as Unity wakes a scene's objects with their inspector values.
        var network = new GameObject("NetworkManager");
        network.SetActive(false);
        var manager = network.AddComponent<MatchNetworkManager>();
        manager.playerPrefab = EngineHost.Prefabs["Prefabs/Player"];
        manager.spawnPrefabs.Add(EngineHost.Prefabs["Prefabs/GameManager"]);
        manager.spawnPrefabs.Add(EngineHost.Prefabs["Prefabs/Card"]);
        // Port 8000 replaces the transport's default of 7777.
        network.AddComponent<KcpTransport>().Port = 8000;
        network.AddComponent<NetworkManagerHUD>().enabled = false;
        // This is a loopback address, because the transport here connects only to addresses of
        // this machine.
        network.AddComponent<AutoConnection>().serverIpV4PublicAdress = "127.0.0.1";
        network.AddComponent<ConnectLobby>();
        network.AddComponent<GameMatchConfiguration>().isDebug = inIsDebug;
        network.SetActive(true);

        var sceneChanger = new GameObject("SceneChanger").AddComponent<SceneChanger>();
        // OpenGameScene is a static coroutine, so it needs a MonoBehaviour to run on, and the
        // SceneChanger object supplies one.
        Button("OpenGameSceneButton").onClick.AddListener(() => sceneChanger.StartCoroutine(SceneChanger.OpenGameScene()));
        Button("ExitAppButton").onClick.AddListener(sceneChanger.ExitApp);
    }

    static void BuildSandbox()
    {
        // The camera hangs under a joint object that CameraContoler receives in cameraJoint. The
        // camera is activated only after that field is set, the same inactive-then-wake order
        // BuildLobby uses.
        var joint = new GameObject("CameraJoint");
        var camera = new GameObject("Camera");
        camera.SetActive(false);
        camera.transform.SetParent(joint.transform);
        camera.AddComponent<Camera>();
        LookAtTable(camera);
        camera.AddComponent<CameraContoler>().cameraJoint = joint;
        camera.SetActive(true);

        var plane = new GameObject("Plane");
        var planeToPlaceObject = plane.AddComponent<PlaneToPlaceObject>();
        // A collider of zero height, 300 by 300 around the origin, gives rays a flat surface to
        // hit.
        plane.AddComponent<BoxCollider>().size = new Vector3(300, 0, 300);

        var blocks = new GameObject("Placeblock");
        // Placeblock is woken only once its camera and its plane are assigned.
        blocks.SetActive(false);
        var placeblock = blocks.AddComponent<Placeblock>();
        placeblock.cameraView = camera.GetComponent<Camera>();
        placeblock.planeGameObjectToPlaceBlock = planeToPlaceObject;
        blocks.SetActive(true);

        var sceneChanger = new GameObject("SceneChanger").AddComponent<SceneChanger>();
        Button("OpenLobbySceneButton").onClick.AddListener(() => sceneChanger.StartCoroutine(SceneChanger.OpenLobbyScene()));
    }

    // An orthographic camera above the table's near side, looking down at its centre.
    static void LookAtTable(GameObject inCamera)
    {
        var camera = inCamera.GetComponent<Camera>();
        camera.orthographic = true;
        camera.orthographicSize = 300;
        // The camera sits 300 up and 400 back, and tan(36.87°) = 0.75 = 300 / 400. Pitching it
        // down 36.87° therefore aims it at the origin, 500 away. An orthographic size of 300 shows
        // 300 units above and below the view's centre.
        inCamera.transform.localPosition = new Vector3(0, 300, -400);
        inCamera.transform.localRotation = Quaternion.Euler(36.87f, 0, 0);
    }

    static GameObject Prefab(string inName, params Type[] inComponents)
    {
        var prefab = EngineHost.CreatePrefab(inName);
        foreach (var type in inComponents) prefab.AddComponent(type);
        return prefab;
    }

    static GameObject Child(GameObject inParent, string inName, params Type[] inComponents)
    {
        // Children are also created through CreatePrefab and only then parented under inParent.
        var child = Prefab(inName, inComponents);
        child.transform.SetParent(inParent.transform);
        return child;
    }

    /// <summary>
    /// Buttons are plain scene objects, named so that the button command can find them.
    /// </summary>
    static Button Button(string inName) => new GameObject(inName).AddComponent<Button>();

    // Sets a private [SerializeField] field, as Unity's prefab loading does.
    static void Serialize(object inTarget, string inField, object inValue) =>
        inTarget.GetType().GetField(inField, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(inTarget, inValue);

    /// <summary>
    /// An empty name would throw IndexOutOfRangeException at inName[0]; every field name passed
    /// here is non-empty.
    /// </summary>
    static string Capitalize(string inName) => char.ToUpper(inName[0]) + inName.Substring(1);
}
