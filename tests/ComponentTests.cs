/*
 * Drives single game components frame by frame through the engine host. Each test loads the
 * program's prefabs and scenes, spawns or finds one component, feeds it mouse, key and scroll
 * input, advances time with Step and checks poses, camera sizes, meshes or asset names. Load swaps
 * the lobby for an empty scene and can move on to the scene at build index 1, where the camera
 * controller and block placer are found. The texture tests only reset the host. Yaw, Pitch and
 * Near turn transforms into angles and tolerant vector checks.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static UnityEngine.EngineHost;
using Object = UnityEngine.Object;

public class ComponentTests
{
    // The program's prefabs and scenes; its lobby is swapped for an empty scene so that no client connects.
    static void Load(bool inSandbox = false)
    {
        EngineHost.Reset();
        Program.Load(false);
        // Scene 0 is replaced by an empty builder, so loading the program does not start the
        // lobby.
        RegisterScene(0, "Lobby", () => { });
        if (inSandbox) SceneManager.LoadScene(1);
        // Scene loads finish at the end of a frame, so this step is what makes scene 1 current.
        Step(0.02f);
    }

    static T Spawn<T>(GameObject inPrefab) where T : Component => ((GameObject)Object.Instantiate(inPrefab)).GetComponent<T>();
    static void Near(Vector3 e, Vector3 a, float tol = 1e-3f) => Assert.True((e - a).magnitude < tol, $"expected {e}, got {a}");
    /// <summary>
    /// Zero when the transform looks along +z, positive towards +x.
    /// </summary>
    static float Yaw(Transform t) => Mathf.Atan2(t.forward.x, t.forward.z) * Mathf.Rad2Deg;
    /// <summary>
    /// Positive when looking down: a forward of (0, -0.6, 0.8) gives asin(0.6), about 36.87
    /// degrees.
    /// </summary>
    static float Pitch(Transform t) => Mathf.Asin(-t.forward.y) * Mathf.Rad2Deg;
    /// <summary>
    /// Input is relative to the current mouse position, and one frame runs so that components see
    /// the change.
    /// </summary>
    static void Move(float dx, float dy) { var m = Input.mousePosition; SetMousePosition(m.x + dx, m.y + dy); Step(0.02f); }

    [Fact]
    public void Card_EasesLiftsSnapsRotationAndKeepsSelectionAndDraggingRules()
    {
        Load();
        var card = Spawn<Card>(Prefabs["Prefabs/Card"]);
        card.transform.position = new Vector3(100, 0, 0);
        card.InitialPosition = Vector3.zero;
        card.InitialQuaternion = Quaternion.Euler(0, 90, 0);
        card.CardIsSelected = true;
        // Selecting is ignored while CardCanBeSelected is false.
        Assert.False(card.CardIsSelected);
        Step(0.1f);
        // The asserted values fit an ease that closes half the gap in a 0.1 s step and all of it
        // in a 0.2 s step: 100 to 50 here.
        Near(new Vector3(50, 0, 0), card.transform.position);
        // Euler(0, 90, 0) turns forward from +z to +x, so the rotation has eased to
        // InitialQuaternion.
        Near(Vector3.right, card.transform.forward);
        card.CardCanBeSelected = true;
        card.CardIsSelected = true;
        Step(0.2f);
        // Selected, the card eases to 15 along x, its forward after the 90 degree turn; the 0.2 s
        // step closes the gap from 50.
        Near(new Vector3(15, 0, 0), card.transform.position);
        card.CardCanBeSelected = false;
        card.CardCanBeSelected = true;
        // Turning CardCanBeSelected off and on again clears the selection.
        Assert.False(card.CardIsSelected);
        card.CardIsDragging = true;
        Assert.False(card.CardIsDragging);
        Step(0.1f);
        // Deselected, the card eases back towards InitialPosition: half of 15 in 0.1 s gives 7.5.
        Near(new Vector3(7.5f, 0, 0), card.transform.position);
        card.CardCanBeDragging = true;
        card.CardIsDragging = true;
        Step(0.2f);
        // While dragging, the card does not ease, so it stays at 7.5.
        Near(new Vector3(7.5f, 0, 0), card.transform.position);
        card.CardCanBeDragging = false;
        card.CardCanBeDragging = true;
        Assert.False(card.CardIsDragging);
        Step(0.2f);
        // Dragging cleared by toggling CardCanBeDragging, the 0.2 s step brings the card all the
        // way home.
        Near(Vector3.zero, card.transform.position);
    }

    static CameraGame GameCamera()
    {
        Load();
        var cam = Spawn<CameraGame>(Prefabs["Prefabs/GameManager"].GetComponent<GameManager>().cameraGame.gameObject);
        Step(0.02f);
        cam.EnableCameraRotation(true);
        return cam;
    }

    [Fact]
    public void CameraGame_ZoomEasesWithin150To500AndSpaceRestoresIt()
    {
        var cam = GameCamera().GetComponent<Camera>();
        Scroll(100);
        Step(0.02f);
        // One frame only moves part of the way, so the zoom eases rather than jumping to its
        // limit.
        Assert.InRange(cam.orthographicSize, 151, 299);
        for (int i = 0; i < 100; i++) Step(0.02f);
        // A large inward scroll stops at the lower limit of 150, and the outward one below stops
        // at 500.
        Assert.Equal(150, cam.orthographicSize, 0.5);
        Scroll(-100);
        for (int i = 0; i < 100; i++) Step(0.02f);
        Assert.Equal(500, cam.orthographicSize, 0.5);
        SetKey(KeyCode.Space, true);
        for (int i = 0; i < 100; i++) Step(0.02f);
        // Holding Space brings the size back to 300.
        Assert.Equal(300, cam.orthographicSize, 0.5);
    }

    [Fact]
    public void CameraGame_RotatesWithinLimitsWhileMiddleButtonHeldAndSpaceResetsBothAngles()
    {
        var t = GameCamera().transform;
        Move(100, 0);
        // Without the middle button held, mouse movement does not turn the camera.
        Assert.Equal(0, Yaw(t), 2);
        SetMouseButton(2, true);
        // A still frame after pressing the button, so the next 10-pixel move is the only change it
        // sees.
        Move(0, 0);
        Move(10, 0);
        Assert.Equal(10, Yaw(t), 2);
        Move(1000, 0);
        // Yaw stops at 30 degrees and stays there under further movement.
        Assert.Equal(30, Yaw(t), 2);
        Move(1000, 0);
        Assert.Equal(30, Yaw(t), 2);
        Move(0, 1000);
        // Pitch starts at 36.87 degrees, asin(0.6), and may go at most 25 degrees up and 45 down
        // from there.
        Assert.Equal(36.87 - 25, Pitch(t), 1);
        Move(0, -2000);
        Assert.Equal(36.87 + 45, Pitch(t), 1);
        // The camera orbits at a fixed radius of 500: at the start pitch that is 300 up and 400
        // back.
        Assert.Equal(500, t.position.magnitude, 1);
        SetKey(KeyCode.Space, true);
        Move(0, 0);
        SetKey(KeyCode.Space, false);
        Assert.Equal(0, Yaw(t), 2);
        Assert.Equal(36.87, Pitch(t), 1);
        Move(1000, 0);
        Assert.Equal(30, Yaw(t), 2);
        Move(0, -1000);
        Assert.Equal(36.87 + 45, Pitch(t), 1);
        SetMouseButton(2, false);
        // Once the middle button is released, even a large move leaves the yaw at 30.
        Move(-1000, 0);
        Assert.Equal(30, Yaw(t), 2);
    }

    [Fact]
    public void CameraContoler_ZoomStepsOnlyInsideTheWindowAndPansRelativeToTheView()
    {
        Load(true);
        var cam = Object.FindObjectsOfType<CameraContoler>().Single();
        var size = cam.GetComponent<Camera>();
        Scroll(13); Step(0.02f);
        // The sizes fit 15 per scroll unit from 300: 300 - 13 * 15 = 105 and 105 + 53 * 15 = 900.
        Assert.Equal(105, size.orthographicSize, 3);
        Scroll(1); Step(0.02f);
        // A step to 90 would leave the allowed window, so the size stays at 105; likewise 1005
        // below keeps 900.
        Assert.Equal(105, size.orthographicSize, 3);
        Scroll(-53); Step(0.02f);
        Assert.Equal(900, size.orthographicSize, 3);
        Scroll(-7); Step(0.02f);
        Assert.Equal(900, size.orthographicSize, 3);
        var joint = cam.cameraJoint.transform;
        joint.rotation = Quaternion.Euler(0, 90, 0);
        Move(10, 0);
        // Without the right button held there is no pan.
        Near(Vector3.zero, joint.position);
        SetMouseButton(1, true);
        Move(10, 0);
        // At yaw 90 the joint's right is -z and its forward +x, so the expected +z and -x moves
        // run against the mouse along the view axes, 42 units per 10 pixels at this zoom.
        Near(new Vector3(0, 0, 42), joint.position);
        Move(0, 10);
        Near(new Vector3(-42, 0, 42), joint.position);
    }

    [Fact]
    public void Placeblock_EditsFromSpaceToRightButtonSnappedClampedAndResting_OnAPlaneFollowingItsTransform()
    {
        Load(true);
        var block = Object.FindObjectsOfType<Placeblock>().Single();
        var plane = block.planeGameObjectToPlaceBlock.transform;
        // Every object with a MeshRenderer counts as a cube, so Single() also requires the scene
        // to hold no other renderer.
        GameObject[] Cubes() => Object.FindObjectsOfType<MeshRenderer>().Select(r => r.gameObject).ToArray();
        // Projects a world point to the screen and moves the mouse there, so the placer's ray goes
        // back through that point.
        void Aim(Vector3 p) { var s = block.cameraView.WorldToScreenPoint(p); SetMousePosition(s.x, s.y); Step(0.02f); }
        plane.position = new Vector3(0, 1000, 0);
        SetKey(KeyCode.Space, true);
        Aim(new Vector3(37, 0, -37));
        // The aim misses the raised plane, so pressing Space makes no cube yet.
        Assert.Empty(Cubes());
        SetKey(KeyCode.Space, false);
        plane.position = Vector3.zero;
        Aim(new Vector3(37, 0, -37));
        var cube = Cubes().Single().transform;
        // The point 37, -37 snaps to 30, -30, and the cube rests 2.5 above the plane.
        Near(new Vector3(30, 2.5f, -30), cube.position);
        Aim(new Vector3(-37, 0, 37));
        Near(new Vector3(-30, 2.5f, 30), cube.position);
        Aim(new Vector3(400, 0, 200));
        // A point far outside is clamped to 150 on both axes.
        Near(new Vector3(150, 2.5f, 150), cube.position);
        plane.position = new Vector3(5, 20, 0);
        Aim(plane.TransformPoint(new Vector3(37, 0, -37)));
        // Snapping and the 2.5 rest happen in the plane's own space: local (30, 2.5, -30) plus the
        // plane at (5, 20, 0).
        Near(new Vector3(35, 22.5f, -30), cube.position);
        plane.rotation = Quaternion.Euler(20, 30, 0);
        Aim(plane.TransformPoint(new Vector3(-37, 0, 37)));
        Near(plane.TransformPoint(new Vector3(-30, 2.5f, 30)), cube.position);
        SetMouseButton(1, true);
        Step(0.02f);
        SetMouseButton(1, false);
        var at = cube.position;
        Aim(plane.TransformPoint(new Vector3(37, 0, -37)));
        // After the right button, the cube stays put when the mouse moves.
        Near(at, cube.position);
        SetKey(KeyCode.Space, true);
        Step(0.02f);
        // Space starts a new cube while the placed one remains.
        Assert.Equal(2, Cubes().Length);
    }

    [Fact]
    public void TextureTimeBombCardManager_GivesDistinctNamedMaterialsCappedAtFiveAndThree()
    {
        EngineHost.Reset();
        for (int i = 0; i < 10; i++)
        {
            // The picks are random, so the checks repeat: asking for 9 allies gives only the 5
            // ally materials, and 4 enemies only the 3 enemy ones.
            Assert.Equal(new[] { "Ally 1", "Ally 2", "Ally 3", "Ally 4", "Ally 5" }, TextureTimeBombCardManager.GetAllyRandomMaterial(9).Select(m => m.name).OrderBy(n => n));
            Assert.Equal(new[] { "Enemy 1", "Enemy 2", "Enemy 3" }, TextureTimeBombCardManager.GetEnemyRandomMaterial(4).Select(m => m.name).OrderBy(n => n));
            var allies = TextureTimeBombCardManager.GetAllyRandomMaterial(3).Select(m => m.name).ToList();
            Assert.Equal(3, allies.Distinct().Count());
            Assert.Equal(2, TextureTimeBombCardManager.GetEnemyRandomMaterial(2).Select(m => m.name).Distinct().Count());
        }
        // A request for zero gives an empty result.
        Assert.Empty(TextureTimeBombCardManager.GetAllyRandomMaterial(0));
    }

    [Theory]
    [InlineData("Bomb", "Bomb")]
    [InlineData("Defuser", "Defuser")]
    [InlineData("Secure", "Secure")]
    [InlineData("Joker", null)]
    public void TextureTimeBombCardManager_DeckMaterialsByCardName(string inCard, string inTop)
    {
        EngineHost.Reset();
        TextureTimeBombCardManager.GetDeckMaterialsByName(inCard, out var top, out var bottom);
        // An unknown card name gives no top material, while the bottom is always BottomCard.
        Assert.Equal(inTop, top?.name);
        Assert.Equal("BottomCard", bottom.name);
    }

    [Fact]
    public void TextureTimeBombCardManager_RoleSpritesByCardName()
    {
        EngineHost.Reset();
        TextureTimeBombCardManager.GetDeckSpriteByName("Enemy 2", out var top, out var bottom);
        Assert.Equal("Enemy 2", top.name);
        // The role sprite keeps the card's name, and the bottom sprite is shared.
        Assert.Equal("Bottom Player Card 1", bottom.name);
    }

    [Fact]
    public void PolygonRenderer_BuildsThePrismFromValuesSetAfterAwake()
    {
        Load();
        var bord = Spawn<PolygonRenderer>(Prefabs["Prefabs/BordPolygon"]);
        (bord.numberOfSides, bord.outerSize, bord.height, bord.isFlatTopped) = (5, 4, 0.5f, true);
        // The fields were set after spawning, and the prism is expected to use them after this
        // frame.
        Step(0.02f);
        var mesh = bord.GetComponent<MeshFilter>().mesh;
        // 60 indices are 20 triangles: 5 on top, 5 on the bottom and two on each of the 5 sides.
        Assert.Equal(60, mesh.triangles.Length);
        var corners = mesh.vertices.Where(v => v.x != 0 || v.z != 0).ToList();
        Assert.All(corners, v => Assert.Equal(4, new Vector2(v.x, v.z).magnitude, 3));
        // 5 corners at two heights give 10 distinct positions, all at radius 4 from the axis.
        Assert.Equal(10, corners.Select(v => (MathF.Round(v.x, 2), MathF.Round(v.y, 2), MathF.Round(v.z, 2))).Distinct().Count());
        Assert.Equal(new[] { 0f, 0.5f }, mesh.vertices.Select(v => v.y).Distinct().OrderBy(y => y));
        Assert.Contains(mesh.vertices, v => (v - new Vector3(4, 0, 0)).magnitude < 1e-3f);
        bord.isFlatTopped = false;
        bord.DrawMesh();
        mesh = bord.GetComponent<MeshFilter>().mesh;
        Assert.DoesNotContain(mesh.vertices, v => (v - new Vector3(4, 0, 0)).magnitude < 0.1f);
        // Not flat-topped, the corners turn by PI / 5, half the 72 degree step, so none sits on
        // +x.
        Assert.Contains(mesh.vertices, v => (v - new Vector3(4 * Mathf.Cos(Mathf.PI / 5), 0, 4 * Mathf.Sin(Mathf.PI / 5))).magnitude < 1e-3f);
    }
}
