using WarOfTimes.Math;
using WarOfTimes.Sim.Buildings;
using WarOfTimes.Sim.Map;

namespace WarOfTimes.Sim.Combat
{
    /// <summary>
    /// Building capture (§7.6.3). Every turn look for buildings whose hit
    /// points have fallen to the capture threshold: enemy units able to capture within
    /// range count for their player, and once one player has led the count for
    /// <see cref="CombatDef.CaptureTime"/> the building changes hands.
    /// No enemy nearby (or a defender present) lets the progress decay.
    /// </summary>
    public sealed class CaptureSystem
    {
        /// <summary>§7.6.3 keep protection: a building with a military unit in its garrison,
        /// or one of its owner's military units within DefenderRadius, cannot be
        /// captured, whatever its hit points say.</summary>
        bool Defended(Building b)
        {
            var units = _sim.Units;
            // Any military unit in the garrison defends the building, without searching the area.
            foreach (int id in b.GarrisonList) if (_sim.UnitDefOf(id).IsMilitary) return true;
            Fix64 radius = _rules.DefenderRadius;
            // The query is widened by the footprint so owner units beside any edge of a large
            // building are found; the exact radius check follows.
            _sim.Combat.Grid.UnitsNear(b.Center, radius + GameMap.TileSize * b.Size, _near);
            foreach (int id in _near)
                if (units.Owner[id] == b.Owner && _sim.UnitDefOf(id).IsMilitary
                    && b.DistanceTo(units.Position[id]) <= radius) return true;
            return false;
        }

        readonly GameSimulation _sim;
        readonly Data.CombatDef _rules;
        readonly int[] _count;
        readonly System.Collections.Generic.List<int> _near = new System.Collections.Generic.List<int>();

        internal CaptureSystem(GameSimulation sim)
        {
            _sim = sim;
            _rules = sim.Data.Combat;
            // One counter per player, indexed by the unit's owner byte.
            _count = new int[sim.Players];
        }

        /// <summary>The threshold for capture: hit points below this fraction of maximum (§7.6.3).</summary>
        public bool IsCapturable(Building b) =>
            b.Alive && b.Complete && b.Def.Capturable && b.HitPoints < _rules.CaptureHpFraction * b.Def.Hp;

        /// <summary>Once per combat turn.</summary>
        internal void Step()
        {
            var buildings = _sim.Buildings;
            Fix64 dt = _sim.Dt;
            Fix64 time = _rules.CaptureTime;
            var units = _sim.Units;
            for (int bid = 0; bid < buildings.Count; bid++)
            {
                var b = buildings[bid];
                // Dead or non-capturable buildings are skipped entirely; their capture fields are
                // left as they are.
                if (!b.Alive || !b.Def.Capturable) continue;
                // count enemy units able to capture within the capture radius (§7.6.3)
                int leader = -1;
                if (IsCapturable(b) && !Defended(b))
                {
                    // Counts belong to one building, so they are reset before each.
                    System.Array.Clear(_count, 0, _count.Length);
                    Fix64 radius = _rules.CaptureRadius;
                    // footprint margin: a large wall must admit raiders at any of its tiles
                    _sim.Combat.Grid.UnitsNear(b.Center, radius + GameMap.TileSize * b.Size, _near);
                    foreach (int uid in _near)
                    {
                        byte owner = units.Owner[uid];
                        // Units of defeated players never count toward a capture.
                        if (owner == b.Owner || _sim.Player(owner).Defeated) continue;
                        if (!_sim.UnitDefOf(uid).CanCapture) continue;
                        // Subtracting the unit's radius counts a unit whose edge, not its center,
                        // reaches the radius.
                        if (b.DistanceTo(units.Position[uid]) - units.RadiusOf(units.Kind[uid]) <= radius) _count[owner]++;
                    }
                    // the single enemy with the most units present leads (§7.6.3);
                    // ties keep the capture already under way
                    int best = 0;
                    // On a tie the lowest player index leads unless the current capturer is among
                    // the tied: counts {0: 2, 3: 2} with CapturingPlayer 3 give leader 3.
                    for (int p = 0; p < _count.Length; p++)
                    {
                        if (_count[p] == 0) continue;
                        if (_count[p] > best || (_count[p] == best && p == b.CapturingPlayer))
                        {
                            best = _count[p];
                            leader = p;
                        }
                    }
                }
                // A different leader only takes over once the previous capturer's progress has
                // decayed to zero; until then that progress decays in the branch below.
                if (leader >= 0 && (b.CapturingPlayer < 0 || b.CapturingPlayer == leader || b.CaptureSeconds.Raw == 0))
                {
                    b.CapturingPlayer = leader;
                    b.CaptureSeconds += dt;
                    if (b.CaptureSeconds >= time)
                    {
                        _sim.TransferBuilding(b, (byte)leader, true);
                        // Skips the progress update for the building that just changed hands.
                        continue;
                    }
                }
                // no enemy nearby, defenders there, or another player's capture under way: decay (§7.6.3)
                else if (b.CaptureSeconds.Raw > 0)
                {
                    b.CaptureSeconds = Fix64.Max(Fix64.Zero, b.CaptureSeconds - dt);
                    // Clearing the capturer at zero lets any player start afresh.
                    if (b.CaptureSeconds.Raw == 0) b.CapturingPlayer = -1;
                }
                else b.CapturingPlayer = -1;
                // Capped at one: CaptureSeconds 5 with CaptureTime 10 gives 0.5.
                b.CaptureProgress = Fix64.Min(Fix64.One, b.CaptureSeconds / time);
            }
        }
    }
}
