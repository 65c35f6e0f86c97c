using UnityEngine;
using WarOfTimes.Data;

namespace WarOfTimes.Presentation.World
{
    /// Placeholder humanoids, one per unit class. Each carries its own silhouette so kinds
    /// read apart at zoom-out; weapon colour is vertex-tinted per team at spawn.
    public static class UnitMeshes
    {
        static readonly Color Team = new Color(1, 1, 1);
        static readonly Color Skin = new Color(0.80f, 0.62f, 0.48f, 0f);
        static readonly Color Cloth = new Color(0.36f, 0.30f, 0.22f, 0f);
        static readonly Color Wood = new Color(0.40f, 0.28f, 0.16f, 0f);
        static readonly Color Iron = new Color(0.62f, 0.62f, 0.64f, 0f);
        static readonly Color Horse = new Color(0.38f, 0.27f, 0.18f, 0f);
        static readonly Color Leather = new Color(0.30f, 0.21f, 0.13f, 0f);

        /// Hand-modelled unit when present, else the placeholder keyed off its class.
        public static Mesh For(UnitDef def) =>
            UnitModels.Load(def.Id) ?? Placeholder(def);

        /// Era-specific hand model where one exists, else the shared one.
        public static Mesh ForEra(string id, string era) => UnitModels.Load(id + "_" + era);

        static Mesh Placeholder(UnitDef def)
        {
            switch (def.Id)
            {
                case "spearman":      return Spearman();      // heavy stance, shield, long spear
                case "archer":        return Archer();        // longbow silhouette
                case "chariot":       return Rider(true);     // mounted + lance
                case "scout":         return Rider(false);    // mounted, light
                case "worker":        return Worker();        // tool
                case "battering_ram": return BatteringRam();  // siege frame
                case "general":       return GeneralMesh();   // plumed, larger
                case "swordsman":     return Swordsman();     // helm crest + sword + kite shield
                case "warband":
                case "celtic_warband":return Warband();       // no armour, long hair, great axe, round shield
                case "pikeman":       return Pikeman();       // full helm, tall pike, plain shield
                case "man_at_arms":   return ManAtArms();     // heaviest infantry
                case "knight":        return Knight();        // barded horse
                case "crossbowman":   return Crossbowman();   // crossbow with stock
            }
            // Unknown content falls back on its class, matching the data more than the id.
            if (def.IsWorker) return Worker();
            if (def.IsGeneral) return GeneralMesh();
            if (def.Attack != null && def.Attack.BuildingsOnly) return BatteringRam();
            if (def.Armour == ArmourClass.Mounted) return Rider(true);
            if (def.Attack != null)
            {
                return def.Attack.Range.ToFloat() > 4f ? Archer() : Swordsman();
            }
            return Swordsman();
        }

        // All pieces share the same framing so kinds differ by kit, not by jar of paint.
        static void Helmet(MeshBuilder b, int seed) =>
            b.Blob(new Vector3(0, 1.72f, 0), new Vector3(0.15f, 0.10f, 0.15f), Iron, seed);

        static void Body(MeshBuilder b, float y)
        {
            b.Frustum(5, y + 0.0f, y + 0.85f, 0.10f, 0.09f, Cloth, new Vector3( 0.11f, 0, 0));
            b.Frustum(5, y + 0.0f, y + 0.85f, 0.10f, 0.09f, Cloth, new Vector3(-0.11f, 0, 0));
            b.Frustum(6, y + 0.80f, y + 1.45f, 0.26f, 0.21f, Team);
            b.Blob(new Vector3(0, y + 1.62f, 0), new Vector3(0.13f, 0.15f, 0.13f), Skin, seed: 1);
        }

        // Long spear thrust forward-and-up, head on the end.
        static Mesh Spearman()
        {
            var b = new MeshBuilder();
            Body(b, 0);
            b.Frustum(4, 0.20f, 2.60f, 0.025f, 0.025f, Wood, new Vector3( 0.28f, 0, 0.12f));
            b.Frustum(4, 2.60f, 2.90f, 0.050f, 0.000f, Iron, new Vector3( 0.28f, 0, 0.12f));
            b.Box(new Vector3(-0.42f, 0.75f, -0.05f), new Vector3(-0.32f, 1.45f, 0.30f), Team);
            return b.Build("Spearman");
        }

