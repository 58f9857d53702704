/*
 * Sent by the server's GameManager to the players of its match when the game starts; their
 * clients raise GameManager.OnGameStarted.
 */
using Mirror;

public struct StartGameMessage : NetworkMessage
{
}
