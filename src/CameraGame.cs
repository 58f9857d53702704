/*
 * Orbits, zooms and resets an orthographic camera that is kept on a sphere of fixed radius about
 * the world origin. Start records the camera's starting pose and size as the reset target and then
 * snaps the camera onto the sphere. Update does nothing until EnableCameraRotation(true) is
 * called. While it is enabled, the scroll wheel moves a clamped zoom target that orthographicSize
 * eases toward. Holding the middle button turns the camera around the origin within clamped yaw
 * and pitch limits, and holding Space restores the recorded pose.
 */
using UnityEngine;

public class CameraGame : MonoBehaviour {

    private Vector3 resetCameraPosition;
    private Quaternion resetCameraRotation;
    private float resetCameraZoom;

    private float zoomMultiplier = 70f;
    private float minZoom = 150f;
    private float maxZoom = 500f;
    /// <summary>
    /// SmoothDamp carries this between frames as the current rate of change of size, so the
    /// starting value only shapes the first frames.
    /// </summary>
    private float velocity = 2f;
    private float smoothTime = 0.15f;
    private float zoom;

    public float rotationSpeed = 10f;

    /// <summary>
    /// Non-null only while the middle button is held, and then always the origin.
    /// </summary>
    private Vector3? pointOfRotation;

    private float minYAngle = -25;
    private float maxYAngle = 45;
    /// <summary>
    /// Running totals of the pitch and yaw applied since the last reset; the limits are checked
    /// against these totals, not against the transform's actual angles.
    /// </summary>
    private float currentYAngle;

    private float minXZAngle = -30;
    private float maxXZAngle = 30;
    private float currentXZAngle;

    /// <summary>
    /// Radius of the sphere the camera is pushed back onto after every snap.
    /// </summary>
    private float distanceToOrigin = 500f;

    private Camera cameraView;
    public Camera CameraView {
        get {
            return cameraView;
        }

        set {
            cameraView = value;
        }
    }

    private bool cameraRotation = false;

    void Start() {
        cameraView = GetComponent<Camera>();
        InitializeCamera();
    }

    // Update is called once per frame
    void Update() {
        if (cameraRotation) {
            UpdateCameraController();
        }
    }

    public void EnableCameraRotation(bool inActive) {
        cameraRotation = inActive;
    }

    public void InitializeCamera() {
        zoom = cameraView.orthographicSize;

        // The reset pose is captured before the sphere snap below, so a reset restores this
        // unsnapped position.
        resetCameraPosition = cameraView.transform.position;
        resetCameraRotation = cameraView.transform.rotation;
        resetCameraZoom = zoom;

        // This keeps the direction from the origin and sets the distance to 500. For example,
        // (0,30,40) becomes (0,300,400). A camera placed exactly at the origin normalizes to zero
        // and stays there.
        var pos = cameraView.transform.position.normalized * distanceToOrigin;
        cameraView.transform.position = pos;
    }

    private void UpdateCameraController() {

        float scroll = Input.GetAxis("Mouse ScrollWheel");

        // Each unit of scroll moves the target by 70, so a scroll of 0.1 takes 7 off it before the
        // clamp to 150..500.
        zoom -= scroll * zoomMultiplier;
        zoom = Mathf.Clamp(zoom, minZoom, maxZoom);

        // The size eases toward the clamped target over about smoothTime seconds instead of
        // jumping.
        cameraView.orthographicSize = Mathf.SmoothDamp(cameraView.orthographicSize, zoom, ref velocity, smoothTime);

        if (Input.GetMouseButtonDown(2)) {
            pointOfRotation = new Vector3(0f, 0f, 0f);
        }

        if (Input.GetMouseButtonUp(2)) {
            pointOfRotation = null;
        }
        
        if (pointOfRotation != null) {
            RotateCamera();
        }

        // Reset camera positions
        if (Input.GetKey(KeyCode.Space)) {
            // This restores the pose recorded before the snap, which may lie off the orbit sphere
            // until the next rotation snaps it back.
            cameraView.transform.position = resetCameraPosition;
            cameraView.transform.rotation = resetCameraRotation;
            zoom = resetCameraZoom;
            // Both angles are reset, so the clamps are measured from the reset pose again.
            currentYAngle = 0;
            currentXZAngle = 0;
        }
    }

    private void RotateCamera() {
        if (pointOfRotation == null) {
            return;
        }
        
        float horizontal = Input.GetAxis("Mouse X");
        float vertical = Input.GetAxis("Mouse Y");

        
        // horizontal work
        float horizontalRotation = horizontal * rotationSpeed;

        // The camera rotates only by the clamped difference. For example, a current total of 28
        // with a step of 5 gives a target of 30 and turns just 2 degrees, and at a limit the
        // rotation is zero.
        float targetXZ = currentXZAngle + horizontalRotation;
        targetXZ = Mathf.Clamp(targetXZ, minXZAngle, maxXZAngle);

        float differenceX = targetXZ - currentXZAngle;

        cameraView.transform.RotateAround(pointOfRotation.Value, Vector3.up, differenceX);

        currentXZAngle = targetXZ;
        
        // vertical work
        float verticalRotation = vertical * rotationSpeed;

        // The mouse step is subtracted, so moving the mouse up lowers the pitch total; the same
        // clamp-then-difference scheme applies, with limits of -25 and 45.
        float targetY = currentYAngle - verticalRotation;
        targetY = Mathf.Clamp(targetY, minYAngle, maxYAngle);

        float differenceY = targetY - currentYAngle;

        // Pitch turns about the camera's right axis as it stands after the yaw above, so the two
        // steps are applied in order.
        cameraView.transform.RotateAround(pointOfRotation.Value, cameraView.transform.right, differenceY);
        currentYAngle = targetY;

        // position update in case of any object on the edge
        var pos = cameraView.transform.position.normalized * distanceToOrigin;
        // Two RotateAround calls about the origin leave the distance unchanged in exact
        // arithmetic; rescaling here removes any floating-point drift.
        cameraView.transform.position = pos;
    }
}
