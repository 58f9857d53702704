/*
 * An orthonormal frame given by an origin and its right, up and forward axes (Vx, Vy, Vz). Relative
 * coordinates of a point run along the three axes from the origin; directions ignore the origin.
 */
using UnityEngine;

namespace TK.G.D3 {
    public struct Frame3D {
        public Vector3 Origin;
        public UnitVector Vx;
        public UnitVector Vy;
        public UnitVector Vz;

        public Frame3D(Vector3 inOrigin, Vector3 inRight, Vector3 inUp, Vector3 inForward) {
            Origin = inOrigin;
            Vx = (UnitVector) inRight;
            Vy = (UnitVector) inUp;
            Vz = (UnitVector) inForward;
        }

        public Vector3 ToRelative(Vector3 inPoint) {
            var _D = inPoint - Origin;
            var _V = new Vector3D(_D.x, _D.y, _D.z);
            return new Vector3(_V * Vx, _V * Vy, _V * Vz);
        }

        public Vector3 ToAbsolute(Vector3 inPoint) {
            var _V = inPoint.x * Vx + inPoint.y * Vy + inPoint.z * Vz;
            return Origin + new Vector3(_V.X, _V.Y, _V.Z);
        }

        public UnitVector ToRelative(UnitVector inV) {
            return new UnitVector(inV * Vx, inV * Vy, inV * Vz);
        }

        public UnitVector ToAbsolute(UnitVector inV) {
            return (UnitVector) (inV.X * Vx + inV.Y * Vy + inV.Z * Vz);
        }
    }
}
