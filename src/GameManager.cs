/*
 * Runs a networked hidden-role card game on Mirror. Start is one coroutine shared by server and
 * clients that passes a chain of waits: the server marks everyone connected, each client registers
 * through CmdAddPlayer, the server deals roles and cards, and clients build the board and labels
 * only after the synced isInitialized turns true. The server then loops turns, while the active
 * player's client hovers and clicks cards in Update, sending commands that
 * CmdChosingCardByPlayerClick checks and applies. Per-player card lists are rebuilt on clients by
 * RPCs, with the clientsAreReady set acting as an acknowledgement barrier. Static helpers shuffle,
 * deal and lay out card positions.
 */
using Mirror;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TK.G.D3;
using TMPro;
using UnityEngine;

/// <summary>
/// A NetworkBehaviour, so its SyncVar, SyncList and SyncDictionary members replicate from server to
/// clients, and its Command and ClientRpc methods cross the network in those directions.
/// </summary>
public class GameManager : NetworkBehaviour
{
    #region STATIC
    /// <summary>
    /// One shared generator for every shuffle, deal and random pick in the static helpers, so all
    /// of them draw from the same sequence.
    /// </summary>
    private static readonly System.Random random = new System.Random();
    /// <summary>
    /// Assigned in Awake to the most recently awakened instance; nothing in this class clears it.
    /// </summary>
    public static GameManager Instance;
    /// <summary>
    /// Raised on a client when the server's StartGameMessage arrives through the handler that Start
    /// registers.
    /// </summary>
    public static Action OnGameStarted;   
    #endregion

    #region DEBUG

    /// <summary>
    /// Inspector-only mirrors of runtime state; Update rewrites them every frame and nothing else
    /// in this class reads them.
    /// </summary>
    [UnityEngine.Space(10)]
    [UnityEngine.Header("DEBUG")]
    [UnityEngine.SerializeField] private int DEBUTCountDict = 0;
    [UnityEngine.SerializeField] private int DEBUGCountPlayerReady = 0;
    [UnityEngine.SerializeField] private List<string> DEBUGCountPlayer = new List<string>();
    [UnityEngine.SerializeField] private List<string> DEBUGcardsByPlayerDictionary = new List<string>();

    #endregion

    #region MEMBERS

    /// <summary>
    /// Identity du rôle du chaque joueur uniquement accessible depuis le server
    /// </summary>
    private readonly SyncDictionary<NetworkIdentity, Role> roleByPlayerDictionary = new SyncDictionary<NetworkIdentity, Role>();

    /// <summary>
    /// Ordered list of each player
    /// </summary>
    private readonly SyncList<NetworkIdentity> playerList = new SyncList<NetworkIdentity>();

    /// <summary>
    /// Cards dictionary that each player have
    /// </summary>
    private Dictionary<NetworkIdentity, List<Card>> cardsByPlayerDictionary = new Dictionary<NetworkIdentity, List<Card>>();

    /// <summary>
    /// Number of player for this game
    /// </summary>
    [SyncVar] private int playersNumber = -1;

    /// <summary>
    /// Check if the initialisation is ended, only acceded by ClientRpc
    /// </summary>
    [SyncVar] private bool isInitialized = false;

    /// <summary>
    /// Check if all player are connected to be sure to distribute card to them
    /// </summary>
    [SyncVar] private bool allPlayersAreConnected = false;

    /// <summary>
    /// Number of cards chosen during the current turn
    /// </summary>
    [SyncVar] private int numberOfCardChoosed = 0;

    /// <summary>
    /// Index du joueur doit piocher
    /// </summary>
    [SyncVar] private int playerIndexMustPlay = 0;

    /// <summary>
    /// Server check player input change if true, only accessible from ClientRpc
    /// </summary>
    [SyncVar] private bool OnChoosingCardStep = false;

    /// <summary>
    /// Number of turns left done, only acceded by ClientRpc
    /// </summary>
    [SyncVar] private int turnsLeft = 5;

    /// <summary>
    /// Circumscribed circle radius of the board
    /// </summary>
    [SyncVar] private float bordCircumscribedCircleRadius = 0;

    /// <summary>
    /// State Defuser remaining card
    /// </summary>
    private int numberOfDefuserRemaining = 0;

    #region MOUSE management

    /// <summary>
    /// Check if player is choosing a card (!= drag)
    /// </summary>
    private bool isChoosingCard = false;

    /// <summary>
    /// Choosed card by player
    /// </summary>
    private Card choosedCard;

    #endregion

    #region PREFABS & COMPONENT

    /// <summary>
    /// Created in Start on clients only; every RPC that touches the HUD goes through it, so those
    /// RPCs assume Start has already run on that client.
    /// </summary>
    private CanvasGameManager canvasGameManager;

    /// <summary>
    /// Card prefab to instanciate and spawn
    /// </summary>
    private Card cardPrefab;

    /// <summary>
    /// Plane prefab to instanciate where the cards of a player are placed
    /// </summary>
    private PlaneToPlaceObject planeToPlaceCardsPrefab;

    /// <summary>
    /// NamePlayerPrefab prefab to instanciate and spawn
    /// </summary>
    private NamePlayer namePlayerPrefab;

    /// <summary>
    /// Camera game components
    /// </summary>
    public CameraGame cameraGame;

    #endregion
    
    /// <summary>
    /// Actual composition deck that server have
    /// </summary>
    private Dictionary<string, int> currentDeckComposition;

    /// <summary>
    /// Check if enemy win, function needed bool can't be sent by rpc call
    /// </summary>
    private bool enemyWin;

    /// <summary>
    /// Check if the game is over
    /// </summary>
    private bool gameIsOver = false;

    /// <summary>
    /// Event when a player is disconnected from the server
    /// </summary>
    public event Action<NetworkConnectionToClient, bool, GameManager> OnEndGame;

    /// <summary>
    /// The loaded prefab asset, kept only so Start can instantiate canvasGameManager from it.
    /// </summary>
    private CanvasGameManager canvasGameManagerPrefab;

    #endregion

    #region SYNCH DICTIONARY

    /// <summary>
    /// Dictionary pour chaque joueur qui check si la méthode ServResetPlayerIsReadyDictionary() à bien été faite
    /// </summary>
    private HashSet<NetworkIdentity> clientsAreReady = new HashSet<NetworkIdentity>();

    #endregion

    /// <summary>
    /// Captured at the top of Update and read by both raycasting methods in the same frame.
    /// </summary>
    private Vector3 mousePosition;

    /// <summary>
    /// Must be assigned before Start reaches its player-count wait: playersNumber starts at -1, so
    /// playerList.Count can never match it until the real count is set. As a SyncVar, a value set
    /// on the server reaches clients.
    /// </summary>
    public int PlayersNumber
    {
        set => this.playersNumber = value;
        get => this.playersNumber;
    }

    public static HashSet<NetworkIdentity> AllPlayerDoAction = new HashSet<NetworkIdentity>();

