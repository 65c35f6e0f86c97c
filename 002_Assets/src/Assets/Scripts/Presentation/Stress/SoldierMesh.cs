using System;
using System.Collections.Generic;
using UnityEngine;

namespace WarOfTimes.Presentation.Stress
{
    using Math = System.Math;

    /// <summary>
    /// A vaguely-a-man mesh for DrawMeshInstanced, built from boxes: legs, body, belt, arms, hands,
    /// head, helmet and an upright rifle with a bayonet.
    ///
    /// UV0 carries the masks (x = team tint, y = limb index), so one mesh serves both teams and the
    /// shader can swing each limb on its own.
    /// </summary>
    public static class SoldierMesh
    {
        // Limb indices (UV.y): 0 = body, never swings; 1–4 = left leg, right leg, left arm, right arm.
        private const float Body = 0f;
        private const float LegL = 1f;
        private const float LegR = 2f;
        private const float ArmL = 3f;
        private const float ArmR = 4f;

        /// <summary>Builds the soldier; each box face is split into a subdivisions × subdivisions grid,
        /// so 1 gives plain boxes.</summary>
        public static Mesh Build(int subdivisions = 1)
        {
            // Clamped to at least 1 because the grid step divides by the subdivision count, and
            // zero would give non-finite positions and no triangles.
            var b = new Builder(Math.Max(1, subdivisions));
            var tan = new Color(0.86f, 0.68f, 0.52f);
            var kit = new Color(0.33f, 0.27f, 0.2f);
            var cloth = new Color(0.8f, 0.8f, 0.8f); // multiplied by the instance colour — vertex RGB has to stay bright
            var steel = new Color(0.55f, 0.56f, 0.58f);
            var wood = new Color(0.42f, 0.3f, 0.18f);

            // Legs only at 0.9 tall, not a full stance: at the game camera a soldier is a
            // few pixels, and rigging is the first thing that goes.
            b.Box(new Vector3(-0.10f, 0.45f, 0f), new Vector3(0.13f, 0.90f, 0.16f), kit, 0f, LegL);
            b.Box(new Vector3(0.10f, 0.45f, 0f), new Vector3(0.13f, 0.90f, 0.16f), kit, 0f, LegR);

            // Body: team-tinted, never swings.
            b.Box(new Vector3(0f, 1.17f, 0f), new Vector3(0.42f, 0.56f, 0.24f), cloth, 1f, Body);
            b.Box(new Vector3(0f, 0.98f, 0f), new Vector3(0.44f, 0.08f, 0.26f), wood, 0f, Body); // belt

            // Sleeves are team-tinted too; hands, head and helmet keep their own colour.
            b.Box(new Vector3(-0.27f, 1.12f, 0f), new Vector3(0.11f, 0.50f, 0.12f), cloth, 1f, ArmL);
            b.Box(new Vector3(0.27f, 1.12f, 0f), new Vector3(0.11f, 0.50f, 0.12f), cloth, 1f, ArmR);
            b.Box(new Vector3(-0.27f, 0.83f, 0f), new Vector3(0.09f, 0.1f, 0.1f), tan, 0f, ArmL);
            b.Box(new Vector3(0.27f, 0.83f, 0f), new Vector3(0.09f, 0.1f, 0.1f), tan, 0f, ArmR);
            b.Box(new Vector3(0f, 1.57f, 0f), new Vector3(0.2f, 0.22f, 0.2f), tan, 0f, Body);  // head
            b.Box(new Vector3(0f, 1.70f, 0f), new Vector3(0.24f, 0.09f, 0.24f), steel, 0f, Body); // helmet

            // Rifle stands upright at the right hand and swings with the right arm.
            b.Box(new Vector3(0.27f, 1.25f, 0.06f), new Vector3(0.04f, 2.10f, 0.04f), wood, 0f, ArmR); // stock→muzzle
            // The rifle box ends at 2.30 (1.25 + 2.10/2), so the bayonet starts just below it and
            // overlaps the muzzle.
            b.Box(new Vector3(0.27f, 2.35f, 0.06f), new Vector3(0.06f, 0.16f, 0.03f), steel, 0f, ArmR); // bayonet

            return b.ToMesh("Soldier");
        }

