/*
 * Holds a player index and recolours the TextMeshPro on the same GameObject. SetColor needs Awake
 * to have run first.
 */
using UnityEngine;
using TMPro;


public class NamePlayer : MonoBehaviour
{
    int indexPlayer;

    public int IndexPlayer
    {
        get { return indexPlayer; }
        set { indexPlayer = value; }
    }

    TextMeshPro textMeshPro;

    void Awake()
    {
        textMeshPro = GetComponent<TextMeshPro>();
    }

    public void SetColor(Color inColor)
    {
        textMeshPro.color = inColor;
    }
}
