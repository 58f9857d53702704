/*
 * Loads the lobby or game scene by build index one frame after a static coroutine is started, and
 * quits the application on request.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;


public class SceneChanger : MonoBehaviour
{
    /// <summary>
    /// These values are cast to build indices, so Lobby must be scene 0 and Game scene 1.
    /// </summary>
    enum SceneType
    {
        Lobby,
        Game
    }

    static void DelaySceneChange(SceneType type)
    {
        switch (type)
        {
            case SceneType.Lobby:
                SceneManager.LoadScene((int)SceneType.Lobby);
                break;
            case SceneType.Game:
                Debug.Log("Load scene Game");
                SceneManager.LoadScene((int)SceneType.Game);
                break;
        }
    }

    public static IEnumerator OpenLobbyScene()
    {
        yield return null;
        DelaySceneChange(SceneType.Lobby);
    }

    public static IEnumerator OpenGameScene()
    {
        yield return null;
        DelaySceneChange(SceneType.Game);
    }

    public void ExitApp()
    {
        Application.Quit();
    }
}