    /// <summary>
    /// Registered in Start as the client handler for StartGameMessage; it only forwards the event
    /// to OnGameStarted subscribers.
    /// </summary>
    private void OnStartGameReceived(StartGameMessage msg)
    {
        OnGameStarted?.Invoke();
    }
    void Awake()
    {
        // The last instance to wake takes the static slot.
        GameManager.Instance = this;
    }
    private void Update()
    {
        // Sampled once per frame so the hover and click raycasts below agree on the same point.
        this.mousePosition = Input.mousePosition;

        // Rebuilds the inspector list from scratch each frame; the inner break stops listing a
        // player's cards at the first null entry, so later cards of that player are left out.
        this.DEBUGcardsByPlayerDictionary.Clear();
        int cptTemp = 0;
        foreach (KeyValuePair<NetworkIdentity, List<Card>> kvp in cardsByPlayerDictionary)
        {
            cptTemp++;
            foreach (var item in kvp.Value)
            {
                if (item == null) break;
                this.DEBUGcardsByPlayerDictionary.Add(item.CardTypeString);
            }
        }
        this.DEBUTCountDict = cptTemp;


        if(this.playerList != null)
        {
            this.DEBUGCountPlayer.Clear();
            for (int i = 0; i < playerList.Count; i++)
            {
                // Null entries are skipped so a partly filled list can still be shown.
                if (playerList[i] == null) continue;
                var item = playerList[i];
                var netId = item.netId;
                this.DEBUGCountPlayer.Add(netId.ToString());
            }
        }

        this.DEBUGCountPlayerReady = this.clientsAreReady.Count;

        if (NetworkClient.active)
        {
            // Input runs only while the choosing step is open, fewer than playersNumber cards have
            // been picked this turn, and the local player is the one at playerIndexMustPlay; every
            // other client skips the raycasts.
            if (this.OnChoosingCardStep && this.numberOfCardChoosed < this.playersNumber && Player.Local.netIdentity == this.playerList[playerIndexMustPlay])
            {
                // Hover handling comes first, then click handling, which only reacts to cards
                // whose CardIsSelected is already true.
                UpdateDraggingCardsPositionsOnCamera();
                UpdateClickCardManagement();
            }
            // Each NamePlayer label takes the camera's Euler angles, so all labels turn with the
            // camera wherever it orbits.
            var looking = this.cameraGame.transform.eulerAngles;
            foreach (var namePlayer in FindObjectsOfType<NamePlayer>())
            {
                namePlayer.transform.rotation = Quaternion.Euler(looking.x, looking.y, looking.z);
            }
        }
    }
    /// <summary>
    /// Shared startup for server and clients. Each while loop is a barrier polled every 0.1 or 0.2
    /// seconds, and their order matters: the client must exist and be ready before CmdAddPlayer,
    /// the list must be full before roles map to playerList indices, and clients must see
    /// isInitialized before InitializeGame reads cardsByPlayerDictionary. On a host both the server
    /// and client branches run in this same coroutine.
    /// </summary>
    IEnumerator Start()
    {
        // Registered before any wait, so the StartGameMessage the server sends at the end of this
        // coroutine finds a handler.
        NetworkClient.RegisterHandler<StartGameMessage>(OnStartGameReceived);

        Debug.Log("Start gameManager");
        if (NetworkClient.active)
        {
            // The canvas exists only on clients; its end-game canvas starts active only when the
            // match configuration is in debug mode, and its OnEndGame event drives QuitGame.
            this.canvasGameManagerPrefab = Resources.Load<CanvasGameManager>("Prefabs/CanvasGameManager");
            this.canvasGameManager = Instantiate(this.canvasGameManagerPrefab);
            this.canvasGameManager.transform.SetParent(transform);
            this.canvasGameManager.InitializeImages();
            this.canvasGameManager.ActiveEndGameCanvas(GameMatchConfiguration.IsDebug);
            this.canvasGameManager.OnEndGame += QuitGame;

            // Waits for the local Player object and its identity, which CmdAddPlayer sends further
            // down.
            while (Player.Local?.netIdentity == null)
            {
                Debug.Log("Player local null");
                yield return new WaitForSeconds(.2f);
            }

            // Commands are sent only after the client is ready, hence this second wait.
            while (NetworkClient.ready == false)
            {
                Debug.Log("Client not ready");
                yield return new WaitForSeconds(.2f);
            }
        }
        // allPlayersAreConnected is a SyncVar, so setting it here also releases the wait below on
        // every client; a pure client just polls until the value arrives.
        if (NetworkServer.active)
        {
            this.allPlayersAreConnected = true;
        }

        while (this.allPlayersAreConnected != true)
        {
            Debug.Log("NetworkServer.connections.Count wrong");
            yield return new WaitForSeconds(.2f);
        }

        // Each client, including a host's local client, adds its own identity; the server appends
        // in arrival order, and that order becomes the seat order behind every index used in this
        // class.
        if (NetworkClient.active)
        {
            Debug.Log("Client add Player local to server");
            CmdAddPlayer(Player.Local.netIdentity);
        }

        // Both sides wait until the synced list reaches the expected count.
        while (playerList.Count != playersNumber)
        {
            Debug.Log("playerList Count " + playerList.Count.ToString() + " wrong : Need " + this.playersNumber.ToString());
            yield return new WaitForSeconds(.1f);
        }

        // A list of the right length can still hold null identities on a client, so the loop below
        // rechecks the whole list every 0.2 seconds until no entry is null.
        bool incorrectList = false;
        foreach (var item in playerList)
        {
            if (item == null)
            {
                incorrectList = true;
                break;
            }
        }

        while (incorrectList == true)
        {
            Debug.Log("GameManager PlayerList contains null object");
            yield return new WaitForSeconds(.2f);

             incorrectList = false;
            foreach (var item in playerList)
            {
                if (item == null)
                {
                    incorrectList = true;
                    break;
                }
            }
        }

        Debug.Log("Begin Initialization");
        // Only the server deals; it clears the ready set first so acknowledgements from an earlier
        // phase cannot satisfy the first barrier inside InitializeServerGame.
        if (NetworkServer.active)
        {
            Debug.Log("Begin Server Initialization");
            ServResetPlayerIsReadyDictionary();
            yield return InitializeServerGame();
            // Set only after both dealing handshakes inside InitializeServerGame finish, so
            // clients already hold their card dictionary when they pass the next wait.
            this.isInitialized = true;
        }

        while (this.isInitialized != true)
        {
            Debug.Log("Client wait the server initialization");
            yield return new WaitForSeconds(.1f);
        }

        // InitializeGame needs isInitialized and the card dictionary; InitializePlayersName needs
        // the full playerList and the synced board radius.
        yield return InitializeGame();
        InitializePlayersName();

        Debug.Log("Start game");
        if (NetworkServer.active)
        {            
            // Each client is told the game has started through its own connection, then the turn
            // loop begins on the server.
            foreach (var player in playerList)
            {
                player.connectionToClient.Send(new StartGameMessage());
            }
            StartCoroutine(StartGame());
        }
    }

    #region GAME

    /// <summary>
    /// Called by each client from Start with no authority check; playerList is a SyncList, so the
    /// append reaches all clients and counts toward the wait in Start.
    /// </summary>
    [Command(requiresAuthority =false)]
    public void CmdAddPlayer(NetworkIdentity inNetworkIdentity)
    {
        Debug.Log("Add player " + inNetworkIdentity?.ToString() + "  " + inNetworkIdentity.netId.ToString());
        playerList.Add(inNetworkIdentity);
    }

    /// <summary>
    /// Server side only
    /// </summary>
    /// <returns></returns>
    [Server]
    IEnumerator InitializeServerGame()
    {
        // Loads the prefabs the dealing step instantiates; this runs only on the server, so
        // clients never hold cardPrefab or planeToPlaceCardsPrefab.
        cardPrefab = Resources.Load<Card>("Prefabs/Card");
        planeToPlaceCardsPrefab = Resources.Load<PlaneToPlaceObject>("Prefabs/PlaneToPlaceObject");

        // Calcul rayon du cercle autour des joueurs
        int nbrSides = this.playersNumber < 3 ? 3 : this.playersNumber;
        // Fewer than three players still use a triangle here. Example: 4 players give 350 ×
        // cos(45°) ≈ 247.5, while 3 or 2 players give 350 × cos(60°) = 175. The same value sets
        // the board polygon's outerSize and the distance of each player's card plane from the
        // centre.
        bordCircumscribedCircleRadius = 350f * Mathf.Cos(Mathf.PI / nbrSides);

        // One defuser per player, so allies win once playersNumber defusers are revealed; the RPC
        // copies the count to clients for the HUD.
        SetNumberOfDefuserRemaining(playersNumber);

        // On récupère le nombre de joueurs + le nombre de joueurs pour chaque infos 
        Dictionary<string, int> dictionaryRolesNumberByType = GetTimeBombPlayersRoleDictionary(this.playersNumber);
        // Kept in a field because each later turn reshuffles from it after chosen cards have been
        // subtracted.
        currentDeckComposition = GetTimeBombStartDeckDictionary(this.playersNumber);

        // On mélange les rôles suivant le nombre de joueurs
        List<string> roleCards = GetRandomCardList(dictionaryRolesNumberByType);

        // On mélange la liste des cartes actions
        List<string> deckCards = GetRandomCardList(currentDeckComposition);

        // On distribue les rôles à chaque joueur
        List<List<string>> roleCardByPlayer = DistributeAllCardsAtPlayers(this.playersNumber, ref roleCards, false);

        // On distribue les cartes à chaque joueur
        List<List<string>> deckCardByPlayer = DistributeAllCardsAtPlayers(this.playersNumber, ref deckCards, false);

        // On instancie chaque JoueurNetwork correspond à détenir les informations concernant ses cartes
        InstanciateTimeBombRoleCards(roleCardByPlayer);

        // Waits for both client handshakes inside before choosing who plays first.
        yield return InstanciateTimeBombDeckCards(deckCardByPlayer);

        // Premier joueur a piocher
        this.playerIndexMustPlay = GetRandomPlayerIndex(playerList.Count);
        // A random seat starts, and the per-turn pick counter starts at zero.
        this.numberOfCardChoosed = 0;
    }

    /// <summary>
    /// Makes the server and client counters equal at the start; later changes come from
    /// CmdChosingCardByPlayerClick and RpcReduceNumberOfDefuserRemaining.
    /// </summary>
    [Server]
    void SetNumberOfDefuserRemaining(int inPlayerNumber)
    {
        this.numberOfDefuserRemaining = inPlayerNumber;
        RpcSetNumberOfDefuserRemaining(inPlayerNumber);
    }

    [ClientRpc]
    void RpcSetNumberOfDefuserRemaining(int inNumber)
    {
        this.numberOfDefuserRemaining = inNumber;
    }

