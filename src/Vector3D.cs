/*
 * A 3D vector of float components with no length rule: the result type of sums, differences and
 * cross products of UnitVectors. The explicit conversion normalizes it into a UnitVector, and
 * MakeUnit normalizes it in place.
 */
using UnityEngine;

namespace TK.G.D3 {
    public struct Vector3D {
        public float X;
        public float Y;
        public float Z;

        public Vector3D(float inX, float inY, float inZ) {
            X = inX;
            Y = inY;
            Z = inZ;
        }

        public float SqrNorm => X * X + Y * Y + Z * Z;

        public float Norm => Mathf.Sqrt(SqrNorm);

        /// <summary>
        /// Divides by the norm; a zero vector has no direction and throws DivideByZeroException.
        /// </summary>
        public void MakeUnit() {
            var _Norm = Norm;
            if (_Norm == 0) throw new System.DivideByZeroException();
            X /= _Norm;
            Y /= _Norm;
            Z /= _Norm;
        }

        /// <summary>
        /// True when every component lies within inTol of zero.
        /// </summary>
        public bool IsNull(float inTol) {
            return Mathf.Abs(X) <= inTol && Mathf.Abs(Y) <= inTol && Mathf.Abs(Z) <= inTol;
        }

        public static Vector3D operator +(Vector3D inV1, Vector3D inV2) {
            return new Vector3D(inV1.X + inV2.X, inV1.Y + inV2.Y, inV1.Z + inV2.Z);
        }

        public static Vector3D operator -(Vector3D inV1, Vector3D inV2) {
            return new Vector3D(inV1.X - inV2.X, inV1.Y - inV2.Y, inV1.Z - inV2.Z);
        }

        public static Vector3D operator *(float inD, Vector3D inV) {
            return new Vector3D(inD * inV.X, inD * inV.Y, inD * inV.Z);
        }

        /// <summary>
        /// Dot product.
        /// </summary>
        public static float operator *(Vector3D inV1, Vector3D inV2) {
            return inV1.X * inV2.X + inV1.Y * inV2.Y + inV1.Z * inV2.Z;
        }

        public static explicit operator UnitVector(Vector3D inV) {
            return new UnitVector(inV);
        }
    }
}
