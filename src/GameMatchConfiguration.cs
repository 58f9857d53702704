/*
 * Publishes the inspector's player limits and debug flag as statics in Awake and clamps requested
 * player counts to them. On an active client it loads the match scene additively, then has the
 * local Player register as ready.
 */
using Mirror;
using UnityEngine;
using System.Collections;
using UnityEngine.SceneManagement;
using System.Collections.Generic;

public class GameMatchConfiguration : MonoBehaviour
{
    [SerializeField] private byte maxPlayer = 8;
    public static byte MaxPlayer { get; private set; }

    [SerializeField] private byte minPlayer = 3;
    public static byte MinPlayer { get; private set; }

    public bool isDebug = false;
    public static bool IsDebug { get; private set; }

    private void Awake()
    {
        IsDebug = isDebug;

        if(isDebug)
        {
            // Overwriting the field lets one player start a match in debug mode, whatever the
            // inspector says.
            minPlayer = 1;
        }

        MaxPlayer = maxPlayer;
        MinPlayer = minPlayer;
    }

    private void Start()
    {
        Local = this;
    }

    public static int GetNumberOfPlayer(int inNumberOfPlayer)
    {
        // With limits 3 and 8, a request of 0 becomes 3, 12 becomes 8 and 5 stays 5.
        if(inNumberOfPlayer < MinPlayer)
        {
            inNumberOfPlayer = MinPlayer;
        }

        if(inNumberOfPlayer > MaxPlayer)
        {
            inNumberOfPlayer = MaxPlayer;
        }

        return inNumberOfPlayer;
    }

    [Client]
    public void LoadScene(bool inIsStartingGame, int inNumberOfPlayer, bool inIsClientOnly)
    {
        if (!NetworkClient.active) return;
        
        StartCoroutine(DoLoadScene(inIsStartingGame, inNumberOfPlayer, inIsClientOnly));
    }

    [Client]
    public IEnumerator DoLoadScene(bool inIsStartingGame, int inNumberOfPlayer, bool inIsClientOnly)
    {
        if (!NetworkClient.active) yield break;
        
        Debug.Log("Do Load Scene");
        yield return null;
        yield return new WaitForSeconds(.2f); // small delay for better user experience

        SceneManager.LoadScene(2, LoadSceneMode.Additive);

        // Player.Local is set one frame after the player object starts, so it must exist by now.
        Player.Local.RegisterPlayerReady();

        yield return new WaitForSeconds(.2f); // small delay for better user experience
    }

    public static GameMatchConfiguration Local;
}
