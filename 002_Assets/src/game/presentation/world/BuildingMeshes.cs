/*
 * Builds the building meshes for the world view and hands back an on-disk model when one loads.
 * For calls UnitModels.Load and, when it returns null, Placeholder picks a procedural builder by
 * building id. Each builder fills a fresh MeshBuilder with boxes, frustums, quads, triangles and
 * blobs, then calls Build with a display name. Most builders take the footprint half-width h from
 * the building's integer size, so the shapes scale with the footprint. Foundation, RallyFlag and
 * Tile are stand-alone helper meshes that never go through a model load.
 */
using UnityEngine;

namespace WarOfTimes.Presentation.World
{
    // Building silhouettes, all with a medieval look.
    //
    // Two tiers of model. A real Kenney model is used if it is on disk
    // (UnitModels.Load reads it); the procedural boxes below are the
    // fallback so a fresh checkout with no assets still shows every
    // building.
    public static class BuildingMeshes
    {
        /// <summary>
        /// Every tone below but Team sets alpha to 0, while Team is Color.white with alpha 1.
        /// Multiplying one of these colours by a scalar, as in Masonry * 0.95f, also scales alpha,
        /// so the darkened shades keep alpha 0.
        /// </summary>
        static readonly Color Team = Color.white;
        static readonly Color Masonry = new Color(0.62f, 0.58f, 0.50f, 0f);
        static readonly Color Timber = new Color(0.36f, 0.26f, 0.17f, 0f);
        static readonly Color Plank = new Color(0.50f, 0.38f, 0.24f, 0f);
        static readonly Color Thatch = new Color(0.55f, 0.45f, 0.26f, 0f);
        static readonly Color Dirt = new Color(0.40f, 0.31f, 0.21f, 0f);
        static readonly Color Crop = new Color(0.62f, 0.58f, 0.22f, 0f);
        static readonly Color Log = new Color(0.42f, 0.30f, 0.18f, 0f);
        static readonly Color Rock = new Color(0.52f, 0.51f, 0.49f, 0f);
        static readonly Color Hay = new Color(0.78f, 0.68f, 0.35f, 0f);

        /// <summary>
        /// The ?? falls back to Placeholder only when Load returns null. size becomes the
        /// half-extent, so a size of 2 gives a placeholder footprint running from -2 to 2, 4 units
        /// across.
        /// </summary>
        public static Mesh For(string id, int size)
        {
            return UnitModels.Load(id, "Buildings") ?? Placeholder(id, size);
        }

        // A building of a particular era from the real models:
        // Buildings/town_centre_bronze, barracks_iron and so on.
        // Returns null when the model is not on disk, so the caller
        // keeps the procedural box.
        public static Mesh ForEra(string id, string era)
        {
            // The era is joined to the id with an underscore, so "barracks" and "iron" load
            // "barracks_iron". There is no procedural fallback here.
            return UnitModels.Load(id + "_" + era, "Buildings");
        }

        /// <summary>
        /// Ids that match no case go to the default branch: a plank Hall 2.8 high that takes the
        /// raw id as its mesh name.
        /// </summary>
        static Mesh Placeholder(string id, int size)
        {
            float h = size;
            switch (id)
            {
                case "town_centre": return TownCentre(h);
                case "house":       return House(h);
                case "lumber_camp": return Camp(h, false);
                case "mining_camp": return Camp(h, true);
                case "mill":        return Mill(h);
                case "farm":        return Farm(h);
                case "barracks":    return Hall(h, "Barracks", Masonry, 3.2f);
                case "archery_range": return Range(h);
                case "stable":      return Hall(h, "Stable", Plank, 2.8f);
                case "palisade_wall": return Palisade(h, false);
                case "palisade_gate": return Palisade(h, true);
                case "tower":       return Tower(h);
                case "hill_fort":   return HillFort(h);
                case "motte_and_bailey": return MotteAndBailey(h);
                default:            return Hall(h, id, Plank, 2.8f);
            }
        }

        // The ghost footprint shown while placing a building.
        public static Mesh Foundation(int size)
        {
            float h = size;
            var b = new MeshBuilder();
            // The slab runs from y -0.5 up to 0.12 across the whole footprint.
            b.Box(new Vector3(-h, -0.5f, -h), new Vector3(h, 0.12f, h), Dirt);
            // Corner pegs.
            float e = h - 0.25f;
            foreach (Vector3 c in new[] { new Vector3(e, 0, e), new Vector3(-e, 0, e),
                                          new Vector3(e, 0, -e), new Vector3(-e, 0, -e) })
                b.Frustum(4, 0f, 1.6f, 0.08f, 0.08f, Timber, c);
            return b.Build("Foundation");
        }

