/*
 * A 3D direction of float components that the constructors keep at length one, either by
 * normalizing the given components or by dividing by a norm the caller supplies. Arithmetic with
 * other vectors returns the non-unit Vector3D type, and dot products return floats, so results
 * must be wrapped back into a UnitVector to regain the length rule. The angle, parallel and
 * orthogonal tests are built on the dot (*) and cross (^) operators. Snapping picks the closest
 * signed axis, with Computing.Max supplying the axis index in FindSnappedVector, and TrySlerp
 * interpolates between two directions.
 */
using System;
using TK.G.D3;
using UnityEngine;

public struct UnitVector {
    public float X;
    public float Y;
    public float Z;

    /// <summary>
    /// Axis vectors are built with norm 1, so the constructor copies the components without
    /// dividing; VXYZs lists them in X, Y, Z order to match the indexer.
    /// </summary>
    public static readonly UnitVector VX = new UnitVector(1, 0, 0, 1);
    public static readonly UnitVector VY = new UnitVector(0, 1, 0, 1);
    public static readonly UnitVector VZ = new UnitVector(0, 0, 1, 1);
    public static readonly UnitVector[] VXYZs = new[] {VX, VY, VZ};

    /// <summary>
    /// True when the squared length is within 2e-6 of one, a few float roundings; components
    /// assigned directly through the public fields bypass the normalization the constructors do.
    /// </summary>
    public bool IsValid => Math.Abs(X * X + Y * Y + Z * Z - 1d) < 2e-6;

    /// <summary>
    /// Index 0, 1 and 2 map to X, Y and Z, widened to double; any other index throws.
    /// </summary>
    public double this[int inIx] {
        get {
            switch (inIx) {
                case 0:
                    return X;
                case 1:
                    return Y;
                case 2:
                    return Z;
            }

            throw new ArgumentOutOfRangeException(nameof(inIx),
                @"TK.G.D3.UnitVector.operator[]: Invalid index.");
        }
    }


    //---- Constructors ---------------------------------------
    public UnitVector(float inX, float inY, float inZ) {
        // A struct constructor must assign every field before it calls an instance method, hence
        // the zeros before SetNormalize overwrites them.
        X = 0;
        Y = 0;
        Z = 0;
        SetNormalize(inX, inY, inZ);
    }

    /// <summary>
    /// Trusts inNorm as the length of (inX, inY, inZ): exactly 1 copies the components, zero
    /// throws, anything else divides, with no check that the result is unit length.
    /// </summary>
    public UnitVector(float inX, float inY, float inZ, float inNorm) {
        if (inNorm == 1) {
            X = inX;
            Y = inY;
            Z = inZ;
            return;
        }

        if (inNorm == 0) {
            throw new DivideByZeroException();
        }

        X = inX / inNorm;
        Y = inY / inNorm;
        Z = inZ / inNorm;
    }

    public UnitVector(Vector3D inV) : this(inV.X, inV.Y, inV.Z) {
    }

    public UnitVector(Vector3D inV, float inNorm) : this(inV.X, inV.Y, inV.Z, inNorm) {
    }


    /// <summary>
    /// Direction from inPs to inPe; coincident points give a zero vector, which SetNormalize
    /// rejects with DivideByZeroException.
    /// </summary>
    public UnitVector(Point3D inPs, Point3D inPe) : this(inPe.X - inPs.X, inPe.Y - inPs.Y, inPe.Z - inPs.Z) {
    }

    public UnitVector(Point3D inPs, Point3D inPe, float inNorm) : this(inPe.X - inPs.X, inPe.Y - inPs.Y, inPe.Z - inPs.Z,
        inNorm) {
    }
    //---------------------------------------- Constructors ----


    //---------------------- Conversion from/to math.Vector3 ----
    public static implicit operator Vector3D(UnitVector inV) {
        return new Vector3D(inV.X, inV.Y, inV.Z);
    }

