// Stand-in for the Unity engine: Camera (fixed 800x600 pixels), Mesh, MeshFilter, renderers, Material, Sprite,
// box colliders and Physics.Raycast. Nothing is drawn: EngineHost.Screen() lists what a camera sees.
using System;
using System.Linq;

namespace UnityEngine {
    /// <summary>
    /// Unlike Unity's Transform, this one has no childCount, GetChild, Find, Translate, Rotate or
    /// LookAt; children can be reached only by enumerating the transform.
    /// </summary>
    public class Camera : Behaviour {
        public bool orthographic;
        public float orthographicSize = 5f;
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;

        public int pixelWidth => 800;
        public int pixelHeight => 600;
        public float aspect => (float)pixelWidth / pixelHeight;

        // Screen points are in pixels from the bottom-left corner.
        public Ray ScreenPointToRay(Vector3 pos) {
            float nx = pos.x / pixelWidth * 2 - 1, ny = pos.y / pixelHeight * 2 - 1;
            var rot = transform.rotation;
            if (orthographic) {
                var offset = new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, nearClipPlane);
                return new Ray(transform.position + rot * offset, rot * Vector3.forward);
            }
            float h = Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2);
            var dir = new Vector3(nx * h * aspect, ny * h, 1);
            return new Ray(transform.position + rot * (dir * nearClipPlane), rot * dir);
        }

        // x, y in pixels from the bottom-left corner, z the distance in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 position) {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float hy = orthographic ? orthographicSize : local.z * Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2);
            float hx = hy * aspect;
            return new Vector3((local.x / hx + 1) / 2 * pixelWidth, (local.y / hy + 1) / 2 * pixelHeight, local.z);
        }
    }

    public class Mesh : Object {
        Vector3[] verts = new Vector3[0];
        int[] tris = new int[0];
        Vector2[] uvs = new Vector2[0];
        Vector3[] norms = new Vector3[0];

        public Mesh() { name = ""; }

        /// <summary>
        /// Unity's Mesh.normals also has a setter; in this stub normals come only from
        /// RecalculateNormals or Clear.
        /// </summary>
        public Vector3[] normals => (Vector3[])norms.Clone();

        public Vector3[] vertices {
            get => (Vector3[])verts.Clone();
            set {
                value = value ?? new Vector3[0];
                if (tris.Any(i => i >= value.Length)) {
                    Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                    return;
                }
                verts = (Vector3[])value.Clone();
                if (uvs.Length > 0) Array.Resize(ref uvs, verts.Length);
                if (norms.Length > 0) Array.Resize(ref norms, verts.Length);
            }
        }

        public int[] triangles {
            get => (int[])tris.Clone();
            set {
                value = value ?? new int[0];
                if (value.Length % 3 != 0 || value.Any(i => i < 0 || i >= verts.Length)) {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return;
                }
                tris = (int[])value.Clone();
            }
        }

        public Vector2[] uv {
            get => (Vector2[])uvs.Clone();
            set {
                value = value ?? new Vector2[0];
                if (value.Length != 0 && value.Length != verts.Length) {
                    Debug.LogError("Mesh.uv is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                    return;
                }
                uvs = (Vector2[])value.Clone();
            }
        }

        public void Clear() {
            verts = new Vector3[0]; tris = new int[0]; uvs = new Vector2[0]; norms = new Vector3[0];
        }

        // Each vertex gets the normalised sum of the normals of the triangles that use it.
        public void RecalculateNormals() {
            var sum = new Vector3[verts.Length];
            for (int i = 0; i + 2 < tris.Length; i += 3) {
                var n = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]).normalized;
                for (int k = 0; k < 3; k++) sum[tris[i + k]] += n;
            }
            norms = sum.Select(n => n.normalized).ToArray();
        }

        internal Mesh Copy(string copyName) =>
            new Mesh { name = copyName, verts = verts, tris = tris, uvs = uvs, norms = norms };

        /// <summary>
        /// Unity's built-in cube has 24 vertices, four per face, with flat face normals and UVs;
        /// this one shares its 8 corners, so each corner's normal is blended from the faces that
        /// meet there and the mesh has no UVs.
        /// </summary>
        internal static Mesh Cube() {
            var m = new Mesh { name = "Cube" };
            m.vertices = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f)).ToArray();
            m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            m.RecalculateNormals();
            return m;
        }
    }

    public class MeshFilter : Component {
        [SerializeField] Mesh m_Mesh;
        bool owned;

        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; owned = false; } }

        // As in Unity: a filter without a mesh gets a new one; a shared mesh is copied on first access.
        public Mesh mesh {
            get {
                if (m_Mesh == null) m_Mesh = new Mesh();
                else if (!owned) m_Mesh = m_Mesh.Copy(m_Mesh.name + " Instance");
                owned = true;
                return m_Mesh;
            }
            set { m_Mesh = value; owned = true; }
        }
    }

    public class Renderer : Component {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material[] m_Materials = new Material[0];
        bool instanced;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set { m_Materials = (Material[])(value ?? new Material[0]).Clone(); instanced = false; } }
        public Material sharedMaterial {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; instanced = false; }
        }

        // As in Unity: reading material gives this renderer its own copy, named "<name> (Instance)".
        public Material material {
            get {
                var m = sharedMaterial;
                if (m == null || instanced) return m;
                instanced = true;
                return m_Materials[0] = new Material(m) { name = m.name + " (Instance)" };
            }
            set => sharedMaterial = value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class Material : Object {
        /// <summary>
        /// Unity's copy constructor also copies the shader and every property; this one copies only
        /// the name.
        /// </summary>
        public Material(Material source) { name = source.name; }
        internal Material(string name) { this.name = name; }

        static Material defaultMaterial;
        internal static Material Default => defaultMaterial ??= new Material("Default-Material");
    }

    public class Sprite : Object {
        internal Sprite(string name) { this.name = name; }
    }

    public class Collider : Component {
        [SerializeField] bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
    }

    public class BoxCollider : Collider {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        // Distance along the ray to the box, taken in the box's own space (position, rotation, scale of its object).
        internal bool Intersect(Ray ray, out float distance) {
            distance = 0;
            var o = transform.InverseTransformPoint(ray.origin);
            var d = transform.InverseTransformPoint(ray.origin + ray.direction) - o;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            for (int i = 0; i < 3; i++) {
                float lo = center[i] - Mathf.Abs(size[i]) / 2, hi = center[i] + Mathf.Abs(size[i]) / 2;
                if (Math.Abs(d[i]) < 1e-12) {
                    if (o[i] < lo || o[i] > hi) return false;
                    continue;
                }
                float t1 = (lo - o[i]) / d[i], t2 = (hi - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                tmin = Math.Max(tmin, t1);
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            // A ray that starts inside the box does not hit it, as in Unity.
            if (tmin < 0) return false;
            distance = tmin;
            return true;
        }
    }

    public struct RaycastHit {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo) => Raycast(ray, out hitInfo, Mathf.Infinity);

        // Nearest hit among the enabled box colliders of active objects.
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) {
            hitInfo = default;
            bool found = false;
            foreach (var go in EngineHost.SceneObjects()) {
                if (!go.activeInHierarchy) continue;
                foreach (var c in go.components) {
                    if (c is BoxCollider box && box.enabled && box.Intersect(ray, out var d) && d <= maxDistance && (!found || d < hitInfo.distance)) {
                        hitInfo = new RaycastHit { collider = box, point = ray.GetPoint(d), distance = d };
                        found = true;
                    }
                }
            }
            return found;
        }
    }
}
