/*
 * Checks the UnitVector and Frame3D types from TK.G.D3 and GameManager's static helpers, which lay
 * out cards on the XZ plane and carry that layout onto a placed plane. U normalises its arguments
 * through the UnitVector constructor, Turn gives a unit vector at an angle in the XY plane, and
 * Rotated builds a Frame3D whose axes are the world axes rotated by a quaternion, with World as
 * the identity frame at the origin. Eq compares by Vector3 distance, so unit and plain vectors
 * share one check with separate default tolerances. Layout expectations are worked out by hand
 * from the angles and radii passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TK.G.D3;
using UnityEngine;
using Xunit;

public class GeometryTests
{
    static UnitVector U(float x, float y, float z) => new UnitVector(x, y, z);
    /// <summary>
    /// The angle runs from +X toward +Y, so Turn(0) is +X and Turn(π/2) is +Y.
    /// </summary>
    static UnitVector Turn(float inRadians) => U(Mathf.Cos(inRadians), Mathf.Sin(inRadians), 0);
    static void Eq(UnitVector e, UnitVector a, float tol = 1e-5f) => Eq((Vector3)e, (Vector3)a, tol);
    static void Eq(Vector3 e, Vector3 a, float tol = 1e-4f) => Assert.True((e - a).magnitude < tol, $"expected {e}, got {a}");
    static Frame3D Rotated(Quaternion q, Vector3 o) => new Frame3D(o, q * Vector3.right, q * Vector3.up, q * Vector3.forward);
    static readonly Frame3D World = Rotated(Quaternion.identity, Vector3.zero);

    [Fact]
    public void UnitVector_NormalisesThroughEachBranchAndRejectsZero()
    {
        // (3,0,4) has length 5, so it normalises to (0.6,0,0.8).
        Eq(new Vector3(0.6f, 0, 0.8f), (Vector3)U(3, 0, 4), 1e-6f);
        // An input just over unit length still comes out with X equal to 1 within 1e-6.
        var nearOne = U(1.000002f, 0, 0);
        Assert.Equal(1, nearOne.X, 1e-6);
        // A zero vector throws DivideByZeroException rather than producing NaN components.
        Assert.Throws<DivideByZeroException>(() => U(0, 0, 0));
        Assert.True(U(1, 2, 3).IsValid);
    }

    [Fact]
    public void UnitVector_AngleKeepsPrecisionNearParallelAndOppositeAndIsSigned()
    {
        Assert.Equal(Math.PI / 2, U(1, 0, 0).GetAngle(U(0, 1, 0)), 1e-6);
        // An arccos of a float dot product could not recover this angle, since cos(1e-4) differs
        // from 1 by about 5e-9, below float resolution near 1; the near-opposite case below is
        // held to 1e-5.
        Assert.Equal(1e-4, U(1, 0, 0).GetAngle(Turn(1e-4f)), 1e-6);
        Assert.Equal(Math.PI - 1e-4, U(1, 0, 0).GetAngle(Turn(Mathf.PI - 1e-4f)), 1e-5);
        // The third argument sets the sign: X to Y turns +π/2 about +Z and −π/2 when the reference
        // is −Z.
        Assert.Equal(Math.PI / 2, U(1, 0, 0).GetAngle(U(0, 1, 0), new Vector3D(0, 0, 1)), 1e-6);
        Assert.Equal(-Math.PI / 2, U(1, 0, 0).GetAngle(U(0, 1, 0), new Vector3D(0, 0, -1)), 1e-6);
    }

    [Fact]
    public void UnitVector_ParallelAntiParallelAndOrthogonalTests()
    {
        // off lies 0.005 rad from +X.
        UnitVector x = U(1, 0, 0), minusX = U(-1, 0, 0), off = Turn(0.005f);
        // By default IsParallelTo also accepts opposite vectors.
        Assert.True(x.IsParallelTo(minusX));
        Assert.False(x.IsParallelTo(off));
        Assert.True(x.IsAntiParallelTo(minusX));
        Assert.False(x.IsAntiParallelTo(x));
        // Passing true accepts only the same direction, while false keeps the default that also
        // accepts the opposite one.
        Assert.False(x.IsParallelTo(minusX, true));
        Assert.True(x.IsParallelTo(minusX, false));
        // A tolerance of 0.01 accepts the 0.005 rad turn but not a 0.02 rad one; the anti-parallel
        // and orthogonal checks take the same kind of tolerance.
        Assert.True(x.IsParallelTo(off, 0.01f));
        Assert.False(x.IsParallelTo(Turn(0.02f), 0.01f));
        Assert.True(x.IsAntiParallelTo(Turn(Mathf.PI - 0.005f), 0.01f));
        Assert.False(x.IsAntiParallelTo(off, 0.01f));
        Assert.False(x.IsParallelTo(minusX, true, 0.01));
        Assert.True(x.IsOrthoTo(U(0, 0, 1)));
        // The default orthogonality tolerance rejects a 0.001 rad miss that a tolerance of 0.01
        // accepts.
        Assert.False(x.IsOrthoTo(Turn(Mathf.PI / 2 - 0.001f)));
        Assert.True(x.IsOrthoTo(Turn(Mathf.PI / 2 - 0.001f), 0.01f));
        Assert.False(x.IsOrthoTo(minusX, 0.01f));
    }

    [Fact]
    public void UnitVector_SnapsToTheClosestSignedAxisWithTheirTieRules()
    {
        // The frame is turned 90° about Z, so its right, up and forward axes lie along world +Y,
        // −X and +Z.
        var turned = Rotated(Quaternion.Euler(0, 0, 90), Vector3.zero);
        // (0.8,0.6,0) has dot 0.6 with right, −0.8 with up and 0 with forward; the largest
        // magnitude is on the up axis with a negative sign, so the result is −up, world (1,0,0),
        // and dot reports 0.8.
        Eq(U(1, 0, 0), U(0.8f, 0.6f, 0).FindSnappedVector(turned, out var dot));
        Assert.Equal(0.8, dot, 1e-6);
        Eq(U(-1, 0, 0), U(-0.8f, 0.6f, 0).FindSnappedVector(World, out _));
        Eq(U(0, -1, 0), U(0.6f, -0.8f, 0).FindSnappedVector(World, out _));
        Eq(U(0, 0, -1), U(0.6f, 0, -0.8f).FindSnappedVector(World, out _));
        // Exact ties here go to the later axis: Y over X, and Z over X or Y.
        Eq(U(0, 1, 0), U(1, 1, 0).FindSnappedVector(World, out _));
        Eq(U(0, 0, 1), U(1, 0, 1).FindSnappedVector(World, out _));
        Eq(U(0, 0, 1), U(0, 1, 1).FindSnappedVector(World, out _));
        // GetSnappedUnitVector, which takes no frame, breaks ties the other way: −X over +Y, +X
        // over −Z and −Y over +Z.
        Eq(U(-1, 0, 0), U(-0.5f, 0.5f, 0.1f).GetSnappedUnitVector());
        Eq(U(1, 0, 0), U(0.5f, 0, -0.5f).GetSnappedUnitVector());
        Eq(U(0, 0, -1), U(0.5f, 0.1f, -0.8f).GetSnappedUnitVector());
        Eq(U(0, -1, 0), U(0.1f, -0.5f, 0.5f).GetSnappedUnitVector());
        Eq(U(0, 0, 1), U(0.1f, 0.5f, 0.8f).GetSnappedUnitVector());
    }

    [Fact]
    public void UnitVector_SlerpTakesTheShorterArcAndHandlesEqualVectors()
    {
        // Halving a quarter turn gives (1,1,0) normalised, at 45°.
        Assert.True(UnitVector.TrySlerp(U(1, 0, 0), U(0, 1, 0), 0.5f, out var half));
        Eq(U(1, 1, 0), half);
        // The ends have a dot of −0.6, and the slerp goes toward the negated target, so t=1 lands
        // on (0.6,−0.8,0) instead of (−0.6,0.8,0).
        Assert.True(UnitVector.TrySlerp(U(1, 0, 0), U(-0.6f, 0.8f, 0), 1, out var flipped));
        Eq(U(0.6f, -0.8f, 0), flipped);
        // Identical ends still succeed and return the same vector.
        Assert.True(UnitVector.TrySlerp(U(0, 1, 0), U(0, 1, 0), 0.5f, out var same));
        Eq(U(0, 1, 0), same);
    }

    [Fact]
    public void Frame3D_MapsPointsAndDirectionsBothWaysAndChangeFrameFollowsArgumentOrder()
    {
        var q = Quaternion.Euler(20, 30, 40);
        var origin = new Vector3(1, 2, 3);
        var frame = Rotated(q, origin);
        var p = new Vector3(4, -5, 6);
        // ToRelative subtracts the origin and applies the inverse rotation, and ToAbsolute undoes
        // both.
        var relative = frame.ToRelative(p);
        Eq(Quaternion.Inverse(q) * (p - origin), relative);
        Eq(p, frame.ToAbsolute(relative));
        var d = U(0, 0.6f, 0.8f);
        // Directions ignore the origin and are only rotated.
        Eq((UnitVector)(Quaternion.Inverse(q) * (Vector3)d), frame.ToRelative(d));
        Eq((UnitVector)(q * (Vector3)d), frame.ToAbsolute(d));
        var v = U(1, 0, 0);
        // v is read in the first frame, where its X axis is world (0,1,0), then expressed in the
        // second, where world (0,1,0) is (0,0,−1); swapping the frames would give (0,−1,0), and
        // the origins play no part for a direction.
        v.ChangeFrame(Rotated(Quaternion.Euler(0, 0, 90), origin), Rotated(Quaternion.Euler(90, 0, 0), p));
        Eq(U(0, 0, -1), v);
    }

    /// <summary>
    /// Wraps the out parameters so a layout's angles can be checked inline while the positions stay
    /// reachable.
    /// </summary>
    static List<float> Hand(float inRadius, float inAngle, int inCards, out List<Vector3> outPositions)
    {
        GameManager.GetCardsPositionsOnHandOnPlaneXZ(inRadius, inAngle, inCards, out outPositions, out var angles);
        return angles;
    }

    [Fact]
    public void GameManager_HandLayoutSpreadsAClampedAngleAroundNinetyDegrees()
    {
        // A 60° spread over three cards gives 60, 90 and 120, and a radius of −10 still places the
        // first card at 10·(cos 60°, 0, sin 60°) = (5, 0, 8.66).
        Assert.Equal(new[] { 60f, 90f, 120f }, Hand(-10, 60, 3, out var positions).Select(a => MathF.Round(a, 3)));
        Eq(new Vector3(5, 0, 8.66025f), positions[0]);
        Eq(new Vector3(0, 0, 10), positions[1]);
        // A spread of 400 is clamped to 180, giving 0, 90 and 180, and a negative spread is
        // clamped to 0, stacking both cards at 90.
        Assert.Equal(new[] { 0f, 90f, 180f }, Hand(10, 400, 3, out _).Select(a => MathF.Round(a, 3)));
        Assert.Equal(new[] { 90f, 90f }, Hand(10, -30, 2, out _).Select(a => MathF.Round(a, 3)));
        // A single card sits at 90°, straight along +Z at the radius.
        Assert.Equal(new[] { 90f }, Hand(10, 120, 1, out positions).Select(a => MathF.Round(a, 3)));
        Eq(new Vector3(0, 0, 10), positions[0]);
        // A radius of 0.5 yields no cards, with both lists empty.
        Assert.Empty(Hand(0.5f, 60, 3, out positions));
        Assert.Empty(positions);
    }

    [Fact]
    public void GameManager_TableLayoutSpreadsFromHalfTheDistanceDown()
    {
        // With 20 and three cards, X runs from +10 down in steps of 10 to −10 at Z 5; a single
        // card sits at X 0.
        GameManager.GetCardsPositionsOnTableOnPlaneXZ(20, 5, 3, out var positions);
        Assert.Equal(new[] { new Vector3(10, 0, 5), new Vector3(0, 0, 5), new Vector3(-10, 0, 5) }, positions);
        GameManager.GetCardsPositionsOnTableOnPlaneXZ(20, 5, 1, out positions);
        Assert.Equal(new[] { new Vector3(0, 0, 5) }, positions);
    }

    [Fact]
    public void GameManager_TransformsPlaneXZLayoutOntoThePlaneFrame()
    {
        // The reset gives the engine a scene for the plane's GameObject.
        EngineHost.Reset();
        var plane = new GameObject("Plane").AddComponent<PlaneToPlaceObject>();
        plane.transform.position = new Vector3(1, 2, 3);
        plane.transform.rotation = Quaternion.Euler(10, 90, 0);
        var local = new List<Vector3> { new Vector3(10, 0, 0), new Vector3(0, 0, 5) };
        GameManager.TransformPositionsPlaneXZOnSpecificPlane(local, new List<float> { 90, 60 }, plane, out var positions, out var rotations);
        // Each position is the plane's TransformPoint of the matching local position.
        Eq(plane.transform.TransformPoint(local[0]), positions[0]);
        Eq(plane.transform.TransformPoint(local[1]), positions[1]);
        // An angle of 90 keeps the plane's rotation and 60 adds 30° about Y, so each rotation is
        // the plane's followed by a Y turn of 90 minus the angle; the absolute dot treats q and −q
        // as the same rotation.
        Assert.True(Math.Abs(Quaternion.Dot(plane.transform.rotation, rotations[0])) > 0.9999f);
        Assert.True(Math.Abs(Quaternion.Dot(plane.transform.rotation * Quaternion.Euler(0, 30, 0), rotations[1])) > 0.9999f);
    }
}