        static Mesh Swordsman()
        {
            var b = new MeshBuilder();
            Body(b, 0);
            Helmet(b, 94);
            b.Frustum(4, 0.75f, 1.55f, 0.03f, 0.02f, Iron, new Vector3( 0.30f, 0, 0.20f));       // sword
            b.Box(new Vector3(0.22f, 0.72f, 0.12f), new Vector3(0.38f, 0.78f, 0.28f), Leather);    // pommel block
            b.Box(new Vector3(-0.42f, 0.80f, -0.25f), new Vector3(-0.34f, 1.40f, 0.35f), Team);    // kite shield
            return b.Build("Swordsman");
        }

        // Warband: bare-chested colour, long fair hair, great axe.
        static Mesh Warband()
        {
            var b = new MeshBuilder();
            Body(b, 0);
            b.Blob(new Vector3(0, 1.66f, -0.05f), new Vector3(0.15f, 0.17f, 0.16f),
                new Color(0.55f, 0.32f, 0.12f, 0f), seed: 95);                                      // hair
            b.Box(new Vector3(-0.27f, 1.20f, -0.24f), new Vector3(0.27f, 1.38f, 0.24f), Team);    // round shield
            b.Frustum(4, 0.60f, 2.10f, 0.03f, 0.03f, Wood, new Vector3(0.30f, 0, 0.15f));
            b.Box(new Vector3(0.26f, 1.8f, 0.15f), new Vector3(0.34f, 2.1f, 0.48f), Iron);        // axe head
            return b.Build("Warband");
        }

        static Mesh Pikeman()
        {
            var b = new MeshBuilder();
            Body(b, 0);
            Helmet(b, 96);
            b.Frustum(4, 0.20f, 4.40f, 0.025f, 0.025f, Wood, new Vector3( 0.24f, 0, 0.15f));
            b.Frustum(4, 4.40f, 4.70f, 0.050f, 0.000f, Iron, new Vector3( 0.24f, 0, 0.15f));
            b.Box(new Vector3(-0.27f, 0.85f, -0.23f), new Vector3(0.27f, 1.00f, 0.23f), Leather);
            return b.Build("Pikeman");
        }

        static Mesh ManAtArms()
        {
            var b = new MeshBuilder();
            Body(b, 0);
            b.Frustum(6, 1.00f, 1.48f, 0.28f, 0.23f, Iron);                                          // mail coif
            b.Frustum(6, 1.52f, 1.82f, 0.15f, 0.15f, Iron);                                          // helm
            b.Frustum(4, 0.70f, 1.80f, 0.03f, 0.02f, Iron, new Vector3( 0.30f, 0, 0.20f));
            b.Box(new Vector3(-0.44f, 0.6f, -0.08f), new Vector3(-0.36f, 1.5f, 0.32f), Team);
            return b.Build("Man-at-arms");
        }

        // Barded horse: centaur-like body with plate colour on the horse.
        static Mesh Knight()
        {
            var b = new MeshBuilder();
            b.Blob(new Vector3(0, 1.25f, 0), new Vector3(0.36f, 0.40f, 0.95f), Horse, seed: 71);    // barrel
            b.Blob(new Vector3(0, 1.80f, 0.95f), new Vector3(0.18f, 0.24f, 0.42f), Horse, seed: 72); // neck/head
            foreach (var l in new[] { new Vector3(0.20f, 0, 0.6f), new Vector3(-0.20f, 0, 0.6f),
                                      new Vector3(0.20f, 0, -0.6f), new Vector3(-0.20f, 0, -0.6f) })
                b.Frustum(4, 0.0f, 1.05f, 0.08f, 0.07f, Horse, l);
            // barding — a coloured saddle cloth
            b.Box(new Vector3(-0.42f, 0.85f, -0.9f), new Vector3(0.42f, 1.45f, 0.75f), Team);
            // rider: armoured figure on the back with a heavier helm
            b.Frustum(6, 1.50f, 2.30f, 0.25f, 0.20f, Iron, new Vector3(0, 0, -0.10f));
            b.Frustum(6, 2.35f, 2.70f, 0.15f, 0.15f, Iron, new Vector3(0, 0, -0.10f));
            b.Box(new Vector3( 0.24f, 1.85f, -0.8f), new Vector3( 0.29f, 1.9f, 2.4f), Wood);      // lance
            b.Box(new Vector3( 0.23f, 1.84f, 2.4f), new Vector3( 0.30f, 1.91f, 2.7f), Iron);
            b.Box(new Vector3(-0.45f, 1.6f, -0.2f), new Vector3(-0.37f, 2.2f, 0.2f), Team);       // heater shield
            return b.Build("Knight");
        }

