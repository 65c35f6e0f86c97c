/*
 * Builds each world prop from scratch out of MeshBuilder frustums, blobs, boxes and quads with
 * fixed sizes, offsets and seeds. Every call therefore returns a new Mesh with the same geometry,
 * and only the caller-supplied team colour varies. The palette holds gamma-space colours, which
 * MeshBuilder converts to linear per vertex. Props are modelled around the origin with y up. The
 * deer's head points to +x and the scout's to +z.
 */
using UnityEngine;

namespace WarOfTimes.Presentation.World
{
    /// <summary>
    /// Hand-built world props. Low-poly but silhouette-true.
    /// </summary>
    public static class PropMeshes
    {
        /// <summary>
        /// These colours are shared by all props, and tinted variants are made by multiplying, e.g.
        /// Stone * 0.85 or Hide * 0.8.
        /// </summary>
        private static readonly Color Bark = new Color(0.30f, 0.22f, 0.15f);
        private static readonly Color Pine = new Color(0.13f, 0.25f, 0.13f);
        private static readonly Color Leaf = new Color(0.22f, 0.34f, 0.15f);
        private static readonly Color Stone = new Color(0.50f, 0.49f, 0.47f);
        private static readonly Color GoldOre = new Color(0.95f, 0.72f, 0.12f);
        private static readonly Color Bush = new Color(0.20f, 0.33f, 0.16f);
        private static readonly Color Berry = new Color(0.55f, 0.10f, 0.25f);
        private static readonly Color Hide = new Color(0.45f, 0.30f, 0.18f);
        private static readonly Color Shoal = new Color(0.70f, 0.78f, 0.80f);
        private static readonly Color Masonry = new Color(0.62f, 0.58f, 0.50f);
        private static readonly Color Timber = new Color(0.36f, 0.26f, 0.17f);
        private static readonly Color Thatch = new Color(0.55f, 0.45f, 0.26f);

        public static Mesh Conifer()
        {
            MeshBuilder b = new MeshBuilder();
            // The trunk starts at y -0.3, below the origin.
            b.Frustum(6, -0.3f, 2.2f, 0.22f, 0.16f, Bark);
            // The three pine tiers overlap in height (1.6–5.0, 3.4–6.6, 5.0–8.0) and narrow from
            // radius 1.9 to 0.95. Each tier is turned a further 0.4 rad, so its seven corners fall
            // between those of the tier below.
            b.Frustum(7, 1.6f, 5.0f, 1.9f, 0.0f, Pine);
            b.Frustum(7, 3.4f, 6.6f, 1.45f, 0.0f, Pine, default, 0.4f);
            b.Frustum(7, 5.0f, 8.0f, 0.95f, 0.0f, Pine, default, 0.8f);
            return b.Build("Conifer");
        }

        public static Mesh Broadleaf()
        {
            MeshBuilder b = new MeshBuilder();
            b.Frustum(6, -0.3f, 3.0f, 0.28f, 0.20f, Bark);   // trunk
            b.Blob(new Vector3(0f, 4.6f, 0f), new Vector3(2.4f, 2.2f, 2.4f), Leaf, 11);
            b.Blob(new Vector3(0.9f, 5.6f, 0.4f), new Vector3(1.5f, 1.4f, 1.5f), Leaf, 12);
            b.Blob(new Vector3(-0.8f, 5.3f, -0.6f), new Vector3(1.4f, 1.3f, 1.4f), Leaf, 13);
            return b.Build("Broadleaf");
        }

