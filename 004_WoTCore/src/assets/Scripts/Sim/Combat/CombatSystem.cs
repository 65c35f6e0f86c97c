/*
 * Runs each simulation tick of fighting for units and buildings, and keeps the per-unit combat
 * state as parallel arrays indexed by unit slot. Step rebuilds the spatial grid and general auras
 * first. It then walks every active armed unit through target upkeep, staggered acquisition, and
 * then either engaging or winding down. After that, buildings fire, projectiles advance and land,
 * and garrisons heal. Deaths are applied only at the end, so a unit or building at zero hit points
 * stays in place for the rest of the step. Stored ids carry generations so that a reused slot is
 * never mistaken for the old occupant. Save, Load and ComputeHash cover this state for snapshots
 * and desync checks.
 */
using System;
using System.Collections.Generic;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim.Buildings;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Map;
using WarOfTimes.Sim.Pathing;
using WarOfTimes.Sim.Vision;

namespace WarOfTimes.Sim.Combat
{
    /// <summary>Attacking and the damage model.
    ///
    /// A unit with a target drives his own fight: he turns, walks into reach, waits for its
    /// reload, attacks. Ranged attacks fly as data and land where they were aimed, and the
    /// shot is dealt when it arrives, not when it leaves.
    ///
    /// Projectiles are data, not events, so a snapshot can carry them. Every struck unit is
    /// checked for "already dead" at the moment the shot lands, because he may have died
    /// between the shot leaving and arriving.</summary>
    public sealed class CombatSystem
    {
        private readonly GameSimulation _sim;
        private readonly UnitWorld _units;
        private readonly CombatDef _rules;
        public readonly CombatGrid Grid;

        /// <summary>
        /// Fixed-point hit points per unit slot. A raw value of zero or less marks the unit as
        /// dead, but KillUnit is only called from ApplyDeaths at the end of Step.
        /// </summary>
        private readonly Fix64[] _hp;
        /// <summary>
        /// Running total of effective damage this unit has dealt. Credit compares it with the
        /// veterancy thresholds to raise the rank.
        /// </summary>
        private readonly Fix64[] _dealt;
        /// <summary>
        /// Ticks left before the next attack. Step decrements it before Engage, so a cooldown of N
        /// set by Attack lets the unit strike again exactly N ticks later.
        /// </summary>
        private readonly int[] _cooldown;
        /// <summary>
        /// Veterancy rank, where 0 means none. Rank r reads its bonuses from Veterancy[r - 1].
        /// </summary>
        private readonly byte[] _rank;
        /// <summary>
        /// Current target kind. The id is a unit slot or a building index depending on the kind,
        /// and the generation is captured only for unit targets.
        /// </summary>
        private readonly TargetKind[] _tKind;
        private readonly int[] _tId;
        private readonly int[] _tGen;
        /// <summary>
        /// True for a player's attack order and false for an auto-acquired target. Explicit targets
        /// skip the leash checks, may stay out of sight for up to three seconds, and get twice the
        /// give-up time.
        /// </summary>
        private readonly bool[] _explicit;
        /// <summary>
        /// Set when an auto target interrupts an attack-move. AfterFight then re-issues the move to
        /// _resume, using _resumeAttack as its attack-move flag.
        /// </summary>
        private readonly bool[] _hasResume;
        private readonly bool[] _resumeAttack;
        /// <summary>
        /// Whether the unit stood inside its own general's aura this tick. UpdateAuras rebuilds it
        /// from scratch at the start of every Step.
        /// </summary>
        private readonly bool[] _aura;
        /// <summary>
        /// True from the first target of a fight until AfterFight runs. While it is true, later
        /// targets do not move the anchor or overwrite the resume point.
        /// </summary>
        private readonly bool[] _engaged;
        /// <summary>
        /// Position where the current engagement began, or where an explicit order was given.
        /// Defensive units are leashed to it and walk back to it afterwards.
        /// </summary>
        private readonly FixVec2[] _anchor;
        private readonly FixVec2[] _resume;
        /// <summary>
        /// Destination and tick of the last re-issued chase or back-off move. They are used to
        /// throttle path requests to one every ChaseReorder ticks.
        /// </summary>
        private readonly FixVec2[] _chasePoint;
        private readonly int[] _chaseTick;
        /// <summary>
        /// Ticks since the target was set or last struck. TargetStillGood increments it and Attack
        /// resets it, so the unit gives up on a target it cannot hit within the give-up time.
        /// </summary>
        private readonly int[] _engageTicks;
        /// <summary>
        /// Tick of the unit's last attack, or -1 if it has not attacked since spawning.
        /// </summary>
        private readonly int[] _lastAttack;
        /// <summary>
        /// Player index of the last attacker to damage this unit, or -1 if none has.
        /// </summary>
        private readonly int[] _lastHitBy;
        /// <summary>Consecutive ticks an explicit order has had the target out of sight.</summary>
        private readonly int[] _unseen;
        /// <summary>Tick a battle cry is next allowed.</summary>
        private readonly int[] _cryReady;

        /// <summary>
        /// In-flight shots, kept in launch order. _nextProjectile only ever increases and gives
        /// each shot its id.
        /// </summary>
        private readonly List<Projectile> _projectiles = new List<Projectile>();
        private int _nextProjectile;

        /// <summary>
        /// Scratch lists refilled by each grid query. Their contents are only meaningful until the
        /// next query that writes into the same list.
        /// </summary>
        private readonly List<int> _near = new List<int>();
        private readonly List<int> _nearB = new List<int>();
        /// <summary>
        /// Buildings whose hit points reached zero during this step. ApplyDeaths destroys them and
        /// then empties the list.
        /// </summary>
        private readonly List<Building> _destroyed = new List<Building>();
        private readonly List<int> _splash = new List<int>();

        /// <summary>How often, in ticks, an auto-acquired unit out of reach looks for a nearer target.</summary>
        private const int RetargetInterval = 10;

        /// <summary>How often a chasing unit re-issues his path to a target that has moved.</summary>
        private const int ChaseReorder = 10;
        /// <summary>
        /// A unit target at most this far away, edge to edge, with a clear straight line, is
        /// steered at directly instead of being pathed to.
        /// </summary>
        private static readonly Fix64 DirectChase = Fix64.FromInt(30);
        /// <summary>
        /// Seconds an auto target may go without an attack before it is dropped. Explicit targets
        /// get double this.
        /// </summary>
        private static readonly Fix64 GiveUpSeconds = Fix64.FromInt(15);
        /// <summary>
        /// A building target at most this close is steered at its centre directly.
        /// </summary>
        private static readonly Fix64 LeanIn = Fix64.FromInt(2);
        /// <summary>
        /// A ranged unit attacking across the land/water boundary may only pick targets within its
        /// attack range plus this margin, capped by its acquire radius.
        /// </summary>
        private static readonly Fix64 CrossDomainMargin = Fix64.FromInt(4);
        /// <summary>How much grid search work the acquire passes may spend each tick.</summary>
        public long AcquireBudget = 400000;

        /// <summary>
        /// Every per-unit array is sized to the unit capacity and indexed by unit slot. The combat
        /// grid covers the whole map.
        /// </summary>
        internal CombatSystem(GameSimulation sim, int capacity)
        {
            _sim = sim;
            _units = sim.Units;
            _rules = sim.Data.Combat;
            Grid = new CombatGrid(sim.Map.Width, sim.Map.Height);
            _hp = new Fix64[capacity];
            _dealt = new Fix64[capacity];
            _cooldown = new int[capacity];
            _rank = new byte[capacity];
            _tKind = new TargetKind[capacity];
            _tId = new int[capacity];
            _tGen = new int[capacity];
            _explicit = new bool[capacity];
            _hasResume = new bool[capacity];
            _resumeAttack = new bool[capacity];
            _aura = new bool[capacity];
            _engaged = new bool[capacity];
            _anchor = new FixVec2[capacity];
            _resume = new FixVec2[capacity];
            _chasePoint = new FixVec2[capacity];
            _chaseTick = new int[capacity];
            _engageTicks = new int[capacity];
            _lastAttack = new int[capacity];
            _lastHitBy = new int[capacity];
            _unseen = new int[capacity];
            _cryReady = new int[capacity];
        }

        public Fix64 Hp(int unit)
        {
            return _hp[unit];
        }

        public int MaxHp(int unit)
        {
            return _sim.UnitDefOf(unit).Hp;
        }

        /// <summary>
        /// For example, 30 hit points on a unit with a maximum of 120 gives 0.25. Values outside 0
        /// to 1, such as those set through SetHp, are clamped.
        /// </summary>
        public Fix64 HpFraction(int unit)
        {
            return Fix64.Clamp(_hp[unit] / MaxHp(unit), Fix64.Zero, Fix64.One);
        }

        public int Rank(int unit)
        {
            return _rank[unit];
        }