    /// <summary>
    /// Client and Server side
    /// Initialize game in client player
    /// </summary>
    /// <returns></returns>
    [Client]
    IEnumerator InitializeGame()
    {
        // Builds the table as a regular polygon with one side per player at the radius the server
        // computed; its material comes from the client canvas, so canvasGameManager must already
        // exist.
        GameObject bord = Instantiate(Resources.Load("Prefabs/BordPolygon"), Vector3.zero, Quaternion.identity) as GameObject;
        bord.transform.SetParent(transform);
        PolygonRenderer bordRenderer = bord.GetComponent<PolygonRenderer>();
        bordRenderer.height = .05f;
        bordRenderer.numberOfSides = this.playersNumber;
        bordRenderer.isFlatTopped = true;
        bordRenderer.outerSize = this.bordCircumscribedCircleRadius;
        bordRenderer.material = canvasGameManager.BordMaterial;

        // Finds the local player's place by counting dictionary entries, with cpt raised before
        // the test so the first entry counts as 1, then orbits the camera about world Y; the
        // result depends on the order the dictionary enumerates. Example: 4 players, local player
        // first: angleValue = (π/2 + π)/2 = 3π/4, angle = −135 − 90 = −225, plus 90 gives −135
        // degrees.
        int cpt = 0;
        foreach (KeyValuePair<NetworkIdentity, List<Card>> kvp in cardsByPlayerDictionary)
        {
            cpt++;
            if (kvp.Key == Player.Local.netIdentity)
            {
                float angle2Add = 360f / this.playersNumber;
                float angleValue = (2 * Mathf.PI * cpt / this.playersNumber);
                angleValue += 2 * Mathf.PI * (cpt + 1) / this.playersNumber;
                angleValue /= 2.0f;
                float angle = -angleValue * Mathf.Rad2Deg - 90;
                this.cameraGame.transform.RotateAround(Vector3.zero, Vector3.up, angle + angle2Add);
                break;
            }
        }

        // Clears any pending press state before input is allowed.
        this.isChoosingCard = false;
        this.cameraGame.InitializeCamera();
        this.cameraGame.EnableCameraRotation(true);

        // The HUD shows the local player's NameId.
        this.canvasGameManager.SetTextNameRole(Player.Local.NameId);

        yield return null;
    }

    /// <summary>
    /// Server side only
    /// </summary>
    /// <returns></returns>
    [Server]
    IEnumerator StartGame()
    {
        // A one-second pause after the start messages, then whole turns repeat until a bomb, the
        // last defuser or the turn limit sets gameIsOver.
        yield return new WaitForSeconds(1);

        while (this.gameIsOver != true)
        {
            yield return DoPlayNewTurn();
        }

        yield return EndGame();
    }

    /// <summary>
    /// Server side only
    /// </summary>
    /// <returns></returns>
    [Server]
    public IEnumerator DoPlayNewTurn()
    {
        // Opens a turn: selectability is recomputed for the current seat, every client is told
        // whose turn it is, and the synced choosing flag lets that player's client start
        // raycasting.
        UpdateCardDragging();
        RpcUpdateImageYourTurn(playerList[this.playerIndexMustPlay]);
        this.OnChoosingCardStep = true;

        // This loop does not count picks itself; CmdChosingCardByPlayerClick raises
        // numberOfCardChoosed, and this polls until there is one pick per player or a pick ended
        // the game. Example: with 4 players the turn ends after the fourth pick.
        while (this.numberOfCardChoosed < this.playersNumber && !this.gameIsOver)
        {
            yield return new WaitForSeconds(.1f);
        }
        // turnsLeft drops before the redeal so the new hands are sized by the new value. Example:
        // 4 players, turnsLeft 5 → 4, and the 16 remaining cards go 4 per player.
        this.turnsLeft = this.turnsLeft - 1;
        this.OnChoosingCardStep = false;

        yield return new WaitForSeconds(2);

        if (!gameIsOver)
        {
            yield return InstanciateTimeBombNewTurn();
            // The counter resets only after the new deal, while the choosing flag is already
            // false, so no client raycasts during the redeal.
            this.numberOfCardChoosed = 0;
        }
    }

    /// <summary>
    /// Server side only
    /// </summary>
    /// <returns></returns>
    [Server]
    IEnumerator EndGame()
    {
        // Reads enemyWin, which CmdChosingCardByPlayerClick sets when a pick ends the game, shows
        // the matching result image on clients, reveals roles by colouring names, and opens the
        // end canvas two seconds later.
        yield return new WaitForSeconds(2.0f);

        if (enemyWin)
        {
            this.EnemyWin();
        }
        else
        {
            this.AllyWin();
        }

        this.RpcSetColorPlayerEndGame();

        yield return new WaitForSeconds(2.0f);
        this.RpcUpdateEndGameCanvas();
    }

    [Server]
    void EnemyWin()
    {
        RpcEnemyWin();
    }

    [ClientRpc]
    void RpcEnemyWin()
    {
        this.canvasGameManager.ActiveImageEnemyWin();
    }

    [Server]
    void AllyWin()
    {
        RpcAllyWin();
    }

    [ClientRpc]
    void RpcAllyWin()
    {
        this.canvasGameManager.ActiveImageAllyWin();
    }

    [ClientRpc]
    void RpcUpdateEndGameCanvas()
    {
        this.canvasGameManager.ActiveEndGameCanvas(true);
    }

    #region END GAME

    [Client]
    void QuitGame()
    {
        // Unsubscribes first so a repeated end-game event cannot send the command twice.
        this.canvasGameManager.OnEndGame -= QuitGame;
        // On dit au server qu'on quite et il gère le back to menu du client 
        this.CmdQuitGame(Player.Local.connectionToClient);
    }

    [Command(requiresAuthority = false)]
    void CmdQuitGame(NetworkConnectionToClient conn)
    {
        // Raises OnEndGame on the server with false, which tells a voluntary quit apart from the
        // disconnect path below that passes true.
        this.OnEndGame.Invoke(conn, false, this);
    }

    [ServerCallback]
    public void OnPlayerDisconnected(NetworkConnectionToClient conn)
    {
        // Only connections whose identity sits in this playerList raise the event; other
        // disconnects are ignored here.
        if (this.playerList.Contains(conn.identity))
        {
            this.OnEndGame.Invoke(conn, true, this);
        }
    }

    [ClientRpc]
    void RpcSetColorPlayerEndGame()
    {
        // For each label, scans the synced role dictionary for the identity whose playerList index
        // equals the label's IndexPlayer, then colours the label blue for Ally and red for Enemy.
        foreach (var namePlayer in FindObjectsOfType<NamePlayer>())
        {
            var indexPlayer = namePlayer.IndexPlayer;

            var role = Role.Undefined;
            foreach (KeyValuePair<NetworkIdentity, Role> kvp in roleByPlayerDictionary)
            {
                NetworkIdentity netIdentity = kvp.Key;
                role = kvp.Value;

                if (playerList.IndexOf(netIdentity) == indexPlayer)
                {
                    break;
                }
            }
            if (role == Role.Ally)
            {
                namePlayer.SetColor(Color.blue);
            }
            else if (role == Role.Enemy)
            {
                namePlayer.SetColor(Color.red);
            }
        }
    }

    #endregion  

    [ClientRpc]
    void RpcInstantiateTimeRoleCards(List<NetworkIdentity> inPlayerList, List<List<string>> inRoleCardByPlayer)
    {
        // The synced playerList may not have reached this client yet: the server sends its order along.
        int index = inPlayerList.IndexOf(Player.Local.netIdentity);
        // Walks the per-player role lists up to the local player's position; if the local identity
        // is absent from the sent list, index is -1 and no role image is set.
        int cpt = 0;
        foreach (var roleByplayer in inRoleCardByPlayer)
        {
            if (index != cpt)
            {
                cpt++;
                continue;
            }
            // A role hand must hold exactly one card; any other size leaves the HUD role image
            // unchanged.
            if (roleByplayer.Count != 1) return;

            var roleName = roleByplayer.First();
            Debug.Log(roleName);

            TextureTimeBombCardManager.GetDeckSpriteByName(roleName, out var spriteRole, out var spriteRoleBack);

            canvasGameManager.SetImageRole(spriteRole);
            return;
        }
    }

    [Client]
    private void InitializePlayersName()
    {
        // Places one name label per seat on a circle 70 units outside the board radius and 15
        // units up, at the middle angle of that seat's polygon slice. Every label gets the yaw
        // computed here for the local player's seat, and Update then overrides their rotation to
        // follow the camera.
        namePlayerPrefab = Resources.Load<NamePlayer>("Prefabs/NamePlayer");
        var index = this.playerList.IndexOf(Player.Local.netIdentity);
        var angleValue = (2 * Mathf.PI * index / this.playersNumber);
        angleValue += 2 * Mathf.PI * (index + 1) / this.playersNumber;
        angleValue /= 2.0f;
        float angleEuler = -(angleValue * Mathf.Rad2Deg) - 90;
        var cpt = 0;
        // Example with 4 players and radius 247.5: seat 0 sits at π/4, so its label lands at about
        // (224.5, 15, 224.5); IndexPlayer stores the seat so turn and end-game colouring can find
        // the label.
        foreach (var player in this.playerList)
        {
            angleValue = (2 * Mathf.PI * cpt / this.playersNumber);
            angleValue += 2 * Mathf.PI * (cpt + 1) / this.playersNumber;
            angleValue /= 2.0f;
            float radiusPos = this.bordCircumscribedCircleRadius + 70;

            Vector3 directionn = new Vector3(Mathf.Cos(angleValue) * radiusPos, 15.0f, Mathf.Sin(angleValue) * radiusPos);

            var instantiateObj = Instantiate<NamePlayer>(namePlayerPrefab, directionn, Quaternion.Euler(0, angleEuler, 0));
            instantiateObj.transform.SetParent(this.transform);
            instantiateObj.IndexPlayer = cpt;

            // The label text is the NameId of the Player component on that identity's object.
            var playerName = player.gameObject.GetComponent<Player>().NameId;
            instantiateObj.GetComponent<TMP_Text>().text = playerName;
            cpt++;
        }
    }

