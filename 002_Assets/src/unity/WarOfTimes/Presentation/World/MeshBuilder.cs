/*
 * Accumulates flat-shaded, vertex-coloured triangles in four parallel lists and turns them into a
 * Unity Mesh. Tri is the only method that writes to the lists. Quad, Box, Frustum and Blob all
 * reach it through Tri calls, so every shape emits unshared vertices with one normal per face.
 * Shapes are added to one instance in any order, then Build copies everything gathered so far into
 * a new mesh. Nothing clears the lists, so a second Build repeats the earlier geometry.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WarOfTimes.Presentation.World
{
    /// <summary>
    /// Tiny immediate-mode mesh helper for procedural world props — same flat-shaded,
    /// per-vertex-colour ethos as <see cref="TerrainMeshBuilder"/>. Normals face outward.
    /// </summary>
    internal sealed class MeshBuilder
    {
        /// <summary>
        /// Each triangle gets three vertices of its own, all carrying the same face normal, which
        /// keeps the shading flat. The normal is the normalised cross product of edges a→b and a→c,
        /// so swapping two points turns the face around.
        /// </summary>
        public void Tri(Vector3 a, Vector3 b, Vector3 c, Color colour)
        {
            Vector3 n = Vector3.Cross(b - a, c - a).normalized;
            // This is the first new vertex's index, read before the adds so the three indices
            // point at the vertices appended next.
            int i = _v.Count;
            _v.Add(a);
            _v.Add(b);
            _v.Add(c);
            _n.Add(n);
            _n.Add(n);
            _n.Add(n);
            Color lin = colour.linear;   // vertex colours are authored in gamma
            _c.Add(lin);
            _c.Add(lin);
            _c.Add(lin);
            _t.Add(i);
            _t.Add(i + 1);
            _t.Add(i + 2);
        }

        /// <summary>Conical/cylindrical frustum between two vertical radii (0 top = cone).</summary>
        public void Frustum(int sides, float y0, float y1, float r0, float r1, Color colour,
                            Vector3 offset = default, float angle = 0f)
        {
            // Each pass builds one wedge between a0 and a1. With sides 4 and angle 0, the wedges
            // start at 0, π/2, π and 3π/2. A sides value of zero or less emits nothing.
            for (int i = 0; i < sides; i++)
            {
                float a0 = angle + i * Mathf.PI * 2f / sides;
                float a1 = angle + (i + 1) * Mathf.PI * 2f / sides;
                Vector3 d0 = new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0));
                Vector3 d1 = new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1));
                Vector3 p00 = offset + d0 * r0 + Vector3.up * y0;
                Vector3 p10 = offset + d1 * r0 + Vector3.up * y0;
                Vector3 p01 = offset + d0 * r1 + Vector3.up * y1;
                Vector3 p11 = offset + d1 * r1 + Vector3.up * y1;
                // When r1 is zero, p01 and p11 coincide at the apex, so the side is one triangle
                // and no top cap is made. A negative r1 also takes the single-triangle branch.
                if (r1 > 0f)
                {
                    Tri(p00, p01, p11, colour);
                    Tri(p00, p11, p10, colour);
                }
                else
                {
                    Tri(p00, p01, p10, colour);
                }
                // The bottom cap is a fan from the centre of the y0 circle and is emitted whatever
                // r0 is.
                Tri(offset + Vector3.up * y0, p00, p10, colour);   // bottom cap
                if (r1 > 0f)
                {
                    Tri(offset + Vector3.up * y1, p11, p01, colour); // top cap
                }
            }
        }

        /// <summary>A lumpy octahedron-ish blob — foliage, boulders, berry clusters.</summary>
        public void Blob(Vector3 centre, Vector3 radius, Color colour, int seed)
        {
            // A given seed always yields the same wobble, so each prop comes out identical on
            // every build.
            System.Random rng = new System.Random(seed);
            const int n = 6;
            Vector3[] ring = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                // The wobble lies in [0.8, 1.2) and scales each ring point's distance from the
                // centre in x and z.
                float wobble = 0.8f + (float)rng.NextDouble() * 0.4f;
                ring[i] = centre + new Vector3(Mathf.Cos(a) * radius.x * wobble, 0f, Mathf.Sin(a) * radius.z * wobble);
            }
            Vector3 top = centre + Vector3.up * radius.y;
            Vector3 bot = centre - Vector3.up * radius.y * 0.5f;   // flatter underside
            // Every ring edge gets one triangle up to the top point and one down to the bottom, 12
            // triangles in all. The modulo joins point 5 back to point 0.
            for (int i = 0; i < n; i++)
            {
                Vector3 p0 = ring[i];
                Vector3 p1 = ring[(i + 1) % n];
                Tri(p0, top, p1, colour);
                Tri(p0, p1, bot, colour);
            }
        }

        /// <summary>An axis-aligned box — the building block of built structures.</summary>
        public void Box(Vector3 min, Vector3 max, Color colour)
        {
            Vector3 p000 = new Vector3(min.x, min.y, min.z), p100 = new Vector3(max.x, min.y, min.z);
            Vector3 p101 = new Vector3(max.x, min.y, max.z), p001 = new Vector3(min.x, min.y, max.z);
            Vector3 p010 = new Vector3(min.x, max.y, min.z), p110 = new Vector3(max.x, max.y, min.z);
            Vector3 p111 = new Vector3(max.x, max.y, max.z), p011 = new Vector3(min.x, max.y, max.z);
            // Only five faces are made, the top and four sides, and nothing is emitted at min.y.
            Quad(p010, p011, p111, p110, colour);   // top
            Quad(p000, p010, p110, p100, colour);
            Quad(p100, p110, p111, p101, colour);
            Quad(p101, p111, p011, p001, colour);
            Quad(p001, p011, p010, p000, colour);
        }

        /// <summary>A planar quad, points given clockwise from outside.</summary>
        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color colour)
        {
            Tri(a, b, c, colour);
            Tri(a, c, d, colour);
        }

        public Mesh Build(string name)
        {
            Mesh mesh = new Mesh { name = name };
            // Vertices are set before triangles because Unity checks triangle indices against the
            // current vertex count. The mesh keeps Unity's default 16-bit index format, so one
            // builder must stay under 65,536 vertices.
            mesh.SetVertices(_v);
            mesh.SetNormals(_n);
            mesh.SetColors(_c);
            mesh.SetTriangles(_t, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// _v, _n and _c grow together with one entry per vertex, while _t holds three indices per
        /// triangle.
        /// </summary>
        private readonly List<Vector3> _v = new List<Vector3>();
        private readonly List<Vector3> _n = new List<Vector3>();
        private readonly List<Color> _c = new List<Color>();
        private readonly List<int> _t = new List<int>();
    }
}
