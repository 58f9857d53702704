/*
 * Copies a PlayerInfo's name into a UI Text and colours it by its ready flag, doing nothing unless
 * a client is running.
 */
using UnityEngine;
using UnityEngine.UI;
using Mirror;

public class PlayerGUI : MonoBehaviour
{

    public Text playerName;

    [ClientCallback]
    public void SetPlayerInfo(PlayerInfo info)
    {
        if (!NetworkClient.active) { return; }

        playerName.text = info.playerName;
        playerName.color = (info.ready) ? Color.green : Color.red;
    }
}