        public Fix64 DamageDealt(int unit)
        {
            return _dealt[unit];
        }

        public bool InAura(int unit)
        {
            return _aura[unit];
        }

        public TargetKind TargetKindOf(int unit)
        {
            return _tKind[unit];
        }

        /// <summary>
        /// Returns -1 when there is no target. Otherwise TargetKindOf says whether the id is a unit
        /// slot or a building index.
        /// </summary>
        public int TargetOf(int unit)
        {
            return _tKind[unit] != TargetKind.None ? _tId[unit] : -1;
        }

        public int BattleCryReadyTick(int unit)
        {
            return _cryReady[unit];
        }

        public int LastAttackTick(int unit)
        {
            return _lastAttack[unit];
        }

        public IReadOnlyList<Projectile> Projectiles
        {
            get { return _projectiles; }
        }

        /// <summary>
        /// Bonuses add together rather than multiply. With an aura of 0.1, a rank-2 veterancy
        /// attack of 0.2 and no research, the factor is 1.3.
        /// </summary>
        public Fix64 AttackFactor(int unit)
        {
            return Fix64.One
                + (_aura[unit] ? _rules.General.AuraAttack : Fix64.Zero)
                + (_rank[unit] > 0 ? _rules.Veterancy[_rank[unit] - 1].Attack : Fix64.Zero)
                + _sim.Research.AttackBonus(_units.Owner[unit], _units.Kind[unit]);
        }

        /// <summary>
        /// DamageAgainst divides incoming damage by this factor, so a factor of 1.25 reduces a hit
        /// to 80%.
        /// </summary>
        public Fix64 ArmourFactor(int unit)
        {
            return Fix64.One
                + (_aura[unit] ? _rules.General.AuraArmour : Fix64.Zero)
                + (_rank[unit] > 0 ? _rules.Veterancy[_rank[unit] - 1].Armour : Fix64.Zero)
                + _sim.Research.ArmourBonus(_units.Owner[unit], _units.Kind[unit]);
        }

        /// <summary>
        /// Resets every combat field for a freshly spawned unit in this slot, starting it at its
        /// definition's full hit points and with no target or engagement.
        /// </summary>
        internal void OnSpawn(int u)
        {
            _hp[u] = Fix64.FromInt(_sim.UnitDefOf(u).Hp);
            _dealt[u] = Fix64.Zero;
            _cooldown[u] = 0;
            _rank[u] = 0;
            _aura[u] = false;
            _lastAttack[u] = -1;
            _lastHitBy[u] = -1;
            _cryReady[u] = 0;
            ClearTarget(u);
            _hasResume[u] = false;
            _engaged[u] = false;
        }

        internal int LastHitBy(int u)
        {
            return _lastHitBy[u];
        }

        /// <summary>
        /// Keeps the same fraction of health when the maximum changes. For example, 50 of 100
        /// becomes 75 of 150. The result is capped at the new maximum and floored at Epsilon, so a
        /// living unit is never rounded down to death. A unit already at zero is left alone.
        /// </summary>
        internal void Rescale(int u, int oldMax, int newMax)
        {
            if (oldMax != newMax && _hp[u].Raw > 0)
                _hp[u] = Fix64.Max(Fix64.Min(_hp[u] * newMax / oldMax, Fix64.FromInt(newMax)), Fix64.Epsilon);
        }

        /// <summary>
        /// Unlike ClearTarget, this also ends the engagement and drops any resume move, so
        /// AfterFight will not walk the unit back or resume an attack-move.
        /// </summary>
        internal void ClearOrders(int u)
        {
            ClearTarget(u);
            _hasResume[u] = false;
            _engaged[u] = false;
        }

        /// <summary>
        /// Leaves _engaged set, so if no new target is found the next Step runs AfterFight for the
        /// unit.
        /// </summary>
        private void ClearTarget(int u)
        {
            _tKind[u] = TargetKind.None;
            _tId[u] = -1;
            _explicit[u] = false;
            _engageTicks[u] = 0;
            _unseen[u] = 0;
        }

        /// <summary>
        /// Validates a player's attack order and returns false when it is rejected. A unit target
        /// is rejected if the attacker only hits buildings, if the id is out of range, inactive or
        /// owned by the same player, or if a melee attacker would have to cross between land and
        /// water. A building target is rejected if it is dead or owned by the same player. On
        /// success the anchor moves to the current position and any pending attack-move resume is
        /// discarded.
        /// </summary>
        internal bool OrderAttack(int u, TargetKind kind, int id)
        {
            AttackDef atk = _sim.UnitDefOf(u).Attack;
            if (atk == null || !_units.IsActive(u))
                return false;
            byte owner = _units.Owner[u];
            if (kind == TargetKind.Unit)
            {
                if (atk.BuildingsOnly || id < 0 || id >= _units.Count || !_units.IsActive(id)
                    || _units.Owner[id] == owner || !CanReach(u, atk, id))
                    return false;
                SetTarget(u, kind, id, true);
            }
            else
            {
                if (id < 0 || id >= _sim.Buildings.Count)
                    return false;
                Building building = _sim.Buildings[id];
                if (!building.Alive || building.Owner == owner)
                    return false;
                SetTarget(u, kind, id, true);
            }
            _hasResume[u] = false;
            _anchor[u] = _units.Position[u];
            return true;
        }

        /// <summary>
        /// Ranged attacks can hit any domain. Melee only works when both units are naval or both
        /// are not.
        /// </summary>
        private bool CanReach(int u, AttackDef atk, int target)
        {
            return atk.IsRanged || _units.IsNaval(u) == _units.IsNaval(target);
        }

        /// <summary>
        /// The first target of an engagement records the anchor. If that first target was
        /// auto-acquired while the unit was on an attack-move, the move's destination is also saved
        /// for AfterFight. Every call restarts the give-up and unseen counters. Setting _chaseTick
        /// far in the past makes the next chase or back-off re-path immediately, and halving
        /// int.MinValue keeps the tick subtraction from overflowing.
        /// </summary>
        private void SetTarget(int u, TargetKind kind, int id, bool isExplicit)
        {
            if (!_engaged[u])
            {
                _engaged[u] = true;
                _anchor[u] = _units.Position[u];
                if (!isExplicit && _units.AttackMove[u] && _units.IsMoving(u))
                {
                    _hasResume[u] = true;
                    _resume[u] = _units.OrderTarget[u];
                    _resumeAttack[u] = true;
                }
            }
            _tKind[u] = kind;
            _tId[u] = id;
            _tGen[u] = kind == TargetKind.Unit ? _units.Generation[id] : 0;
            _explicit[u] = isExplicit;
            _engageTicks[u] = 0;
            _unseen[u] = 0;
            _chaseTick[u] = int.MinValue / 2;
        }

        /// <summary>
        /// Order matters. The grids are rebuilt before any query so they see current positions.
        /// Auras are computed before any attack factor is read. Projectiles launched this tick step
        /// once in the same tick. Deaths come last, so every shot in a step sees its targets still
        /// present.
        /// </summary>
        internal void Step()
        {
            Grid.Build(_units);
            Grid.BuildBuildings(_sim.Buildings);
            UpdateAuras();
            long budget = AcquireBudget;
            int tick = _units.Tick;
            for (int u = 0; u < _units.Count; u++)
            {
                if (!_units.IsActive(u))
                    continue;
                AttackDef atk = _sim.UnitDefOf(u).Attack;
                if (atk == null)
                    continue;
                // The cooldown runs down even while the unit has no target, so a unit can strike
                // immediately after acquiring.
                if (_cooldown[u] > 0)
                    _cooldown[u]--;
                if (_tKind[u] != TargetKind.None && !TargetStillGood(u))
                    DropTarget(u);
                if (_tKind[u] == TargetKind.None)
                {
                    // Idle units are spread across ticks: each one tries once every four ticks.
                    // For example, unit 5 tries at tick 7 because 12 & 3 is 0. The check also
                    // stops once the search budget is spent.
                    if (((u + tick) & 3) == 0 && Grid.Work < budget && CanAutoAcquire(u))
                        Acquire(u, atk);
                }
                else if (!_explicit[u] && (u + tick) % RetargetInterval == 0 && Grid.Work < budget && !InRange(u, atk))
                {
                    Acquire(u, atk);
                }
                // AfterFight runs only once per engagement, because it clears _engaged.
                if (_tKind[u] != TargetKind.None)
                    Engage(u, atk);
                else if (_engaged[u])
                    AfterFight(u);
            }
            ShootFromBuildings();
            StepProjectiles();
            HealGarrisons();
            ApplyDeaths();
        }