        static Mesh Crossbowman()
        {
            var b = new MeshBuilder();
            Body(b, 0);
            Helmet(b, 97);
            b.Box(new Vector3(-0.05f, 1.15f, 0.1f), new Vector3(0.05f, 1.25f, 0.85f), Wood);     // stock
            b.Box(new Vector3(-0.4f, 1.18f, 0.7f), new Vector3(0.4f, 1.24f, 0.78f), Iron);       // prod
            b.Box(new Vector3(0.18f, 0.9f, -0.3f), new Vector3(0.3f, 1.3f, -0.18f), Leather);    // quiver
            return b.Build("Crossbowman");
        }

        // Bow drawn: a curved limb modelled as boxes fanned along the bow's arc.
        static Mesh Archer()
        {
            var b = new MeshBuilder();
            Body(b, 0);
            // Bow limbs: six short boxes following a curve, tips angled back.
            var ctr = new Vector3(-0.25f, 1.2f, 0.25f);
            for (int i = 0; i < 6; i++)
            {
                float t = -0.9f + i * 0.3f, t2 = t + 0.3f;
                var p1 = ctr + new Vector3(0, Mathf.Sin(t) * 0.65f, Mathf.Cos(t) * 0.18f - 0.18f);
                var p2 = ctr + new Vector3(0, Mathf.Sin(t2) * 0.65f, Mathf.Cos(t2) * 0.18f - 0.18f);
                b.Box(Vector3.Min(p1, p2) - new Vector3(0.02f, 0.01f, 0.02f),
                      Vector3.Max(p1, p2) + new Vector3(0.02f, 0.01f, 0.02f), Wood);
            }
            b.Frustum(5, 0.95f, 1.50f, 0.07f, 0.07f, Leather, new Vector3(0.12f, 0, -0.24f)); // quiver
            return b.Build("Archer");
        }

        static Mesh Worker()
        {
            var b = new MeshBuilder();
            Body(b, 0);
            b.Frustum(4, 0.90f, 1.85f, 0.025f, 0.025f, Wood, new Vector3( 0.24f, 0, 0.18f));    // handle
            b.Box(new Vector3(0.20f, 1.7f, 0.18f), new Vector3(0.28f, 1.88f, 0.36f), Iron);     // blade
            b.Frustum(6, 0.85f, 1.30f, 0.17f, 0.21f, Leather, new Vector3(0, 0, -0.32f));       // bag
            return b.Build("Worker");
        }

        static Mesh BatteringRam()
        {
            var b = new MeshBuilder();
            foreach (var z in new[] { -0.9f, 0.9f }) foreach (var x in new[] { -0.75f, 0.75f })
                 b.Box(new Vector3(x - 0.06f, 0, z - 0.36f), new Vector3(x + 0.06f, 0.72f, z + 0.36f), Leather);
            b.Box(new Vector3(-0.7f, 0.35f, -1.3f), new Vector3(0.7f, 0.5f, 1.3f), Wood);       // bed
            foreach (var y in new[] { -1.2f, 1.2f }) foreach (var x in new[] { -0.62f, 0.62f })
                b.Box(new Vector3(x - 0.06f, 0.5f, y - 0.06f), new Vector3(x + 0.06f, 1.7f, y + 0.06f), Wood);
            b.Quad(new Vector3(-0.8f, 1.6f, -1.35f), new Vector3(-0.8f, 1.6f, 1.35f),
                   new Vector3( 0.0f, 2.2f, 1.35f), new Vector3( 0.0f, 2.2f, -1.35f), Team);  // shelter roof
            b.Quad(new Vector3( 0.0f, 2.2f, -1.35f), new Vector3( 0.0f, 2.2f, 1.35f),
                   new Vector3( 0.8f, 1.6f, 1.35f), new Vector3( 0.8f, 1.6f, -1.35f), Team);
            b.Box(new Vector3(-0.14f, 0.95f, -1.5f), new Vector3(0.14f, 1.20f, 1.45f), Wood);    // ram
            b.Box(new Vector3(-0.18f, 0.90f, 1.45f), new Vector3(0.18f, 1.25f, 1.70f), Iron);
            return b.Build("Battering ram");
        }

