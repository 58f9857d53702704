/*
 * A 3D point of float coordinates; UnitVector builds directions from two of them.
 */
namespace TK.G.D3 {
    public struct Point3D {
        public float X;
        public float Y;
        public float Z;

        public Point3D(float inX, float inY, float inZ) {
            X = inX;
            Y = inY;
            Z = inZ;
        }
    }
}