        private sealed class Builder
        {
            private readonly int _subdivisions;
            private readonly List<Vector3> _v = new List<Vector3>();
            private readonly List<Vector3> _normals = new List<Vector3>();
            private readonly List<Color> _c = new List<Color>();
            private readonly List<Vector2> _uv = new List<Vector2>();
            private readonly List<int> _t = new List<int>();

            public Builder(int subdivisions) => _subdivisions = subdivisions;

            public void Box(Vector3 centre, Vector3 size, Color colour, float teamMask, float limb)
            {
                Vector3 h = size * 0.5f;
                Face(centre, h, Vector3.right, Vector3.up, Vector3.forward, colour, teamMask, limb);
                Face(centre, h, Vector3.left, Vector3.up, Vector3.back, colour, teamMask, limb);
                Face(centre, h, Vector3.up, Vector3.forward, Vector3.right, colour, teamMask, limb);
                Face(centre, h, Vector3.down, Vector3.back, Vector3.right, colour, teamMask, limb);
                Face(centre, h, Vector3.forward, Vector3.up, Vector3.left, colour, teamMask, limb);
                Face(centre, h, Vector3.back, Vector3.up, Vector3.right, colour, teamMask, limb);
            }

            private void Face(Vector3 c, Vector3 h, Vector3 normal, Vector3 up, Vector3 side, Color colour,
                float mask, float limb)
            {
                // Centre of this face: the box centre pushed out by half the size along the
                // normal.
                Vector3 o = c + Vector3.Scale(normal, h);
                Vector3 du = Vector3.Scale(up, h);
                Vector3 dv = Vector3.Scale(side, h);
                // Winding has to face the triangles outward. When up×side points against the normal,
                // the winding is flipped.
                bool flip = Vector3.Dot(Vector3.Cross(up, side), normal) < 0f;
                // Indices are global across the whole mesh, so this face's grid is offset by the
                // vertices already added.
                int start = _v.Count;
                for (int i = 0; i <= _subdivisions; i++)
                {
                    for (int j = 0; j <= _subdivisions; j++)
                    {
                        // Runs from -1 to 1 across the face, e.g. -1, 0, 1 when subdivisions is 2,
                        // so du and dv (half-extents) reach the box edges.
                        float a = -1f + 2f * i / _subdivisions;
                        float m = -1f + 2f * j / _subdivisions;
                        _v.Add(o + du * a + dv * m);
                        // Each face keeps its own vertices and flat normal, so box edges shade
                        // hard instead of being smoothed.
                        _normals.Add(normal);
                        _c.Add(colour);
                        // Limb is a float because it travels in UV.y; the shader reads it to pick
                        // which limb swings.
                        _uv.Add(new Vector2(mask, limb));
                    }
                }
                int row = _subdivisions + 1;
                for (int i = 0; i < _subdivisions; i++)
                {
                    for (int j = 0; j < _subdivisions; j++)
                    {
                        // Corners of one grid cell: a at (i, j), ad one row on, bc diagonal from
                        // a, b one column on; each cell becomes two triangles sharing a–bc.
                        int a = start + i * row + j, ad = a + row, bc = ad + 1, b = a + 1;
                        if (flip) { _t.Add(a); _t.Add(bc); _t.Add(ad); _t.Add(a); _t.Add(b); _t.Add(bc); }
                        else { _t.Add(a); _t.Add(ad); _t.Add(bc); _t.Add(a); _t.Add(bc); _t.Add(b); }
                    }
                }
            }

            public Mesh ToMesh(string name)
            {
                // 32-bit indices because each face adds (s+1)² vertices over 72 faces (12 boxes),
                // e.g. 288 at s = 1, which passes the 16-bit limit of 65535 from s = 30.
                var m = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                m.SetVertices(_v);
                m.SetNormals(_normals);
                m.SetColors(_c);
                m.SetUVs(0, _uv);
                m.SetTriangles(_t, 0);
                m.RecalculateBounds();
                return m;
            }
        }
    }
}
