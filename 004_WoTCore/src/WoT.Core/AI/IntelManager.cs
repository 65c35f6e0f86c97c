using System;
using System.Collections.Generic;
using WarOfTimes.Math;
using WarOfTimes.Sim.Commands;

namespace WarOfTimes.AI
{
    public sealed class IntelManager
    {
        readonly AIContext _ctx;
        readonly List<KnownBuilding> _buildings = new List<KnownBuilding>();
        readonly List<KnownUnit> _units = new List<KnownUnit>();

        public int[] EnemyArmyValue;                    // Army + General + Siege value per player
        public int[] EnemySoldierValue;                 // same, generals excluded
        public int[] EnemyKindValue;                    // per unit kind, ditto
        public int[] KilledValue;                       // unit value each enemy has lost (seen, then gone)
        public int   KilledTotal { get; private set; }
        struct Kill { public int Id; public int Generation; public int Owner; public int Value; public int Turn; }
        readonly List<Kill> _kills = new List<Kill>();
        public int   UnitMemorySeconds = 120;           // unseen this long = forgotten

        // Scout route: a fixed grid over the whole map.
        readonly List<int>  _scoutPoints = new List<int>();
        /// <summary>
        /// Parallel to _scoutPoints; the same index refers to the same grid point.
        /// </summary>
        readonly List<bool> _scoutGaveUp = new List<bool>();
        int  _scoutTarget = -1;
        int  _scoutTargetSince;
        int  _scoutGen, _revisit;

        // Filled by UpdateThreat().
        public int     ThreatValue { get; private set; }
        public FixVec2 ThreatCentre { get; private set; }
        public int     ThreatSinceTurn { get; private set; } = -1;
        public int     BeingCaptured { get; private set; } = -1;

        public IReadOnlyList<KnownBuilding> Buildings => _buildings;
        public IReadOnlyList<KnownUnit>     Units     => _units;

        public IntelManager(AIContext ctx)
        {
            _ctx = ctx;
            EnemyArmyValue = new int[ctx.View.Players];
            EnemyKindValue = new int[ctx.Data.Units.Count];
            KilledValue    = new int[ctx.View.Players];
            EnemySoldierValue = new int[ctx.View.Players];

            const int step = 24;
            // Grid points start half a step in. A width of 100 gives x = 12, 36, 60, 84. A map no
            // wider or taller than 12 gets no points.
            for (int y = step / 2; y < ctx.View.MapHeight; y += step)
                for (int x = step / 2; x < ctx.View.MapWidth; x += step)
                {
                    _scoutPoints.Add(ctx.View.TileIndex(x, y));
                    _scoutGaveUp.Add(false);
                }
        }

        // -------------------------------------------------------------------- update