        /// <summary>Boulder cluster; gold veins read as brighter chips embedded in it.</summary>
        public static Mesh RockCluster(bool gold)
        {
            MeshBuilder b = new MeshBuilder();
            // Gold-bearing rock is drawn at 85% of the stone colour. The GoldOre blobs below sit
            // over the boulders, with centres at heights 0.6 to 1.1.
            Color rock = gold ? Stone * 0.85f : Stone;
            b.Blob(new Vector3(0f, 0.5f, 0f), new Vector3(1.4f, 1.3f, 1.3f), rock, 21);
            b.Blob(new Vector3(1.1f, 0.3f, 0.9f), new Vector3(0.8f, 0.8f, 0.8f), rock, 22);
            b.Blob(new Vector3(-1.1f, 0.3f, 0.7f), new Vector3(0.7f, 0.7f, 0.7f), rock, 23);
            b.Blob(new Vector3(0.6f, 0.25f, -1.2f), new Vector3(0.7f, 0.6f, 0.6f), rock, 24);
            if (gold)
            {
                b.Blob(new Vector3(0.3f, 1.1f, 0.2f), new Vector3(0.6f, 0.5f, 0.6f), GoldOre, 25);
                b.Blob(new Vector3(1.0f, 0.7f, 0.9f), new Vector3(0.4f, 0.35f, 0.4f), GoldOre, 26);
                b.Blob(new Vector3(-0.9f, 0.6f, 0.6f), new Vector3(0.35f, 0.3f, 0.35f), GoldOre, 27);
            }
            return b.Build(gold ? "Gold vein" : "Stone");
        }

        /// <summary>A round bush with berries on it.</summary>
        public static Mesh BerryBush()
        {
            MeshBuilder b = new MeshBuilder();
            b.Blob(new Vector3(0f, 0.45f, 0f), new Vector3(0.8f, 0.6f, 0.8f), Bush, 31);
            for (int i = 0; i < 6; i++)   // berries scattered around it, not one blob
            {
                // Angles step by 1.1 rad, so the six berries span 0 to 5.5 rad, short of a full
                // turn. Heights cycle 0.55, 0.70, 0.85 through i % 3, all at radius 0.55.
                float a = i * 1.1f;
                b.Blob(new Vector3(Mathf.Cos(a) * 0.55f, 0.55f + (i % 3) * 0.15f, Mathf.Sin(a) * 0.55f),
                       Vector3.one * 0.13f, Berry, 40 + i);
            }
            return b.Build("Berry bush");
        }

        /// <summary>A deer: body, head and four legs.</summary>
        public static Mesh Deer()
        {
            MeshBuilder b = new MeshBuilder();
            // The body is stretched along x, and the head blob sits at x 0.8, above the front of
            // it.
            b.Blob(new Vector3(0f, 1.0f, 0f), new Vector3(0.75f, 0.35f, 0.30f), Hide, 51);
            b.Blob(new Vector3(0.8f, 1.45f, 0f), new Vector3(0.22f, 0.22f, 0.16f), Hide, 52);
            // Legs.
            Vector3[] legs = { new Vector3(0.45f, 0f, 0.15f), new Vector3(0.45f, 0f, -0.15f),
                               new Vector3(-0.45f, 0f, 0.15f), new Vector3(-0.45f, 0f, -0.15f) };
            // Each leg is a four-sided frustum from the ground to y 0.85, placed at ±0.45 x and
            // ±0.15 z in a darker hide tint.
            foreach (Vector3 l in legs)
            {
                b.Frustum(4, 0f, 0.85f, 0.06f, 0.05f, Hide * 0.8f, l);
            }
            return b.Build("Deer");
        }