        /// <summary>
        /// Only a player's own units near that player's general get the aura, and the general
        /// himself is excluded. The grid query is approximate, so each result is checked again
        /// against the exact squared radius.
        /// </summary>
        private void UpdateAuras()
        {
            Array.Clear(_aura, 0, _units.Count);
            GeneralDef general = _rules.General;
            Fix64 radiusSquared = general.AuraRadius * general.AuraRadius;
            for (int player = 0; player < _sim.Players; player++)
            {
                int leader = _sim.Generals.UnitOf(player);
                if (leader < 0 || !_units.IsActive(leader))
                    continue;
                FixVec2 centre = _units.Position[leader];
                Grid.UnitsNear(centre, general.AuraRadius, _near);
                foreach (int j in _near)
                {
                    if (j != leader && _units.Owner[j] == player
                        && FixVec2.DistanceSquared(_units.Position[j], centre) <= radiusSquared)
                        _aura[j] = true;
                }
            }
        }

        /// <summary>
        /// The Holding flag overrides the stored stance with HoldGround.
        /// </summary>
        private Stance EffectiveStance(int u)
        {
            return _units.Holding[u] ? Stance.HoldGround : (Stance)_units.StanceOf[u];
        }

        /// <summary>
        /// Workers, passive units, units on a plain move, and units heading into a garrison never
        /// pick targets on their own.
        /// </summary>
        private bool CanAutoAcquire(int u)
        {
            if (_sim.UnitDefOf(u).IsWorker || EffectiveStance(u) == Stance.Passive)
                return false;
            if (_units.IsMoving(u) && !_units.AttackMove[u])
                return false;
            return !_sim.Garrisons.IsHeadingIn(u);
        }

        /// <summary>
        /// Defensive units look a fixed distance beyond their attack range, and hold-ground units
        /// look only within it. Otherwise the unit uses the larger of its range and its sight
        /// converted to world units. For example, range 6 and sight 8 with a tile size of 1 gives
        /// 8.
        /// </summary>
        private Fix64 AcquireRadius(int u, AttackDef atk)
        {
            Stance stance = EffectiveStance(u);
            if (stance == Stance.Defensive)
                return atk.Range + _rules.DefensiveRadius;
            if (stance == Stance.HoldGround)
                return atk.Range;
            return Fix64.Max(atk.Range, GameMap.TileSize * _sim.UnitDefOf(u).Sight);
        }

        /// <summary>
        /// With fog turned off, every point counts as visible.
        /// </summary>
        private bool Visible(byte player, FixVec2 p)
        {
            return _sim.Vision.Mode == FogMode.None || _sim.Vision.IsVisible(player, _units.Grid.CellIndexOf(p));
        }

        /// <summary>
        /// Visibility is tested at the footprint cell whose coordinates are the building's origin
        /// plus half its size, using integer division.
        /// </summary>
        private bool BuildingVisible(byte player, Building b)
        {
            return _sim.Vision.Mode == FogMode.None
                || _sim.Vision.IsVisible(player, _sim.Map.Index(b.X + b.Size / 2, b.Y + b.Size / 2));
        }

        /// <summary>
        /// Picks the nearest valid enemy unit. Only if none is found, and the unit has no target at
        /// all, does it fall back to the nearest enemy building. Units are measured centre to
        /// centre against a reach that includes both radii. The grid query is padded by the unit's
        /// own radius plus 2 so that candidates with large bodies are still returned.
        /// </summary>
        private void Acquire(int u, AttackDef atk)
        {
            byte owner = _units.Owner[u];
            FixVec2 pos = _units.Position[u];
            Fix64 ownRadius = _units.RadiusOf(_units.Kind[u]);
            Fix64 radius = AcquireRadius(u, atk);
            int best = -1;
            Fix64 bestDistSq = Fix64.MaxValue;
            bool naval = _units.IsNaval(u);
            Fix64 crossReach = Fix64.Min(radius, atk.Range + CrossDomainMargin);

            if (!atk.BuildingsOnly)
            {
                Grid.UnitsNear(pos, radius + ownRadius + Fix64.Two, _near);
                foreach (int j in _near)
                {
                    if (_units.Owner[j] == owner || _hp[j].Raw <= 0)
                        continue;
                    bool crossDomain = _units.IsNaval(j) != naval;
                    if (crossDomain && !atk.IsRanged)
                        continue;
                    Fix64 otherRadius = _units.RadiusOf(_units.Kind[j]);
                    Fix64 reach = (crossDomain ? crossReach : radius) + ownRadius + otherRadius;
                    Fix64 distSq = FixVec2.DistanceSquared(_units.Position[j], pos);
                    // Cheap distance tests run before the visibility and pathing checks. Ties go
                    // to the lower slot index whatever order the grid returns, which keeps the
                    // choice deterministic.
                    if (distSq > reach * reach || distSq > bestDistSq || (distSq == bestDistSq && j > best))
                        continue;
                    if (atk.HasMinRange && TooNear(distSq, atk.MinRange + ownRadius + otherRadius))
                        continue;
                    if (!Visible(owner, _units.Position[j]))
                        continue;
                    // Land units skip enemies that are beyond attack range and that pathing
                    // already knows it cannot reach, such as enemies behind walls.
                    if (!naval && !crossDomain && OutOfReachBehindWalls(u, atk, j))
                        continue;
                    best = j;
                    bestDistSq = distSq;
                }
                if (best >= 0)
                {
                    // Re-finding the current target does not call SetTarget again, so its give-up
                    // counter keeps running.
                    if (_tKind[u] != TargetKind.Unit || _tId[u] != best)
                        SetTarget(u, TargetKind.Unit, best, false);
                    return;
                }
            }

            // A unit re-scanning while it already has a target keeps that target if no enemy unit
            // qualified. It never switches to a building this way.
            if (_tKind[u] != TargetKind.None)
                return;
            // Only aggressive units and buildings-only attackers go looking for buildings.
            if (EffectiveStance(u) != Stance.Aggressive && !atk.BuildingsOnly)
                return;

            Grid.BuildingsNear(pos, radius + ownRadius, _nearB);
            Fix64 bestGap = Fix64.MaxValue;
            foreach (int id in _nearB)
            {
                Building building = _sim.Buildings[id];
                if (!building.Alive || building.Owner == owner || building.Def.IsWall || building.Def.IsGate)
                    continue;
                // DamageBuilding never takes a complete capturable building below 1 hit point, so
                // attacking one already at 1 cannot destroy it. Only buildings-only attackers
                // still choose such a building.
                if (building.Def.Capturable && building.Complete && building.HitPoints <= Fix64.One && !atk.BuildingsOnly)
                    continue;
                Fix64 gap = building.DistanceTo(pos) - ownRadius;
                // Naval units use the shorter cross-domain reach against buildings. A building
                // must be strictly nearer than the current best to replace it.
                if (gap > (naval ? crossReach : radius) || gap >= bestGap || !BuildingVisible(owner, building))
                    continue;
                if (atk.HasMinRange && gap < atk.MinRange)
                    continue;
                best = id;
                bestGap = gap;
            }
            if (best >= 0)
                SetTarget(u, TargetKind.Building, best, false);
        }

        /// <summary>
        /// Besides checking the target, this advances the give-up counter as a side effect, so it
        /// must be called exactly once per tick per targeted unit. A unit target fails if its slot
        /// was reused or deactivated, if it changed owner to the attacker's player, or if its hit
        /// points reached zero. A building fails if it is dead or now owned by the attacker's
        /// player.
        /// </summary>
        private bool TargetStillGood(int u)
        {
            byte owner = _units.Owner[u];
            int target = _tId[u];
            if (_tKind[u] == TargetKind.Unit)
            {
                if (!_units.Alive[target] || _units.Generation[target] != _tGen[u] || !_units.IsActive(target)
                    || _units.Owner[target] == owner || _hp[target].Raw <= 0)
                    return false;
                if (!Visible(owner, _units.Position[target]))
                {
                    // Auto targets are dropped as soon as they leave sight. Explicit ones survive
                    // three seconds of consecutive unseen ticks: at 20 ticks per second, the 61st
                    // unseen tick drops them.
                    if (!_explicit[u] || ++_unseen[u] > _sim.Settings.TicksPerSecond * 3)
                        return false;
                }
                else
                {
                    _unseen[u] = 0;
                }
                if (!_explicit[u])
                {
                    AttackDef atk = _sim.UnitDefOf(u).Attack;
                    // An auto target is dropped once it moves beyond the acquire radius plus 8
                    // plus its own radius.
                    Fix64 leash = AcquireRadius(u, atk) + Fix64.FromInt(8) + _units.RadiusOf(_units.Kind[target]);
                    if (FixVec2.DistanceSquared(_units.Position[target], _units.Position[u]) > leash * leash)
                        return false;
                }
            }
            else
            {
                Building building = _sim.Buildings[target];
                if (!building.Alive || building.Owner == owner)
                    return false;
            }
            // Defensive units drop an auto target once they have been pulled farther than
            // DefensiveLeash from their anchor.
            if (!_explicit[u] && EffectiveStance(u) == Stance.Defensive)
            {
                Fix64 leash = _rules.DefensiveLeash;
                if (FixVec2.DistanceSquared(_units.Position[u], _anchor[u]) > leash * leash)
                    return false;
            }
            Fix64 giveUp = _explicit[u] ? GiveUpSeconds * 2 : GiveUpSeconds;
            // At 20 ticks per second, an auto target survives 300 ticks without an attack and an
            // explicit target survives 600. The counter is incremented first, so the 301st or
            // 601st tick fails.
            return ++_engageTicks[u] <= (giveUp * _sim.Settings.TicksPerSecond).FloorToInt();
        }

