/*
 * Lets the user place a cube on a grid over a plane object. Pressing Space without the right mouse
 * button creates a hidden cube and starts editing. While editing, the mouse ray is hit against the
 * plane each frame. The hit point is taken into the plane's frame, clamped to a rectangle, snapped
 * to the grid spacing, lifted by half the block height and taken back. Holding the right button
 * without Space ends editing and leaves the cube where it last was.
 */
using TK.G.D3;
using UnityEngine;

public class Placeblock : MonoBehaviour
{
    // lenght of the block 10 is optimal
    public int xScaleBlock = 10;
    // hight of the block
    public int yScaleBlock = 5;
    // wigth of the block 10 is optimal
    public int zScaleBlock = 10;

    // in what distances object will be set (the smaller the better, as it will cover the object) 10 is optimal
    public int xMeshInterspace = 10;
    public int zMeshInterspace = 10;
    
    // plane looks fine on the given scale
    public int xMeshMaxScale = 300;
    public int zMeshMaxScale = 300;

    private GameObject block;

    private bool isBlockEditing;
    
    private Vector3 mousePosition;
    private Plane planeToPlaceBlock;
    public Camera cameraView;
    public PlaneToPlaceObject planeGameObjectToPlaceBlock;

    void Start()
    {
        isBlockEditing = false;
    }

    void Update() {
        mousePosition = Input.mousePosition;
        planeToPlaceBlock = planeGameObjectToPlaceBlock.Plane;

        // The isBlockEditing check means each editing session creates only one cube. Earlier cubes
        // stay in the scene, but this script no longer references them.
        if (Input.GetKey(KeyCode.Space) && ! isBlockEditing && ! Input.GetMouseButton(1)) {
            CreateBlock();
            isBlockEditing = true;
        }
        if (Input.GetMouseButton(1) && isBlockEditing && ! Input.GetKey(KeyCode.Space)) {
            isBlockEditing = false;
        }

        if (isBlockEditing) {
            UpdateBlockPosition();
        }
    }

    void CreateBlock() {
        block = GameObject.CreatePrimitive(PrimitiveType.Cube);

        block.transform.position = new Vector3(0, 0, 0);
        block.transform.localScale = new Vector3(xScaleBlock, yScaleBlock, zScaleBlock);
        block.transform.rotation = planeGameObjectToPlaceBlock.transform.rotation;
        // The cube stays hidden until the first frame in which the mouse ray hits the plane.
        block.SetActive(false);
    }

    void UpdateBlockPosition() {
        
        Ray ray = cameraView.ScreenPointToRay(mousePosition);

        // Half of the configured extent, made positive; for example, 300 gives a clamp range of
        // -150..150.
        float maxXMesh  = Mathf.Abs(xMeshMaxScale / 2.0f);
        float maxZMesh  = Mathf.Abs(zMeshMaxScale / 2.0f);

        // If the ray misses the plane, for example because it runs parallel to it or points away,
        // the cube keeps its last position, or stays hidden if it has never hit.
        if (planeToPlaceBlock.Raycast(ray, out float enter)) {
            Vector3 hitPoint = ray.GetPoint(enter);

            Vector3 position = planeGameObjectToPlaceBlock.transform.position;
            Vector3 right = planeGameObjectToPlaceBlock.transform.right;
            Vector3 up = planeGameObjectToPlaceBlock.transform.up;
            Vector3 forward = planeGameObjectToPlaceBlock.transform.forward;

            // Clamping and snapping are done on coordinates from the frame built from the plane's
            // position and axes, not on world x and z.
            Frame3D frame = new Frame3D(position, right, up, forward);

            hitPoint = frame.ToRelative(hitPoint);

            float x = hitPoint.x;
            if (x < -maxXMesh) {
                x = -maxXMesh;
            } else if (x > maxXMesh) {
                x = maxXMesh;
            }

            // C# % keeps the sign of x, so subtracting it truncates toward zero. With a spacing of
            // 10, 37 becomes 30 and -37 becomes -30.
            float x_show_for_line = x % xMeshInterspace;
            x -= x_show_for_line;

            float z = hitPoint.z;
            if (z < -maxZMesh) {
                z = -maxZMesh;
            } else if (z > maxZMesh) {
                z = maxZMesh;
            }

            block.SetActive(true);

            float z_show_for_line = z % zMeshInterspace;
            z -= z_show_for_line;

            // Adding half the height puts the cube's base at the hit's local y; dividing by 2.0f
            // avoids integer division, so 5 gives 2.5.
            Vector3 newPosition = new Vector3(x, hitPoint.y + yScaleBlock / 2.0f, z);
            newPosition = frame.ToAbsolute(newPosition);

            block.transform.position = newPosition;
        }
    }
}
