/*
 * Static helpers that compare floats within a tolerance and choose the largest or smallest of
 * three values. The overloads with outIx also report which argument won, as 0, 1 or 2;
 * UnitVector.FindSnappedVector uses this to pick an axis.
 */
using System;
using UnityEngine;

public class Computing {
    public static bool EqualsWithTol(float f1, float f2, float inTol) {
        // The tolerance is inclusive: a difference exactly equal to inTol counts as equal.
        return Mathf.Abs(f1 - f2) <= inTol;
    }

    public static bool Equals(float inX, float inY) {
        return Mathf.Abs(inX - inY) <= 1e-12;
    }

    public static T Max<T>(T inX, T inY, T inZ, out int outIx) where T : IComparable<T> {
        // Strict comparisons send ties to the later argument. Example: Max(3, 3, 1) returns index
        // 1, and Max(3, 1, 3) returns index 2.
        if (inX.CompareTo(inY) > 0) {
            if (inX.CompareTo(inZ) > 0) {
                outIx = 0;
                return inX;
            }
            else {
                outIx = 2;
                return inZ;
            }
        }
        else {
            if (inY.CompareTo(inZ) > 0) {
                outIx = 1;
                return inY;
            }
            else {
                outIx = 2;
                return inZ;
            }
        }
    }

    public static T Min<T>(T inX, T inY, T inZ) where T : IComparable<T> {
        // Ties go to the later argument, as in Max: Min(2, 2, 5) returns the second 2.
        if (inX.CompareTo(inY) < 0) {
            if (inX.CompareTo(inZ) < 0) {
                return inX;
            }
            else {
                return inZ;
            }
        }
        else {
            if (inY.CompareTo(inZ) < 0) {
                return inY;
            }
            else {
                return inZ;
            }
        }
    }

    /// <summary>
    /// Float overload with the same tie rule, comparing with &lt; directly.
    /// </summary>
    public static float Min(float inX, float inY, float inZ) {
        if (inX < inY) {
            if (inX < inZ) {
                return inX;
            }
            else {
                return inZ;
            }
        }
        else {
            if (inY < inZ) {
                return inY;
            }
            else {
                return inZ;
            }
        }
    }

    /// <summary>
    /// Same choice as Min, with the winner's position in outIx; a three-way tie reports index 2.
    /// </summary>
    public static T Min<T>(T inX, T inY, T inZ, out int outIx) where T : IComparable<T> {
        if (inX.CompareTo(inY) < 0) {
            if (inX.CompareTo(inZ) < 0) {
                outIx = 0;
                return inX;
            }
            else {
                outIx = 2;
                return inZ;
            }
        }
        else {
            if (inY.CompareTo(inZ) < 0) {
                outIx = 1;
                return inY;
            }
            else {
                outIx = 2;
                return inZ;
            }
        }
    }
}
