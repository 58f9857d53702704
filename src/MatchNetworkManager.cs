/*
 * The game's NetworkManager, on the lobby's network object. On the server it gathers the lobby's
 * players (connected, not in a match) into one match once there are enough of them, and ends that
 * match when one of its players leaves. On a client it tells the server that the match scene is
 * loaded.
 */
using System;
using System.Collections;
using System.Linq;
using Mirror;
using UnityEngine;

public class MatchNetworkManager : NetworkManager
{
    private GameManager game;

    public override void OnServerAddPlayer(NetworkConnectionToClient conn)
    {
        base.OnServerAddPlayer(conn);
        StartCoroutine(BeginMatchWhenLobbyIsFull());
    }

    public override void OnServerDisconnect(NetworkConnectionToClient conn)
    {
        // The GameManager still finds the player's identity, which goes with the base call.
        if (game != null)
        {
            game.OnPlayerDisconnected(conn);
        }
        base.OnServerDisconnect(conn);
    }

    IEnumerator BeginMatchWhenLobbyIsFull()
    {
        // Waits so that each new client has its local Player before its match scene loads.
        yield return new WaitForSeconds(1f);

        var lobby = NetworkServer.connections.Values.Select(conn => conn.identity)
            .Where(identity => identity != null && identity.GetComponent<NetworkMatch>().matchId == Guid.Empty)
            .ToList();
        if (game != null || lobby.Count < GameMatchConfiguration.MinPlayer) yield break;

        int numberOfPlayer = GameMatchConfiguration.GetNumberOfPlayer(lobby.Count);
        var players = lobby.Take(numberOfPlayer).ToList();
        Guid matchId = Guid.NewGuid();
        foreach (var player in players)
        {
            player.GetComponent<NetworkMatch>().matchId = matchId;
        }

        game = Instantiate(Resources.Load<GameManager>("Prefabs/GameManager"));
        game.GetComponent<NetworkMatch>().matchId = matchId;
        game.PlayersNumber = numberOfPlayer;
        game.OnEndGame += OnEndGame;
        NetworkServer.Spawn(game.gameObject);

        for (int i = 0; i < players.Count; i++)
        {
            players[i].GetComponent<Player>().BeginGame(players[i], i == 0, numberOfPlayer);
        }
    }

    public void RegisterPlayerReady(NetworkIdentity inNetworkIdentity)
    {
        inNetworkIdentity.GetComponent<Player>().ClientIsReady();
    }

    void OnEndGame(NetworkConnectionToClient conn, bool isDisconnected, GameManager inGame)
    {
        if (!isDisconnected)
        {
            // Back in its lobby scene, the client is reconnected by ConnectLobby.
            conn.Disconnect();
            return;
        }

        // A player gone in mid-match ends it: the others are back in the lobby.
        Guid matchId = inGame.GetComponent<NetworkMatch>().matchId;
        foreach (var identity in NetworkServer.connections.Values.Select(other => other.identity))
        {
            if (identity != null && identity.GetComponent<NetworkMatch>().matchId == matchId)
            {
                identity.GetComponent<NetworkMatch>().matchId = Guid.Empty;
            }
        }
        // The cards are the GameManager's children, and go with it.
        NetworkServer.Destroy(inGame.gameObject);
    }
}
