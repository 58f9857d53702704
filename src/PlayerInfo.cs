/*
 * A player's name and ready flag, as PlayerGUI shows them.
 */
public struct PlayerInfo
{
    public string playerName;
    public bool ready;
}