        /// <summary>A town centre: masonry podium and walls, thatch roof, team tower and banner.</summary>
        public static Mesh TownCentre(Color team)
        {
            MeshBuilder b = new MeshBuilder();
            // The podium reaches 0.5 below the origin and 0.4 above it, and the walls stand on its
            // top at y 0.4.
            b.Box(new Vector3(-4f, -0.5f, -4f), new Vector3(4f, 0.4f, 4f), Masonry * 0.8f);      // stone podium
            b.Box(new Vector3(-3.2f, 0.4f, -2.6f), new Vector3(3.2f, 3.6f, 2.6f), Masonry);      // walls
            // The roof eaves at y 3.6 overhang the walls, spanning ±3.5 by ±3 against the walls'
            // ±3.2 by ±2.6. They rise to a ridge at y 6 that runs along x at z 0, and the gable
            // triangles close the ends at x ±3.5.
            Vector3 se = new Vector3(-3.5f, 3.6f, -3f), ne = new Vector3(3.5f, 3.6f, -3f);
            Vector3 nw = new Vector3(3.5f, 3.6f, 3f), sw = new Vector3(-3.5f, 3.6f, 3f);
            Vector3 ridgeS = new Vector3(-3.5f, 6f, 0f), ridgeN = new Vector3(3.5f, 6f, 0f);
            b.Quad(se, ridgeS, ridgeN, ne, Thatch);                                              // thatch roof slopes
            b.Quad(nw, ridgeN, ridgeS, sw, Thatch);
            b.Tri(ne, ridgeN, nw, Timber);                                                       // gable ends
            b.Tri(sw, ridgeS, se, Timber);
            // Round tower with a team-coloured cap.
            b.Frustum(8, 0.4f, 7.5f, 1.3f, 1.2f, Masonry * 0.95f, new Vector3(2.9f, 0f, 2.6f));
            // The cap's base radius of 1.5 overhangs the tower top's 1.2, and its zero top radius
            // makes it a cone.
            b.Frustum(8, 7.5f, 9.3f, 1.5f, 0, team, new Vector3(2.9f, 0f, 2.6f));                // cone cap
            // Flagpole and banner.
            b.Frustum(4, 3.6f, 9.5f, 0.06f, 0.06f, Timber, new Vector3(-2.9f, 0f, -2.4f));
            // The banner box starts at the pole's edge and is 0.1 thick in z, hanging between y
            // 8.1 and 9.3.
            b.Box(new Vector3(-2.85f, 8.1f, -2.45f), new Vector3(-1.4f, 9.3f, -2.35f), team);
            // Door.
            b.Box(new Vector3(-0.9f, 0.4f, -2.75f), new Vector3(0.9f, 2.4f, -2.6f), Timber);
            // A team panel on the side wall.
            b.Box(new Vector3(-3.25f, 1.6f, -1.2f), new Vector3(-3.15f, 3.0f, 1.2f), team);
            return b.Build("Town centre");
        }

        /// <summary>A man on a horse.</summary>
        public static Mesh Scout(Color team)
        {
            MeshBuilder b = new MeshBuilder();
            Color coat = new Color(0.38f, 0.27f, 0.18f);   // leather
            // Barrel and head, the +z end being the way he is facing.
            b.Blob(new Vector3(0f, 1.25f, 0f), new Vector3(0.35f, 0.38f, 0.95f), coat, 71);
            // The head is centred at z 0.95, the front end of the barrel, and raised to 1.75.
            b.Blob(new Vector3(0f, 1.75f, 0.95f), new Vector3(0.18f, 0.22f, 0.40f), coat, 72);
            // Four legs.
            Vector3[] legs = { new Vector3(0.2f, 0f, 0.6f), new Vector3(-0.2f, 0f, 0.6f),
                               new Vector3(0.2f, 0f, -0.6f), new Vector3(-0.2f, 0f, -0.6f) };
            foreach (Vector3 l in legs)
            {
                // The legs reach y 1.05 at ±0.2 x and ±0.6 z. The barrel's underside is at 1.25
                // minus half of 0.38, about 1.06, so the legs meet it.
                b.Frustum(4, 0f, 1.05f, 0.08f, 0.07f, coat * 0.8f, l);
            }
            // The rider: a column of team colour over the saddle range.
            b.Frustum(6, 1.5f, 2.35f, 0.26f, 0.20f, team, new Vector3(0f, 0f, -0.1f));
            // The rider's head uses the same z offset of -0.1 as the team column, so it sits over
            // it.
            b.Blob(new Vector3(0f, 2.55f, -0.1f), new Vector3(0.14f, 0.16f, 0.14f), new Color(0.8f, 0.62f, 0.48f), 73);  // head
            return b.Build("Scout");
        }

        /// <summary>A blot of silver in the water.</summary>
        public static Mesh FishShoal()
        {
            MeshBuilder b = new MeshBuilder();
            // Seven flat blobs step 0.9 rad apart, and their distance from the centre cycles 0.6,
            // 1.1, 1.6 through i % 3. The y of -0.15 puts them just below the origin.
            for (int i = 0; i < 7; i++)
            {
                float a = i * 0.9f;
                float r = 0.6f + (i % 3) * 0.5f;
                b.Blob(new Vector3(Mathf.Cos(a) * r, -0.15f, Mathf.Sin(a) * r), new Vector3(0.35f, 0.08f, 0.14f), Shoal, 60 + i);
            }
            return b.Build("Fish");
        }
    }
}