        // Humanoid soldier with a crested helm and turned-back shield.
        static Mesh GeneralMesh()
        {
            var b = new MeshBuilder();
            Body(b, 0);
            var gold = new Color(0.95f, 0.75f, 0.20f, 0f);
            b.Blob(new Vector3(0, 1.74f, 0), new Vector3(0.15f, 0.10f, 0.15f), gold, seed: 91);  // gilt helm
            b.Frustum(4, 1.80f, 2.05f, 0.03f, 0.0f, Team);                                       // crest plume
            b.Box(new Vector3(-0.27f, 0.70f, -0.26f), new Vector3(0.27f, 1.45f, -0.20f), Team); // kite shield
            b.Frustum(4, 0.0f, 3.20f, 0.025f, 0.025f, Wood, new Vector3(-0.32f, 0, 0.1f));      // standard
            b.Box(new Vector3(-0.31f, 2.45f, 0.10f), new Vector3(-0.29f, 3.10f, 0.75f), Team);  // banner
            b.Frustum(4, 0.8f, 1.6f, 0.02f, 0.02f, Iron, new Vector3(0.30f,0,0.15f));
            return b.Build("General");
        }

        public static Mesh Arrow()
        {
            var b = new MeshBuilder();
            b.Box(new Vector3(-0.02f, -0.02f, -0.45f), new Vector3(0.02f, 0.02f, 0.35f), new Color(0.55f, 0.42f, 0.25f, 0f));
            b.Box(new Vector3(-0.035f, -0.035f, 0.35f), new Vector3(0.035f, 0.035f, 0.47f), Iron);
            b.Box(new Vector3(-0.06f, -0.005f, -0.47f), new Vector3(0.06f, 0.005f, -0.3f), new Color(0.9f, 0.9f, 0.85f, 0f));
            return b.Build("Arrow");
        }

        // Round shot: a dark squashed ball, same jittered form as the rock but tiny.
        public static Mesh Shot(float radius, string name)
        {
            var b = new MeshBuilder();
            b.Blob(Vector3.zero, new Vector3(radius, radius, radius), new Color(0.16f, 0.16f, 0.17f, 0f), seed: 5);
            return b.Build(name);
        }

        // Horse body with a rider. Lance keeps the chariot legible at distance.
        static Mesh Rider(bool lance)
        {
            var b = new MeshBuilder();
            b.Blob(new Vector3(0, 1.25f, 0), new Vector3(0.36f, 0.40f, 0.95f), Horse, seed: 71);    // barrel
            b.Blob(new Vector3(0, 1.80f, 0.95f), new Vector3(0.18f, 0.24f, 0.42f), Horse, seed: 72); // neck/head
            foreach (var l in new[] { new Vector3(0.20f, 0, 0.6f), new Vector3(-0.20f, 0, 0.6f),
                                      new Vector3(0.20f, 0, -0.6f), new Vector3(-0.20f, 0, -0.6f) })
                b.Frustum(4, 0.0f, 1.05f, 0.08f, 0.07f, Horse, l);                                  // legs
            // rider: a tunic peeking over the haunch plus head
            b.Box(new Vector3(-0.38f, 1.2f, -0.45f), new Vector3(0.38f, 1.42f, 0.25f), Team);
            b.Frustum(6, 1.50f, 2.30f, 0.24f, 0.19f, Team, new Vector3(0, 0, -0.10f));
            b.Blob(new Vector3(0, 2.50f, -0.10f), new Vector3(0.13f, 0.15f, 0.13f), Skin, seed: 73);
            if (lance)
            {
                b.Box(new Vector3( 0.24f, 1.85f, -0.6f), new Vector3( 0.29f, 1.90f, 1.9f), Wood);   // lance hafted on the barrel
                b.Box(new Vector3( 0.23f, 1.84f, 1.9f), new Vector3( 0.30f, 1.91f, 2.15f), Iron);
            }
            return b.Build(lance ? "Rider" : "Scout");
        }

