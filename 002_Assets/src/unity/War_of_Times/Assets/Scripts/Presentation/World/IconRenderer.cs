/*
 * Batches screen-space marker icons by shape, colour and pixel size, and draws each batch with one
 * instanced call of a shared quad. Each frame callers Clear, then Add positions, then Draw once.
 * Groups and their lists persist between frames, so a steady icon set reuses storage. Each icon is
 * scaled by its distance from the camera so it keeps a roughly constant size on screen.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WarOfTimes.Presentation.World
{
    public sealed class IconRenderer
    {
        public enum Shape
        {
            Circle = 0,
            Diamond = 1,
            Square = 2,
            Triangle = 3,
        }

        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int ShapeId = Shader.PropertyToID("_Shape");

        private readonly Material _material;
        private readonly Mesh _quad;
        /// <summary>
        /// Groups are only ever added here, never removed.
        /// </summary>
        private readonly List<Group> _groups = new();

        public IconRenderer(Material material)
        {
            _material = material;
            _quad = BuildQuad();
        }

        public void Clear()
        {
            // Empties the position lists but keeps the groups and their property blocks for reuse.
            foreach (var group in _groups)
                group.Positions.Clear();
        }

        public void Add(Vector3 position, Shape shape, Color colour, float pixelSize)
        {
            Group group = null;
            foreach (var candidate in _groups)
            {
                // Linear search. Pixel sizes are compared approximately, so nearly equal float
                // sizes share a group.
                if (candidate.Shape == shape && candidate.Colour == colour && Mathf.Approximately(candidate.PixelSize, pixelSize))
                {
                    group = candidate;
                    break;
                }
            }
            if (group == null)
            {
                group = new Group { Shape = shape, Colour = colour, PixelSize = pixelSize, Block = new MaterialPropertyBlock() };
                group.Block.SetColor(ColorId, colour);
                // The shape's enum value goes to the material as a float, e.g. Square as 2.
                group.Block.SetFloat(ShapeId, (float)shape);
                _groups.Add(group);
            }
            group.Positions.Add(position);
        }

        public void Draw(Camera camera, float strategicBlend)
        {
            // Icons stay hidden until the camera's strategic blend passes 0.01.
            if (strategicBlend <= 0.01f) return;
            // How many metres one pixel spans per metre of distance from the camera.
            float pixelWorld = 2f * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Max(1, camera.pixelHeight);
            Vector3 cameraPosition = camera.transform.position;
            foreach (Group group in _groups)
            {
                if (group.Positions.Count == 0) continue;
                // Matrices are reallocated only when the group's count changes.
                if (group.Matrices.Length != group.Positions.Count)
                    group.Matrices = new Matrix4x4[group.Positions.Count];
                for (int i = 0; i < group.Positions.Count; i++)
                {
                    float size = Vector3.Distance(cameraPosition, group.Positions[i]) * pixelWorld * group.PixelSize;
                    group.Matrices[i] = Matrix4x4.TRS(group.Positions[i], Quaternion.identity, Vector3.one * size);
                }
                var rp = new RenderParams(_material)
                {
                    matProps = group.Block,
                    shadowCastingMode = ShadowCastingMode.Off,
                    receiveShadows = false,
                    worldBounds = new Bounds(cameraPosition, Vector3.one * 100000f),
                };
                Graphics.RenderMeshInstanced(in rp, _quad, 0, group.Matrices);
            }
        }

        private sealed class Group
        {
            public Shape Shape;
            public Color Colour;
            public float PixelSize;
            public MaterialPropertyBlock Block;
            public readonly List<Vector3> Positions = new();
            public Matrix4x4[] Matrices = System.Array.Empty<Matrix4x4>();
        }

        private static Mesh BuildQuad()
        {
            var mesh = new Mesh { name = "Icon quad" };
            mesh.SetVertices(new[]
            {
                new Vector3(-.5f, -.5f, 0f), new Vector3(.5f, -.5f, 0f),
                new Vector3(.5f, .5f, 0f), new Vector3(-.5f, .5f, 0f),
            });
            mesh.SetUVs(0, new[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f),
                new Vector2(1f, 1f), new Vector2(0f, 1f),
            });
            // Two triangles over a unit quad centred at the origin in the XY plane, with UVs
            // spanning 0 to 1.
            mesh.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one);
            return mesh;
        }
    }
}