        public void Update()
        {
            var v = _ctx.View;
            int turn = v.Turn;

            // Remember what can be seen; forget what is there no longer.
            foreach (var b in v.SeenBuildings)
            {
                _ctx.Work++;
                var k = new KnownBuilding
                {
                    Id = b.Id, DefIndex = b.Def.Index, Owner = b.Owner, X = b.X, Y = b.Y, Size = b.Def.Size,
                    Center = b.Center, IsCapital = b.IsCapital, CapitalOf = b.CapitalOf, Capturable = b.Capturable,
                    HasAttack = b.Def.Attack != null && b.Complete, HpFraction = b.HpFraction, LastSeenTurn = turn,
                };
                int i = IndexOfBuilding(b.Id);
                if (i >= 0) _buildings[i] = k; else InsertBuilding(k);
            }
            // Not seen this turn though its centre is in sight, or its owner is out: it is gone.
            for (int i = _buildings.Count - 1; i >= 0; i--)
            {
                _ctx.Work++;
                var k = _buildings[i];
                if (k.LastSeenTurn == turn) continue;
                // Checks the building's centre tile; the building is dropped only if that tile is
                // visible and it was not seen.
                if (v.IsVisible(v.TileIndex(k.X + k.Size / 2, k.Y + k.Size / 2)) || v.IsDefeated(k.Owner))
                    _buildings.RemoveAt(i);
            }

            // Units: refresh what is seen, drop the long unseen.
            foreach (var u in v.Enemies)
            {
                _ctx.Work++;
                var k = new KnownUnit
                {
                    Id = u.Id, Generation = u.Generation, Owner = u.Owner, Kind = u.Kind, Position = u.Position,
                    HpFraction = u.HpFraction, LastSeenTurn = turn, DeepInSight = DeepInSight(u.Position),
                };
                int i = IndexOfUnit(u.Id);
                // Revived runs only for units not already in memory, so a unit that stays
                // remembered never takes back a kill.
                if (i >= 0) _units[i] = k; else { InsertUnit(k); Revived(u); }
            }
            // The oldest turn still remembered. At 10 turns per second, 120 seconds reaches 1200
            // turns back.
            int oldest = turn - UnitMemorySeconds * v.TurnsPerSecond;
            for (int i = _units.Count - 1; i >= 0; i--)
            {
                _ctx.Work++;
                var k = _units[i];
                if (k.LastSeenTurn == turn) continue;
                if (k.LastSeenTurn < oldest || v.IsDefeated(k.Owner)) { _units.RemoveAt(i); continue; }

                // Unseen. Last seen deep inside sight just now and gone from it: it is dead.
                // Only fighting units are counted as a kill.
                if (k.OutOfSight) continue;
                // Units seen this turn were skipped above, so this means seen last turn and gone
                // now. A unit gets only this one unseen turn to count as a kill. After that it is
                // flagged OutOfSight and the check at the top skips it.
                if (k.DeepInSight && k.LastSeenTurn >= turn - 1)
                {
                    if (_ctx.RoleOf(k.Kind) is UnitRole.Army or UnitRole.General or UnitRole.Siege)
                    {
                        int kv = _ctx.ValueOf(k.Kind);
                        KilledValue[k.Owner] += kv; KilledTotal += kv;
                        _kills.Add(new Kill { Id = k.Id, Generation = k.Generation, Owner = k.Owner, Value = kv, Turn = turn });
                    }
                    _units.RemoveAt(i);
                }
                else
                {
                    // Unseen, but not where sight reaches — assume it is alive and where it was last.
                    k.OutOfSight = true;
                    _units[i] = k;
                }
            }

            // Totals are rebuilt from memory each update, so units flagged OutOfSight still count
            // until forgotten.
            Array.Clear(EnemyArmyValue, 0, EnemyArmyValue.Length);
            Array.Clear(EnemyKindValue, 0, EnemyKindValue.Length);
            Array.Clear(EnemySoldierValue, 0, EnemySoldierValue.Length);
            foreach (var u in _units)
            {
                UnitRole role = _ctx.RoleOf(u.Kind);
                if (role is not (UnitRole.Army or UnitRole.General or UnitRole.Siege)) continue;
                int val = _ctx.ValueOf(u.Kind);
                EnemyArmyValue[u.Owner] += val; EnemyKindValue[u.Kind] += val;
                if (role != UnitRole.General) EnemySoldierValue[u.Owner] += val;
            }

            UpdateThreat();
        }

        /// <summary>
        /// Kills older than the memory window are pruned here. A unit that reappears after that
        /// keeps its kill counted.
        /// </summary>
        void Revived(UnitInfo u)
        {
            // A unit counted as killed shows up again: take the kill back. Only the same generation counts.
            int oldest = _ctx.View.Turn - UnitMemorySeconds * _ctx.View.TurnsPerSecond;
            for (int i = _kills.Count - 1; i >= 0; i--)
            {
                _ctx.Work++;
                var k = _kills[i];
                if (k.Turn < oldest) _kills.RemoveAt(i);
                else if (k.Id == u.Id && k.Generation == u.Generation)
                {
                    KilledValue[k.Owner] -= k.Value; KilledTotal -= k.Value;
                    _kills.RemoveAt(i);
                }
            }
        }

        /// True if the tile under the point and the tiles two out in each direction are all visible
        /// (tiles off the map do not count against it).
        bool DeepInSight(FixVec2 p)
        {
            var v = _ctx.View;
            int t = v.TileOf(p), tx = t % v.MapWidth, ty = t / v.MapWidth;
            for (int i = 0; i < 5; i++)
            {
                // Checks five tiles: i=0 the centre, 1 and 2 at x+2 and x-2, 3 and 4 at y+2 and
                // y-2. Diagonals are not checked.
                int dx = i == 1 ? 2 : i == 2 ? -2 : 0, dy = i == 3 ? 2 : i == 4 ? -2 : 0;
                if (v.InBounds(tx + dx, ty + dy) && !v.IsVisible(v.TileIndex(tx + dx, ty + dy))) return false;
            }
            return true;
        }

        // Only what is near OUR OWN bases counts as threat.
        void UpdateThreat()
        {
            var v = _ctx.View;
            int value = 0;
            Fix64 sumX = Fix64.Zero, sumZ = Fix64.Zero; int n = 0;
            foreach (var u in v.Enemies)
            {
                UnitRole role = _ctx.RoleOf(u.Kind);
                if (role != UnitRole.Worker && role != UnitRole.None && role != UnitRole.Navy && NearOwnBase(u.Position))
                {
                    // Scouts count a flat 20 whatever their unit value.
                    value += role == UnitRole.Scout ? 20 : _ctx.ValueOf(u.Kind);
                    sumX += u.Position.X; sumZ += u.Position.Z; n++;
                }
            }
            // One of our buildings being captured counts as an attack too.
            BeingCaptured = -1;
            foreach (var b in v.OwnBuildings)
                if (b.CapturingPlayer >= 0 && b.CapturingPlayer != _ctx.Player) { BeingCaptured = b.Id; break; }

            ThreatValue  = value;
            // With no enemy near, ThreatCentre keeps its previous value.
            if (n > 0) ThreatCentre = new FixVec2(sumX / n, sumZ / n);
            // ThreatSinceTurn marks the first turn of an unbroken threat and resets as soon as the
            // value is zero. BeingCaptured does not add to ThreatValue.
            if (value > 0) { if (ThreatSinceTurn < 0) ThreatSinceTurn = v.Turn; }
            else ThreatSinceTurn = -1;
        }

