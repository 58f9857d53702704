/*
 * Holds the vertex positions, triangle indices and UVs of one mesh face; the constructor keeps the
 * caller's lists by reference, so later edits to them show here.
 */
using System.Collections.Generic;
using UnityEngine;

public struct Face {
    public List<Vector3> Vertices { get; private set; }

    public List<int> Triangles { get; private set; }

    public List<Vector2> Uvs { get; private set; }

    public Face(List<Vector3> inVectors, List<int> inTriangles, List<Vector2> inUvs) {
        this.Vertices = inVectors;
        this.Triangles = inTriangles;
        this.Uvs = inUvs;
    }
}