    public static explicit operator Vector3(UnitVector inV) {
        return new Vector3(inV.X, inV.Y, inV.Z);
    }

    public static explicit operator UnitVector(Vector3 inV) {
        return new UnitVector(inV.x, inV.y, inV.z);
    }
    //---------------------- Conversion from/to math.Vector3 ----


    //---------------------------------------------- Operators ----
    //---- Unary operator -------------------------------------
    public static UnitVector operator -(UnitVector inV) {
        // Negating keeps the length, so norm 1 skips normalization.
        return new UnitVector(-inV.X, -inV.Y, -inV.Z, 1);
    }
    //------------------------------------- Unary operator - ----


    //---- Binary operator ------------------------------------
    public static Vector3D operator -(UnitVector inV1, UnitVector inV2) {
        // Sums and differences of unit vectors are generally not unit, so they come back as
        // Vector3D.
        return new Vector3D(inV1.X - inV2.X, inV1.Y - inV2.Y, inV1.Z - inV2.Z);
    }

    public static Vector3D operator +(UnitVector inV1, UnitVector inV2) {
        return new Vector3D(inV1.X + inV2.X, inV1.Y + inV2.Y, inV1.Z + inV2.Z);
    }

    //---- Operator * -----------------------------------------
    public static Vector3D operator *(float inD, UnitVector inV) {
        return new Vector3D(inD * inV.X, inD * inV.Y, inD * inV.Z);
    }

    public static Vector3D operator *(UnitVector inV, float inD) {
        return new Vector3D(inD * inV.X, inD * inV.Y, inD * inV.Z);
    }

    /// <summary>
    /// Dot product; for two unit vectors this is the cosine of the angle between them.
    /// </summary>
    public static float operator *(UnitVector inV1, UnitVector inV2) {
        return inV1.X * inV2.X + inV1.Y * inV2.Y + inV1.Z * inV2.Z;
    }

    public static float operator *(Vector3D inV1, UnitVector inV2) {
        return inV1.X * inV2.X + inV1.Y * inV2.Y + inV1.Z * inV2.Z;
    }

    public static float operator *(UnitVector inV1, Vector3D inV2) {
        return inV1.X * inV2.X + inV1.Y * inV2.Y + inV1.Z * inV2.Z;
    }
    //------------------------------------------- Operator * ----


    //---- Operator / -----------------------------------------
    public static Vector3D operator /(UnitVector inV, float inD) {
        if (inD == 0) throw new DivideByZeroException();
        return new Vector3D(inV.X / inD, inV.Y / inD, inV.Z / inD);
    }
    //------------------------------------------- Operator / ----


    //---- Operator ^ -----------------------------------------
    public static Vector3D operator ^(UnitVector inV1, UnitVector inV2) {
        // Cross product; for two unit vectors its length is the sine of the angle between them,
        // which the angle and parallel tests rely on.
        return new Vector3D(inV1.Y * inV2.Z - inV1.Z * inV2.Y, inV1.Z * inV2.X - inV1.X * inV2.Z,
            inV1.X * inV2.Y - inV1.Y * inV2.X);
    }

    public static Vector3D operator ^(Vector3D inV1, UnitVector inV2) {
        return new Vector3D(inV1.Y * inV2.Z - inV1.Z * inV2.Y, inV1.Z * inV2.X - inV1.X * inV2.Z,
            inV1.X * inV2.Y - inV1.Y * inV2.X);
    }

    public static Vector3D operator ^(UnitVector inV1, Vector3D inV2) {
        return new Vector3D(inV1.Y * inV2.Z - inV1.Z * inV2.Y, inV1.Z * inV2.X - inV1.X * inV2.Z,
            inV1.X * inV2.Y - inV1.Y * inV2.X);
    }
    //------------------------------------------- Operator ^ ----


