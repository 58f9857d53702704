/*
 * Drives an orthographic camera from the mouse. The scroll wheel changes orthographicSize within a
 * fixed band. Holding the right button moves a separate joint object over the horizontal plane,
 * with the drag direction turned by the camera's yaw.
 */
using UnityEngine;

public class CameraContoler : MonoBehaviour {
    public GameObject cameraJoint;

    private Camera cam;

    void Awake() {
        cam = GetComponent<Camera>();
    }

    void Update() {
        // Zoom
        var scroll = Input.mouseScrollDelta.y * 15;
        // The step is applied only if the result stays strictly between 100 and 1000; a step that
        // would cross a bound is dropped whole, so scrolling never lands exactly on either bound.
        if(cam.orthographicSize - scroll > 100 && cam.orthographicSize - scroll < 1000) {
            cam.orthographicSize -= scroll;
        }

        // Pan
        if (Input.GetMouseButton(1)) {
            float mouseXRaw = Input.GetAxis("Mouse X");
            float mouseYRaw = Input.GetAxis("Mouse Y");
            Vector3 totalXY = new Vector3(-mouseXRaw * 42, 0, -mouseYRaw * 42);

            Vector3 joinPart = cameraJoint.transform.position;

            // Rotating by yaw alone makes a drag follow the camera's facing on screen, and the
            // zero y component keeps the joint's height unchanged.
            Vector3 rotatedPart = Quaternion.Euler(0, transform.rotation.eulerAngles.y, 0)*totalXY;
            
            Vector3 newJoinPart = new Vector3(joinPart.x + rotatedPart.x, joinPart.y + rotatedPart.y, joinPart.z + rotatedPart.z);
            cameraJoint.transform.position = newJoinPart;
        }
    }
}