    #endregion

    #region CARD

    /// <summary>
    /// Runs on each client after the server's last handshake. It waits until every player has an
    /// entry and the card total equals turnsLeft × player count, then gives each card only its back
    /// material, passing null for the front, so hands appear face down. Example: 4 players on the
    /// first turn need 4 entries and 20 cards.
    /// </summary>
    private IEnumerator UpdateTextureOnPlayer()
    {
        var resultCard = CountNbCards();
        int totalCards = this.turnsLeft * this.playerList.Count;
        while (this.cardsByPlayerDictionary.Count != this.playerList.Count || totalCards != resultCard)
        {
            Debug.Log("this.cardsByPlayerDictionary.Count != this.playerList.Count");
            resultCard = CountNbCards();
            yield return new WaitForSeconds(.1f);
        }

        foreach (KeyValuePair<NetworkIdentity, List<Card>> kvp in this.cardsByPlayerDictionary)
        {
            foreach (var card in kvp.Value)
            {
                TextureTimeBombCardManager.GetDeckMaterialsByName(card.CardTypeString, out var materialCard, out var materialCardBack);
                card.UpdateTextures(null, materialCardBack);
            }
        }
    }

    /// <summary>
    /// Sums hand sizes across all entries; an empty dictionary gives 0.
    /// </summary>
    private int CountNbCards()
    {
        var resultCard = 0;
        foreach (KeyValuePair<NetworkIdentity, List<Card>> kvp in this.cardsByPlayerDictionary)
        {
            resultCard += kvp.Value.Count;
        }
        return resultCard;
    }


    /// <summary>
    /// Server-side pass over every object tagged "Deck Card": cards of other seats become
    /// selectable and the current player's own cards do not, so a player picks only from others'
    /// hands.
    /// </summary>
    [Server]
    private void UpdateCardDragging()
    {
        List<Card> listCardInGame = new List<Card>();

        GameObject[] cards = GameObject.FindGameObjectsWithTag("Deck Card");

        foreach (var card in cards)
        {
            var cardTemp = card.GetComponent<Card>();
            listCardInGame.Add(cardTemp);
        }

        foreach (var item in listCardInGame)
        {
            if (item != null && item.PlayerIndex != this.playerIndexMustPlay)
            {
                item.CardCanBeSelected = true;
            }
            else
            {
                item.CardCanBeSelected = false;
            }
        }

    }

    /// <summary>
    /// Runs every frame for the active player: sends an unselect command for every card in the
    /// local dictionary, then, if the cursor ray hits a selectable, not yet chosen object tagged
    /// "Deck Card", sends a select command for it. Commands from one client arrive in order, so the
    /// select sent last wins over the unselect sent earlier for the same card.
    /// </summary>
    private void UpdateDraggingCardsPositionsOnCamera()
    {
        RaycastHit hit;

        // Check if card not moved           
        foreach (KeyValuePair<NetworkIdentity, List<Card>> kvp in cardsByPlayerDictionary)
        {
            foreach (var card in kvp.Value)
            {
                CmdUnSelectCard(card);
            }
        }
        // Raycast Position On Ray Of Ecran
        Ray ray = cameraGame.CameraView.ScreenPointToRay(mousePosition);

        // The hit is only read through its collider, which stays null when the ray hits nothing.
        Physics.Raycast(ray, out hit);

        var obj = hit.collider?.gameObject;
        if (obj == null)
            return;

        if (obj.tag != "Deck Card")
            return;

        Card card2Change = obj.GetComponent<Card>();

        if (card2Change == null)
            return;

        if (!card2Change.CardCanBeSelected)
            return;

        if (card2Change.IsChoosed == false)
        {
            CmdSelectCard(card2Change);
        }
    }

    /// <summary>
    /// A pick counts only as a press and release over the same card: pressing over a card whose
    /// CardIsSelected is true remembers it, and releasing while still over that card sends the
    /// choice to the server. Releasing anywhere else clears the remembered card, so moving off a
    /// card cancels the pick.
    /// </summary>
    private void UpdateClickCardManagement()
    {
        RaycastHit hit;

        // Raycast Position On Ray Of Ecran
        Ray ray = cameraGame.CameraView.ScreenPointToRay(mousePosition);

        Physics.Raycast(ray, out hit);

        var obj = hit.collider?.gameObject;
        if (obj != null && obj.tag == "Deck Card")
        {
            Card card2Change = obj.GetComponent<Card>();

            if (card2Change != null && card2Change.CardIsSelected)
            {
                if (Input.GetMouseButton(0) && !isChoosingCard)
                {
                    isChoosingCard = true;
                    choosedCard = card2Change;
                }

                if (!Input.GetMouseButton(0) && isChoosingCard && this.choosedCard == card2Change)
                {
                    CmdChosingCardByPlayerClick(choosedCard);
                    choosedCard = null;
                    isChoosingCard = false;
                    return;
                }
            }
        }

        // Reached when the cursor is not over a selected card or the release happened over a
        // different card; either way, a released button ends the pending press.
        if (!Input.GetMouseButton(0))
        {
            isChoosingCard = false;
            choosedCard = null;
        }
    }

    /// <summary>
    /// Get the dictionary of deck cards types for starting a new game. server side only
    /// </summary>
    /// <param name="numberOfPlayer"> Number of player for this game</param>
    /// <returns> Dictionary of new deck card types</returns>
    private Dictionary<string, int> GetTimeBombStartDeckDictionary(int numberOfPlayer)
    {
        // Starting deck for n players: one Bomb, n Defusers and 4n − 1 Secure cards, 5n in all.
        // Example: 4 players give 1 + 4 + 15 = 20, five per player for the five turns.
        Dictionary<string, int> timeBombStartDeckDictionary = new Dictionary<string, int>();

        timeBombStartDeckDictionary.Add("Bomb", 1);
        timeBombStartDeckDictionary.Add("Defuser", numberOfPlayer);
        timeBombStartDeckDictionary.Add("Secure", numberOfPlayer * 4 - 1);

        return timeBombStartDeckDictionary;
    }

    /// <summary>
    /// Get the dictionary of each type role in a specific game
    /// </summary>
    /// <param name="numberOfPlayer"> Number of player for this game</param>
    /// <returns> Dictionary of each type role in a specific game</returns>
    private Dictionary<string, int> GetTimeBombPlayersRoleDictionary(int numberOfPlayer)
    {
        // Role counts by player count: 3 → 1 enemy and 2 allies, 4 or 5 → 2 and 3, 6 → 2 and 4, 7
        // or 8 → 3 and 5. When roles outnumber players, as with 4 or 7, the full-rounds deal
        // leaves the extra role card undealt.
        int numberOfEnnemy = 1;
        int numberOfAlly = 2;

        if (numberOfPlayer >= 4)
        {
            numberOfEnnemy += 1;
            numberOfAlly += 1;
        }
        if (numberOfPlayer >= 6)
        {
            numberOfAlly += 1;
        }
        if (numberOfPlayer >= 7)
        {
            numberOfEnnemy += 1;
            numberOfAlly += 1;
        }

        var finalDict = new Dictionary<string, int>();

        // Each role card gets a distinct number, 1–5 for allies and 1–3 for enemies, so every key
        // is unique with a count of 1. The counts above never exceed 5 allies or 3 enemies, the
        // limits past which the helper would return null.
        List<int> randomArrayAlly = GetRandomIndexList(1, 5, numberOfAlly);
        List<int> randomArrayEnemy = GetRandomIndexList(1, 3, numberOfEnnemy);

        foreach (var value in randomArrayAlly)
        {
            finalDict.Add("Ally " + value, 1);
        }
        foreach (var value in randomArrayEnemy)
        {
            finalDict.Add("Enemy " + value, 1);
        }

        return finalDict;
    }