        /// In our own territory, or within 20 of one of our buildings.
        public bool NearOwnBase(FixVec2 p)
        {
            var v = _ctx.View;
            if (v.IsOwnTerritory(v.TileOf(p))) return true;
            foreach (var b in v.OwnBuildings)
            {
                _ctx.Work++;
                if (AIContext.Within(b.Center, p, 20)) return true;
            }
            return false;
        }

        /// <summary>
        /// Only true once the threat has lasted ReactionTurns turns without a break.
        /// </summary>
        public bool ThreatActive => ThreatValue > 0 && _ctx.View.Turn - ThreatSinceTurn >= _ctx.Profile.ReactionTurns;

        // -------------------------------------------------------------------- lookup

        int IndexOfBuilding(int id)
        {
            for (int i = 0; i < _buildings.Count; i++)
                if (_buildings[i].Id == id) return i;
            return -1;
        }

        /// <summary>
        /// Keeps _buildings in ascending Id order. IndexOfBuilding scans linearly, so it does not
        /// depend on this order.
        /// </summary>
        void InsertBuilding(KnownBuilding k)
        {
            int i = 0;
            while (i < _buildings.Count && _buildings[i].Id < k.Id) i++;
            _buildings.Insert(i, k);
        }

        /// <summary>
        /// Binary search needs _units sorted by Id. InsertUnit keeps that order, RemoveAt preserves
        /// it, and in-place replacement keeps the same Id.
        /// </summary>
        int IndexOfUnit(int id)
        {
            int lo = 0, hi = _units.Count - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                if (_units[mid].Id == id) return mid;
                if (_units[mid].Id < id) lo = mid + 1; else hi = mid - 1;
            }
            return -1;
        }

