// Stand-in for the Unity engine: Transform, the parent/child tree with local and world pose.
using System.Collections;
using System.Linq;
using System.Collections.Generic;

namespace UnityEngine {
    /// <summary>
    /// Keeps each transform's local position, rotation and scale with its parent and children, and
    /// gets world values by walking up through the parents; SetParent refuses a parent that is the
    /// transform itself or one of its children, keeps the world pose by recomputing local values
    /// against the new parent, and reports the change to EngineHost.
    /// </summary>
    public class Transform : Component, IEnumerable {
        Vector3 localPos;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;
        Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform() { }

        public Transform parent { get => parentT; set => SetParent(value); }
        public Transform root => parentT == null ? this : parentT.root;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value.Normalized(); }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Vector3 localEulerAngles { get => localRot.eulerAngles; set => localRot = Quaternion.Euler(value); }

        public Vector3 position {
            get => parentT == null ? localPos : parentT.TransformPoint(localPos);
            set => localPos = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation {
            get => parentT == null ? localRot : parentT.rotation * localRot;
            set => localRot = (parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value).Normalized();
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentT == null ? localScl : Vector3.Scale(parentT.lossyScale, localScl);

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p) {
            var v = localPos + localRot * Vector3.Scale(localScl, p);
            return parentT == null ? v : parentT.TransformPoint(v);
        }

        public Vector3 InverseTransformPoint(Vector3 p) {
            if (parentT != null) p = parentT.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRot) * (p - localPos);
            return new Vector3(Div(v.x, localScl.x), Div(v.y, localScl.y), Div(v.z, localScl.z));
        }

        static float Div(float a, float b) => b == 0 ? 0 : a / b;

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays) {
            for (var t = p; t != null; t = t.parentT)
                if (t == this) { Debug.LogError("SetParent: a transform cannot become a child of itself or its children."); return; }
            var pos = position; var rot = rotation; var scale = lossyScale;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays) {
                position = pos;
                rotation = rot;
                localScl = p == null ? scale : new Vector3(Div(scale.x, p.lossyScale.x), Div(scale.y, p.lossyScale.y), Div(scale.z, p.lossyScale.z));
            }
            EngineHost.HierarchyChanged(gameObject);
        }

        // Used when copying a hierarchy: the local pose is set afterwards.
        internal void AttachTo(Transform p) { parentT = p; p.children.Add(this); }
        internal void Detach() { parentT?.children.RemoveAll(t => ReferenceEquals(t, this)); }

        public void RotateAround(Vector3 point, Vector3 axis, float angle) {
            var q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }

    }
}