        private void DropTarget(int u)
        {
            ClearTarget(u);
        }

        /// <summary>
        /// Winds down a finished fight in priority order: resume the interrupted attack-move,
        /// otherwise walk a defensive unit back if it is more than 2 units from its anchor,
        /// otherwise stop any plain move left over from chasing.
        /// </summary>
        private void AfterFight(int u)
        {
            _engaged[u] = false;
            if (_hasResume[u])
            {
                _hasResume[u] = false;
                _units.MoveTo(u, _resume[u], FlowFieldCapFor(u, _resume[u]), _resumeAttack[u]);
                return;
            }
            if (EffectiveStance(u) == Stance.Defensive
                && FixVec2.DistanceSquared(_units.Position[u], _anchor[u]) > Fix64.FromInt(4))
            {
                _units.MoveTo(u, _anchor[u], FlowFieldCapFor(u, _anchor[u]));
                return;
            }
            if (_units.IsMoving(u) && !_units.AttackMove[u])
                _units.Halt(u);
        }

        /// <summary>
        /// Converts the reload time to ticks, rounded and at least 1. For example, 1.5 seconds at
        /// 20 ticks per second gives 30.
        /// </summary>
        private int CooldownTicks(AttackDef atk)
        {
            return System.Math.Max(1, (atk.Cooldown * _sim.Settings.TicksPerSecond).RoundToInt());
        }

        private int FlowFieldCapFor(int u, FixVec2 to)
        {
            return _units.CapFor(_units.Position[u], to);
        }

        /// <summary>
        /// Edge-to-edge distance to the target, which is negative when bodies overlap. It also
        /// returns the point to aim or face at: the unit's position or the building's centre.
        /// </summary>
        private Fix64 Gap(int u, out FixVec2 targetPoint)
        {
            FixVec2 pos = _units.Position[u];
            Fix64 ownRadius = _units.RadiusOf(_units.Kind[u]);
            if (_tKind[u] == TargetKind.Unit)
            {
                int target = _tId[u];
                targetPoint = _units.Position[target];
                return (targetPoint - pos).Length - ownRadius - _units.RadiusOf(_units.Kind[target]);
            }
            Building building = _sim.Buildings[_tId[u]];
            targetPoint = building.Center;
            return building.DistanceTo(pos) - ownRadius;
        }

        private bool InRange(int u, AttackDef atk)
        {
            FixVec2 targetPoint;
            return Gap(u, out targetPoint) <= atk.Range;
        }

        private static bool TooNear(Fix64 distanceSquared, Fix64 minReach)
        {
            return distanceSquared < minReach * minReach;
        }

        /// <summary>
        /// Handles three cases: the target is too close for a minimum-range weapon, the target is
        /// within range, or the target is out of reach. An auto target inside the minimum range is
        /// simply dropped. For an explicit target the unit backs away along the line from the
        /// target. For example, with a minimum range of 3 and a gap of 1 it moves 4 units away, and
        /// the destination is clamped inside the world.
        /// </summary>
        private void Engage(int u, AttackDef atk)
        {
            FixVec2 targetPoint;
            Fix64 gap = Gap(u, out targetPoint);
            if (atk.HasMinRange && gap < atk.MinRange)
            {
                if (!_explicit[u])
                {
                    DropTarget(u);
                    return;
                }
                // A back-off move is re-issued at most every ChaseReorder ticks while the unit is
                // still moving.
                if (_units.Tick - _chaseTick[u] < ChaseReorder && _units.IsMoving(u))
                    return;
                FixVec2 pos = _units.Position[u];
                FixVec2 away = (pos - targetPoint).Normalized;
                // If the unit sits exactly on the target point, it backs away opposite to its
                // facing, or along +X if it has no facing.
                if (away.IsZero)
                    away = _units.Facing[u].IsZero ? new FixVec2(Fix64.One, Fix64.Zero) : -_units.Facing[u];
                FixVec2 to = pos + away * (atk.MinRange - gap + Fix64.Two);
                to = new FixVec2(
                    Fix64.Clamp(to.X, Fix64.Zero, _units.Grid.WorldWidth - Fix64.Epsilon),
                    Fix64.Clamp(to.Z, Fix64.Zero, _units.Grid.WorldHeight - Fix64.Epsilon));
                _chaseTick[u] = _units.Tick;
                _units.MoveTo(u, to, FlowFieldCapFor(u, to));
                return;
            }
            // Within range the unit stops and turns, but it only strikes when the cooldown has
            // reached zero. Between strikes it simply stands and faces the target.
            if (gap <= atk.Range)
            {
                if (_units.IsMoving(u))
                    _units.Halt(u);
                FixVec2 facing = (targetPoint - _units.Position[u]).Normalized;
                if (!facing.IsZero)
                    _units.Facing[u] = facing;
                if (_cooldown[u] == 0)
                    Attack(u, atk, targetPoint);
                return;
            }
            // Hold-ground units never chase an auto target, but they do chase an explicit one.
            if (EffectiveStance(u) == Stance.HoldGround && !_explicit[u])
            {
                DropTarget(u);
                return;
            }
            Chase(u, targetPoint, gap);
        }

        private int Ticks(Fix64 seconds)
        {
            return System.Math.Max(1, (seconds * _sim.Settings.TicksPerSecond).RoundToInt());
        }

        /// <summary>
        /// Returns false for out-of-range or inactive slots and for units whose definition has no
        /// battle cry. Otherwise it compares the current tick with the stored ready tick.
        /// </summary>
        public bool BattleCryReady(int unit)
        {
            if (unit < 0 || unit >= _units.Count || !_units.IsActive(unit))
                return false;
            return _sim.UnitDefOf(unit).BattleCry != null && _units.Tick >= _cryReady[unit];
        }

        /// <summary>
        /// Prefers the unit's current unit target when that target can still be charged and is
        /// within cry range. Otherwise, if scan is set, it checks every unit slot for the nearest
        /// chargeable enemy, keeping the lower index on ties. It returns -1 with gap left at
        /// MaxValue when nothing qualifies.
        /// </summary>
        public int BattleCryTarget(int unit, out Fix64 gap, bool scan = true)
        {
            gap = Fix64.MaxValue;
            if (!BattleCryReady(unit))
                return -1;
            BattleCryDef cry = _sim.UnitDefOf(unit).BattleCry;
            AttackDef atk = _sim.UnitDefOf(unit).Attack;
            if (atk == null || atk.BuildingsOnly)
                return -1;
            byte owner = _units.Owner[unit];
            FixVec2 pos = _units.Position[unit];
            Fix64 ownRadius = _units.RadiusOf(_units.Kind[unit]);
            if (_tKind[unit] == TargetKind.Unit && CanCharge(owner, _tId[unit]) && _units.Generation[_tId[unit]] == _tGen[unit])
            {
                int target = _tId[unit];
                Fix64 targetGap = (_units.Position[target] - pos).Length - ownRadius - _units.RadiusOf(_units.Kind[target]);
                if (targetGap <= cry.Range)
                {
                    gap = targetGap;
                    return target;
                }
            }
            if (!scan)
                return -1;
            int best = -1;
            for (int j = 0; j < _units.Count; j++)
            {
                if (!CanCharge(owner, j))
                    continue;
                Fix64 candidate = (_units.Position[j] - pos).Length - ownRadius - _units.RadiusOf(_units.Kind[j]);
                if (candidate <= cry.Range && candidate < gap)
                {
                    best = j;
                    gap = candidate;
                }
            }
            return best;
        }

        /// <summary>
        /// Naval units and units the charger's owner cannot see are never charge targets.
        /// </summary>
        private bool CanCharge(byte owner, int j)
        {
            return _units.IsActive(j) && _units.Owner[j] != owner && _hp[j].Raw > 0
                && !_units.IsNaval(j) && Visible(owner, _units.Position[j]);
        }

        internal void CryNow(int u)
        {
            BattleCry(u, _sim.UnitDefOf(u).BattleCry);
        }