        void InsertUnit(KnownUnit k)
        {
            int lo = 0, hi = _units.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                if (_units[mid].Id < k.Id) lo = mid + 1; else hi = mid;
            }
            _units.Insert(lo, k);
        }

        // -------------------------------------------------------------------- enemy base

        public bool TryGetKnownBuilding(int id, out KnownBuilding k)
        {
            int i = IndexOfBuilding(id);
            // Gives default when the id is not known.
            k = i < 0 ? default : _buildings[i];
            return i >= 0;
        }

        /// Nearest known building of a live enemy (any enemy if `enemy` is negative): capitals first, then
        /// capturable ones, then unarmed, then armed. A raid puts unarmed buildings that are not walls first.
        /// -1 if nothing known fits.
        public int PickTarget(int enemy, FixVec2 from, bool raid = false)
        {
            int best = -1, bestKey = int.MaxValue;
            foreach (var b in _buildings)
            {
                if (enemy >= 0 && b.Owner != enemy) continue;
                if (_ctx.View.IsDefeated(b.Owner)) continue;
                int kind = b.CapitalOf == b.Owner ? 0 : _ctx.Data.Buildings[b.DefIndex].Capturable ? 1 : b.HasAttack ? 3 : 2;
                // In a raid, unarmed non-wall buildings drop to 0 and every other kind moves down
                // one: capitals 1, capturable 2, unarmed walls 3, armed 4.
                if (raid) kind = kind == 2 && !_ctx.Data.Buildings[b.DefIndex].IsWall ? 0 : kind + 1;
                int metres = (FixVec2.DistanceSquared(b.Center, from) / 64).FloorToInt();
                // The kind band dominates the distance: kind 1 at 50 gives 1_000_050 and beats
                // kind 2 at 3, which gives 2_000_003. The clamp keeps a far building from spilling
                // into the next band.
                int key = kind * 1_000_000 + System.Math.Min(metres, 999_999);
                if (key < bestKey) { bestKey = key; best = b.Id; }
            }
            return best;
        }

        public bool KnowsBaseOf(int enemy)
        {
            foreach (var b in _buildings) if (b.Owner == enemy) return true;
            return false;
        }

        public int EnemyValueNear(FixVec2 p, int metres)
        {
            int v = 0;
            foreach (var u in _units)
            {
                _ctx.Work++;
                UnitRole role = _ctx.RoleOf(u.Kind);
                if ((role == UnitRole.Army || role == UnitRole.General) && AIContext.Within(u.Position, p, metres))
                    v += (u.HpFraction * _ctx.ValueOf(u.Kind)).RoundToInt();
            }
            foreach (var b in _buildings)
                if (b.HasAttack && AIContext.Within(b.Center, p, metres)) v += 300;
            return v;
        }

        // -------------------------------------------------------------------- exploration

        /// Next grid point nobody has explored and nobody has given up on, seen from `from`.
        public bool NextExplorePoint(FixVec2 from, out FixVec2 point)
        {
            var v = _ctx.View;
            // Keys can be negative, so the search starts from the lowest long.
            int best = -1; long bestKey = long.MinValue;
            for (int i = 0; i < _scoutPoints.Count; i++)
            {
                _ctx.Work++;
                int tile = _scoutPoints[i];
                if (v.IsExplored(tile) || _scoutGaveUp[i]) continue;
                var c = v.TileCenter(tile);
                // Furthest from home first, then nearest the scout: plain nearest-the-scout circles
                // the start and never goes far.
                long homeKey = _ctx.HasHome ? FixVec2.DistanceSquared(c, _ctx.Home).Raw >> 20 : 0;
                // The scout distance weighs twice the home distance. With a home key of 10000 and
                // a scout key of 3000, the key is 10000 - 6000 = 4000. The shift drops low raw
                // bits before weighting.
                long key = homeKey - 2 * (FixVec2.DistanceSquared(c, from).Raw >> 20);
                if (key > bestKey) { bestKey = key; best = tile; }
            }
            if (best < 0)
            {
                // Nothing left to explore: revisit grid points in turn.
                if (_scoutPoints.Count == 0) { point = from; return false; }
                // Steps seven points at a time rather than to the neighbour.
                _revisit = (_revisit + 7) % _scoutPoints.Count;   // keep sight of the map for the long game
                best = _scoutPoints[_revisit];
            }
            point = v.TileCenter(best);
            return true;
        }

        /// Keeps one scout exploring.
        int  _scoutUnit = -1;

        public void StepScout()
        {
            var v = _ctx.View;
            // Tracked by id and generation, so a reused id is not taken for the old scout.
            if (!v.TryGetOwn(_scoutUnit, _scoutGen, out var unit))
            {
                _scoutUnit = -1;
                foreach (var c in v.Own)
                    if (c.Kind == _ctx.ScoutKind && c.GarrisonedIn < 0) { _scoutUnit = c.Id; _scoutGen = c.Generation; unit = c; break; }
                if (_scoutUnit < 0) return;
                // A new scout starts without a target.
                _scoutTarget = -1;
            }
            if (!_ctx.CanAct) return;

            // Below half health and away from home: go home.
            if (unit.HpFraction < Fix64.Parse("0.5") && _ctx.HasHome && !AIContext.Within(unit.Position, _ctx.Home, 30))
            {
                // -2 marks "sent home", so the move is issued once rather than every step.
                if (_scoutTarget != -2)
                {
                    _ctx.Issue(Command.Move(_ctx.Player, new[] { unit.Id }, _ctx.Home, false));
                    _scoutTarget = -2;
                }
                return;
            }

            // Sent home: wait until it has mostly healed.
            if (_scoutTarget == -2 && unit.HpFraction < Fix64.Parse("0.9")) return;
            bool arrived = _scoutTarget >= 0 && (AIContext.Within(unit.Position, v.TileCenter(_scoutTarget), 12) || v.IsExplored(_scoutTarget));
            bool failed = _scoutTarget >= 0 && v.Turn - _scoutTargetSince > 90 * v.TurnsPerSecond;
            if (_scoutTarget >= 0 && !arrived && !failed && unit.Moving) return;   // still on the way
            // Even an arrived or stalled scout holds its target at least ten seconds.
            if (_scoutTarget >= 0 && v.Turn - _scoutTargetSince < 10 * v.TurnsPerSecond) return;   // hold each target at least ten seconds
            // Every target left, reached or not, is marked so it is not picked again while
            // unexplored points remain.
            if (_scoutTarget >= 0) GiveUp(_scoutTarget);

            if (!NextExplorePoint(unit.Position, out var p)) return;
            // The target is stored as a tile so that GiveUp can find it in _scoutPoints.
            _scoutTarget = v.TileOf(p);
            _scoutTargetSince = v.Turn;
            _ctx.Issue(Command.Move(_ctx.Player, new[] { unit.Id }, p, false));
        }

        /// A grid point once targeted is not picked again while unexplored ones remain.
        void GiveUp(int tile)
        {
            int i = _scoutPoints.IndexOf(tile);
            if (i >= 0) _scoutGaveUp[i] = true;
        }

        public int ScoutUnit => _scoutUnit;
        public int ScoutTargetTile => _scoutTarget;

    }
}
