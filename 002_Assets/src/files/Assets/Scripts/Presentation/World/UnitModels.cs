/*
 * Turns a binary model stored as a Resources TextAsset at Models/<folder>/<id> into an uploaded,
 * non-readable Mesh, or returns null. The header must be "WOTM", then version 1, then vertex and
 * index counts. After that come the vertex records and then the int indices. UnitMeshes.For places
 * this call before ?? so a missing or rejected model falls back to a procedural mesh.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace WarOfTimes.Presentation.World
{
    /// Loads hand-modelled units exported to the WOTM binary format, keyed by id. Null when
    /// the file is absent so the procedural placeholder remains for unmodelled content.
    public static class UnitModels
    {
        public static Mesh Load(string id, string folder = "Units")
        {
            var asset = Resources.Load<TextAsset>("Models/" + folder + "/" + id);
            // A missing asset returns null without a warning. Only malformed files are logged.
            if (asset == null) return null;
            try
            {
                using var r = new BinaryReader(new MemoryStream(asset.bytes));
                // The header fields must be read in this order because each read advances the
                // stream.
                if (new string(r.ReadChars(4)) != "WOTM") throw new InvalidDataException("not a WOTM model");
                int version = r.ReadInt32();
                if (version != 1) throw new InvalidDataException("unknown version " + version);
                int vertCount = r.ReadInt32(), idxCount = r.ReadInt32();

                var verts = new Vector3[vertCount];
                var normals = new Vector3[vertCount];
                var colors = new Color[vertCount];
                // Three float2 channels per vertex in TEXCOORD0..2.
                Vector2[] uv0 = new Vector2[vertCount], uv1 = new Vector2[vertCount], uv2 = new Vector2[vertCount];
                // Each vertex record holds 3+3+4+2+2+2 = 16 floats, or 64 bytes. For example, 100
                // vertices take 6400 bytes before the first index.
                for (int i = 0; i < vertCount; i++)
                {
                    verts[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    colors[i] = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    uv0[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    uv1[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    uv2[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                }
                var tris = new int[idxCount];
                for (int i = 0; i < idxCount; i++) tris[i] = r.ReadInt32();

                var mesh = new Mesh { name = id };
                // This must be set before SetTriangles. A 16-bit index buffer cannot address
                // vertices beyond index 65535.
                if (vertCount > 65535) mesh.indexFormat = IndexFormat.UInt32;
                mesh.SetVertices(verts);
                mesh.SetNormals(normals);
                mesh.SetColors(colors);
                mesh.SetUVs(0, uv0);
                mesh.SetUVs(1, uv1);
                mesh.SetUVs(2, uv2);
                mesh.SetTriangles(tris, 0);
                mesh.RecalculateBounds();
                // Build from shipped data; readable would keep the vertices resident per unit.
                mesh.UploadMeshData(markNoLongerReadable: true);
                return mesh;
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException)
            {
                Debug.LogWarning($"Model {folder}/{id} not loaded: {e.Message}");
                return null;
            }
        }
    }
}