        // Resource sacks. Foods share one shape with a distinct fill colour.
        public static Mesh Load(ResourceType type)
        {
            var b = new MeshBuilder();
            switch (type)
            {
                case ResourceType.Wood:
                    b.Box(new Vector3(-0.38f, 1.42f, -0.36f), new Vector3(0.38f, 1.54f, -0.24f), new Color(0.55f, 0.38f, 0.2f, 0f));
                    b.Box(new Vector3(-0.34f, 1.52f, -0.32f), new Vector3(0.34f, 1.64f, -0.20f), new Color(0.47f, 0.32f, 0.17f, 0f));
                    break;
                case ResourceType.Food:    b.Blob(new Vector3(0, 1.38f, -0.32f), new Vector3(0.20f, 0.24f, 0.18f), new Color(0.82f, 0.72f, 0.48f, 0f), 81); break;
                case ResourceType.Stone:   b.Blob(new Vector3(0, 1.36f, -0.32f), new Vector3(0.19f, 0.20f, 0.17f), new Color(0.60f, 0.60f, 0.58f, 0f), 82); break;
                case ResourceType.Iron:    b.Blob(new Vector3(0, 1.36f, -0.32f), new Vector3(0.18f, 0.18f, 0.16f), new Color(0.36f, 0.30f, 0.28f, 0f), 84); break;
                case ResourceType.Coal:    b.Blob(new Vector3(0, 1.36f, -0.32f), new Vector3(0.18f, 0.18f, 0.16f), new Color(0.12f, 0.12f, 0.13f, 0f), 85); break;
                default:                   b.Blob(new Vector3(0, 1.36f, -0.32f), new Vector3(0.16f, 0.17f, 0.15f), new Color(1.00f, 0.80f, 0.18f, 0f), 83); break;
            }
            return b.Build("Load " + type);
        }

        // Flat yellow diamond hovering over a unit waiting on the player.
        public static Mesh IdleMarker()
        {
            var b = new MeshBuilder();
            var c = new Color(1f, 0.78f, 0.15f, 0f);
            var up = new Vector3(0, 0.32f, 0);
            var dn = new Vector3(0, -0.32f, 0);
            var rim = new Vector3[4];
            for (int i = 0; i < 4; i++)
            {
                float a = i * Mathf.PI / 2f;
                rim[i] = new Vector3(Mathf.Cos(a) * 0.20f, 0, Mathf.Sin(a) * 0.20f);
            }
            for (int i = 0; i < 4; i++)
            {
                var p = rim[i];
                var q = rim[(i + 1) % 4];
                b.Tri(p, up, q, c);
                b.Tri(p, q, dn, c);
            }
            return b.Build("Idle marker");
        }

        // Flat ring in the ground plane for the selection highlight: inner radius < 1 so the
        // unit's silhouette shows through the middle.
        public static Mesh Ring(int segments = 32, float inner = 0.82f)
        {
            var verts = new Vector3[segments * 2];
            var tris = new int[segments * 6];
            for (int i = 0; i < segments; i++)
            {
                float a = i * Mathf.PI * 2f / segments;
                var dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                verts[2 * i] = dir * inner;       // inner vertex
                verts[2 * i + 1] = dir;           // outer vertex
                int j = (i + 1) % segments;
                int t = i * 6;
                tris[t + 0] = 2 * i; tris[t + 1] = 2 * j + 1; tris[t + 2] = 2 * i + 1;
                tris[t + 3] = 2 * i; tris[t + 4] = 2 * j;     tris[t + 5] = 2 * j + 1;
            }
            var m = new Mesh { name = "Ring" };
            m.SetVertices(verts);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }
}
