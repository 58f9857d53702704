/*
 * Builds the board's mesh: a prism with numberOfSides sides, outerSize the radius of its
 * circumscribed circle, height high from the object's origin upward. Each side gives a top, a
 * bottom and an outer Face, which are combined into the MeshFilter's mesh, with material on the
 * MeshRenderer. The mesh is built in Start, so values set right after Instantiate show.
 */
using System.Collections.Generic;
using UnityEngine;

public class PolygonRenderer : MonoBehaviour {
    public float height = 1f;
    public int numberOfSides = 6;
    /// <summary>
    /// With a corner on the +x axis, each edge is centred between two corners, where GameManager
    /// seats a player, so every player sees a flat edge rather than a corner.
    /// </summary>
    public bool isFlatTopped;
    public float outerSize = 1f;
    public Material material;

    private Mesh mesh;
    private MeshFilter meshFilter;
    private MeshRenderer meshRenderer;

    void Awake() {
        meshFilter = GetComponent<MeshFilter>();
        meshRenderer = GetComponent<MeshRenderer>();
        mesh = new Mesh();
        mesh.name = "Polygon";
        meshFilter.mesh = mesh;
    }

    void Start() {
        meshRenderer.material = material;
        DrawMesh();
    }

    public void DrawMesh() {
        List<Face> faces = new List<Face>();
        for (int side = 0; side < numberOfSides; side++) {
            Vector3 topCenter = new Vector3(0, height, 0);
            Vector3 topFirst = GetCorner(side, height);
            Vector3 topSecond = GetCorner(side + 1, height);
            Vector3 bottomFirst = GetCorner(side, 0);
            Vector3 bottomSecond = GetCorner(side + 1, 0);

            // Clockwise as seen from outside the prism, the front faces of Unity's meshes.
            faces.Add(CreateFace(new List<Vector3> { topCenter, topSecond, topFirst }));
            faces.Add(CreateFace(new List<Vector3> { Vector3.zero, bottomFirst, bottomSecond }));
            faces.Add(CreateFace(new List<Vector3> { bottomFirst, topFirst, topSecond, bottomSecond }));
        }
        CombineFaces(faces);
    }

    Vector3 GetCorner(int inIndex, float inY) {
        float angle = 2 * Mathf.PI * inIndex / numberOfSides;
        if (!isFlatTopped) {
            angle += Mathf.PI / numberOfSides;
        }
        return new Vector3(outerSize * Mathf.Cos(angle), inY, outerSize * Mathf.Sin(angle));
    }

    /// <summary>
    /// A triangle or a quad, its corners in clockwise order; a quad is split into two triangles.
    /// </summary>
    static Face CreateFace(List<Vector3> inVertices) {
        List<int> triangles = new List<int> { 0, 1, 2 };
        List<Vector2> uvs = new List<Vector2> { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1) };
        if (inVertices.Count == 4) {
            triangles.AddRange(new[] { 2, 3, 0 });
            uvs.Add(new Vector2(1, 0));
        }
        return new Face(inVertices, triangles, uvs);
    }

    void CombineFaces(List<Face> inFaces) {
        List<Vector3> vertices = new List<Vector3>();
        List<int> triangles = new List<int>();
        List<Vector2> uvs = new List<Vector2>();

        foreach (Face face in inFaces) {
            int offset = vertices.Count;
            vertices.AddRange(face.Vertices);
            uvs.AddRange(face.Uvs);
            foreach (int triangle in face.Triangles) {
                triangles.Add(triangle + offset);
            }
        }

        mesh.Clear();
        mesh.vertices = vertices.ToArray();
        mesh.triangles = triangles.ToArray();
        mesh.uv = uvs.ToArray();
        mesh.RecalculateNormals();
    }
}
