/*
 * Builds staged worlds for the trailer and drives the camera through them, alongside the runner's
 * choice of local player and its shot sounds and effects. Scenario builders make a GameSimulation,
 * top up stockpiles, force research, place finished buildings and spawn unit blocks, then wrap the
 * sim in an AIMatch with empty seats. They record shared state in fields: the field centre
 * _tField, unit blocks _tA and _tB, the tower _tTower, the house spot _tSpot and the approach
 * point _tFrom. Camera and order helpers later read those fields. Field must run before P, PW or
 * any placement given in field coordinates, because those all offset from _tField.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using WarOfTimes.AI;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Net;
using WarOfTimes.Presentation.World;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Buildings;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Economy;
using WarOfTimes.Sim.Map;
using WarOfTimes.Sim.Vision;
using FogMode = WarOfTimes.Sim.Vision.FogMode;

namespace WarOfTimes.Presentation.Match
{
    public sealed partial class MatchRunner : MonoBehaviour
    {
        /// <summary>
        /// True only when a session exists and reports itself as a spectator; with no session there
        /// is no spectating.
        /// </summary>
        private bool Spectating => _session != null && _session.IsSpectator;

        private int LocalPlayer
        {
            get
            {
                // Replays and spectators both follow the chosen view player rather than a seat.
                if (_mode == Mode.Replay) return _viewPlayer;
                if (Spectating) return _viewPlayer;
                // Demo and trailer worlds are run by the presentation, the player watching.
                if (_session == null || DioramaOn) return (DioramaOn || TrailerOn) ? -1 : 0;
                return _session.LocalPlayer;
            }
        }

        /// <summary>
        /// Built on Unity's real-time clock, so pausing or scaling game time does not slow these
        /// milliseconds.
        /// </summary>
        private static long NowMs => (long)(Time.realtimeSinceStartupAsDouble * 1000.0);

        private void Shot(SimEvent e, Vector3 at)
        {
            // Events with no unit index are dropped, and so are kinds that Guns maps to None.
            if (_sim == null || e.Unit < 0) return;
            int gun = Guns.Of(_sim.Data, e.UnitKind);
            // Only the previous event is remembered, so repeats from one unit in one tick collapse
            // only when they arrive back to back.
            if (gun == Guns.None || (e.Unit == _shotUnit && e.Tick == _shotTick)) return;
            _shotUnit = e.Unit;
            _shotTick = e.Tick;
            var def = _sim.Data.Units[e.UnitKind];
            // From the gun while it is still firing, from the mark once it has
            // died: the volley has to be audible either way.
            Vector3 from = at;
            // The index bound and generation match together confirm the slot still holds the unit
            // that fired, not a freed or reused one.
            if (e.Unit < _sim.Units.Count && _sim.Units.Generation[e.Unit] == e.UnitGeneration)
            {
                var p = _sim.Units.Position[e.Unit];
                float px = p.X.ToFloat(), pz = p.Z.ToFloat();
                from = new Vector3(px, _world.GroundHeight(px, pz), pz);
                // Naval shooters sound and flash from no lower than the water surface, since
                // ground height under the sea lies below it.
                if (def.Naval) from.y = Mathf.Max(from.y, TerrainMeshBuilder.WaterLevel);
            }
            _audio?.Shot(gun, def, from, at, e.TargetIsBuilding);
            _vfx?.Shot(gun, from, at, e.TargetIsBuilding);
        }

        private int TurnMs
        {
            get
            {
                if (_sim == null) return 200;
                // The long cast keeps 1000 × TicksPerTurn from overflowing. For example, 4 ticks
                // per turn at 20 ticks per second gives 4000 / 20 = 200 ms. Without a sim the same
                // 200 is returned.
                return (int)((long)1000 * _sim.Settings.TicksPerTurn / _sim.Settings.TicksPerSecond);
            }
        }

        // A two-player tiny map played by the AI for the given minutes; with
        // ai false the AI is removed afterwards, leaving a board waiting for orders.
        private AIMatch GrownMatch(ulong seed, int minutes, bool ai)
        {
            var m = new AIMatch(new MatchSettings
            {
                Map = new MapSettings(seed, MapSize.Small, 2),
                Fog = FogMode.None,
            }, new[] { new SeatSettings { Profile = Profile(AIPersonality.Balanced, "chinese") },
                       new SeatSettings { Profile = Profile(AIPersonality.Rusher, "english") } });
            // Integer division on the turn count, e.g. 5 minutes with 200 ms turns gives 300000 /
            // 200 = 1500 turns. The loop also stops early if the match ends.
            int turns = minutes * 60 * 1000 / TurnMsOf(m.Sim);
            for (int t = 0; t < turns && !m.IsOver; t++) m.RunTurn();
            // Nulling every seat's AI leaves the grown board idle.
            if (!ai) for (int p = 0; p < m.Ai.Length; p++) m.Ai[p] = null;
            return m;
        }

        private static AIProfile Profile(AIPersonality personality, string civ)
        {
            // Normal difficulty with the given personality, the civilisation written over the
            // profile's own.
            var prof = AIProfile.For(AIDifficulty.Normal, personality);
            prof.Civ = civ;
            return prof;
        }

        // A fresh two-player tiny map with full stockpiles, advanced to the
        // requested era for both sides, and no AI seated.
        private AIMatch ScenarioMatch(ulong seed, bool medieval = false, bool gunpowder = false)
        {
            var sim = new GameSimulation(new MatchSettings
            {
                Map = new MapSettings(seed, MapSize.Small, 2),
                Fog = FogMode.None,
            }, GameData.Default);
            // Stockpiles are filled before research so every tech and placed building can be paid
            // for.
            Rich(sim);
            if (medieval || gunpowder)
            {
                // The era tech carries a civilisation index here; the gunpowder step passes none.
                // Gunpowder also forces the medieval era first.
                ResearchNow(sim, 0, "medieval_era", "chinese");
                ResearchNow(sim, 1, "medieval_era", "english");
            }
            if (gunpowder)
            {
                ResearchNow(sim, 0, "gunpowder_era");
                ResearchNow(sim, 1, "gunpowder_era");
            }
            // One empty turn runs after the forced research, before the sim is handed to an
            // AIMatch with default seats.
            RunTurn(sim);
            return new AIMatch(sim, new[] { new SeatSettings(), new SeatSettings() });
        }

        /// <summary>
        /// Same formula as TurnMs but in int arithmetic and with no null fallback.
        /// </summary>
        private static int TurnMsOf(GameSimulation sim)
            => 1000 * sim.Settings.TicksPerTurn / sim.Settings.TicksPerSecond;

        /// <summary>
        /// Overwrites rather than adds: each player ends with 50000 of the first five resources and
        /// 0 of the sixth, whatever was spent.
        /// </summary>
        private static void Rich(GameSimulation sim)
        {
            for (int p = 0; p < sim.Players; p++)
                sim.SetStockpile(p, new Cost(50000, 50000, 50000, 50000, 50000, 0));
        }

        private static void RunTurn(GameSimulation sim, params Command[] orders)
        {
            // The bundle is stamped with the sim's current turn. Each order is normalised before
            // it is added, and the bundle is ordered before it runs.
            var bundle = new TurnBundle(sim.Turn);
            foreach (var order in orders)
            {
                order.Normalise();
                bundle.Commands.Add(order);
            }
            bundle.Order();
            sim.RunTurn(bundle);
        }

        // Researches a tech for a player at once: the building it needs is found
        // or placed, the order given, and turns run until it completes.
        private void ResearchNow(GameSimulation sim, byte p, string techId, string civ = null)
        {
            var tech = sim.Data.Tech(techId);
            // An already researched tech returns at once, with no building placed and no turns
            // run.
            if (sim.Research.HasResearched(p, tech.Index)) return;
            // An existing complete building of the tech's required kind is preferred. Otherwise
            // one is placed within 20 rings of the player's start tile, and PlaceNear throws if
            // none fits.
            var at = OwnBuilding(sim, p, tech.At)
                     ?? PlaceNear(sim, p, sim.Data.Buildings[tech.At].Id, sim.Map.StartTiles[p], 20);
            Rich(sim);
            int civIndex = civ != null ? sim.Data.Civ(civ).Index : -1;
            RunTurn(sim, Command.Research(p, at.Id, tech.Index, civIndex));
            // Turns are capped at 20000 so a tech that can never finish cannot hang the build. The
            // warning then reports CheckResearch's verdict for the same order.
            for (int i = 0; i < 20000 && !sim.Research.HasResearched(p, tech.Index); i++)
                RunTurn(sim);
            if (!sim.Research.HasResearched(p, tech.Index))
                Debug.LogWarning($"[Trailer] {techId} not researched for player {p}: " +
                                 $"{sim.CheckResearch(p, at.Id, tech.Index, civIndex)}");
            // Refilled again, so the scenario starts with full stockpiles whatever the research
            // cost.
            Rich(sim);
        }

        private static Building OwnBuilding(GameSimulation sim, int p, int defIndex)
        {
            for (int i = 0; i < sim.Buildings.Count; i++)
            {
                var b = sim.Buildings[i];
                // Returns the first match in list order. Dead, unfinished and enemy buildings are
                // passed over, and null means none qualifies.
                if (b.Alive && b.Complete && b.Owner == p && b.Def.Index == defIndex) return b;
            }
            return null;
        }

        private Building PlaceNear(GameSimulation sim, byte p, string id, int nearTile, int radius)
        {
            var def = sim.Data.Building(id);
            // The tile index is split into a column and row by the map width.
            int cx = nearTile % sim.Map.Width, cy = nearTile / sim.Map.Width;
            for (int r = 0; r <= radius; r++)
            for (int dz = -r; dz <= r; dz++)
            for (int dx = -r; dx <= r; dx++)
            {
                // Chebyshev rings: only cells whose larger offset equals r are tried, so r = 2
                // visits the 16 border cells of the 5×5 square. Nearer rings come first.
                if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) != r) continue;
                // Shifts the corner so the footprint is centred on the ring cell, e.g. a size-3
                // building gets its corner one tile up and left.
                int x = cx + dx - def.Size / 2, y = cy + dz - def.Size / 2;
                // The first spot that the sim's placement check accepts gets a finished building.
                // If the whole radius fails, the exception below is thrown.
                if (sim.Placement.Check(p, def, x, y, false) == PlacementResult.Ok)
                    return sim.PlaceFinishedBuilding(p, def.Index, x, y);
            }
            throw new Exception($"[Trailer] no room for {id} near tile {nearTile}");
        }

        private Vector2Int FindOpen(GameSimulation sim, int nearTile, int w, int h, int radius)
        {
            var map = sim.Map;
            int cx = nearTile % map.Width, cy = nearTile / map.Width;
            for (int r = 0; r <= radius; r++)
            for (int dz = -r; dz <= r; dz++)
            for (int dx = -r; dx <= r; dx++)
            {
                if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) != r) continue;
                int x = cx + dx - w / 2, y = cy + dz - h / 2;
                // Returns the rectangle's centre, not its corner. Open needs every tile in bounds,
                // passable and free of units.
                if (Open(sim, x, y, w, h)) return new Vector2Int(x + w / 2, y + h / 2);
            }
            // The fallback is the search centre itself, unchecked.
            Debug.LogWarning("[Trailer] no open field found; using the start tile");
            return new Vector2Int(cx, cy);
        }

        private static bool Open(GameSimulation sim, int x0, int y0, int w, int h)
        {
            var map = sim.Map;
            for (int y = y0; y < y0 + h; y++)
                for (int x = x0; x < x0 + w; x++)
                {
                    if (x < 0 || y < 0 || x >= map.Width || y >= map.Height) return false;
                    int i = map.Index(x, y);
                    // Terrain passability and the unit grid's blocking are both required for every
                    // tile.
                    if (!map.IsPassable(i) || sim.Units.Grid.IsBlocked(i)) return false;
                }
            return true;
        }

        /// <summary>A medieval scenario with the second player's town filled out
        ///     around its start tile.</summary>
        internal AIMatch Townscape(bool gunpowder)
        {
            var sim = ScenarioMatch(TrailerSeed, medieval: true, gunpowder: gunpowder).Sim;
            int cap = sim.Map.StartTiles[1];
            // Non-house kinds are placed only when the player has none yet, but each of the three
            // "house" entries always places a new house. All search 14 rings around the start tile
            // and throw if crowded out.
            foreach (var id in new[] { "house", "barracks", "archery_range", "stable", "tower",
                                       "house", "mill", "house" })
            {
                if (OwnBuilding(sim, 1, sim.Data.BuildingIndex(id)) == null
                    || id == "house") PlaceNear(sim, 1, id, cap, 14);
            }
            return new AIMatch(sim, new[] { new SeatSettings(), new SeatSettings() });
        }

        /// <summary>A scenario on the trailer's field: a building for the second
        ///     player, its research done, and a block of 24 of the unit lined up
        ///     facing down the field.</summary>
        internal AIMatch LineUp(bool medieval, string building, string unit, string research,
                                bool gunpowder = false)
        {
            var sim = ScenarioMatch(TrailerSeed, medieval: medieval || gunpowder, gunpowder: gunpowder).Sim;
            // The field is chosen first because the building and block positions below are offsets
            // from _tField.
            Field(sim);
            PlaceAt(sim, 1, building, _tField.x - 1, _tField.y + 3);
            if (research != null)
            {
                // Only the tech's direct prerequisites are researched first, then the tech itself.
                foreach (int pre in sim.Data.Tech(research).Requires)
                    ResearchNow(sim, 1, sim.Data.Techs[pre].Id);
                ResearchNow(sim, 1, research);
            }
            _tA = Block(sim, 1, unit, 24, _tField.x + 3, _tField.y - 3, perRank: 8, faceX: -1);
            // Block faced the units along −x; this turns all 24 to face −z instead.
            foreach (int id in _tA) sim.Units.Facing[id] =
                new FixVec2(Fix64.Zero, -Fix64.One);
            return new AIMatch(sim, new[] { new SeatSettings(), new SeatSettings() });
        }

        /// <summary>A slow dolly past the lined-up block, with the view cleared
        ///     once at the start.</summary>
        internal void LockedLine(float t, float seconds)
        {
            var look = P(4f, 0f, 2.2f);
            var from = P(9f, -17f, 2.4f);
            var to = P(8.6f, -15.8f, 2.35f);
            // The clear is keyed "clear" through TOnce, so trees are felled around the locked
            // path, the start-to-end leg and the look-at.
            if (TOnce("clear", t, float.MinValue)) ClearView(8f, look, from, to);
            // Adding TrailerPreroll to both time and duration makes the move end at t = seconds.
            // If the preroll were 1, then t = 0 with seconds = 4 gives Ease(1/5).
            Dolly(t + TrailerPreroll, seconds + TrailerPreroll, from, to, look, look, 38f);
        }

        /// <summary>A slow orbit round the second player's capital.</summary>
        internal void TownOrbit(float t, float seconds)
        {
            var look = CapitalOf(1) + Vector3.up * 3f;
            const float a0 = 200f, a1 = 212f;
            // Progress uses the same preroll shift as LockedLine, so the 12° sweep ends at t =
            // seconds.
            float u = Ease((t + TrailerPreroll) / (seconds + TrailerPreroll));
            float a = Mathf.Lerp(a0, a1, u) * Mathf.Deg2Rad;
            // The eye sits 34 units out on the circle and 14 up, while the look-at is 3 above the
            // capital centre.
            var eye = CapitalOf(1) + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * 34f
                                   + Vector3.up * 14f;
            // The clear path is just the orbit's start and end points at ground level, so their
            // chord stands in for the short arc.
            if (TOnce("clear", t, float.MinValue))
                ClearView(8f, look,
                    CapitalOf(1) + new Vector3(Mathf.Sin(a0 * Mathf.Deg2Rad), 0f,
                        Mathf.Cos(a0 * Mathf.Deg2Rad)) * 34f,
                    CapitalOf(1) + new Vector3(Mathf.Sin(a1 * Mathf.Deg2Rad), 0f,
                        Mathf.Cos(a1 * Mathf.Deg2Rad)) * 34f);
            TCam(eye, look, 40f);
        }

        /// <summary>A cannon battery facing a block of pikemen on the trailer's field.</summary>
        internal AIMatch Battery()
        {
            var m = ScenarioMatch(TrailerSeed, gunpowder: true);
            Field(m.Sim);
            // Six cannons with six per rank form a single rank for player 1. Thirty pikemen in
            // ranks of ten make three ranks for player 0, on the far side of the field facing
            // them.
            _tA = Block(m.Sim, 1, "field_cannon", 6, _tField.x - 8, _tField.y, perRank: 6, faceX: 1, spacing: 2.2f);
            _tB = Block(m.Sim, 0, "pikeman", 30, _tField.x + 7, _tField.y, perRank: 10, faceX: -1);
            return m;
        }

        /// <summary>The pikemen hold, and the battery fires on the middle of their block.</summary>
        internal void BatteryOrders(float t)
        {
            if (TOnce("hold", t, -1.5f))
                TOrder(Command.Simple(0, CommandType.HoldPosition, _tB.ToArray(), 0));
            if (TOnce("fire", t, -1.5f))
                TOrder(Command.AttackUnit(1, _tA.ToArray(), _tB[_tB.Count / 2]));
        }

        /// <summary>The first player's capital with a weakened tower on the side
        ///     facing the enemy, and the attackers' block drawn up beyond it:
        ///     bombards, or cavalry against a battered capital.</summary>
        internal AIMatch SiegeOfTheCapital(bool cavalry = false)
        {
            var m = ScenarioMatch(TrailerSeed, gunpowder: true);
            var sim = m.Sim;
            var capital = sim.Buildings[sim.Player(0).Capital];
            // Centre of the capital footprint in tiles; dir points from there toward the enemy
            // start tile.
            int cx = capital.X + capital.Size / 2, cy = capital.Y + capital.Size / 2;
            int enemy = sim.Map.StartTiles[1];
            var dir = new Vector2(enemy % sim.Map.Width - cx, enemy / sim.Map.Width - cy).normalized;
            // The tower is sought about 7 tiles out toward the enemy and within 6 rings of that
            // point.
            var tower = PlaceNear(sim, 0, "tower",
                sim.Map.Index(cx + Mathf.RoundToInt(dir.x * 7f), cy + Mathf.RoundToInt(dir.y * 7f)), 6);
            _tTower = tower.Id;
            // A fifth of full hit points, never below 1.
            sim.SetBuildingHitPoints(tower, Fix64.FromInt(Mathf.Max(1, tower.Def.Hp / 5)));
            if (cavalry)
                sim.SetBuildingHitPoints(capital, Fix64.FromInt(Mathf.Max(1, capital.Def.Hp / 10)));
            float fx = cx + dir.x * 20f, fz = cy + dir.y * 20f;
            // Same doubling of tile coordinates that Block applies to unit positions.
            _tFrom = new Vector3(fx * 2f, 0f, fz * 2f);
            // An enemy lying to +x makes the attackers face −x, back toward the capital.
            int face = dir.x > 0f ? -1 : 1;
            if (cavalry)
            {
                _tA = Block(sim, 1, "cuirassier", 10, fx, fz, perRank: 5, faceX: face, spacing: 1.6f);
                // Block's further ranks already step back from the facing direction, and the
                // hussars start 3.5 further behind the cuirassiers.
                _tA.AddRange(Block(sim, 1, "hussar", 10, fx - face * 3.5f, fz, perRank: 5, faceX: face, spacing: 1.6f));
                return m;
            }
            _tA = Block(sim, 1, "bombard", 4, fx, fz, perRank: 4, faceX: face, spacing: 2.6f);
            return m;
        }

        /// <summary>Damages a player's buildings near the capital, walls and gates
        ///     apart, each to a varied share of its hit points.</summary>
        internal void Burn(GameSimulation sim, byte player, int radius)
        {
            var capital = sim.Buildings[sim.Player(player).Capital];
            for (int i = 0; i < sim.Buildings.Count; i++)
            {
                var b = sim.Buildings[i];
                if (!b.Alive || b.Owner != player || b.Def.IsWall || b.Def.IsGate) continue;
                // The radius test uses corner distance in tiles, squared to avoid a root.
                int dx = b.X - capital.X, dy = b.Y - capital.Y;
                if (dx * dx + dy * dy > radius * radius) continue;
                // * and % bind left to right, so this is 12 + (Id × 37 mod 29), a share of 12 to
                // 40 percent. Id 5 gives 185 mod 29 = 11, so 23%.
                int percent = 12 + b.Id * 37 % 29;
                sim.SetBuildingHitPoints(b, Fix64.FromInt(Mathf.Max(1, b.Def.Hp * percent / 100)));
            }
        }

        /// <summary>Clears the forest nodes that lie on ground the cut will look
        ///     at: near the camera's path, its legs, and the line to the look-at.</summary>
        internal void ClearView(float radius, Vector3 look, params Vector3[] path)
        {
            var res = _sim.Resources;
            for (int i = 0; i < res.Count; i++)
            {
                // Only live tree nodes are candidates; other resource kinds stay standing.
                if (res.IsDepleted(i) || res.Kind(i) != ResourceKind.Tree) continue;
                // Tested in the ground plane, using the node centre's X and Z.
                var p = res.Center(i);
                var at = new Vector2(p.X.ToFloat(), p.Z.ToFloat());
                bool near = false;
                for (int s = 0; s < path.Length && !near; s++)
                {
                    var a = new Vector2(path[s].x, path[s].z);
                    // every leg of the camera's path and its look-at
                    if (s + 1 < path.Length && SegmentDistance(at,
                            a, new Vector2(path[s + 1].x, path[s + 1].z)) < radius) near = true;
                    // The sight line from each path point to the look-at clears a narrower band,
                    // 0.6 of the radius.
                    if (SegmentDistance(at, a, new Vector2(look.x, look.z)) < radius * 0.6f)
                        near = true;
                    if (Vector2.Distance(at, a) < radius) near = true;
                }
                // Any one of the three tests clearing the node is enough.
                if (near) _sim.ClearResourceNode(i);
            }
        }

        private static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            // The projection is clamped to the segment, so ends count as points. A
            // near-zero-length segment measures to a. For example, p (5,3) against (0,0)–(10,0)
            // gives t 0.5 and distance 3.
            float t = ab.sqrMagnitude <= 1e-6f ? 0f
                : Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector2.Distance(p, a + ab * t);
        }

        /// <summary>The trailer's field, chosen dry and flat and cleared of
        ///     buildings and resource nodes; falls back to the nearest open block.</summary>
        internal void Field(GameSimulation sim)
        {
            var map = sim.Map;
            int s0 = map.StartTiles[0], s1 = map.StartTiles[1];
            // The search starts midway between the two start tiles.
            int cx = (s0 % map.Width + s1 % map.Width) / 2;
            int cy = (s0 / map.Width + s1 / map.Width) / 2;
            // Offsets move in steps of 2 up to 140, so only every other tile is a candidate
            // centre.
            for (int r = 0; r <= 140; r += 2)
            for (int dz = -r; dz <= r; dz += 2)
            for (int dx = -r; dx <= r; dx += 2)
            {
                if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) != r) continue;
                int x = cx + dx, y = cy + dz;
                // The dry and flat test covers a 60×46 window. The building test covers a smaller
                // 44×28 one, and felling a 46×30 one, all centred on the candidate.
                if (!Dry(map, x - 30, y - 23, 60, 46)) continue;
                if (!NoBuildings(sim, x - 22, y - 14, 44, 28)) continue;
                _tField = new Vector2Int(x, y);
                Fell(sim, x - 23, y - 15, 46, 30);
                return;
            }
            Debug.LogWarning("[Trailer] no dry field: taking the nearest open block");
            // The fallback checks only passability and units, not water, flatness or buildings,
            // and fells nothing.
            _tField = FindOpen(sim, map.Index(cx, cy), 44, 28, 70);
        }

        private static bool NoBuildings(GameSimulation sim, int x0, int y0, int w, int h)
        {
            for (int y = y0; y < y0 + h; y++)
                for (int x = x0; x < x0 + w; x++)
                    if (sim.Buildings.At(x, y) >= 0) return false;
            return true;
        }

        private static void Fell(GameSimulation sim, int x0, int y0, int w, int h)
        {
            float s = TerrainMeshBuilder.TileSize;
            var res = sim.Resources;
            for (int i = 0; i < res.Count; i++)
            {
                if (res.IsDepleted(i)) continue;
                var c = res.Center(i);
                // Node centres are divided by the tile size to land in tile units. Every node kind
                // whose centre lies inside is cleared, not only trees.
                float px = c.X.ToFloat() / s, pz = c.Z.ToFloat() / s;
                if (px >= x0 && pz >= y0 && px < x0 + w && pz < y0 + h)
                    sim.ClearResourceNode(i);
            }
        }

        private static bool Dry(GameMap map, int x0, int y0, int w, int h)
        {
            // A window reaching past the map edge fails outright.
            if (x0 < 0 || y0 < 0 || x0 + w > map.Width || y0 + h > map.Height) return false;
            float min = float.MaxValue, max = float.MinValue;
            for (int y = y0; y < y0 + h; y++)
                for (int x = x0; x < x0 + w; x++)
                {
                    var k = map.Terrain[map.Index(x, y)];
                    if (k == TerrainKind.Water)
                        return false;
                    // Reads each tile's top-left corner from the corner-height grid, whose rows
                    // are Width + 1 wide. Flat means a spread of at most 5 across those corners.
                    float hgt = map.CornerHeight[y * (map.Width + 1) + x].ToFloat();
                    if (hgt < min) min = hgt;
                    if (hgt > max) max = hgt;
                }
            return max - min <= 5f;
        }

        /// <summary>A wholly open water block near the middle of the table.</summary>
        internal Vector2Int FindWater(GameSimulation sim, int w, int h)
        {
            var map = sim.Map;
            int cx = map.Width / 2, cy = map.Height / 2;
            int maxR = Mathf.Max(map.Width, map.Height);
            // Rings grow from the map centre in steps of 2 until they cover the whole map. The
            // returned value is the block's centre.
            for (int r = 0; r <= maxR; r += 2)
            for (int dz = -r; dz <= r; dz += 2)
            for (int dx = -r; dx <= r; dx += 2)
            {
                if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) != r) continue;
                int x = cx + dx - w / 2, y = cy + dz - h / 2;
                if (!AllWater(map, x, y, w, h)) continue;
                return new Vector2Int(x + w / 2, y + h / 2);
            }
            Debug.LogWarning("[Trailer] no open water found");
            return new Vector2Int(cx, cy);
        }

        private static bool AllWater(GameMap map, int x0, int y0, int w, int h)
        {
            for (int y = y0; y < y0 + h; y++)
                for (int x = x0; x < x0 + w; x++)
                    if (!map.InBounds(x, y) || !map.IsNavigable(map.Index(x, y))) return false;
            return true;
        }

        /// <summary>A point on the ground relative to the field's centre, lifted by up.</summary>
        internal Vector3 P(float dx, float dz, float up = 0f)
        {
            // Offsets are measured from the middle of the field's centre tile. Height follows the
            // ground at the offset point, plus up.
            var c = TileWorld(_tField.x + 0.5f, _tField.y + 0.5f);
            float x = c.x + dx, z = c.z + dz;
            return new Vector3(x, Ground(x, z) + up, z);
        }

        /// <summary>A point at a given height relative to the field's centre.</summary>
        internal Vector3 PW(float dx, float dz, float y)
        {
            var c = TileWorld(_tField.x + 0.5f, _tField.y + 0.5f);
            // Unlike P, the height is absolute and ignores the ground.
            return new Vector3(c.x + dx, y, c.z + dz);
        }

        /// <summary>An authored footprint's world centre, for the director's eye.</summary>
        internal Vector3 SpotWorld(Vector2Int sw, int size) => _buildings.CentreOf(sw.x, sw.y, size);

        /// <summary>Orders a block to a point, attacking on the way if asked.</summary>
        internal void MoveTo(byte p, List<int> units, Vector3 to, bool attack)
            => TOrder(Command.Move(p, units.ToArray(), new FixVec2(Fx(to.x), Fx(to.z)), attack));

        private void AttackMove(byte p, List<int> units, Vector3 to)
            => TOrder(Command.Move(p, units.ToArray(), new FixVec2(Fx(to.x), Fx(to.z)), true));

        /// <summary>A block standing on the field, in ranks facing along x.</summary>
        private List<int> Block(GameSimulation sim, byte p, string kind, int count,
                                float cx, float cy, int perRank, int faceX, float spacing = 1.1f)
        {
            int ki = sim.Data.UnitKind(kind);
            var ids = new List<int>();
            for (int i = 0; i < count; i++)
            {
                // Fills ranks along z first, then steps back a column. With 8 per rank, spacing
                // 1.1 and faceX −1, unit 9 is column 1, row 1, at x = cx + 1.1 and z = cy − 2.75.
                int col = i / perRank, row = i % perRank;
                float x = cx - faceX * col * spacing;
                float z = cy + (row - (perRank - 1) * 0.5f) * spacing;
                // Field coordinates are doubled and offset by 1 before becoming sim positions.
                var pos = new FixVec2(Fx(x * 2f + 1f), Fx(z * 2f + 1f));
                int id = sim.SpawnUnitAt(p, ki, pos);
                // Each unit faces along x with faceX's sign.
                sim.Units.Facing[id] = new FixVec2(Fix64.FromInt(faceX), Fix64.Zero);
                ids.Add(id);
            }
            return ids;
        }

        /// <summary>A civilisation's capital in world space, wherever the town has
        ///     grown; the start tile before there is a building.</summary>
        private Vector3 CapitalOf(int p)
        {
            int c = _sim.Player(p).Capital;
            // A capital index out of range or a dead capital falls back to the middle of the start
            // tile.
            if (c >= 0 && c < _sim.Buildings.Count && _sim.Buildings[c].Alive)
            {
                var b = _sim.Buildings[c];
                return _buildings.CentreOf(b.X, b.Y, b.Size);
            }
            int start = _sim.Map.StartTiles[p];
            return TileWorld(start % _sim.Map.Width + 0.5f, start / _sim.Map.Width + 0.5f);
        }

        /// <summary>A glide between two camera poses, eased in and out.</summary>
        internal void Dolly(float t, float seconds, Vector3 from, Vector3 to,
                             Vector3 lookFrom, Vector3 lookTo, float fov, float shake = 0f)
        {
            // Eye and look-at share one eased progress, so they arrive together.
            float u = Ease(t / seconds);
            TCam(Vector3.Lerp(from, to, u), Vector3.Lerp(lookFrom, lookTo, u), fov, shake);
        }

        /// <summary>A finished building placed near a footprint's corner.</summary>
        internal Building PlaceAt(GameSimulation sim, byte p, string id, int x, int y)
        {
            var def = sim.Data.Building(id);
            // The search is centred on the footprint's middle with 12 rings, so a crowded spot
            // moves the building. PlaceNear throws if nothing fits.
            return PlaceNear(sim, p, id, sim.Map.Index(x + def.Size / 2, y + def.Size / 2), 12);
        }

        /// <summary>A wall along one column from y0 to y1, with gate pieces on the
        ///     three tiles at its middle; occupied tiles are skipped.</summary>
        internal void WallLine(GameSimulation sim, byte p, string wall, string gate,
                                int x, int y0, int y1)
        {
            int w = sim.Data.BuildingIndex(wall), g = sim.Data.BuildingIndex(gate);
            // Integer midpoint: y0 = 10 and y1 = 20 give m = 15, with gates on 14, 15 and 16.
            int m = (y0 + y1) / 2;
            for (int y = y0; y <= y1; y++)
                if (sim.Buildings.At(x, y) < 0)
                    sim.PlaceFinishedBuilding(p, Mathf.Abs(y - m) <= 1 ? g : w, x, y);
        }

        /// <summary>A house going up beside the second player's capital in a grown
        ///     village: workers are sent to build it, and the match returns once
        ///     the house is partly raised.</summary>
        internal AIMatch HouseGoingUp()
        {
            var m = GrownMatch(TrailerSeed, 5, ai: true);
            var sim = m.Sim;
            m.Ai[1] = null;   // the second seat's AI stops; its workers finish alone
            var house = sim.Data.Building("house");
            int cap = sim.Player(1).Capital;
            var c = sim.Buildings[cap];
            Vector2Int spot = new Vector2Int(-1, -1);
            // Columns are scanned at x = c.X − r for r from 7 to 19, each over dz from −r to r,
            // and the first accepted tile wins. If none passes, spot stays at (−1, −1).
            for (int r = 7; r < 20 && spot.x < 0; r++)
                for (int dz = -r; dz <= r && spot.x < 0; dz++)
                {
                    int x = c.X - r, y = c.Y + dz;
                    if (sim.Placement.Check(1, house, x, y, true) == PlacementResult.Ok)
                        spot = new Vector2Int(x, y);
                }
            _tSpot = spot;
            var workers = new List<int>();
            // Takes up to four of the second player's active workers, lowest ids first.
            for (int i = 0; i < sim.Units.Count && workers.Count < 4; i++)
                if (sim.Units.Owner[i] == 1 && sim.Units.IsActive(i) && sim.Workers.IsWorker(i))
                    workers.Add(i);
            // Filled so the house's cost cannot block the order.
            Rich(sim);
            bool sent = false;
            // The build order is given once, the first time the second seat is asked.
            m.Script = (s, p) =>
            {
                if (p != 1 || sent) return null;
                sent = true;
                return new System.Collections.Generic.List<Command>
                {
                    Command.Build(1, workers.ToArray(), house.Index, spot.x, spot.y)
                };
            };
            // The loop stops once an unfinished building at the spot passes 30% of the house's hit
            // points. A house that completes before a check sees it there runs all 3000 turns.
            for (int t = 0; t < 3000; t++)
            {
                m.RunTurn();
                int bi = sim.Buildings.At(spot.x, spot.y);
                if (bi >= 0 && !sim.Buildings[bi].Complete
                    && sim.Buildings[bi].HitPoints.ToFloat() > house.Hp * 0.3f) break;
            }
            return m;
        }
    }
}
