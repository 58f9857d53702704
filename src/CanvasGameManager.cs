/*
 * Drives the in-game overlay: card-count texts, the role name and image, the your-turn banner, the
 * ally and enemy win banners, and the quit button. Callers push state in through the setters, and
 * the only outward signal is OnEndGame, raised by RequestQuitGame. InitializeImages hides all
 * three banners, and each win method shows one win banner while hiding the other.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CanvasGameManager : MonoBehaviour {
    [SerializeField] [Header("UI Resources")]
    private TMP_Text textNumberOfSecure;

    [SerializeField] private TMP_Text textNumberOfDefuser;
    [SerializeField] private TMP_Text textNumberOfBomb;
    [SerializeField] private TMP_Text textNumberOfDefuserRemaining;

    [SerializeField] private TMP_Text textNameRole;
    [SerializeField] private Image imageRole;
    [SerializeField] private Image imageAllyWin;
    [SerializeField] private Image imageEnemyWin;
    [SerializeField] private Image imageYourTurn;
    [SerializeField] private Material bordMaterial;

    [SerializeField] private Button quitButton;

    public event Action OnEndGame;

    public Material BordMaterial => bordMaterial;

    public void InitializeImages() {
        imageAllyWin.gameObject.SetActive(false);
        imageEnemyWin.gameObject.SetActive(false);
        imageYourTurn.gameObject.SetActive(false);
    }

    public void ActiveImageEnemyWin() {
        imageAllyWin.gameObject.SetActive(false);
        imageEnemyWin.gameObject.SetActive(true);
    }

    public void ActiveImageAllyWin() {
        imageAllyWin.gameObject.SetActive(true);
        imageEnemyWin.gameObject.SetActive(false);
    }

    public void SetImageRole(Sprite inSpriteTop) {
        imageRole.sprite = inSpriteTop;
    }

    /// <summary>
    /// The arguments come in the order secure, bomb, defuser, remaining, which differs from the
    /// order the fields are declared in; each string is shown exactly as given.
    /// </summary>
    public void SetNumbersOfCardsText(string inNumberOfSecure, string inNumberOfBomb, string inNumberOfDefuser,
        string inNumberOfDefuserRemaining) {
        textNumberOfSecure.text = inNumberOfSecure;
        textNumberOfBomb.text = inNumberOfBomb;
        textNumberOfDefuser.text = inNumberOfDefuser;
        textNumberOfDefuserRemaining.text = inNumberOfDefuserRemaining;
    }

    public void SetTextNameRole(string inNameRole) {
        textNameRole.text = inNameRole;
    }

    public void ItsYourTurn(bool inItsYourTurn) {
        imageYourTurn.gameObject.SetActive(inItsYourTurn);
    }

    /// <summary>
    /// Shows or hides only the quit button; the win banners are switched separately.
    /// </summary>
    public void ActiveEndGameCanvas(bool inIsActive) {
        quitButton.gameObject.SetActive(inIsActive);
    }

    public void RequestQuitGame() {
        OnEndGame();
    }
}