        /// <summary>
        /// Applies a speed boost lasting the cry's duration in ticks and sets the next ready tick.
        /// The event is added only after the state change, so the simulation does not depend on
        /// whether events are enabled.
        /// </summary>
        private void BattleCry(int u, BattleCryDef cry)
        {
            _units.Boost(u, cry.Speed, Ticks(cry.Duration));
            _cryReady[u] = _units.Tick + Ticks(cry.Cooldown);
            SimEventFeed events = _sim.Events;
            if (!events.Enabled)
                return;
            SimEvent e = events.New(SimEventType.BattleCry);
            e.Player = _units.Owner[u];
            e.Unit = u;
            e.UnitGeneration = _units.Generation[u];
            e.UnitKind = _units.Kind[u];
            int target = _tId[u];
            e.OtherPlayer = _units.Owner[target];
            e.Target = target;
            e.TargetGeneration = _units.Generation[target];
            e.Position = _units.Position[u];
            events.Add(in e);
        }

        /// <summary>
        /// Unit targets are steered at directly when close with a clear line. Otherwise they are
        /// pathed to, and the path is refreshed only when it is at least ChaseReorder ticks old,
        /// when the target has moved 4 or more units from the last path point, or when the unit has
        /// stopped. Land units that pathing already knows cannot reach the target switch to
        /// BreakIn.
        /// </summary>
        private void Chase(int u, FixVec2 tp, Fix64 gap)
        {
            FixVec2 pos = _units.Position[u];
            byte owner = _units.Owner[u];
            int tick = _units.Tick;
            if (_tKind[u] == TargetKind.Unit)
            {
                if (gap <= DirectChase && LineClear(_units.GridOf(u), pos, tp, owner))
                {
                    _units.SteerDirect(u, tp);
                    return;
                }
                if (tick - _chaseTick[u] < ChaseReorder
                    && FixVec2.DistanceSquared(_chasePoint[u], tp) < Fix64.FromInt(16)
                    && _units.IsMoving(u))
                    return;
                if (!_units.IsNaval(u) && _units.KnownUnreachable(u, tp, FlowFieldCapFor(u, tp)))
                {
                    BreakIn(u, tp, gap);
                    return;
                }
                _chaseTick[u] = tick;
                _chasePoint[u] = tp;
                _units.MoveTo(u, tp, FlowFieldCapFor(u, tp));
                return;
            }

            // Building targets re-path at most every 50 ticks while the unit is moving. Naval
            // attackers need a water spot within their range in tiles, for example range 7 with
            // tile size 2 gives 3 tiles. Land attackers need an open cell beside the footprint.
            // With no spot the target is dropped, and with an unreachable spot the unit tries to
            // break in.
            Building building = _sim.Buildings[_tId[u]];
            if (gap <= LeanIn)
            {
                _units.SteerDirect(u, building.Center);
                return;
            }
            if (_units.IsMoving(u) && tick - _chaseTick[u] < 50)
                return;
            FixVec2 spot;
            if (_units.IsNaval(u))
            {
                int reachTiles = System.Math.Max(1, (_sim.UnitDefOf(u).Attack.Range / GameMap.TileSize).FloorToInt());
                if (!_sim.ShipSpotNear(building, owner, pos, reachTiles, out spot))
                {
                    DropTarget(u);
                    return;
                }
            }
            else
            {
                if (!_sim.OpenCellBeside(building.X, building.Y, building.Size, owner, pos, out spot))
                {
                    DropTarget(u);
                    return;
                }
                if (_units.KnownUnreachable(u, spot, FlowFieldCapFor(u, spot)))
                {
                    BreakIn(u, tp, gap);
                    return;
                }
            }
            _chaseTick[u] = tick;
            _units.MoveTo(u, spot, FlowFieldCapFor(u, spot));
        }

        /// <summary>
        /// When the target cannot be reached, looks for the nearest visible enemy wall or gate
        /// within the chase gap plus radius plus 4 that has an open cell the unit can path to, and
        /// retargets onto it, keeping the explicit flag. A wall or gate that is itself unreachable
        /// is dropped instead. With no such barrier, a stopped unit moves toward the target using
        /// int.MaxValue as the cap instead of CapFor.
        /// </summary>
        private void BreakIn(int u, FixVec2 tp, Fix64 gap)
        {
            if (_tKind[u] == TargetKind.Building)
            {
                BuildingDef def = _sim.Buildings[_tId[u]].Def;
                if (def.IsWall || def.IsGate)
                {
                    DropTarget(u);
                    return;
                }
            }
            byte owner = _units.Owner[u];
            FixVec2 pos = _units.Position[u];
            Grid.BuildingsNear(pos, gap + _units.RadiusOf(_units.Kind[u]) + Fix64.FromInt(4), _nearB);
            int best = -1;
            Fix64 bestDistance = Fix64.MaxValue;
            foreach (int id in _nearB)
            {
                Building building = _sim.Buildings[id];
                if (!building.Alive || building.Owner == owner)
                    continue;
                if (!building.Def.IsWall && !building.Def.IsGate)
                    continue;
                Fix64 distance = building.DistanceTo(pos);
                FixVec2 spot;
                if (distance < bestDistance && BuildingVisible(owner, building)
                    && _sim.OpenCellBeside(building.X, building.Y, building.Size, owner, pos, out spot)
                    && !_units.KnownUnreachable(u, spot, FlowFieldCapFor(u, spot)))
                {
                    best = id;
                    bestDistance = distance;
                }
            }
            if (best < 0)
            {
                if (_units.IsMoving(u))
                    return;
                _chaseTick[u] = _units.Tick;
                _chasePoint[u] = tp;
                _units.MoveTo(u, tp, int.MaxValue);
                return;
            }
            SetTarget(u, TargetKind.Building, best, _explicit[u]);
        }

        /// <summary>
        /// True only when the target is beyond attack range and pathing already knows it cannot
        /// reach it. Enemies already in reach are never excluded by walls.
        /// </summary>
        private bool OutOfReachBehindWalls(int u, AttackDef atk, int j)
        {
            FixVec2 target = _units.Position[j];
            return (target - _units.Position[u]).Length - _units.RadiusOf(_units.Kind[u]) - _units.RadiusOf(_units.Kind[j]) > atk.Range
                && _units.KnownUnreachable(u, target, FlowFieldCapFor(u, target));
        }

