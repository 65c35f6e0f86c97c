/*
 * Builds the visuals for a NavGrid under a parent transform: one flat ground quad sized to the
 * whole grid, and one mesh holding a box for every blocked cell. Build scans the grid row by row
 * and calls AddBox for each blocked cell. AddBox emits a top face and four side faces through
 * Quad, all into four shared lists of positions, normals, colours and triangle indices. These
 * lists must grow in step, because a vertex's normal and colour are found at that vertex's own
 * index.
 */
using System.Collections.Generic;
using UnityEngine;
using WarOfTimes.Sim.Pathing;

namespace WarOfTimes.Presentation.Stress
{
    /// <summary>
    /// Draws a walled grid. Obstacles are merged into one triangle mesh, so a chunky
    /// arena is a couple of draw calls regardless of block count.
    /// </summary>
    public static class MapView
    {
        public static void Build(NavGrid grid, Material ground, Material obstacles, Transform parent)
        {
            // Sizes are in world units, so a grid 100 cells wide with a cell size of 0.5 gives w =
            // 50.
            float cell = grid.CellSize.ToFloat();
            float w = grid.Width * cell;
            float h = grid.Height * cell;

            var g = GameObject.CreatePrimitive(PrimitiveType.Quad);
            g.name = "Ground";
            Object.Destroy(g.GetComponent<Collider>());
            g.transform.SetParent(parent, false);
            // The quad lies in XY; rotating it about X lays it flat on XZ, facing up.
            g.transform.SetPositionAndRotation(new Vector3(w / 2f, 0f, h / 2f),
                Quaternion.Euler(90f, 0f, 0f));
            // The built-in quad is one unit square, so this scale, with its centre at (w/2, 0,
            // h/2), spans from the origin to (w, 0, h).
            g.transform.localScale = new Vector3(w, h, 1f);
            g.GetComponent<MeshRenderer>().sharedMaterial = ground;

            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var cols = new List<Color>();
            var tris = new List<int>();
            for (int z = 0; z < grid.Height; z++)
            {
                for (int x = 0; x < grid.Width; x++)
                {
                    if (!grid.IsBlocked(x, z)) continue;
                    // The height and shade come from the cell's coordinates, so the same grid
                    // always builds the same look.
                    uint hash = (uint)(x * 73856093 ^ z * 19349663);
                    float top = 1.5f + (hash % 100) / 40f; // 1.5–4 units
                    // hash % 37 is at most 36, so the shade runs from 0.75 to 0.99.
                    float shade = 0.75f + (hash % 37) / 150f; // subtle variation, so equal blocks read apart
                    // Each box rises from the ground at the cell's lower corner, so cell (x, z)
                    // spans x*cell to (x+1)*cell.
                    AddBox(verts, norms, cols, tris, new Vector3(x * cell, 0f, z * cell), new Vector3(cell, top, cell),
                        new Color(shade * 0.55f, shade * 0.6f, shade * 0.45f));
                }
            }

            // 32-bit indices: a large arena easily exceeds the 65k vertices that 16-bit indices can address.
            var mesh = new Mesh { name = "Obstacles", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetColors(cols);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();

            var blocks = new GameObject("Obstacles");
            blocks.transform.SetParent(parent, false);
            blocks.AddComponent<MeshFilter>().sharedMesh = mesh;
            blocks.AddComponent<MeshRenderer>().sharedMaterial = obstacles;
        }

        private static void AddBox(List<Vector3> v, List<Vector3> n, List<Color> c, List<int> t,
            Vector3 min, Vector3 size, Color colour)
        {
            // max is the box's far corner; the box's base sits at min.y, which Build sets to zero.
            Vector3 max = min + size;
            // Top
            Quad(v, n, c, t, colour, Vector3.up,
                new Vector3(min.x, max.y, min.z), new Vector3(min.x, max.y, max.z),
                new Vector3(max.x, max.y, max.z), new Vector3(max.x, max.y, min.z));
            // Four sides
            Quad(v, n, c, t, colour, Vector3.back, new Vector3(min.x, min.y, min.z), new Vector3(min.x, max.y, min.z), new Vector3(max.x, max.y, min.z), new Vector3(max.x, min.y, min.z));
            Quad(v, n, c, t, colour, Vector3.forward, new Vector3(max.x, min.y, max.z), new Vector3(max.x, max.y, max.z), new Vector3(min.x, max.y, max.z), new Vector3(min.x, min.y, max.z));
            Quad(v, n, c, t, colour, Vector3.left, new Vector3(min.x, min.y, max.z), new Vector3(min.x, max.y, max.z), new Vector3(min.x, max.y, min.z), new Vector3(min.x, min.y, min.z));
            Quad(v, n, c, t, colour, Vector3.right, new Vector3(max.x, min.y, min.z), new Vector3(max.x, max.y, min.z), new Vector3(max.x, max.y, max.z), new Vector3(max.x, min.y, max.z));
        }

        private static void Quad(List<Vector3> v, List<Vector3> n, List<Color> c, List<int> t,
            Color colour, Vector3 normal, Vector3 a, Vector3 b, Vector3 cc, Vector3 d)
        {
            // i is the index of this face's first vertex in the shared list. After two faces, for
            // example, i = 8.
            int i = v.Count;
            v.Add(a); v.Add(b); v.Add(cc); v.Add(d);
            for (int k = 0; k < 4; k++) { n.Add(normal); c.Add(colour); }
            // The two triangles (a, b, cc) and (a, cc, d) split the face along the diagonal from a
            // to cc, so the order of the corners passed in sets which way the face points.
            t.Add(i); t.Add(i + 1); t.Add(i + 2); t.Add(i); t.Add(i + 2); t.Add(i + 3);
        }
    }
}