        public static Mesh RallyFlag()
        {
            var b = new MeshBuilder();
            // The pole is 3.2 tall. The team cloth hangs off its +x side from y 2.3 to 3.1 and is
            // only 0.08 thick in z.
            b.Frustum(4, 0f, 3.2f, 0.06f, 0.05f, Timber, Vector3.zero);
            b.Box(new Vector3(0.04f, 2.3f, -0.04f), new Vector3(1.2f, 3.1f, 0.04f), Team);
            return b.Build("Rally flag");
        }

        public static Mesh Tile()
        {
            var m = new Mesh { name = "Tile" };
            // A 1 by 1 quad lying flat in the XZ plane at y 0 and centred on the origin.
            m.SetVertices(new[]
            {
                new Vector3(-0.5f, 0f, -0.5f), new Vector3(-0.5f, 0f, 0.5f),
                new Vector3(0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, -0.5f),
            });
            // Triangles 0-1-2 and 0-2-3 are wound clockwise when seen from above. Unity treats
            // that as the front face, so RecalculateNormals points the normals along +y.
            m.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        // ------------------------------------------------------------
        static void Plinth(MeshBuilder b, float h, Color c)
        {
            // The base spans the full footprint from y -0.5 to 0.3 in a shade darkened by 0.8. The
            // builders start their walls at y 0.3 so they rest on its top.
            b.Box(new Vector3(-h, -0.5f, -h), new Vector3(h, 0.3f, h), c * 0.8f);
        }

        static void Roof(MeshBuilder b, float x0, float x1, float z0, float z1, float y,
                         float ridge, Color c)
        {
            // A gabled roof gives the medieval silhouette a box alone lacks.
            float zm = (z0 + z1) / 2f;
            var a = new Vector3(x0, y, z0); var d = new Vector3(x1, y, z0);
            var e = new Vector3(x1, y, z1); var f = new Vector3(x0, y, z1);
            var r1 = new Vector3(x0, y + ridge, zm);
            var r2 = new Vector3(x1, y + ridge, zm);
            // The back slope lists its corners in the opposite order to the front one, so the two
            // slopes mirror each other across the ridge. The two triangular gable ends at x0 and
            // x1 are always Timber, whatever colour c is.
            b.Quad(a, r1, r2, d, c);
            b.Quad(e, r2, r1, f, c);
            b.Tri(d, r2, e, Timber);
            b.Tri(f, r1, a, Timber);
        }

        // A tall mast with a team pennant.
        static void Flag(MeshBuilder b, Vector3 at, float height)
        {
            // The mast rises from at.y to at.y + height. The pennant runs from 1.2 below the top
            // to 0.1 below it and reaches 1.4 out along +x.
            b.Frustum(4, 0f, height, 0.06f, 0.06f, Timber, at);
            b.Box(at + new Vector3(0.05f, height - 1.2f, -0.05f),
                  at + new Vector3(1.4f, height - 0.1f, 0.05f), Team);
        }

        static Mesh TownCentre(float h)
        {
            var b = new MeshBuilder();
            Plinth(b, h, Masonry);
            // With h = 2 the hall is 3.2 wide in x and 2.6 deep in z. The roof starting at y 3.6
            // with a 2.4 ridge peaks at 6.0.
            float w = h * 0.8f, d = h * 0.65f;
            b.Box(new Vector3(-w, 0.3f, -d), new Vector3(w, 3.6f, d), Masonry);
            Roof(b, -w - 0.3f, w + 0.3f, -d - 0.4f, d + 0.4f, 3.6f, 2.4f, Thatch);
            // The tower stands at the +x, +z corner of the hall, at (1.44, 0, 1.3) when h is 2.
            Vector3 tw = new Vector3(h * 0.72f, 0f, h * 0.65f);
            b.Frustum(8, 0.3f, 7.5f, 1.3f, 1.2f, Masonry * 0.95f, tw);
            // The cone's radius of 1.5 is wider than the shaft's top radius of 1.2, so the roof
            // overhangs the tower.
            b.Frustum(8, 7.5f, 9.3f, 1.5f, 0f, Team, tw);   // tower roof
            Flag(b, new Vector3(-h * 0.72f, 3.6f, -h * 0.6f), 5.8f);
            // Great doors.
            b.Box(new Vector3(-0.9f, 0.3f, -d - 0.15f), new Vector3(0.9f, 2.4f, -d), Timber);
            // The banner straddles the -x wall by 0.05 on each side, so it shows through the wall
            // surface.
            b.Box(new Vector3(-w - 0.05f, 1.6f, -1.2f), new Vector3(-w + 0.05f, 3.0f, 1.2f), Team);
            return b.Build("Town centre");
        }

        static Mesh House(float h)
        {
            var b = new MeshBuilder();
            Plinth(b, h, Plank);
            float w = h * 0.75f, d = h * 0.6f;
            // The walls top out at 2.2, and Roof starts at that same height so the eaves meet the
            // wall tops.
            b.Box(new Vector3(-w, 0.3f, -d), new Vector3(w, 2.2f, d), Plank);
            Roof(b, -w - 0.25f, w + 0.25f, -d - 0.3f, d + 0.3f, 2.2f, 1.5f, Thatch);
            b.Box(new Vector3(-0.4f, 0.3f, -d - 0.1f), new Vector3(0.4f, 1.6f, -d), Timber);
            // Team ensign beside the door.
            b.Box(new Vector3(w * 0.4f, 1.0f, -d - 0.08f), new Vector3(w * 0.85f, 1.6f, -d), Team);
            return b.Build("House");
        }

        static Mesh Camp(float h, bool mining)
        {
            var b = new MeshBuilder();
            Plinth(b, h, Dirt);
            // Lean-to frame and windbreak.
            float w = h * 0.8f, d = h * 0.45f;
            // The four posts stand at z = 0 and z = d, so the frame covers only the back part of
            // the footprint.
            foreach (Vector3 p in new[] { new Vector3(-w, 0, 0), new Vector3(w, 0, 0),
                                          new Vector3(-w, 0, d), new Vector3(w, 0, d) })
                b.Frustum(4, 0.3f, 2.4f, 0.1f, 0.1f, Timber, p);
            // This single plank sheet slopes from y 2.0 at the front edge up to 2.6 at the back
            // and overhangs the posts by 0.2 to 0.3.
            b.Quad(new Vector3(-w - 0.2f, 2.0f, -0.3f), new Vector3(-w - 0.2f, 2.6f, d + 0.3f),
                   new Vector3(w + 0.2f, 2.6f, d + 0.3f), new Vector3(w + 0.2f, 2.0f, -0.3f), Plank);
            if (mining)
            {
                // A mounded rock face and a prop with a bucket.
                b.Blob(new Vector3(-w * 0.4f, 0.6f, -d), new Vector3(0.6f, 0.5f, 0.6f), Rock, 81);
                b.Blob(new Vector3(w * 0.3f, 0.5f, -d * 0.9f), new Vector3(0.5f, 0.4f, 0.5f), Rock, 82);
                b.Box(new Vector3(-0.5f, 0.3f, d * 0.2f), new Vector3(0.5f, 0.9f, d * 0.8f), Timber);
            }
            else
            {
                // Stacked logs.
                for (int k = 0; k < 3; k++)
                {
                    // Each log is 0.38 thick, so the three layers stack flush from 0.3 up to 1.44.
                    float y = 0.3f + k * 0.38f;
                    // k % 2 staggers the layers: layers 0 and 2 sit at z = -d - 0.2 and layer 1 at
                    // z = -d.
                    float z = -d - 0.2f + (k % 2) * 0.2f;
                    b.Box(new Vector3(-w * 0.8f, y, z - 0.2f), new Vector3(w * 0.8f, y + 0.38f, z + 0.2f), Log);
                }
            }
            // The flag stands at the front +x corner of the frame.
            Flag(b, new Vector3(w, 0.3f, -d), 3.4f);
            return b.Build(mining ? "Mining camp" : "Lumber camp");
        }

        static Mesh Mill(float h)
        {
            var b = new MeshBuilder();
            Plinth(b, h, Masonry);
            // This overload takes no position, so the mill's tower and cap stand at the origin.
            b.Frustum(8, 0.3f, 4.2f, h * 0.55f, h * 0.45f, Masonry);
            b.Frustum(8, 4.2f, 6.0f, h * 0.55f, 0f, Thatch);
            // The sails on the front wall.
            Vector3 hub = new Vector3(0, 4.0f, -h * 0.55f);
            b.Box(hub + new Vector3(-0.15f, -2.6f, -0.1f), hub + new Vector3(0.15f, 2.6f, 0.0f), Plank);
            b.Box(hub + new Vector3(-2.6f, -0.15f, -0.1f), hub + new Vector3(2.6f, 0.15f, 0.0f), Plank);
            // The team sails fill opposite quadrants, upper right and lower left, so the cross
            // looks turned.
            b.Box(hub + new Vector3(0.15f, 1.2f, -0.12f), hub + new Vector3(0.9f, 2.6f, -0.05f), Team);
            b.Box(hub + new Vector3(-0.9f, -2.6f, -0.12f), hub + new Vector3(-0.15f, -1.2f, -0.05f), Team);
            // Grain sacks by the door.
            b.Box(new Vector3(-h * 0.8f, 0.3f, h * 0.2f), new Vector3(-h * 0.3f, 1.0f, h * 0.7f), Hay);
            return b.Build("Mill");
        }

        static Mesh Farm(float h)
        {
            var b = new MeshBuilder();
            // Farms have no plinth. Their thin slab tops out at 0.06, and the crop ridges start at
            // that height.
            b.Box(new Vector3(-h, -0.3f, -h), new Vector3(h, 0.06f, h), Dirt);
            // Crop strips as raised ridges.
            int strips = 5;
            for (int k = 0; k < strips; k++)
            {
                // The strips are spread evenly from -h + 0.6 to h - 0.6. With h = 2 the step is
                // 2.8 / 4 = 0.7, which gives z = -1.4, -0.7, 0, 0.7 and 1.4. The divisor strips -
                // 1 needs more than one strip.
                float z = -h + 0.6f + k * (2f * h - 1.2f) / (strips - 1);
                b.Box(new Vector3(-h + 0.4f, 0.06f, z - 0.25f), new Vector3(h - 0.4f, 0.45f, z + 0.25f), Crop);
            }
            // Scarecrow: a post with a hat.
            Vector3 sc = new Vector3(-h + 0.2f, 0, -h + 0.2f);
            b.Frustum(4, 0f, 1.0f, 0.06f, 0.06f, Timber, sc);
            b.Box(new Vector3(-h + 0.15f, 0.7f, -h + 0.15f), new Vector3(-h + 0.9f, 1.0f, -h + 0.25f), Team);
            return b.Build("Farm");
        }

        // A generic hall: walls, gable roof, team-coloured banners.
        static Mesh Hall(float h, string name, Color walls, float height)
        {
            var b = new MeshBuilder();
            Plinth(b, h, walls);
            float w = h * 0.85f, d = h * 0.6f;
            b.Box(new Vector3(-w, 0.3f, -d), new Vector3(w, height, d), walls);
            Roof(b, -w - 0.3f, w + 0.3f, -d - 0.4f, d + 0.4f, height, 2.0f, Plank * 0.8f);
            b.Box(new Vector3(-1.2f, 0.3f, -d - 0.12f), new Vector3(1.2f, 2.4f, -d), Timber);
            // There is one team banner on each x wall. They span z from -0.9 to 0.9 and run from
            // 1.2 up to 0.4 below the eaves.
            b.Box(new Vector3(-w - 0.05f, 1.2f, -0.9f), new Vector3(-w + 0.05f, height - 0.4f, 0.9f), Team);
            b.Box(new Vector3(w - 0.05f, 1.2f, -0.9f), new Vector3(w + 0.05f, height - 0.4f, 0.9f), Team);
            // The flag sits at the back +x corner on top of the walls.
            Flag(b, new Vector3(w, height, d), 3.0f);
            return b.Build(name);
        }

        static Mesh Range(float h)
        {
            var b = new MeshBuilder();
            Plinth(b, h, Dirt);
            float w = h * 0.85f;
            // The shed fills only the back band, z 0.2h to 0.8h, and leaves the front open for the
            // lanes.
            b.Box(new Vector3(-w, 0.3f, h * 0.2f), new Vector3(w, 2.6f, h * 0.8f), Plank);
            Roof(b, -w - 0.2f, w + 0.2f, h * 0.1f, h * 0.9f, 2.6f, 1.3f, Thatch);
            // Butts in the open side, one per lane.
            for (int k = -1; k <= 1; k++)
            {
                // k = -1, 0 and 1 put the three targets at x -0.6w, 0 and 0.6w, all at z -0.6h.
                Vector3 bp = new Vector3(k * w * 0.6f, 0, -h * 0.6f);
                b.Frustum(4, 0f, 1.1f, 0.05f, 0.05f, Timber, bp);
                // Each target is a post up to 1.1, then a hay disc from 1.0 to 1.12, then a
                // smaller team centre from 1.12 to 1.16 stacked on the disc.
                b.Frustum(8, 1.0f, 1.12f, 0.45f, 0.45f, Hay, bp);
                b.Frustum(8, 1.12f, 1.16f, 0.2f, 0.2f, Team, bp);
            }
            Flag(b, new Vector3(-w, 2.6f, h * 0.8f), 2.6f);
            return b.Build("Archery range");
        }

        // Walls and the gate between them. A gate is two posts with a
        // lintel across.
        static Mesh Palisade(float h, bool gate)
        {
            var b = new MeshBuilder();
            if (gate)
            {
                // Both gate posts start at y -0.3, below ground level, and stand 0.2 in from the
                // ±h edges.
                b.Frustum(6, -0.3f, 3.6f, 0.25f, 0.2f, Log, new Vector3(-h + 0.2f, 0, 0));
                b.Frustum(6, -0.3f, 3.6f, 0.25f, 0.2f, Log, new Vector3(h - 0.2f, 0, 0));
                b.Box(new Vector3(-h + 0.2f, 2.8f, -0.15f), new Vector3(h - 0.2f, 3.2f, 0.15f), Timber);
                b.Box(new Vector3(-h + 0.4f, 2.9f, -0.2f), new Vector3(h - 0.4f, 3.1f, -0.15f), Team);
                return b.Build("Palisade gate");
            }
            // Sharpened stakes at the corners and a taller one in the centre.
            for (int k = 0; k < 4; k++)
            {
                // k % 2 picks the x sign and k < 2 picks the z sign. That puts k = 0..3 at (-,-),
                // (+,-), (-,+) and (+,+), times 0.5h.
                Vector3 at = new Vector3((k % 2 == 0 ? -0.5f : 0.5f) * h, 0,
                                         (k < 2 ? -0.5f : 0.5f) * h);
                b.Frustum(5, -0.3f, 2.4f, 0.2f, 0.18f, Log, at);
                // Each stake gets a cone on top, narrowing to radius 0, for the sharpened tip.
                b.Frustum(5, 2.4f, 2.9f, 0.18f, 0f, Log, at);
            }
            b.Frustum(5, -0.3f, 2.6f, 0.24f, 0.22f, Log, Vector3.zero);
            b.Frustum(5, 2.6f, 3.1f, 0.22f, 0f, Log, Vector3.zero);
            // A thin team band at y 1.5 to 1.7 spans ±0.6h, reaching past the corner stakes.
            b.Box(new Vector3(-h * 0.6f, 1.5f, -h * 0.6f), new Vector3(h * 0.6f, 1.7f, h * 0.6f), Team);
            return b.Build("Palisade wall");
        }

        static Mesh HillFort(float h)
        {
            var b = new MeshBuilder();
            b.Box(new Vector3(-h, -0.5f, -h), new Vector3(h, 0.1f, h), Dirt);
            // A ring of earth banks topped with stakes, open to the south.
            float r = h * 0.82f;
            for (int k = 0; k < 20; k++)
            {
                // The angles fall at odd multiples of 9 degrees: 9, 27, and so on up to 351.
                float ang = (k + 0.5f) * Mathf.PI * 2f / 20f;
                // DeltaAngle gives the shortest signed gap to 270 degrees. Only 261 and 279 fall
                // within 20 degrees, so 18 of the 20 banks are built. With x = cos and z = sin,
                // 270 degrees points along -z, where the team lintel sits.
                if (Mathf.Abs(Mathf.DeltaAngle(ang * Mathf.Rad2Deg, 270f)) < 20f)
                    continue;
                Vector3 p = new Vector3(Mathf.Cos(ang) * r, 0, Mathf.Sin(ang) * r);
                b.Blob(p + new Vector3(0, 0.3f, 0), new Vector3(h * 0.2f, 0.8f, h * 0.2f), Dirt * 1.1f, 100 + k);
                b.Frustum(5, 0.6f, 2.6f, 0.17f, 0.15f, Log, p);
                b.Frustum(5, 2.6f, 3.0f, 0.15f, 0f, Log, p);
            }
            // Roundhouse in the middle.
            b.Frustum(10, 0.1f, 2.0f, h * 0.38f, h * 0.36f, Plank);
            // The thatch cone's radius of 0.46h is wider than the wall's 0.36h top, so it
            // overhangs the roundhouse.
            b.Frustum(10, 2.0f, 4.4f, h * 0.46f, 0f, Thatch);
            b.Box(new Vector3(-0.5f, 0.1f, -h * 0.38f - 0.08f), new Vector3(0.5f, 1.6f, -h * 0.36f), Timber);
            Flag(b, new Vector3(h * 0.25f, 4.0f, h * 0.1f), 2.4f);
            // Team lintel over the entrance.
            b.Box(new Vector3(-h * 0.2f, 1.6f, -r - 0.1f), new Vector3(h * 0.2f, 1.9f, -r + 0.1f), Team);
            return b.Build("Hill fort");
        }

        static Mesh MotteAndBailey(float h)
        {
            var b = new MeshBuilder();
            Plinth(b, h, Dirt);
            // The motte stands in the +x, +z quarter of the footprint.
            Vector3 mound = new Vector3(h * 0.4f, 0, h * 0.4f);
            b.Frustum(10, 0.3f, 3.0f, h * 0.55f, h * 0.3f, Dirt * 1.1f, mound);
            b.Box(mound + new Vector3(-h * 0.22f, 3.0f, -h * 0.22f), mound + new Vector3(h * 0.22f, 6.2f, h * 0.22f), Plank);
            // This call passes an extra Mathf.PI / 4 argument that no other Frustum call here
            // uses.
            b.Frustum(4, 6.2f, 7.6f, h * 0.36f, 0f, Team, mound, Mathf.PI / 4f);
            // Low wall along two edges only — the far ground is open.
            for (int k = 0; k < 9; k++)
            {
                // t runs from -0.9h to 0.7h in steps of 0.2h. With h = 2 that is -1.8 to 1.4 in
                // steps of 0.4. Each step sets one stake along the z = -0.9h edge and one along
                // the x = -0.9h edge.
                float t = -h * 0.9f + k * h * 0.2f;
                b.Frustum(5, 0.3f, 2.4f, 0.16f, 0.14f, Log, new Vector3(t, 0, -h * 0.9f));
                b.Frustum(5, 2.4f, 2.8f, 0.14f, 0f, Log, new Vector3(t, 0, -h * 0.9f));
                b.Frustum(5, 0.3f, 2.4f, 0.16f, 0.14f, Log, new Vector3(-h * 0.9f, 0, t));
                b.Frustum(5, 2.4f, 2.8f, 0.14f, 0f, Log, new Vector3(-h * 0.9f, 0, t));
            }
            // Gate.
            b.Box(new Vector3(-h * 0.5f, 0.3f, -h * 0.4f), new Vector3(h * 0.1f, 2.2f, h * 0.05f), Plank);
            // This roof's eaves sit 0.05h beyond the gatehouse box on every side, at the box's top
            // height of 2.2.
            Roof(b, -h * 0.55f, h * 0.15f, -h * 0.45f, h * 0.1f, 2.2f, 1.2f, Thatch);
            Flag(b, mound + new Vector3(h * 0.2f, 6.2f, 0f), 2.4f);
            return b.Build("Motte and bailey");
        }

        static Mesh Tower(float h)
        {
            var b = new MeshBuilder();
            Plinth(b, h, Masonry);
            // A six-sided shaft tapers from 0.7h to 0.55h over 8 units of height.
            b.Frustum(6, 0.3f, 8.0f, h * 0.7f, h * 0.55f, Masonry);
            // The lookout gallery and a pointed roof.
            b.Box(new Vector3(-h * 0.75f, 8.0f, -h * 0.75f), new Vector3(h * 0.75f, 8.4f, h * 0.75f), Timber);
            b.Frustum(6, 8.4f, 10.4f, h * 0.8f, 0f, Team);
            // The mast starts at y 10, inside the spire that peaks at 10.4, and rises 2 above
            // that.
            Flag(b, Vector3.zero + new Vector3(0, 10f, 0), 2.0f);
            return b.Build("Watch tower");
        }
    }
}
