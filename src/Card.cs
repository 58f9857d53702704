/*
 * A networked card whose state sits in Mirror SyncVars, so values set on the server are sent to
 * clients. The tag string is copied into the GameObject's tag through a hook. Selection and
 * dragging each pair a state flag with a permission flag, and the accessors only let the state be
 * true while its permission is. Every frame the card eases toward its resting position, which is
 * lifted along its forward axis when it is selected. While the card is being dragged, its position
 * is left alone. The card also snaps to its resting rotation every frame, and face materials are
 * passed on to two Quad children.
 */
using UnityEngine;
using Mirror;

public class Card : NetworkBehaviour {
    [SyncVar(hook = "OnTagChanged")]
    private string objectTag;
    public string ObjectTag {
        get {
            return objectTag;
        }

        set {
            objectTag = value;
        }
    }

    /// <summary>
    /// Mirror calls this hook on clients when objectTag changes. Unity rejects a tag that is not
    /// defined in the project.
    /// </summary>
    private void OnTagChanged(string oldTag, string newTag) {
        tag = newTag;
    }

    public Quad quadTop;
    public Quad quadBottom;

    [SerializeField, SyncVar] private int playerIndex;
    public int PlayerIndex {
        get {
            return playerIndex;
        }

        set {
            playerIndex = value;
        }
    }

    [SerializeField, SyncVar] private Vector3 initialPosition;
    public Vector3 InitialPosition {
        get {
            return initialPosition;
        }

        set {
            initialPosition = value;
        }
    }

    [SerializeField, SyncVar] private Quaternion initialQuaternion;
    public Quaternion InitialQuaternion {
        get {
            return initialQuaternion;
        }

        set {
            initialQuaternion = value;
        }
    }

    [SerializeField, SyncVar] private string cardTypeString;
    public string CardTypeString {
        get {
            return cardTypeString;
        }

        set {
            cardTypeString = value;
        }
    }

    [SerializeField, SyncVar] private bool cardIsSelected;
    public bool CardIsSelected {
        get {
            // Both the getter and the setter mask with cardCanBeSelected, so setting true while
            // selection is not allowed stores false.
            return cardIsSelected && cardCanBeSelected;
        }

        set {
            cardIsSelected = value && cardCanBeSelected;
        }
    }

    [SerializeField, SyncVar] private bool cardCanBeSelected;
    public bool CardCanBeSelected {
        get {
            return cardCanBeSelected;
        }

        set {
            // Clearing the permission also clears the stored selection, so enabling it again later
            // does not bring back an old selection.
            cardCanBeSelected = value;
            if(!value) {
                cardIsSelected = false;
            }
        }
    }

    [SerializeField, SyncVar] private bool cardIsDragging;
    public bool CardIsDragging {
        get {
            return cardIsDragging && cardCanBeDragging;
        }

        set {
            cardIsDragging = value && cardCanBeDragging;
        }
    }

    [SerializeField, SyncVar] private bool cardCanBeDragging;
    public bool CardCanBeDragging {
        get {
            return cardCanBeDragging;
        }

        set {
            // Same rule as for selection: taking away permission ends any drag in progress.
            cardCanBeDragging = value;
            if(!value) {
                cardIsDragging = false;
            }
        }
    }

    [SerializeField, SyncVar] private bool isChoosed;
    public bool IsChoosed {
        get {
            return isChoosed;
        }

        set {
            isChoosed = value;
        }
    }

    // Texture 
    public void UpdateTextures(Material materialTop, Material materialBottom) {
        // A null material is skipped, so one face can change while the other keeps its current
        // material.
        if(materialTop != null) {
            quadTop.UpdateTexture(materialTop);
        }

        if(materialBottom != null) {
            quadBottom.UpdateTexture(materialBottom);
        }
    }

    // Update is called once per frame
    void Update() {
        // Update reads the raw fields, not the masked properties.
        if (!cardIsDragging) {
            Vector3 targetPosition;
            if (cardIsSelected) {
                // The offset follows the card's current facing, 15 units along transform.forward.
                Vector3 offset = 15 * transform.forward;
                targetPosition = initialPosition + offset;
            } else {
                targetPosition = initialPosition;
            }

            if (transform.position != targetPosition) {
                Vector3 diff = targetPosition - transform.position;
                // Each frame the card covers a fraction deltaTime*5 of the remaining gap, which
                // makes an exponential approach; at 60 fps that is about 8% per frame. Unity's
                // approximate Vector3 comparison above ends the motion once the card is very
                // close.
                transform.position += diff * Time.deltaTime * 5;
            }
        }

        if (transform.rotation != initialQuaternion) { 
            // Multiplying the current rotation by inverse(current)*target gives exactly the
            // target, so the rotation jumps to initialQuaternion in one frame rather than easing.
            var dRot = Quaternion.Inverse(transform.rotation) * initialQuaternion;
            transform.rotation = transform.rotation * dRot;
        }
    }
}