    /// <summary>
    /// Get a random list of index including inMinIncludeIndex and inMaxIncludeIndex
    /// </summary>
    /// <param name="inMinIncludeIndex"></param>
    /// <param name="inMaxIncludeIndex"></param>
    /// <param name="inNumberOfIndexToTake"></param>
    /// <returns> Random list of index , null if incorrect indiex min and max</returns>
    private static List<int> GetRandomIndexList(int inMinIncludeIndex, int inMaxIncludeIndex, int inNumberOfIndexToTake)
    {
        // Fills the inclusive range, shuffles it with a Fisher–Yates pass on the shared generator,
        // and returns the first inNumberOfIndexToTake values, so the result has no repeats.
        // Example: (1, 5, 3) might yield [4, 1, 5]. Asking for more values than the range holds
        // returns null; asking for 0 returns an empty list.
        var randomList = new List<int>();

        for (int i = inMinIncludeIndex; i <= inMaxIncludeIndex; i++)
        {
            randomList.Add(i);
        }
        int cptList = randomList.Count;

        if(inNumberOfIndexToTake > cptList)
        {
            return null;
        }

        for (int i = cptList - 1; i > 0; i--)
        {
            int i1 = random.Next(i + 1);
            int tmp = randomList[i1];
            randomList[i1] = randomList[i];
            randomList[i] = tmp;
        }

        var returnedList = new List<int>();
        for (int i = 0; i < inNumberOfIndexToTake; ++i)
        {
            returnedList.Add(randomList[i]);
        }
        return returnedList;
    }