        /// <summary>
        /// Samples about one point per world unit from just after a to exactly b. For example, a
        /// length of 3.5 gives 4 samples at quarters of the way. It fails on the first blocked
        /// cell.
        /// </summary>
        private static bool LineClear(NavGrid grid, FixVec2 a, FixVec2 b, byte owner)
        {
            FixVec2 delta = b - a;
            int steps = delta.Length.FloorToInt() + 1;
            for (int i = 1; i <= steps; i++)
            {
                FixVec2 p = a + delta * Fix64.Ratio(i, steps);
                int cx, cy;
                grid.CellOf(p, out cx, out cy);
                if (grid.IsBlockedFor(cx, cy, owner))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Starts the cooldown, resets the give-up counter, and fixes the outgoing damage with the
        /// attacker's current AttackFactor. Melee damage is applied immediately. Ranged attacks
        /// launch a projectile: at the lead point for a unit target, or at the building centre for
        /// a building target. The target's armour is only applied when the shot lands.
        /// </summary>
        private void Attack(int u, AttackDef atk, FixVec2 tp)
        {
            _lastAttack[u] = _units.Tick;
            _cooldown[u] = CooldownTicks(atk);
            _engageTicks[u] = 0;
            Fix64 damage = atk.Damage * AttackFactor(u);
            byte owner = _units.Owner[u];
            if (!atk.IsRanged)
            {
                int target = _tId[u];
                bool isUnit = _tKind[u] == TargetKind.Unit;
                Fix64 dealt = isUnit
                    ? DamageUnit(target, damage, atk, owner, u)
                    : DamageBuilding(_sim.Buildings[target], damage, atk, owner);
                // The melee event is placed at the target unit, or at the attacker's own position
                // when it hits a building.
                Landed(owner, u, _units.Kind[u], -1, atk, target, !isUnit,
                    isUnit ? _units.Position[target] : _units.Position[u], dealt);
                return;
            }
            FixVec2 from = _units.Position[u];
            bool fromAfloat = _units.IsNaval(u);
            if (_tKind[u] == TargetKind.Unit)
            {
                int target = _tId[u];
                Launch(owner, u, -1, from, LeadPoint(from, target, atk.ProjectileSpeed), atk, damage, target, -1,
                    fromAfloat, _units.IsNaval(target));
                return;
            }
            Launch(owner, u, -1, from, tp, atk, damage, -1, _tId[u], fromAfloat, false);
        }

        /// <summary>
        /// Aims where the target will be if it keeps its velocity. For example, a distance of 20 at
        /// speed 10 gives 2 seconds, so a target moving (1, 0) is aimed 2 units ahead.
        /// </summary>
        private FixVec2 LeadPoint(FixVec2 from, int target, Fix64 speed)
        {
            FixVec2 at = _units.Position[target];
            Fix64 flight = (at - from).Length / speed;
            return at + _units.Velocity[target] * flight;
        }

        public Fix64 HighGroundFactor(FixVec2 from, FixVec2 to)
        {
            return HighGroundFactor(_sim.Map.HeightAt(from), _sim.Map.HeightAt(to));
        }

        /// <summary>
        /// A shooter at least HighGroundHeight above the aim point gets the bonus, one at least
        /// that far below gets the penalty, and anything in between gets a factor of 1.
        /// </summary>
        private Fix64 HighGroundFactor(Fix64 fromHeight, Fix64 toHeight)
        {
            Fix64 rise = fromHeight - toHeight;
            if (rise >= _rules.HighGroundHeight)
                return Fix64.One + _rules.HighGroundBonus;
            if (-rise >= _rules.HighGroundHeight)
                return Fix64.One - _rules.HighGroundPenalty;
            return Fix64.One;
        }

        /// <summary>
        /// Afloat endpoints use the water surface height instead of the ground height.
        /// </summary>
        private Fix64 HeightAt(FixVec2 p, bool afloat)
        {
            return afloat ? _sim.Map.SurfaceAt(p) : _sim.Map.HeightAt(p);
        }

        /// <summary>
        /// Clamps the aim inside the world and rounds the flight time up to whole ticks, with a
        /// minimum of 1. For example, 0.5 seconds at 20 ticks per second gives 10 ticks, and 0.5025
        /// seconds gives 11. The high-ground factor is applied here, from the launch height to the
        /// aim height, and is baked into the stored damage.
        /// </summary>
        private void Launch(byte owner, int unit, int buildingType, FixVec2 from, FixVec2 aim, AttackDef atk, Fix64 dmg,
            int targetUnit, int targetBuilding, bool fromAfloat = false, bool atAfloat = false)
        {
            aim = new FixVec2(
                Fix64.Clamp(aim.X, Fix64.Zero, _units.Grid.WorldWidth - Fix64.Epsilon),
                Fix64.Clamp(aim.Z, Fix64.Zero, _units.Grid.WorldHeight - Fix64.Epsilon));
            Fix64 startHeight = HeightAt(from, fromAfloat);
            Fix64 aimHeight = HeightAt(aim, atAfloat);
            Fix64 seconds = (aim - from).Length / atk.ProjectileSpeed;
            int ticks = System.Math.Max(1, (seconds * _sim.Settings.TicksPerSecond + Fix64.One - Fix64.Epsilon).FloorToInt());

            Projectile p = default(Projectile);
            p.Id = _nextProjectile++;
            p.Owner = owner;
            p.UnitKind = unit < 0 ? -1 : _units.Kind[unit];
            p.BuildingType = buildingType;
            p.Start = from;
            p.Aim = aim;
            p.StartHeight = startHeight;
            p.AimHeight = aimHeight;
            p.Ticks = ticks;
            p.Type = atk.Type;
            p.Damage = dmg * HighGroundFactor(startHeight, aimHeight);
            p.Attack = atk;
            p.SourceUnit = unit;
            p.SourceGen = unit >= 0 ? _units.Generation[unit] : 0;
            p.TargetUnit = targetUnit;
            p.TargetGen = targetUnit >= 0 ? _units.Generation[targetUnit] : 0;
            p.TargetBuilding = targetBuilding;
            _projectiles.Add(p);
        }

        /// <summary>
        /// Advances every shot by one tick and lands those that have used up their flight ticks,
        /// compacting the survivors in place while keeping launch order. Projectile is a value
        /// copy, so it must be written back. A shot with Ticks of 1 launched earlier in this step
        /// lands in this same step.
        /// </summary>
        private void StepProjectiles()
        {
            int kept = 0;
            for (int i = 0; i < _projectiles.Count; i++)
            {
                Projectile p = _projectiles[i];
                p.Elapsed++;
                if (p.Elapsed < p.Ticks)
                    _projectiles[kept++] = p;
                else
                    Land(p);
            }
            _projectiles.RemoveRange(kept, _projectiles.Count - kept);
        }

        /// <summary>
        /// Resolves a shot where it lands. Damage is credited to the shooter only if the shooter's
        /// slot still holds the same unit. A building shot hits only if the enemy building's
        /// footprint lies within the hit radius of the aim point. A unit shot first tries its
        /// intended target. If that target has moved out of reach, the nearest enemy near the aim
        /// point is hit instead, with ties going to the lower index.
        /// </summary>
        private void Land(Projectile p)
        {
            int source = p.SourceUnit >= 0 && _units.Alive[p.SourceUnit] && _units.Generation[p.SourceUnit] == p.SourceGen
                ? p.SourceUnit
                : -1;
            Fix64 hitRadius = _rules.ProjectileHitRadius;

            if (p.TargetBuilding >= 0)
            {
                Building building = _sim.Buildings[p.TargetBuilding];
                if (building.Alive && building.Owner != p.Owner && building.DistanceTo(p.Aim) <= hitRadius)
                    Landed(p.Owner, source, p.UnitKind, p.BuildingType, p.Attack, building.Id, true, p.Aim,
                        DamageBuilding(building, p.Damage, p.Attack, p.Owner));
                // The building stays Alive until ApplyDeaths, so splash still goes off even when
                // this hit brought it to zero.
                if (p.Attack.HasSplash && building.Alive)
                    Splash(p, source, -1, building);
                return;
            }

            int target = p.TargetUnit;
            if (target >= 0 && _units.Generation[target] == p.TargetGen && _units.IsActive(target) && _units.Owner[target] != p.Owner)
            {
                Fix64 reach = hitRadius + _units.RadiusOf(_units.Kind[target]);
                if (FixVec2.DistanceSquared(_units.Position[target], p.Aim) <= reach * reach)
                {
                    Landed(p.Owner, source, p.UnitKind, p.BuildingType, p.Attack, target, false, p.Aim,
                        DamageUnit(target, p.Damage, p.Attack, p.Owner, source));
                    if (p.Attack.HasSplash)
                        Splash(p, source, target, null);
                    return;
                }
            }

            Grid.UnitsNear(p.Aim, hitRadius + Fix64.Two, _near);
            int best = -1;
            Fix64 bestDistSq = Fix64.MaxValue;
            foreach (int j in _near)
            {
                if (_units.Owner[j] == p.Owner)
                    continue;
                Fix64 reach = hitRadius + _units.RadiusOf(_units.Kind[j]);
                Fix64 distSq = FixVec2.DistanceSquared(_units.Position[j], p.Aim);
                if (distSq > reach * reach || distSq > bestDistSq || (distSq == bestDistSq && j > best))
                    continue;
                best = j;
                bestDistSq = distSq;
            }
            if (best >= 0)
                Landed(p.Owner, source, p.UnitKind, p.BuildingType, p.Attack, best, false, p.Aim,
                    DamageUnit(best, p.Damage, p.Attack, p.Owner, source));
            // Splash also goes off on a clean miss. In that case best is -1, so no unit is
            // excluded.
            if (p.Attack.HasSplash)
                Splash(p, source, best, null);
        }

        /// <summary>
        /// Deals the splash fraction of the shot's damage to every active enemy unit within the
        /// splash radius of the aim point, skipping the direct-hit unit. Around a building the
        /// radius is measured from its footprint, so the query is widened by the building's size.
        /// Sorting makes damage, veterancy credit and events happen in ascending slot order.
        /// </summary>
        private void Splash(Projectile p, int source, int hit, Building at = null)
        {
            Fix64 radius = p.Attack.SplashRadius;
            Fix64 damage = p.Damage * p.Attack.SplashDamage;
            Fix64 extent = at != null ? GameMap.TileSize * at.Size : Fix64.Zero;
            Grid.UnitsNear(p.Aim, radius + extent + Fix64.Two, _splash);
            _splash.Sort();
            foreach (int j in _splash)
            {
                if (j == hit || _units.Owner[j] == p.Owner || !_units.IsActive(j))
                    continue;
                Fix64 reach = radius + _units.RadiusOf(_units.Kind[j]);
                bool inside = at != null
                    ? at.DistanceTo(_units.Position[j]) <= reach
                    : FixVec2.DistanceSquared(_units.Position[j], p.Aim) <= reach * reach;
                if (!inside)
                    continue;
                Landed(p.Owner, source, p.UnitKind, p.BuildingType, p.Attack, j, false, p.Aim,
                    DamageUnit(j, damage, p.Attack, p.Owner, source));
            }
        }

        /// <summary>
        /// Only reports the hit as an event and changes no state. Blast damage is reported as Blast
        /// whatever the range.
        /// </summary>
        private void Landed(byte owner, int attacker, int attackerKind, int buildingKind, AttackDef atk, int target,
            bool isBuilding, FixVec2 at, Fix64 dealt)
        {
            SimEventFeed events = _sim.Events;
            if (!events.Enabled)
                return;
            SimEvent e = events.New(SimEventType.AttackLanded);
            e.Player = owner;
            e.Unit = attacker;
            e.UnitGeneration = attacker >= 0 ? _units.Generation[attacker] : -1;
            e.UnitKind = attackerKind;
            e.BuildingKind = buildingKind;
            e.Target = target;
            e.TargetIsBuilding = isBuilding;
            e.TargetGeneration = isBuilding ? -1 : _units.Generation[target];
            e.OtherPlayer = isBuilding ? _sim.Buildings[target].Owner : _units.Owner[target];
            e.Attack = atk.Type == DamageType.Blast ? AttackKind.Blast : atk.IsRanged ? AttackKind.Ranged : AttackKind.Melee;
            e.Position = at;
            e.Damage = dealt;
            events.Add(in e);
        }

        /// <summary>
        /// Damage = raw × type-against-armour multiplier × the attack's bonus for that armour class
        /// ÷ ArmourFactor. For example, 10 × 1.5 × 1 ÷ 1.25 = 12.
        /// </summary>
        public Fix64 DamageAgainst(int target, Fix64 raw, AttackDef atk)
        {
            ArmourClass armour = _sim.UnitDefOf(target).Armour;
            return raw * _rules.Multiplier(atk.Type, armour) * atk.Bonus[(int)armour] / ArmourFactor(target);
        }

        /// <summary>
        /// Damage is capped at the remaining hit points, so credit and events count only effective
        /// damage. For example, 12 against 5 remaining hit points deals 5, and a unit already at
        /// zero takes nothing. A surviving idle target that could auto-acquire and can reach its
        /// attacker turns on that attacker as an auto target.
        /// </summary>
        internal Fix64 DamageUnit(int target, Fix64 raw, AttackDef atk, byte byPlayer, int byUnit)
        {
            if (_hp[target].Raw <= 0)
                return Fix64.Zero;
            Fix64 dealt = Fix64.Min(DamageAgainst(target, raw, atk), _hp[target]);
            _hp[target] -= dealt;
            _lastHitBy[target] = byPlayer;
            if (byUnit >= 0)
                Credit(byUnit, dealt);
            if (byUnit >= 0 && _tKind[target] == TargetKind.None && _hp[target].Raw > 0 && _units.IsActive(byUnit))
            {
                UnitDef def = _sim.UnitDefOf(target);
                if (def.Attack != null && !def.Attack.BuildingsOnly && !def.IsWorker
                    && EffectiveStance(target) != Stance.Passive && CanAutoAcquire(target)
                    && CanReach(target, def.Attack, byUnit))
                    SetTarget(target, TargetKind.Unit, byUnit, false);
            }
            return dealt;
        }

        /// <summary>
        /// One large hit can pass several thresholds, so the loop may raise the rank more than
        /// once. Thresholds are compared against the cumulative total.
        /// </summary>
        private void Credit(int unit, Fix64 dealt)
        {
            _dealt[unit] += dealt;
            IReadOnlyList<VeterancyRank> ranks = _rules.Veterancy;
            while (_rank[unit] < ranks.Count && _dealt[unit] >= ranks[_rank[unit]].Damage)
                _rank[unit]++;
        }

        /// <summary>
        /// Buildings use the Building armour class, then divide by one plus the owner's researched
        /// building armour. Damage to an unfinished building is also added to DamageTaken. A
        /// complete capturable building never drops below 1 hit point. At zero the building is
        /// queued for ApplyDeaths. A later hit in the same step returns zero early, so each
        /// building is queued once.
        /// </summary>
        internal Fix64 DamageBuilding(Building b, Fix64 raw, AttackDef atk, byte byPlayer)
        {
            if (!b.Alive || b.HitPoints.Raw <= 0)
                return Fix64.Zero;
            Fix64 dealt = raw * _rules.Multiplier(atk.Type, ArmourClass.Building) * atk.Bonus[(int)ArmourClass.Building];
            Fix64 armour = _sim.Research.BuildingArmourBonus(b.Owner);
            if (armour.Raw != 0)
                dealt /= Fix64.One + armour;
            if (!b.Complete)
                b.DamageTaken += dealt;
            b.HitPoints -= dealt;
            if (b.Def.Capturable && b.Complete && b.HitPoints < Fix64.One)
                b.HitPoints = Fix64.One;
            b.LastHitBy = byPlayer;
            b.LastHitTick = _sim.Tick;
            if (b.HitPoints.Raw <= 0)
            {
                b.HitPoints = Fix64.Zero;
                _destroyed.Add(b);
            }
            return dealt;
        }

        /// <summary>
        /// Complete armed buildings run down their cooldown and fire on the tick it reaches zero,
        /// so a cooldown of 3 fires every third tick. Each shot is aimed at the nearest visible
        /// enemy's lead point. Each garrison arrow is a separate projectile with the same aim and
        /// the building's full base damage, with no attack factor applied.
        /// </summary>
        private void ShootFromBuildings()
        {
            BuildingWorld buildings = _sim.Buildings;
            for (int i = 0; i < buildings.Count; i++)
            {
                Building building = buildings[i];
                AttackDef atk = building.Def.Attack;
                if (atk == null || !building.Alive || !building.Complete)
                    continue;
                if (building.Cooldown > 0)
                {
                    building.Cooldown--;
                    if (building.Cooldown > 0)
                        continue;
                }
                int target = NearestEnemyInRange(building, atk.Range);
                if (target < 0)
                    continue;
                FixVec2 from = building.Center;
                FixVec2 aim = LeadPoint(from, target, atk.ProjectileSpeed);
                int arrows = 1 + GarrisonArrows(building);
                bool atAfloat = _units.IsNaval(target);
                for (int k = 0; k < arrows; k++)
                    Launch(building.Owner, -1, building.Def.Index, from, aim, atk, atk.Damage, target, -1, false, atAfloat);
                building.Cooldown = CooldownTicks(atk);
            }
        }

        /// <summary>
        /// Every garrisoned non-worker adds one arrow, and workers add at most
        /// GarrisonWorkerArrowCap between them. For example, 3 soldiers and 5 workers with a cap of
        /// 2 add 5 arrows.
        /// </summary>
        private int GarrisonArrows(Building b)
        {
            int soldiers = 0;
            int workers = 0;
            foreach (int u in b.GarrisonList)
            {
                if (_sim.UnitDefOf(u).IsWorker)
                    workers++;
                else
                    soldiers++;
            }
            return soldiers + System.Math.Min(workers, _rules.GarrisonWorkerArrowCap);
        }

        /// <summary>
        /// The gap is measured from the building's footprint to the unit's edge. Ties go to the
        /// lower slot index, and visibility is checked only for units that would improve on the
        /// current best.
        /// </summary>
        private int NearestEnemyInRange(Building b, Fix64 range)
        {
            FixVec2 centre = b.Center;
            Grid.UnitsNear(centre, range + GameMap.TileSize * b.Size + Fix64.Two, _near);
            int best = -1;
            Fix64 bestGap = Fix64.MaxValue;
            foreach (int j in _near)
            {
                if (_units.Owner[j] == b.Owner || _hp[j].Raw <= 0)
                    continue;
                Fix64 gap = b.DistanceTo(_units.Position[j]) - _units.RadiusOf(_units.Kind[j]);
                if (gap > range || gap > bestGap || (gap == bestGap && j > best))
                    continue;
                if (!Visible(b.Owner, _units.Position[j]))
                    continue;
                best = j;
                bestGap = gap;
            }
            return best;
        }

        private void HealGarrisons()
        {
            // GarrisonHeal is scaled by the tick length and capped at each unit's maximum hit
            // points.
            Fix64 heal = _rules.GarrisonHeal * _sim.Dt;
            BuildingWorld buildings = _sim.Buildings;
            for (int i = 0; i < buildings.Count; i++)
            {
                Building building = buildings[i];
                if (!building.Alive)
                    continue;
                foreach (int u in building.GarrisonList)
                    _hp[u] = Fix64.Min(Fix64.FromInt(_sim.UnitDefOf(u).Hp), _hp[u] + heal);
            }
        }

        /// <summary>
        /// Units still marked Alive at zero hit points are killed. A queued building is destroyed
        /// only if it is still alive, and the queue is emptied afterwards.
        /// </summary>
        private void ApplyDeaths()
        {
            for (int u = 0; u < _units.Count; u++)
            {
                if (_units.Alive[u] && _hp[u].Raw <= 0)
                    _sim.KillUnit(u);
            }
            foreach (Building building in _destroyed)
            {
                if (building.Alive)
                    _sim.DestroyBuilding(building);
            }
            _destroyed.Clear();
        }

        /// <summary>
        /// Stores the value as given, without clamping. Zero or less causes the unit to be killed
        /// at the next ApplyDeaths.
        /// </summary>
        public void SetHp(int unit, Fix64 hp)
        {
            _hp[unit] = hp;
        }

        internal void Heal(int unit)
        {
            _hp[unit] = Fix64.FromInt(_sim.UnitDefOf(unit).Hp);
        }

        /// <summary>
        /// Hashes only living units. Rank, target kind and four flags are packed into one integer,
        /// with rank in the low byte and kind in the next. Target, anchor, resume and cry fields
        /// are hashed only when their flag or value makes them meaningful, so stale data in unused
        /// fields does not change the hash.
        /// </summary>
        public ulong ComputeHash()
        {
            StateHasher hasher = default(StateHasher);
            int count = _units.Count;
            for (int u = 0; u < count; u++)
            {
                if (!_units.Alive[u])
                    continue;
                hasher.Add(_hp[u]);
                hasher.Add(_dealt[u]);
                hasher.Add(_cooldown[u]);
                hasher.Add(_rank[u]
                    | (byte)_tKind[u] << 8
                    | (_explicit[u] ? 1 << 16 : 0)
                    | (_hasResume[u] ? 1 << 17 : 0)
                    | (_engaged[u] ? 1 << 18 : 0)
                    | (_aura[u] ? 1 << 19 : 0));
                if (_tKind[u] != TargetKind.None)
                {
                    hasher.Add(_tId[u]);
                    hasher.Add(_tGen[u]);
                    hasher.Add(_engageTicks[u]);
                }
                if (_engaged[u])
                    hasher.Add(_anchor[u]);
                if (_hasResume[u])
                    hasher.Add(_resume[u]);
                if (_cryReady[u] != 0)
                    hasher.Add(_cryReady[u]);
            }
            hasher.Add(_nextProjectile);
            hasher.Add(_projectiles.Count);
            foreach (Projectile p in _projectiles)
            {
                hasher.Add(p.Id);
                hasher.Add(p.Aim);
                hasher.Add(p.Elapsed);
                hasher.Add(p.Damage);
            }
            return hasher.Value;
        }

        /// <summary>
        /// Writes columns in exactly the order Load reads them. It refuses to save while buildings
        /// are queued for destruction, because that queue is not written. A projectile's attack
        /// definition is not stored but re-derived from its shooter's kind, so Save refuses any
        /// shot whose attack cannot be recovered that way.
        /// </summary>
        internal void Save(SnapshotWriter s)
        {
            int count = _units.Count;
            s.Int("AcquireBudget", AcquireBudget);
            s.Int("NextProjectile", _nextProjectile);
            s.Fixes("Hp", _hp, count);
            s.Fixes("Dealt", _dealt, count);
            s.Ints("Cooldown", _cooldown, count);
            s.Column("Rank", count, i => _rank[i]);
            s.Column("TargetKind", count, i => (byte)_tKind[i]);
            s.Ints("TargetId", _tId, count);
            s.Ints("TargetGen", _tGen, count);
            s.Column("Explicit", count, i => _explicit[i] ? 1 : 0);
            s.Column("HasResume", count, i => _hasResume[i] ? 1 : 0);
            s.Column("ResumeAttack", count, i => _resumeAttack[i] ? 1 : 0);
            s.Column("Aura", count, i => _aura[i] ? 1 : 0);
            s.Column("Engaged", count, i => _engaged[i] ? 1 : 0);
            s.Vecs("Anchor", _anchor, count);
            s.Vecs("Resume", _resume, count);
            s.Vecs("ChasePoint", _chasePoint, count);
            s.Ints("ChaseTick", _chaseTick, count);
            s.Ints("EngageTicks", _engageTicks, count);
            s.Ints("LastAttack", _lastAttack, count);
            s.Ints("LastHitBy", _lastHitBy, count);
            s.Ints("Unseen", _unseen, count);
            s.Ints("CryReady", _cryReady, count);
            if (_destroyed.Count != 0)
                throw new InvalidOperationException("Snapshot taken in the middle of a combat step");
            s.Int("Projectiles", _projectiles.Count);
            for (int i = 0; i < _projectiles.Count; i++)
            {
                Projectile p = _projectiles[i];
                s.Row("projectile", p.Id);
                if (!ReferenceEquals(p.Attack, AttackOf(p.UnitKind, p.BuildingType)))
                    throw new InvalidOperationException(string.Format("Projectile {0}: its attack can't be identified from the shooter's type", p.Id));
                s.Int("Id", p.Id);
                s.Int("Owner", p.Owner);
                s.Int("UnitKind", p.UnitKind);
                s.Int("BuildingType", p.BuildingType);
                s.Vec("Start", p.Start);
                s.Vec("Aim", p.Aim);
                s.Fix("StartHeight", p.StartHeight);
                s.Fix("AimHeight", p.AimHeight);
                s.Int("Ticks", p.Ticks);
                s.Int("Elapsed", p.Elapsed);
                s.Int("Type", (int)p.Type);
                s.Fix("Damage", p.Damage);
                s.Int("SourceUnit", p.SourceUnit);
                s.Int("SourceGen", p.SourceGen);
                s.Int("TargetUnit", p.TargetUnit);
                s.Int("TargetGen", p.TargetGen);
                s.Int("TargetBuilding", p.TargetBuilding);
            }
            s.EndRow();
        }

        /// <summary>
        /// The unit kind takes precedence when it is 0 or more. Otherwise the building type is
        /// used. An out-of-range index returns null.
        /// </summary>
        private AttackDef AttackOf(int unitKind, int buildingType)
        {
            GameData data = _sim.Data;
            if (unitKind >= 0)
                return unitKind < data.Units.Count ? data.Units[unitKind].Attack : null;
            if (buildingType < 0 || buildingType >= data.Buildings.Count)
                return null;
            return data.Buildings[buildingType].Attack;
        }

        internal void Load(SnapshotReader r)
        {
            int count = _units.Count;
            AcquireBudget = r.Int();
            _nextProjectile = r.Int(0, int.MaxValue);
            r.Fixes(_hp, count);
            r.Fixes(_dealt, count);
            r.Ints(_cooldown, count);
            r.Column(count, (i, v) => _rank[i] = (byte)v);
            r.Column(count, (i, v) => _tKind[i] = (TargetKind)v);
            r.Ints(_tId, count);
            r.Ints(_tGen, count);
            r.Column(count, (i, v) => _explicit[i] = v != 0);
            r.Column(count, (i, v) => _hasResume[i] = v != 0);
            r.Column(count, (i, v) => _resumeAttack[i] = v != 0);
            r.Column(count, (i, v) => _aura[i] = v != 0);
            r.Column(count, (i, v) => _engaged[i] = v != 0);
            r.Vecs(_anchor, count);
            r.Vecs(_resume, count);
            r.Vecs(_chasePoint, count);
            r.Ints(_chaseTick, count);
            r.Ints(_engageTicks, count);
            r.Ints(_lastAttack, count);
            r.Ints(_lastHitBy, count);
            r.Ints(_unseen, count);
            r.Ints(_cryReady, count);
            for (int u = 0; u < count; u++)
            {
                // A rank equal to the number of veterancy entries is allowed, because rank r reads
                // entry r - 1.
                if ((byte)_tKind[u] > (byte)TargetKind.Building || _rank[u] > _rules.Veterancy.Count)
                    throw new FormatException("Snapshot combat value out of range");
            }
            _projectiles.Clear();
            _destroyed.Clear();
            int projectiles = r.Int(0, int.MaxValue);
            for (int i = 0; i < projectiles; i++)
            {
                Projectile p = new Projectile
                {
                    Id = r.Int(0, int.MaxValue),
                    Owner = (byte)r.Int(0, _sim.Players - 1),
                    UnitKind = r.Int(-1, _sim.Data.Units.Count - 1),
                    BuildingType = r.Int(-1, _sim.Data.Buildings.Count - 1),
                    Start = r.Vec(),
                    Aim = r.Vec(),
                    StartHeight = r.Fix(),
                    AimHeight = r.Fix(),
                    Ticks = r.Int(1, int.MaxValue),
                    Elapsed = r.Int(0, int.MaxValue),
                    Type = (DamageType)r.Int(0, 255),
                    Damage = r.Fix(),
                    SourceUnit = r.Int(-1, count - 1),
                    SourceGen = r.Int(int.MinValue, int.MaxValue),
                    TargetUnit = r.Int(-1, count - 1),
                    TargetGen = r.Int(int.MinValue, int.MaxValue),
                    TargetBuilding = r.Int(-1, int.MaxValue)
                };
                // Re-derives the attack from the shooter's type, and a projectile that has none
                // makes the snapshot invalid.
                p.Attack = AttackOf(p.UnitKind, p.BuildingType) ?? throw new FormatException("Snapshot projectile has no attack");
                _projectiles.Add(p);
            }
            // Rebuilds both grids, after invalidating the building part, so that queries made
            // before the next Step see the loaded positions.
            Grid.Build(_units);
            Grid.InvalidateBuildings();
            Grid.BuildBuildings(_sim.Buildings);
        }
    }
}