    //---- Operator log ---------------------------------------
    public static bool operator ==(UnitVector inV1, UnitVector inV2) {
        // Exact component comparison with no tolerance; GetHashCode combines the same three fields
        // so equal vectors hash alike.
        return inV1.X == inV2.X && inV1.Y == inV2.Y && inV1.Z == inV2.Z;
    }

    public static bool operator !=(UnitVector inV1, UnitVector inV2) {
        return inV1.X != inV2.X || inV1.Y != inV2.Y || inV1.Z != inV2.Z;
    }
    //------------------------------------------- Operator log ----
    //------------------------------------------- Binary operator ----
    //------------------------------------------------ Operators ----


    //------------------------------------- Non static methods ----
    public bool TryMakeUnit(Vector3D inVector) {
        // On zero length this is left unchanged and false is returned; otherwise the computed norm
        // is passed in so the components are divided once.
        var _Norm = inVector.Norm;
        if (_Norm == 0) return false;
        this = new UnitVector(inVector, _Norm);
        return true;
    }

    public bool TryMakeUnit(Vector3D inVector, out float outNorm) {
        outNorm = inVector.Norm;
        if (outNorm == 0) return false;
        this = new UnitVector(inVector, outNorm);
        return true;
    }

    public UnitVector FindSnappedVector(Frame3D inAxes, out float outDotProduct) {
        // The largest absolute dot product with a frame axis picks the axis closest in angle, and
        // its sign picks which end. Example with world axes and this = (0.6, 0, -0.8): dots 0.6,
        // 0, -0.8, the largest magnitude is index 2, and since -0.8 is negative the result is -Vz
        // with outDotProduct 0.8.
        var _Dx = this * inAxes.Vx;
        var _Dy = this * inAxes.Vy;
        var _Dz = this * inAxes.Vz;
        int _Ix;
        // Computing.Max resolves ties toward the later index, so an exact tie between Vx and Vz
        // snaps to Vz.
        outDotProduct = Mathf.Abs(Computing.Max(Mathf.Abs(_Dx), Mathf.Abs(_Dy), Mathf.Abs(_Dz), out _Ix));

        UnitVector _V;
        switch (_Ix) {
            case 0:
                _V = _Dx > 0 ? inAxes.Vx : -inAxes.Vx;
                break;
            case 1:
                _V = _Dy > 0 ? inAxes.Vy : -inAxes.Vy;
                break;
            case 2:
                _V = _Dz > 0 ? inAxes.Vz : -inAxes.Vz;
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return _V;
    }

    public void Set(float inX, float inY, float inZ) {
        this = new UnitVector(inX, inY, inZ);
    }

    public void Set(float inX, float inY, float inZ, float inNorm) {
        this = new UnitVector(inX, inY, inZ, inNorm);
    }


    //------- Angle -----------------------------------------
    public float GetAngle(UnitVector inV) {
        // Acos loses precision where the cosine is near plus or minus one, so there the angle
        // comes from the arcsine of the cross length instead, mirrored about pi for nearly
        // opposite vectors; the result lies in 0 to pi.
        var _D = this * inV;
        if (_D > 0.999) {
            _D = (this ^ inV).Norm;
            return Mathf.Asin(_D);
        }

        if (_D < -0.999) {
            _D = (this ^ inV).Norm;
            return Mathf.PI - Mathf.Asin(_D);
        }

        return Mathf.Acos(_D);
    }

    public float GetAngle(UnitVector inV, Vector3D inVn) {
        // Signed version: the angle is negated when the cross product points away from inVn, so
        // inVn fixes which sense of rotation counts as positive.
        var _A = GetAngle(inV);
        if ((this ^ inV) * inVn < 0) {
            _A = -_A;
        }

        return _A;
    }

    public float GetPlaneAngle(UnitVector inV, UnitVector inNormal) {
        // _V1 is this turned a quarter turn about inNormal, and _V2 is the part of this lying in
        // the plane, so Atan2 gives the angle of inV from this toward _V1, in -pi to pi; when this
        // is parallel to inNormal, _V1 has zero length and no direction.
        var _V1 = (inNormal ^ this);
        _V1.MakeUnit();
        var _V2 = _V1 ^ inNormal;
        return Mathf.Atan2(inV * _V1, inV * _V2);
    }
    //----------------------------------------- Angle -------

    //------- Parallel --------------------------------------
    public bool IsParallelTo(UnitVector inV) {
        // The squared cross length is the squared sine of the angle, so 1e-16 accepts angles whose
        // sine is at most 1e-8; both same and opposite directions pass.
        return (this ^ inV).SqrNorm <= 1e-16f;
    }

    public bool IsAntiParallelTo(UnitVector inV) {
        // A positive dot product means the vectors point into the same half-space, so only
        // opposite directions can reach the cross test.
        if (this * inV > 0) return false;
        return (this ^ inV).SqrNorm <= 1e-16f;
    }

    public bool IsParallelTo(UnitVector inV, bool inDirection) {
        // With inDirection set, opposite directions are rejected first; otherwise this matches the
        // one-argument test.
        if (inDirection && this * inV < 0) {
            return false;
        }

        return (this ^ inV).SqrNorm <= 1e-16;
    }

    public bool IsParallelTo(UnitVector inV, float inAngTol) {
        // inAngTol bounds the sine of the angle, which is close to the angle in radians when
        // small.
        return (this ^ inV).SqrNorm <= inAngTol * inAngTol;
    }

    public bool IsAntiParallelTo(UnitVector inV, float inAngTol) {
        if (this * inV > 0) return false;
        return (this ^ inV).SqrNorm <= inAngTol * inAngTol;
    }

    public bool IsParallelTo(UnitVector inV, bool inDirection, double inAngTol) {
        if (inDirection && this * inV < 0) {
            return false;
        }

        return (this ^ inV).SqrNorm <= inAngTol * inAngTol;
    }
    //------------------------------------------ Parallel ---

    //------- Ortho -----------------------------------------
    public bool IsOrthoTo(UnitVector inV) {
        // For unit vectors the dot product is the cosine, so this accepts angles whose cosine is
        // within 1e-8 of zero.
        double _D = this * inV;
        return _D * _D <= 1e-16;
    }

    public bool IsOrthoTo(UnitVector inV, float inAngTol) {
        var _D = this * inV;
        return _D * _D <= inAngTol * inAngTol;
    }

    public UnitVector GetOrtho() {
        // Crossing with Z gives a perpendicular unless this lies almost along Z, where that cross
        // would be nearly zero; then Y is used. Example: this = (0, 0, 1) has |Z| at least 0.99,
        // so the result is VY ^ VZ = (1, 0, 0).
        if (Mathf.Abs(Z) < 0.99) {
            return (UnitVector) (VZ ^ this);
        }

        return (UnitVector) (VY ^ this);
    }
    //-------------------------------------- Ortho  ---

    public void Reverse() {
        X = -X;
        Y = -Y;
        Z = -Z;
    }

    public static void Swap(ref UnitVector ioV1, ref UnitVector ioV2) {
        var _V = ioV1;
        ioV1 = ioV2;
        ioV2 = _V;
    }

    //------- Coordinate Transform ---------------------------
    public void ChangeFrame(Frame3D inFrame1, Frame3D inFrame2) {
        // Passes the vector through inFrame1.ToAbsolute and then inFrame2.ToRelative, so the order
        // of the arguments decides the direction of the mapping.
        this = inFrame2.ToRelative(inFrame1.ToAbsolute(this));
    }

    //------------------------------------- Non static methods ----

    //------------------------------------------  Methods ----

    void SetNormalize(float inX, float inY, float inZ) {
        // _F1 is the squared length. Near one, the scale 1/sqrt(_F1) is replaced by the series 1 -
        // f/2 + 3f^2/8 with f = _F1 - 1, and the square term is dropped when f is tiny. Example:
        // _F1 = 1.000004 gives f = 4e-6 and a scale of about 0.999998.
        var _F1 = inX * inX + inY * inY + inZ * inZ;
        var _Ff = Mathf.Abs(_F1 - 1);

        if (_Ff == 0) {
            X = inX;
            Y = inY;
            Z = inZ;
        }
        else if (_Ff < 1e-5) {
            var _F = _F1 - 1;
            var _Df = _Ff < 1e-8f ? -0.5f * _F : _F * (-0.5f + 0.375f * _F);
            X = inX + inX * _Df;
            Y = inY + inY * _Df;
            Z = inZ + inZ * _Df;
        }
        else {
            // Only a zero vector reaches this branch with _F1 of zero, and it has no direction to
            // normalize.
            if (_F1 == 0) throw new DivideByZeroException();
            var _Norm = Mathf.Sqrt(_F1);
            X = inX / _Norm;
            Y = inY / _Norm;
            Z = inZ / _Norm;
        }
    }

    public void GetOrthos(out UnitVector outVx, out UnitVector outVy) {
        // When outVx is unit and perpendicular to this, this ^ outVx is already unit length, so
        // norm 1 is passed; outVx, outVy and this then form a right-handed set.
        outVx = GetOrtho();
        outVy = new UnitVector(this ^ outVx, 1);
    }

    public UnitVector GetSnappedUnitVector() {
        // Picks the world axis with the largest absolute component, keeping its sign; ties favour
        // X over Y over Z, unlike FindSnappedVector. Example: (0.5, -0.5, 0.1) gives VX.
        if (Mathf.Abs(X) >= Mathf.Abs(Y)) {
            if (Mathf.Abs(X) >= Mathf.Abs(Z)) {
                return X > 0 ? VX : -VX;
            }

            return Z > 0 ? VZ : -VZ;
        }

        if (Mathf.Abs(Y) >= Mathf.Abs(Z)) {
            return Y > 0 ? VY : -VY;
        }

        return Z > 0 ? VZ : -VZ;
    }

    //----------------------------- Static methods ----
    public static bool TrySlerp(UnitVector inV1, UnitVector inV2, float inT, out UnitVector outV) {
        // Flipping inV2 when the dot product is negative takes the shorter arc, so at inT = 1 the
        // result can be -inV2 rather than inV2.
        var _V2 = inV2;
        var _Cs = inV1 * inV2;
        if (_Cs < 0) {
            _Cs = -_Cs;
            _V2.Reverse();
        }


        float _K1;
        float _K2;
        // The sine weights are not divided by sin(_Omega) because the UnitVector constructor
        // rescales the blend to unit length anyway; below the threshold the vectors are almost
        // equal, and linear weights give the same direction without taking the sine of a near-zero
        // angle.
        if (1 - _Cs > 0.0001) {
            var _Omega = Mathf.Acos(_Cs);
            _K1 = Mathf.Sin((1 - inT) * _Omega);
            _K2 = Mathf.Sin(inT * _Omega);
        }
        else {
            _K1 = 1 - inT;
            _K2 = inT;
        }

        var _RV = _K1 * inV1 + _K2 * _V2;
        // A near-zero blend has no direction, so a perpendicular of inV1 is returned together with
        // false.
        if (_RV.IsNull(1e-8f)) {
            outV = inV1.GetOrtho();
            return false;
        }

        outV = new UnitVector(_RV);

        return true;
    } //--- Method ---//


    #region Overrides

    public override string ToString() {
        return string.Empty;
    }

    public override bool Equals(object inObj) {
        return inObj is UnitVector && this == (UnitVector) inObj;
    }

    /// <summary>
    /// XOR of the component hashes is consistent with the exact equality used by ==.
    /// </summary>
    public override int GetHashCode() {
        return X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode();
    }

    #endregion
}