    /// <summary>
    /// Check if ally has win
    /// </summary>
    /// <returns></returns>
    private bool CheckAllyVictory()
    {
        // True once the server's defuser counter is at zero or below.
        if (this.numberOfDefuserRemaining <= 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Initialise the list of Role from the list of lists cards role. server side only
    /// </summary>
    /// <param name="inRoleCardByPlayer"></param>
    [Server]
    private void InstanciateTimeBombRoleCards(List<List<string>> inRoleCardByPlayer)
    {
        // Maps the i-th dealt role list to playerList[i]; a list whose first card starts with
        // "Ally" gives Role.Ally and any other gives Role.Enemy. Each list must hold at least one
        // card, since First throws on an empty list. The synced dictionary carries roles to
        // clients, and the RPC then sends role names in seat order for each client's HUD.
        this.roleByPlayerDictionary.Clear();

        int cpt = 0;
        foreach (List<string> roleCardsByPlayer in inRoleCardByPlayer)
        {
            NetworkIdentity id = this.playerList[cpt];
            Role role2Set;

            if (roleCardsByPlayer.First().StartsWith("Ally"))
            {
                role2Set = Role.Ally;
            }
            else
            {
                role2Set = Role.Enemy;
            }
            this.roleByPlayerDictionary.Add(id, role2Set);
            cpt++;
        }
        RpcInstantiateTimeRoleCards(this.playerList.ToList(), inRoleCardByPlayer);
    }

    /// <summary>
    /// Relays a text from any client to every client's log; no authority is required.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void CmdSendMessage(string inMessage)
    {
        RpcSendMessage(inMessage);
    }

    [ClientRpc]
    private void RpcSendMessage(string inMessage)
    {
        Debug.Log(inMessage);
    }


    /// <summary>
    /// Server side only
    /// </summary>
    /// <param name="inDeckCardByPlayer"></param>
    /// <returns></returns>
    [Server]
    private IEnumerator InstanciateTimeBombDeckCards(List<List<string>> inDeckCardByPlayer)
    {
        // Clears the server's card map and refills it in seat order; lookups elsewhere that match
        // PlayerIndex to an entry's enumeration position rely on this insertion order.
        cardsByPlayerDictionary.Clear();

        int indexPlayer = 0;
        int numberOfPlayer = playersNumber;
        float radiusStillShowingCardOnTheBord = this.bordCircumscribedCircleRadius;
        foreach (List<string> cardByPlayer in inDeckCardByPlayer)
        {
            // Clac des cartes par joueur
            if (indexPlayer > playerList.Count - 1)
            {
                // Hands beyond the seated players are not placed.
                break;
            }
            // The same mid-slice angle as the name labels: seat k sits at π(2k + 1)/n. Example: 4
            // players, seat 1 → 3π/4, yaw −225°, and with radius 247.5 the plane is at about
            // (−175, 10, 175).
            var angleValue = (2 * Mathf.PI * indexPlayer / numberOfPlayer);
            angleValue += 2 * Mathf.PI * (indexPlayer + 1) / numberOfPlayer;
            angleValue /= 2.0f;
            float angleEuler = -(angleValue * Mathf.Rad2Deg) - 90;
            Vector3 playerCardsPlanePos = new Vector3(Mathf.Cos(angleValue) * radiusStillShowingCardOnTheBord, 10.0f, Mathf.Sin(angleValue) * radiusStillShowingCardOnTheBord);

            PlaneToPlaceObject resultInstance = Instantiate<PlaneToPlaceObject>(planeToPlaceCardsPrefab, Vector3.zero, Quaternion.identity);
            resultInstance.transform.SetParent(transform);

            resultInstance.transform.rotation = Quaternion.Euler(0, angleEuler, 180);
            resultInstance.transform.position = playerCardsPlanePos;

            // Id is the seat index that CmdUpdateTimeBombCardPositionsOnTable uses to find the
            // plane again; the tag lets InstanciateTimeBombNewTurn destroy every plane at once.
            resultInstance.Id = indexPlayer;
            resultInstance.tag = "Plane Deck Card";

            // Clac des positions finales des cartes par joueur
            GetCardsPositionsOnTableOnSpecificPlane(30 * cardByPlayer.Count, 37, this.turnsLeft, resultInstance, out var transformResult, out var quaternionResult);

            // The slots computed above span 30 units per card at local z 37 and hold turnsLeft
            // entries, so a hand may not exceed turnsLeft cards. Example: 5 cards span 150 units,
            // at x = 75, 37.5, 0, −37.5, −75.
            NetworkIdentity currentPlayer = playerList[indexPlayer];
            // Each card takes the owning player's NetworkMatch matchId, placing it in the same
            // match as that player.
            Guid playerMatchId = currentPlayer.gameObject.GetComponent<NetworkMatch>().matchId;

            List<Card> cardsByPlayerList = new List<Card>();
            for (int cardIndex = 0; cardIndex < cardByPlayer.Count; cardIndex++)
            {
                string cardByPlayer2Instance = cardByPlayer[cardIndex];
                // Clac des cartes par joueur + ajout des bits information sur ces cartes
                Card cardByPlayerInstance = Instantiate<Card>(cardPrefab, transformResult[cardIndex], quaternionResult[cardIndex]);
                cardByPlayerInstance.ObjectTag = "Deck Card";
                cardByPlayerInstance.PlayerIndex = indexPlayer;
                cardByPlayerInstance.InitialPosition = transformResult[cardIndex];
                cardByPlayerInstance.InitialQuaternion = quaternionResult[cardIndex];
                cardByPlayerInstance.CardTypeString = cardByPlayer2Instance;
                cardByPlayerInstance.CardCanBeDragging = false;
                cardByPlayerInstance.CardCanBeSelected = false;
                cardByPlayerInstance.IsChoosed = false;
                cardByPlayerInstance.GetComponent<NetworkMatch>().matchId = playerMatchId;
                cardByPlayerInstance.transform.SetParent(transform);
                
                NetworkServer.Spawn(cardByPlayerInstance.gameObject);

                cardsByPlayerList.Add(cardByPlayerInstance);
            }
            cardsByPlayerDictionary.Add(currentPlayer, cardsByPlayerList);
            indexPlayer++;
        }
        // First handshake: acknowledgements are cleared, then each client empties its own map in
        // RpcResetSyncCardsByPlayerDictionary and acknowledges, and the server waits for one per
        // player.
        ServResetPlayerIsReadyDictionary();

        // Snapshots keys and values into parallel lists so the same entries can be resent in order
        // after the barrier; on a host the reset RPC clears this very dictionary, leaving the
        // snapshot as the only copy.
        var cardsByPlayerDictionaryTemp = new List<List<Card>>();
        var netIdentityByPlayerDictionaryTemp = new List<NetworkIdentity>();
        foreach (KeyValuePair<NetworkIdentity, List<Card>> kvp in cardsByPlayerDictionary)
        {
            cardsByPlayerDictionaryTemp.Add(kvp.Value);
            netIdentityByPlayerDictionaryTemp.Add(kvp.Key);
        }

        RpcResetSyncCardsByPlayerDictionary();

        yield return WaitAllPlayersAreReady();

        // Second handshake: each client acknowledges once its map holds playersNumber entries, and
        // only then does the reveal RPC run, so UpdateTextureOnPlayer sees complete hands.
        ServResetPlayerIsReadyDictionary();
        var cptIdentityTemp = 0;
        foreach (var item in cardsByPlayerDictionaryTemp)
        {
            RpcAddSyncCardsByPlayerDictionary(netIdentityByPlayerDictionaryTemp[cptIdentityTemp], item);
            cptIdentityTemp++;
        }

        yield return WaitAllPlayersAreReady();

        RpcInstantiateTimeBombCards();

    }

    [ClientRpc]
    private void RpcInstantiateTimeBombCards()
    {
        // Starts the face-down texture wait and refreshes the HUD counts from the map just
        // received.
        StartCoroutine(UpdateTextureOnPlayer());
        UpdateClientTextNumbers();
    }

    [ClientRpc]
    private void RpcUpdateClientTextNumbers()
    {
        UpdateClientTextNumbers();
    }
    
    [ClientRpc]
    private void RpcReduceNumberOfDefuserRemaining()
    {
        // Client copy of the defuser counter; the server lowers its own field alongside this RPC.
        this.numberOfDefuserRemaining -= 1;
    }

    [Client]
    private void UpdateClientTextNumbers()
    {
        // Counts only the local player's hand by type and shows it with the global count of
        // defusers still hidden; other players' hands are not counted.
        int numberOfSecure = 0;
        int numberOfBomb = 0;
        int numberOfDefuser = 0;

        foreach (KeyValuePair<NetworkIdentity, List<Card>> kvp in cardsByPlayerDictionary)
        {
            NetworkIdentity netIdentity = kvp.Key;
            List<Card> cardsByPlayer = kvp.Value;

            if (netIdentity == Player.Local.netIdentity)
            {
                foreach (var card in cardsByPlayer)
                {
                    if (card.CardTypeString == "Secure")
                    {
                        numberOfSecure += 1;
                    }
                    if (card.CardTypeString == "Bomb")
                    {
                        numberOfBomb += 1;
                    }
                    if (card.CardTypeString == "Defuser")
                    {
                        numberOfDefuser += 1;
                    }
                }
                break;
            }
        }
        this.canvasGameManager.SetNumbersOfCardsText(numberOfSecure.ToString(), numberOfBomb.ToString(), numberOfDefuser.ToString(), this.numberOfDefuserRemaining.ToString());
    }

    /// <summary>
    /// Update the gameplane + new deck for each player and distribute the new turn card deck. Server side only
    /// </summary>
    /// <returns></returns>
    [Server]
    private IEnumerator InstanciateTimeBombNewTurn()
    {
        // With turns left, every spawned card and plane is destroyed on the network and a fresh
        // deal is made from the reduced composition, so hands shrink by one card per turn. At
        // zero, gameIsOver ends the server's turn loop.
        if (this.turnsLeft > 0)
        {
            // On supprime tous les objects card de la scene
            GameObject[] objsToDelete = GameObject.FindGameObjectsWithTag("Deck Card");

            foreach (GameObject obj in objsToDelete)
            {
                NetworkServer.Destroy(obj);
            }

            GameObject[] planeToDelete = GameObject.FindGameObjectsWithTag("Plane Deck Card");

            foreach (GameObject obj in planeToDelete)
            {
                NetworkServer.Destroy(obj);
            }

            List<string> deckCards = GetRandomCardList(this.currentDeckComposition);
            List<List<string>> deckCardByPlayer = DistributeAllCardsAtPlayers(this.playersNumber, ref deckCards, false);

            yield return InstanciateTimeBombDeckCards(deckCardByPlayer);
        }
        else
        {
            Debug.Log("Error : Turns left 0");
            this.gameIsOver = true;
        }
    }

    /// <summary>
    /// Set player ready Wait utils he get the new Card position
    /// </summary>
    /// <param name="inNetworkIdentity"></param>
    [Command(requiresAuthority = false)]
    private void CmdSetPlayerIsReadyDictionary(NetworkIdentity inNetworkIdentity)
    {
        // A HashSet, so repeated acknowledgements from the same identity count once.
        this.clientsAreReady.Add(inNetworkIdentity);
    }


    /// <summary>
    /// Set dictionary player ready to false to wait new plane 
    /// </summary>
    [Server]
    private void ServResetPlayerIsReadyDictionary()
    {
        // Must come before each RPC whose acknowledgements are awaited, or entries from the
        // previous phase would satisfy the next wait.
        this.clientsAreReady.Clear();
    }

    /// <summary>
    /// Wait all player are ready
    /// </summary>
    /// <returns></returns>
    private IEnumerator WaitAllPlayersAreReady()
    {
        // Polls every 0.1 seconds until the number of acknowledgements equals playerList.Count.
        while (clientsAreReady == null || playerList == null)
        {
            yield return new WaitForSeconds(.1f);
        }
        // An empty list would let the readiness test pass with zero acknowledgements, so it is
        // waited out first.
        while (playerList.Count == 0)
        {
            yield return new WaitForSeconds(.1f);
        }

        bool wait = true;
        while (wait)
        {
            wait = false;
            if (clientsAreReady.Count != playerList.Count)
            {
                wait = true;
                yield return new WaitForSeconds(.1f);
            }
        }
    }

    /// <summary>
    /// Moves the plane whose Id matches the computed seat to radius 250 at that seat's mid-slice
    /// angle, recomputes slots 100 units wide at z 50, writes them into that seat's cards in
    /// FindGameObjectsWithTag order, and records the player as ready. The slot list has turnsLeft
    /// entries, so the seat must not hold more cards than that.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void CmdUpdateTimeBombCardPositionsOnTable(Player inPlayer)
    {
        // Get All player planes relatives gameObjects
        GameObject[] planesObject = GameObject.FindGameObjectsWithTag("Plane Deck Card");
        PlaneToPlaceObject resultPlane = null;

        // Find the player plane
        int playerUsefullIndex = 0;
        foreach (var player in playerList)
        {
            if (player == inPlayer)
                break;

            playerUsefullIndex++;
        }

        foreach (var plane in planesObject)
        {
            var planeScript = plane.GetComponent<PlaneToPlaceObject>();

            if (planeScript == null) continue;

            if (planeScript.Id == playerUsefullIndex)
            {
                resultPlane = planeScript;
            }
        }

        var angleValue = (2 * Mathf.PI * playerUsefullIndex / this.playersNumber);
        angleValue += 2 * Mathf.PI * (playerUsefullIndex + 1) / this.playersNumber;
        angleValue /= 2.0f;
        float angleEuler = -(angleValue * Mathf.Rad2Deg) - 90;
        Vector3 newPlanePos = new Vector3(Mathf.Cos(angleValue) * 250f, 10.0f, Mathf.Sin(angleValue) * 250f);

        resultPlane.transform.rotation = Quaternion.Euler(0, angleEuler, 180);
        resultPlane.transform.position = newPlanePos;

        // Get the new relative cards positions
        GetCardsPositionsOnTableOnSpecificPlane(100f, 50f, this.turnsLeft, resultPlane, out var transformResult, out var quaternionResult);

        // Find each card
        GameObject[] cardsObject = GameObject.FindGameObjectsWithTag("Deck Card");
        int index = 0;
        foreach (var card in cardsObject)
        {
            var cardScript = card.GetComponent<Card>();

            if(cardScript!=null && cardScript.PlayerIndex == playerUsefullIndex)
            {
                cardScript.InitialPosition = transformResult[index];
                cardScript.InitialQuaternion = quaternionResult[index];
                cardScript.CardCanBeDragging = false;
                cardScript.CardCanBeSelected = false;
                cardScript.IsChoosed = false;

                index++;
            }
        }
        CmdSetPlayerIsReadyDictionary(inPlayer.netIdentity);
    }

    #region Message 
    [Command(requiresAuthority = false)]
    private void CmdSelectCard(Card inChoosedCard)
    {
        // Sets the card's selected flag on the server; hover selection reaches the server only
        // through these commands.
        inChoosedCard.CardIsSelected = true;
    }

    [Command(requiresAuthority = false)]
    private void CmdUnSelectCard(Card inChoosedCard)
    {
        inChoosedCard.CardIsSelected = false;
    }

    [Command(requiresAuthority = false)]
    private void CmdChosingCardByPlayerClick(Card inChoosedCard, NetworkConnectionToClient sender = null)
    {
        // Seul le joueur dont c'est le tour choisit, et seulement une carte sélectionnable d'un autre joueur
        if (!this.OnChoosingCardStep || this.gameIsOver || sender.identity != this.playerList[this.playerIndexMustPlay] || !inChoosedCard.CardCanBeSelected)
            return;
        // From here the pick is accepted: the card face is shown on every client, it can no longer
        // be picked, and it is marked chosen.
        Debug.Log("CLICK");
        // On passe la carte choisis par le joueur
        RpcUpdateTextureOnCard(inChoosedCard);

        // Il ne peux plus la selectioner
        inChoosedCard.CardCanBeSelected = false;

        inChoosedCard.IsChoosed = true;
        // The stored pose is flipped 180 degrees about X and moved 100 units along the card's
        // current forward direction.
        inChoosedCard.InitialQuaternion = inChoosedCard.transform.rotation * Quaternion.Euler(new Vector3(180, 0, 0));
        var temporaryPosition = inChoosedCard.InitialPosition;
        temporaryPosition += inChoosedCard.transform.forward * 100;
        inChoosedCard.InitialPosition = temporaryPosition;

        // The server counter drops first, then the clients', keeping both equal. Example: 4
        // players start at 4, and the fourth revealed defuser brings it to 0.
        if (inChoosedCard.CardTypeString == "Defuser")
        {
            // Désamorceur défausser
            this.numberOfDefuserRemaining -= 1;
            this.RpcReduceNumberOfDefuserRemaining();
        }
        // On recalcul le nombre de carte
        RemoveCardInCompositionDeck(this.currentDeckComposition, inChoosedCard.CardTypeString);

        // Finds the owner's list by counting entries up to the card's PlayerIndex, relying on the
        // map holding seats in the order InstanciateTimeBombDeckCards added them, then drops the
        // card from that hand.
        int cpt = 0;
        foreach (KeyValuePair<NetworkIdentity, List<Card>> kvp in cardsByPlayerDictionary)
        {
            if (cpt != inChoosedCard.PlayerIndex)
            {
                cpt++;
                continue;
            }
            foreach (var card in kvp.Value)
            {
                if (card == inChoosedCard)
                {
                    kvp.Value.Remove(inChoosedCard);
                    break;
                }
            }
            break;
        }

        // Resends every hand: clients empty their maps and then receive each entry, so their
        // counts follow the removal.
        this.RpcResetSyncCardsByPlayerDictionary();

        foreach (KeyValuePair<NetworkIdentity, List<Card>> kvp in cardsByPlayerDictionary)
        {
            this.RpcAddSyncCardsByPlayerDictionary(kvp.Key, kvp.Value);
        }

        RpcUpdateClientTextNumbers();
        // On regarde si on a perdu si le joueur tire une bombe
        if (inChoosedCard.CardTypeString == "Bomb")
        {
            // A revealed bomb ends the game for the enemies at once; the pick counter is not
            // raised, and DoPlayNewTurn's loop exits on gameIsOver.
            Debug.Log("Check Enemy victory true");
            this.gameIsOver = true;
            this.enemyWin = true;
            return;
        }

        // On check si la partie est finie => Les alliés ont gagné les cartes de désamorage sont toutes choisis
        if (CheckAllyVictory())
        {
            Debug.Log("Check Ally victory true");
            this.gameIsOver = true;
            this.enemyWin = false;
            return;
        }

        // On passe le jeu au joueur suivant ou on recommence
        this.playerIndexMustPlay = inChoosedCard.PlayerIndex;

        // The owner of the picked card plays next, so turn order follows picks rather than seats;
        // the banner and name colours update on all clients.
        RpcUpdateImageYourTurn(playerList[this.playerIndexMustPlay]);

        // Counted after the turn change; once this reaches playersNumber, DoPlayNewTurn closes the
        // turn.
        this.numberOfCardChoosed = this.numberOfCardChoosed + 1;
        this.UpdateCardDragging();
    }

    #endregion RPC

    [ClientRpc]
    private void RpcUpdateImageYourTurn(NetworkIdentity inNetId)
    {
        // Shows the your-turn state only on the client whose player matches, and colours that
        // seat's label yellow and all others white; the seat comes from this client's synced
        // playerList.
        var isLocal = false;

        if (Player.Local.netIdentity == inNetId)
        {
            isLocal = true;
        }
        this.canvasGameManager.ItsYourTurn(isLocal);

        int cptIndex = playerList.IndexOf(inNetId);

        foreach (var namePlayer in FindObjectsOfType<NamePlayer>())
        {         
            if(namePlayer.IndexPlayer == cptIndex)
            {
                namePlayer.SetColor(Color.yellow);
            }
            else
            {
                namePlayer.SetColor(Color.white);
            }
        }
    }

    [ClientRpc]
    private void RpcUpdateTextureOnCard(Card inCard)
    {
        // Both faces are applied, turning the chosen card face up on every client, unlike the
        // back-only update in UpdateTextureOnPlayer.
        TextureTimeBombCardManager.GetDeckMaterialsByName(inCard.CardTypeString, out var materialCard, out var materialCardBack);
        inCard.UpdateTextures(materialCard, materialCardBack);
    }

    #region SYNC DICTIONARY
    /// <summary>
    /// Reset dictionaries
    /// </summary>
    [ClientRpc]
    private void RpcResetSyncCardsByPlayerDictionary()
    {
        // Each client empties its map and acknowledges, feeding the first barrier in
        // InstanciateTimeBombDeckCards; on a host this also clears the server's own map.
        this.cardsByPlayerDictionary.Clear();
        CmdSetPlayerIsReadyDictionary(Player.Local.netIdentity);
    }


    [ClientRpc]
    private void RpcAddSyncCardsByPlayerDictionary(NetworkIdentity inNetworkIdentity, List<Card> inCardsByPlayerCards)
    {
        // A null identity is logged and skipped. Dictionary.Add throws if the same identity
        // arrives twice without a reset in between; the acknowledgement goes out only when the
        // count equals playersNumber.
        if (inNetworkIdentity == null)
        {
            Debug.Log("Player is NULL");
            return;
        }
        this.cardsByPlayerDictionary.Add(inNetworkIdentity, inCardsByPlayerCards);
        if (this.cardsByPlayerDictionary.Count == this.playersNumber)
            this.CmdSetPlayerIsReadyDictionary(Player.Local.netIdentity);
    }

    #endregion

    #region STATIC

    /// <summary>
    /// Expands a name-to-count map into one entry per card, then shuffles in place with
    /// Fisher–Yates. Example: {Bomb: 1, Defuser: 4, Secure: 15} gives 20 names in random order; a
    /// count of 0 or below adds nothing.
    /// </summary>
    private static List<string> GetRandomCardList(Dictionary<string, int> dictionaryNumberOfCardsByType)
    {
        List<string> outCardList = new List<string>();

        foreach (KeyValuePair<string, int> kvp in dictionaryNumberOfCardsByType)
        {
            for (int i = 0; i < kvp.Value; i++)
            {
                outCardList.Add(kvp.Key);
            }
        }

        for (int i = outCardList.Count - 1; i > 0; i--)
        {
            int i1 = random.Next(i + 1);
            string tmp = outCardList[i1];
            outCardList[i1] = outCardList[i];
            outCardList[i] = tmp;
        }

        return outCardList;
    }

    /// <summary>
    /// Lowers a card type's count without going below zero; an unknown name is added with count 0.
    /// </summary>
    private static void RemoveCardInCompositionDeck(Dictionary<string, int> dictionaryNumberOfCardsByType, string inCardName)
    {
        if (!dictionaryNumberOfCardsByType.TryGetValue(inCardName, out var value))
        {
            dictionaryNumberOfCardsByType.Add(inCardName, 0);
            return;
        }

        if (value > 0)
        {
            dictionaryNumberOfCardsByType[inCardName] -= 1;
        }
    }

    #region DISTRIBUTE METHODS
    /// <summary>
    /// A uniform index in [0, numberOfPlayer); 0 returns 0, and a negative count throws.
    /// </summary>
    private static int GetRandomPlayerIndex(int numberOfPlayer)
    {
        return random.Next(0, numberOfPlayer);
    }

    /// <summary>
    /// Deals as many full rounds as the cards allow, passing int.MaxValue as the per-player limit.
    /// </summary>
    private static List<List<string>> DistributeAllCardsAtPlayers(int playersNumber, ref List<string> inCards, bool inDistributeTheRest)
    {
        return DistributeCardsAtPlayers(playersNumber, int.MaxValue, ref inCards, inDistributeTheRest);
    }

    /// <summary>
    /// Deals from the front of inCards round-robin, one card per player per round, removing each
    /// dealt card from the caller's list. Only full rounds are dealt. Example: 10 cards and 4
    /// players give two rounds, 8 cards, leaving 2 in inCards. The i != maxCardDistribution test
    /// stops once i, the cards dealt so far, equals that product. With inDistributeTheRest,
    /// leftovers go one each to the first seats.
    /// </summary>
    private static List<List<string>> DistributeCardsAtPlayers(int playersNumber, int cardNumberByPlayer, ref List<string> inCards, bool inDistributeTheRest)
    {
        List<List<string>> outCardListByPlayer = new List<List<string>>();

        for (int i = 0; i < playersNumber; i++)
        {
            outCardListByPlayer.Add(new List<string>());
        }

        int cardCount = inCards.Count;
        int maxCardDistribution = cardNumberByPlayer * playersNumber;
        int cardDistributionCount = 0;

        for (int i = 0; i < cardCount - playersNumber + 1 && i != maxCardDistribution; i += playersNumber)
        {
            for (int j = 0; j < playersNumber; j++)
            {
                outCardListByPlayer[j].Add(inCards[0]);
                inCards.RemoveAt(0);
                cardDistributionCount += 1;
            }
        }

        cardCount = inCards.Count;

        if (!inDistributeTheRest || cardCount == 0 || maxCardDistribution == cardDistributionCount)
        {
            return outCardListByPlayer;
        }

        for (int i = 0; i < cardCount; i++)
        {
            outCardListByPlayer[i].Add(inCards[0]);
            inCards.RemoveAt(0);
        }

        return outCardListByPlayer;
    }

    /// <summary>
    /// Removes numberOfCards random cards from one hand into lostCards. On an empty hand the drawn
    /// index is 0, the lookup fails and it returns false; cards removed before the failure stay in
    /// lostCards.
    /// </summary>
    private static bool RemovePlayerRandomCards(int playerIndexNumber, int numberOfCards, ref List<List<string>> playersCards, out List<string> lostCards)
    {
        lostCards = new List<string>();

        for (int i = 0; i < numberOfCards; i++)
        {
            var lenght = playersCards[playerIndexNumber].Count;

            int randomIndexCards = random.Next(0, lenght);

            if (!RemovePlayerIndexCard(playerIndexNumber, randomIndexCards, ref playersCards, out string lostCard))
            {
                return false;
            }

            lostCards.Add(lostCard);
        }

        return true;
    }

    /// <summary>
    /// Fetches the card, then removes it only if the lookup found one.
    /// </summary>
    private static bool RemovePlayerIndexCard(int playerIndexNumber, int indexOfCard, ref List<List<string>> playersCards, out string lostCard)
    {
        lostCard = GetPlayerIndexCard(playerIndexNumber, indexOfCard, playersCards);

        if (lostCard == string.Empty)
        {
            return false;
        }

        playersCards[playerIndexNumber].RemoveAt(indexOfCard);
        return true;
    }

    /// <summary>
    /// Returns string.Empty for a seat or card index past the end, which the remove helper treats
    /// as failure.
    /// </summary>
    private static string GetPlayerIndexCard(int playerIndexNumber, int indexOfCard, List<List<string>> playersCards)
    {
        if (playerIndexNumber > playersCards.Count - 1)
        {
            return string.Empty;
        }
        if (playersCards[playerIndexNumber].Count == 0 || indexOfCard > playersCards[playerIndexNumber].Count - 1)
        {
            return string.Empty;
        }
        return playersCards[playerIndexNumber][indexOfCard];
    }

    #endregion

    #region Cards Position Management

    /// <summary>
    /// World Position, plane XZ
    /// </summary>
    /// <param name="radius"></param>
    /// <param name="totalAngle"></param>
    /// <param name="numberOfCards"></param>
    /// <param name="outFinalPositionsByCard"></param>
    /// <param name="outFinalAngleByCard"></param>
    public static void GetCardsPositionsOnHandOnPlaneXZ(float radius, float totalAngle, int numberOfCards, out List<Vector3> outFinalPositionsByCard, out List<float> outFinalAngleByCard)
    {
        // Fans cards on an arc in the XZ plane: the angle is turned into radians, clamped to [0,
        // π] and centred on 90 degrees. Example: radius 100, 60 degrees, 3 cards start at 60° with
        // a 30° step, giving angles 60, 90, 120 and positions (50, 0, 86.6), (0, 0, 100), (−50, 0,
        // 86.6).
        totalAngle *= Mathf.PI / 180.0f;
        totalAngle = totalAngle < 0 ? 0 : totalAngle;
        totalAngle = totalAngle > Mathf.PI ? Mathf.PI : totalAngle;
        outFinalPositionsByCard = new List<Vector3>();
        outFinalAngleByCard = new List<float>();

        // A negative radius is made positive; fewer than one card or a radius below 1 gives empty
        // lists.
        if (radius < 0)
        {
            radius = Mathf.Abs(radius);
        }
        if (numberOfCards < 1 || radius < 1)
        {
            return;
        }
        // A single card sits centred at 90 degrees.
        if (numberOfCards == 1)
        {
            totalAngle = 0;
        }

        var newStartingAngle = (Mathf.PI - totalAngle) / 2;

        // Radians
        float distanceAngle = 0;
        if (numberOfCards > 1)
        {
            distanceAngle = totalAngle / (numberOfCards - 1);
        }

        for (int i = 0; i < numberOfCards; i++)
        {
            var currentCardAngle = newStartingAngle + i * distanceAngle;

            var angle = currentCardAngle * 180.0f / Mathf.PI;
            outFinalAngleByCard.Add(angle);

            float x = Mathf.Cos(currentCardAngle) * radius;
            float z = Mathf.Sin(currentCardAngle) * radius;
            outFinalPositionsByCard.Add(new Vector3(x, 0, z));
        }
    }

    public static void GetCardsPositionsOnTableOnPlaneXZ(float totalDistance, float inZValue, int numberOfCards, out List<Vector3> outFinalPositionsByCard)
    {
        // Lays cards in a straight row at z = inZValue, from +totalDistance/2 down to
        // −totalDistance/2, so index 0 is at the positive-X end. Example: 150 units and 5 cards
        // give x = 75, 37.5, 0, −37.5, −75. One card sits at x = 0; fewer than one gives an empty
        // list.
        outFinalPositionsByCard = new List<Vector3>();

        if (numberOfCards < 1)
        {
            return;
        }
        if (numberOfCards == 1)
        {
            totalDistance = 0;
        }

        float distanceGap = 0;
        if (numberOfCards > 1)
        {
            distanceGap = totalDistance / (numberOfCards - 1);
        }

        var startingX = totalDistance / 2;
        for (int i = 0; i < numberOfCards; i++)
        {
            var currentCardXGap = startingX - (i * distanceGap);

            outFinalPositionsByCard.Add(new Vector3(currentCardXGap, 0, inZValue));
        }
    }

    /// <summary>
    /// Esclave index 0 on the left
    /// </summary>
    /// <param name="radius"></param>
    /// <param name="totalAngle"></param>
    /// <param name="numberOfCards"></param>
    /// <param name="inPlaneObject"></param>
    /// <param name="outFinalPositionsByCard"></param>
    /// <param name="outQuaterionByCard"></param>
    public static void GetCardsPositionsOnHandOnSpecificPlane(float radius, float totalAngle, int numberOfCards, PlaneToPlaceObject inPlaneObject, out List<Vector3> outFinalPositionsByCard, out List<Quaternion> outQuaterionByCard)
    {
        // Fans the cards on local XZ, then maps positions and angles onto the given plane.
        GetCardsPositionsOnHandOnPlaneXZ(radius, totalAngle, numberOfCards, out var inPositionsByCard, out var InAngleByCard);

        TransformPositionsPlaneXZOnSpecificPlane(inPositionsByCard, InAngleByCard, inPlaneObject, out outFinalPositionsByCard, out outQuaterionByCard);
    }

    /// <summary>
    /// Esclave index 0 on the left
    /// </summary>
    /// <param name="totalDistance"></param>
    /// <param name="inZValue"></param>
    /// <param name="numberOfCards"></param>
    /// <param name="inPlaneObject"></param>
    /// <param name="outFinalPositionsByCard"></param>
    /// <param name="outQuaterionByCard"></param>
    public static void GetCardsPositionsOnTableOnSpecificPlane(float totalDistance, float inZValue, int numberOfCards, PlaneToPlaceObject inPlaneObject, out List<Vector3> outFinalPositionsByCard, out List<Quaternion> outQuaterionByCard)
    {
        GetCardsPositionsOnTableOnPlaneXZ(totalDistance, inZValue, numberOfCards, out var inPositionsByCard);

        // Every row card gets angle 90, which the transform step turns into a yaw of 0, so row
        // cards share the plane's rotation.
        var InAngleByCard = new List<float>();
        for (var i = 0; i < numberOfCards; i++)
        {
            InAngleByCard.Add(90);
        }
        TransformPositionsPlaneXZOnSpecificPlane(inPositionsByCard, InAngleByCard, inPlaneObject, out outFinalPositionsByCard, out outQuaterionByCard);
    }

    // Absolute Serveur transform positions to Wolrd Relative via plane
    public static void TransformPositionsPlaneXZOnSpecificPlane(List<Vector3> inPositionsByCard, List<float> InAngleByCard, PlaneToPlaceObject inPlaneObject, out List<Vector3> outFinalPositionsByCard, out List<Quaternion> outQuaterionByCard)
    {
        // For each card, the local position is mapped through a Frame3D built from the plane's
        // position and its right, up and forward axes, and the rotation is the plane's rotation
        // followed by a yaw of 90 minus the card angle. Example: a fan card at 60 degrees gets a
        // yaw of 30. The angle list needs at least as many entries as the position list.
        outFinalPositionsByCard = new List<Vector3>();
        outQuaterionByCard = new List<Quaternion>();

        for (int i = 0; i < inPositionsByCard.Count; i++)
        {
            var currentPos = inPositionsByCard[i];
            var currentAngle = InAngleByCard[i];
            currentAngle = 90 - currentAngle;
            var currentAngleEuler = new Vector3(0, currentAngle, 0);

            var currentPlaneRotation = inPlaneObject.transform.eulerAngles;
            var currentPlaneOrigin = inPlaneObject.transform.position;
            var currentPlaneRight = inPlaneObject.transform.right;
            var currentPlaneUp = inPlaneObject.transform.up;
            var currentPlaneForward = inPlaneObject.transform.forward;
            var origin3D = new Frame3D(currentPlaneOrigin, currentPlaneRight, currentPlaneUp, currentPlaneForward);

            currentPos = origin3D.ToAbsolute(currentPos);
            outFinalPositionsByCard.Add(currentPos);

            var quaternionInspector = Quaternion.Euler(currentPlaneRotation);

            var quaternionTemp = Quaternion.Euler(currentAngleEuler);

            outQuaterionByCard.Add(quaternionInspector * quaternionTemp);
        }
    }

    #endregion

    #endregion

    #endregion
}
