/*
 * Keeps a Plane that passes through the object's position with the transform's up direction as its
 * normal, and rebuilds it whenever the position or local rotation changes; Id is a plain settable
 * value.
 */
using UnityEngine;

public class PlaneToPlaceObject : MonoBehaviour {
    Plane plane;

    public Plane Plane {
        get { return plane; }
    }

    int id;

    public int Id {
        get { return id; }
        set { id = value; }
    }

    Vector3 currentTransformPosition;
    Vector3 currentTransformAngle;

    /// <summary>
    /// Seeding the cached pose here lets the first Update skip a rebuild when nothing has moved.
    /// </summary>
    void Awake() {
        currentTransformPosition = this.transform.position;
        currentTransformAngle = this.transform.localEulerAngles;

        plane = new Plane(this.transform.up, this.transform.position);
    }

    void Update() {
        // Comparing against the cached position and local Euler angles limits rebuilding the plane
        // to frames where one of them changed.
        if (currentTransformPosition != this.transform.position ||
            currentTransformAngle != this.transform.localEulerAngles) {
            currentTransformPosition = this.transform.position;
            currentTransformAngle = this.transform.localEulerAngles;

            UpdatePlane();
        }
    }

    void UpdatePlane() {
        plane = new Plane(this.transform.up, this.transform.position);
    }
}
