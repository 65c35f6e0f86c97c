using System;
using System.Collections.Generic;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Net;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Map;

namespace WarOfTimes.AI
{
    /// <summary>
    /// Raises squads from the home guard, marches them on a known enemy
    /// building, stages and besieges or captures it, and pulls back when the
    /// odds near the squad turn against it. Also keeps the home guard on
    /// station, sets rally points and shelters workers and the general.
    /// </summary>
    public sealed class MilitaryManager
    {
        private readonly AIContext _ctx;
        private readonly IntelManager _intel;

        // Live squads; the first is the home guard.
        private readonly List<Squad> _squads = new List<Squad>();
        /// <summary>
        /// The home guard has Id 0, sits at index 0 of _squads and is never dissolved.
        /// </summary>
        private readonly Squad _home;
        public IReadOnlyList<Squad> Squads => _squads;
        public Squad Home => _home;
        private int _nextId = 1;

        // When the threat to the workers last lifted, or -1 while it lasts.
        private int _calmSince = -1;

        // Buildings already given a rally point, so each is asked once.
        private readonly List<int> _rallied = new List<int>();

        // Buildings broken off from, and the turn each may be tried again.
        private readonly List<int> _avoid = new List<int>();
        private readonly List<int> _avoidUntil = new List<int>();

        // Scratch list of units to give the battle cry.
        private readonly List<int> _cry = new List<int>();

        // When strays were last called back to the base.
        private int _leashTurn = -1000;

        /// <summary>
        /// Counter-attacks reach 50 m from the base, while strays are called back only beyond 70 m.
        /// The gap keeps a counter-attack from being undone by the leash.
        /// </summary>
        public const int CounterMetres = 50;
        public const int LeashMetres = 70;

        // Where the home guard gathers: a little in from home toward the
        // map centre.
        public FixVec2 GuardPoint;

        // Ticks between squad decisions.
        public int UpdateInterval;

        // Counters for the behaviour evaluation.
        public int StuckEvents { get; private set; }
        public int FailedAttacks { get; private set; }
        public int Captures { get; private set; }
        public int Launches { get; private set; }
        public int Sieges { get; private set; }
        public int CaptureAttempts { get; private set; }

        public MilitaryManager(AIContext ctx, IntelManager intel)
        {
            _ctx = ctx;
            _intel = intel;
            _home = new Squad { Id = 0, Mission = SquadMission.Defend, State = SquadState.Idle };
            _squads.Add(_home);
            // Normal difficulty decides every 10 ticks and any other difficulty every 5.
            UpdateInterval = ctx.Profile.Difficulty == AIDifficulty.Normal ? 10 : 5;
        }

        private bool InAnySquad(int unit)
        {
            foreach (var s in _squads)
                if (s.Members.Contains(unit)) return true;
            return false;
        }

        /// <summary>Drop dead members and recompute every squad's position and
        /// standing.</summary>
        private void Refresh()
        {
            var view = _ctx.View;
            foreach (var s in _squads)
            {
                Fix64 cx = Fix64.Zero, cz = Fix64.Zero, ax = Fix64.Zero, az = Fix64.Zero;
                int alive = 0, fighters = 0, value = 0;
                // The walk runs backwards so RemoveAt does not shift members that have not been
                // visited yet.
                for (int i = s.Members.Count - 1; i >= 0; i--)
                {
                    _ctx.Work++;
                    if (!view.TryGetOwn(s.Members[i], s.Generations[i], out var info))
                        s.RemoveAt(i);
                    else if (info.GarrisonedIn < 0)
                    {
                        ax += info.Position.X; az += info.Position.Z; alive++;
                        if (IsFighter(info))
                        {
                            cx += info.Position.X; cz += info.Position.Z; fighters++;
                            // What is left of each fighter, not what each cost:
                            // a squad beaten down loses more of it than one
                            // that was never under fire.
                            value += (info.HpFraction * _ctx.ValueOf(info.Kind)).RoundToInt();
                        }
                    }
                }
                s.Alive = alive;
                s.Value = value;
                // With no fighters, the centroid is the centre of the other members. With no one
                // out of garrison, the last centroid stands.
                if (fighters > 0) s.Centroid = new FixVec2(cx / fighters, cz / fighters);
                else if (alive > 0) s.Centroid = new FixVec2(ax / alive, az / alive);
            }
            // Army that is not yet in a squad waits at home; so do generals.
            foreach (var u in view.Own)
            {
                var role = _ctx.RoleOf(u.Kind);
                if (role != UnitRole.Army && role != UnitRole.Siege && role != UnitRole.General) continue;
                _ctx.Work++;
                // This is a linear search over every squad for each unit. The Work counter
                // accounts for that cost.
                if (!InAnySquad(u.Id)) _home.Add(u.Id, u.Generation);
            }
            // Empty squads are dissolved, home guard excepted.
            for (int k = _squads.Count - 1; k >= 1; k--)
                if (_squads[k].Members.Count == 0) _squads.RemoveAt(k);
        }

        /// <summary>Living members of a squad as current ids, for issuing commands.</summary>
        private int[] Active(Squad s, Func<UnitInfo, bool> filter = null)
        {
            var list = new List<int>();
            var view = _ctx.View;
            for (int i = 0; i < s.Members.Count; i++)
                if (view.TryGetOwn(s.Members[i], s.Generations[i], out var info)
                    && info.GarrisonedIn < 0 && !info.HeadingIntoGarrison
                    && (filter == null || filter(info)))
                    list.Add(info.Id);
            return list.ToArray();
        }

        /// <summary>Combat role from the data, not from the kind name.</summary>
        private bool IsFighter(UnitInfo u)
        {
            var r = _ctx.RoleOf(u.Kind);
            return r == UnitRole.Army || r == UnitRole.General;
        }
        private bool IsSiege(UnitInfo u) => _ctx.RoleOf(u.Kind) == UnitRole.Siege;
        private bool IsCapturer(UnitInfo u) => _ctx.Data.Units[u.Kind].CanCapture;

        private bool Order(Command c)
        {
            // An order with no units is dropped unless it is a building command.
            if (c.Units.Length == 0 && !Command.IsBuildingCommand(c.Type)) return false;
            return _ctx.Issue(c);
        }

        /// <summary>Forces at home, and forces out of it or on an attack —
        /// measured in value, so fighters weigh in proportion to what they
        /// cost.</summary>
        public int HomeValue => _home.Value;
        public int AwayValue
        {
            get { int v = 0; foreach (var s in _squads) if (s != _home) v += s.Value; return v; }
        }
        public int AttackValue
        {
            get
            {
                int v = 0;
                foreach (var s in _squads)
                    if (s.Mission == SquadMission.Attack || s.Mission == SquadMission.Explore)
                        v += s.Value;
                return v;
            }
        }
        /// <summary>Whether any squad is out attacking or exploring.</summary>
        public bool AttackUnderway
        {
            get
            {
                foreach (var s in _squads)
                    if (s.Mission == SquadMission.Attack || s.Mission == SquadMission.Explore)
                        return true;
                return false;
            }
        }
        /// <summary>Whether any squad is on a recapture mission.</summary>
        public bool RecaptureUnderway
        {
            get
            {
                foreach (var s in _squads) if (s.Mission == SquadMission.Recapture) return true;
                return false;
            }
        }

        // ---------------------------------------------------------------
        // Launching and reinforcing

        /// <summary>Form a squad from the home guard, keeping back a guard of
        /// fighters measured by value, and send the rest.</summary>
        public Squad Launch(SquadMission mission, int target, int owner, int keepPercent, bool takeGeneral)
        {
            var view = _ctx.View;
            var s = new Squad { Id = _nextId++, Mission = mission, Target = target, TargetOwner = owner,
                StateSince = view.Turn };
            if (target >= 0 && _intel.TryGetKnownBuilding(target, out var k))
                s.TargetPoint = k.Center;
            else if (target >= 0 && view.TryGetBuilding(target, out var live))
                s.TargetPoint = live.Center;

            // What stays home: either sized to the known threat or a fixed
            // share of the home guard's value.
            int guard = keepPercent <= 0 ? 0
                      : _ctx.Profile.SizedHomeGuard
                        ? HomeNeed(target >= 0, s.TargetPoint)
                        : _home.Value * keepPercent / 100;
            int keptValue = 0;
            // Newest first, so those who have just trained stay back.
            for (int i = _home.Members.Count - 1; i >= 0; i--)
            {
                if (!view.TryGetOwn(_home.Members[i], _home.Generations[i], out var u)
                    || u.GarrisonedIn >= 0) continue;
                if (u.Kind == _ctx.General && !takeGeneral) continue;
                // The guard fills until keptValue reaches it, so it can overshoot by one unit's
                // cost. The general never counts toward the guard. keptValue uses full cost, while
                // guard may come from HP-scaled values.
                if (IsFighter(u) && u.Kind != _ctx.General && keptValue < guard)
                {
                    keptValue += _ctx.ValueOf(u.Kind);
                    continue;
                }
                s.Add(u.Id, u.Generation);
                _home.RemoveAt(i);
            }
            s.Members.Reverse();
            s.Generations.Reverse();
            // Nothing left to send returns null and adds no squad, though the id is already used.
            if (s.Members.Count == 0) return null;

            // An attack stages short of the target's territory when the profile asks for it.
            if (mission == SquadMission.Attack && _ctx.Profile.StageSeconds > 0 && target >= 0)
                SetStage(s);
            s.SetState(SquadState.Gather, view.Turn);
            s.StateSince = view.Turn;
            s.ProgressTurn = view.Turn;
            _squads.Add(s);
            int launchValue = 0;
            foreach (int id in s.Members)
                if (view.TryGetOwnUnit(id, out var u) && IsFighter(u)) launchValue += _ctx.ValueOf(u.Kind);
            // The launch value counts each fighter's full cost regardless of health, unlike Value.
            s.LaunchValue = launchValue;
            if (mission == SquadMission.Attack) Launches++;
            _ctx.Note($"squad #{s.Id} {mission} x{s.Members.Count} (value {launchValue}) -> building {target} of P{owner + 1}");
            return s;
        }

        /// <summary>Send the home guard's surplus to join the first squad on
        /// the given mission that is still advancing.</summary>
        public void Reinforce(SquadMission mission, int keepPercent = 0, int minBatch = 0)
        {
            Squad target = null;
            foreach (var s in _squads)
                if (s != _home && s.Mission == mission && s.State != SquadState.Retreat && s.State != SquadState.Hold)
                { target = s; break; }
            if (target == null) return;
            var view = _ctx.View;
            // What the home base keeps, as a share of the whole force.
            int reserve = (_home.Value + AwayValue) * keepPercent / 100;
            int kept = 0;
            // The batch is only sent when its fighters are worth at least minBatch.
            int batchValue = 0;
            var men = new List<int>();
            var gens = new List<int>();
            for (int i = 0; i < _home.Members.Count; i++)
                if (view.TryGetOwn(_home.Members[i], _home.Generations[i], out var u)
                    && u.GarrisonedIn < 0 && u.Kind != _ctx.General
                    && (IsFighter(u) || IsSiege(u)))
                {
                    // Siege engines never count toward the reserve or the batch value, but they go
                    // with the batch.
                    if (IsFighter(u) && kept < reserve) { kept += _ctx.ValueOf(u.Kind); continue; }
                    men.Add(u.Id); gens.Add(u.Generation);
                    if (IsFighter(u)) batchValue += _ctx.ValueOf(u.Kind);
                }
            if (men.Count == 0 || batchValue < minBatch) return;
            for (int i = 0; i < men.Count; i++)
            {
                // The home guard is searched by id, because the indices shift as members are
                // removed.
                int idx = _home.Members.IndexOf(men[i]);
                if (idx >= 0) _home.RemoveAt(idx);
                target.Add(men[i], gens[i]);
            }
            // To where the squad is now, not where it started.
            var where = target.State == SquadState.Regroup ? target.RegroupPoint
                      : target.Alive > 0 ? target.Centroid : target.TargetPoint;
            Order(Command.Move(_ctx.Player, men.ToArray(), where, true));
            _ctx.Note($"reinforces squad #{target.Id} with x{men.Count}");
        }

        // ---------------------------------------------------------------
        // Home guard

        /// <summary>What the home guard should be: at least the authored floor,
        /// enough to answer the current threat, and a share of the value of
        /// the enemy soldiers seen that no squad is already facing.</summary>
        /// <param name="hasTarget">Whether the force is going somewhere; enemies
        /// near that target are left to it.</param>
        /// <param name="target">Where it is going, when there is somewhere.</param>
        public int HomeNeed(bool hasTarget = false, FixVec2 target = default)
        {
            var profile = _ctx.Profile;
            int need = profile.HomeGuardFloor;
            if (_intel.ThreatValue > 0)
                need = System.Math.Max(need, _intel.ThreatValue * 3 / 2 + 150);
            int nearby = 0;
            foreach (var e in _intel.Units)
            {
                _ctx.Work++;
                var role = _ctx.RoleOf(e.Kind);
                if (role != UnitRole.Army && role != UnitRole.General) continue;
                if (_ctx.View.IsDefeated(e.Owner)) continue;
                // Enemies at the place the force is going are its business.
                if (hasTarget && AIContext.Within(e.Position, target, 60)) continue;
                // One that already has a squad in front of it is counted by
                // that squad, not again here.
                bool answered = false;
                foreach (var s in _squads)
                    if (s != _home && s.Alive > 0 && AIContext.Within(e.Position, s.Centroid, 60))
                    { answered = true; break; }
                if (answered) continue;
                // By what it has left of what it cost.
                nearby += (e.HpFraction * _ctx.ValueOf(e.Kind)).RoundToInt();
            }
            // The share of uncovered enemies can push the need above the floor. 800 of unanswered
            // value at 25% calls for 200.
            return System.Math.Max(need, nearby * profile.HomeRiskPercent / 100);
        }

        /// <summary>The attack squad fresh home guard would go to: the first
        /// attack that still has men and is not retreating.</summary>
        private Squad AttackToReinforce()
        {
            foreach (var s in _squads)
                if (s.Mission == SquadMission.Attack && s.State != SquadState.Retreat && s.Alive > 0)
                    return s;
            return null;
        }

        /// <summary>Ship surplus home guard out as a convoy that follows the
        /// active attack and merges into it on arrival. Home keeps its reserve,
        /// and nothing is sent unless the batch is worth minBatch.</summary>
        public void SendReinforcements(int minBatch)
        {
            var to = AttackToReinforce();
            if (to == null) return;
            var view = _ctx.View;
            int reserve = _ctx.Profile.SizedHomeGuard
                ? HomeNeed(true, to.TargetPoint)
                : (_home.Value + AwayValue) * _ctx.Profile.HomeGuardPercent / 100;
            int kept = 0, batchValue = 0;
            // _nextId is read but not advanced here. It is consumed only once the convoy is
            // actually sent, so an abandoned pick uses no id.
            var pick = new Squad { Id = _nextId, Mission = SquadMission.Reinforce,
                Target = to.Id, TargetOwner = to.TargetOwner, StateSince = view.Turn };
            for (int i = 0; i < _home.Members.Count; i++)
                if (view.TryGetOwn(_home.Members[i], _home.Generations[i], out var u)
                    && u.GarrisonedIn < 0 && !u.HeadingIntoGarrison && u.Kind != _ctx.General
                    && (IsFighter(u) || IsSiege(u)))
                {
                    if (IsFighter(u) && kept < reserve) { kept += (u.HpFraction * _ctx.ValueOf(u.Kind)).RoundToInt(); continue; }
                    pick.Add(u.Id, u.Generation);
                    if (IsFighter(u)) batchValue += (u.HpFraction * _ctx.ValueOf(u.Kind)).RoundToInt();
                }
            if (pick.Members.Count == 0 || batchValue < minBatch) return;
            _nextId++;
            foreach (int id in pick.Members) _home.RemoveAt(_home.Members.IndexOf(id));
            pick.LaunchValue = batchValue;
            pick.TargetPoint = to.TargetPoint;
            pick.SetState(SquadState.Move, view.Turn);
            // The convoy's own centroid is not computed until the next Refresh, so progress is
            // measured from the home guard's centre.
            pick.ProgressPoint = _home.Centroid;
            pick.ProgressTurn = view.Turn;
            _squads.Add(pick);
            Order(Command.Simple(_ctx.Player, CommandType.SetStance, pick.Members.ToArray(),
                (byte)Stance.Aggressive));
            _ctx.Note($"convoy #{pick.Id} x{pick.Members.Count} (value {batchValue}) follows squad #{to.Id}");
        }

        /// <summary>A reinforcement convoy's plan for each tick: follow the
        /// attack it is supporting, merge on reaching it, and head home if
        /// there is nothing left to follow.</summary>
        private void UpdateConvoy(Squad s)
        {
            var view = _ctx.View;
            Squad to = null;
            foreach (var candidate in _squads)
                if (candidate.Id == s.Target && candidate.Mission == SquadMission.Attack
                    && candidate.State != SquadState.Retreat && candidate.Alive > 0)
                { to = candidate; break; }
            // If the convoy's own attack is gone, it follows any other live attack. With none
            // left, it goes home.
            if (to == null) to = AttackToReinforce();
            if (to == null) { BeginRetreat(s, true); return; }

            s.Target = to.Id;
            s.TargetPoint = to.TargetPoint;
            var point = to.State == SquadState.Regroup ? to.RegroupPoint : to.Centroid;
            // The convoy merges within 30 m of the squad or within 40 m of its target. Near the
            // target counts only while the squad is not regrouping, since a regrouping squad is
            // away from the target.
            if (AIContext.Within(s.Centroid, point, 30)
                || (to.State != SquadState.Regroup && AIContext.Within(s.Centroid, to.TargetPoint, 40)))
            {
                Merge(s, to);
                return;
            }
            var nearEnemy = EnemiesNear(s.Centroid, 26, out var enemyAt);
            if (nearEnemy > 0)
            {
                if (ShouldRetreat(s, _ctx.Profile.RetreatRatio)) { BeginRetreat(s, true); return; }
                if (view.Turn - s.LastOrderTurn >= 10)
                {
                    int[] f = Active(s, IsFighter);
                    if (f.Length > 0) Order(Command.Move(_ctx.Player, f, enemyAt, true));
                    int[] q = Active(s, IsSiege);
                    // Guns hold at the convoy's centre rather than walk into the fight.
                    if (q.Length > 0) Order(Command.Move(_ctx.Player, q, s.Centroid, false));
                    s.LastOrderTurn = view.Turn; s.HasWaypoint = false;
                }
                return;
            }
            bool stuck = false;
            // Every 30 seconds the centroid is compared with the last checkpoint. Moving less than
            // 4 m counts as stuck, and the march is then re-ordered loose.
            if (view.Turn - s.ProgressTurn > 30 * view.TurnsPerSecond)
            {
                stuck = AIContext.Within(s.Centroid, s.ProgressPoint, 4);
                if (stuck) { s.StuckEvents++; StuckEvents++; }
                s.ProgressPoint = s.Centroid;
                s.ProgressTurn = view.Turn;
            }
            bool newWaypoint = !s.HasWaypoint || !AIContext.Within(s.Waypoint, point, 20);
            if (s.HasWaypoint && !stuck && !newWaypoint && view.Turn - s.LastOrderTurn < 30 * view.TurnsPerSecond)
                return;
            March(s, point, loose: stuck);
        }

        // ---------------------------------------------------------------
        // Merging

        /// <summary>Move a convoy's members into the squad it was reinforcing
        /// and dissolve the convoy.</summary>
        private void Merge(Squad c, Squad to)
        {
            for (int i = 0; i < c.Members.Count; i++) to.Add(c.Members[i], c.Generations[i]);
            // A squad regrouping does not count the convoy toward its launch strength.
            if (to.State != SquadState.Regroup) to.LaunchValue += c.Value;
            // The receiving squad re-issues its orders on its next update so the new members are
            // included.
            to.LastOrderTurn = -1000;
            to.HasWaypoint = false;
            _ctx.Note($"convoy #{c.Id} joins squad #{to.Id} (x{c.Alive})");
            c.Members.Clear();
            c.Generations.Clear();
            // Removing the convoy mid-loop is fine because Step walks a copy of _squads.
            _squads.Remove(c);
        }

        /// <summary>Order every squad in the field home, except those holding
        /// a building or already retreating.</summary>
        public void RecallAll()
        {
            foreach (var s in _squads)
                if (s != _home && s.State != SquadState.Retreat && s.State != SquadState.Hold)
                    BeginRetreat(s, true);
        }

        public void Step()
        {
            var view = _ctx.View;
            if (_ctx.HasHome) GuardPoint = AIContext.Toward(_ctx.Home, view.MapCentre, 20);
            Refresh();
            CryWarbands();
            SetRallies();
            // Adding the player number spreads the players' decision ticks over the interval so
            // they do not all decide on the same tick. UpdateInterval must stay positive, or the
            // modulo throws.
            if ((view.Turn + _ctx.Player) % UpdateInterval == 0)
            {
                // A copy is walked because updates dissolve and merge squads, which removes them
                // from _squads during the loop.
                foreach (var s in _squads.ToArray())
                {
                    // Once acting is no longer allowed, the remaining squads and the home guard
                    // wait for the next decision tick.
                    if (!_ctx.CanAct) break;
                    if (s == _home) continue;
                    UpdateMission(s);
                }
                if (_ctx.CanAct) UpdateHome(_home);
                ShelterWorkers();
                MindGeneral();
            }
        }

        /// <summary>Battle cry for every unit whose cry target is beyond its
        /// attack range.</summary>
        private void CryWarbands()
        {
            _cry.Clear();
            foreach (var u in _ctx.View.Own)
            {
                if (u.CryTarget < 0) continue;
                _ctx.Work++;
                // Only units whose cry target lies beyond their own attack range get the cry.
                if (u.CryGap > _ctx.Data.Units[u.Kind].Attack.Range) _cry.Add(u.Id);
            }
            if (_cry.Count > 0) Order(Command.BattleCry(_ctx.Player, _cry.ToArray()));
        }

        /// <summary>Point each finished training building, other than town
        /// centres and shore buildings, at the guard point once.</summary>
        private void SetRallies()
        {
            if (!_ctx.HasHome) return;
            foreach (var b in _ctx.View.OwnBuildings)
            {
                if (!b.Complete || b.Def.Trains.Count == 0 || _ctx.IsTownCentre(b.Def.Index)
                    || b.Def.Shore || _rallied.Contains(b.Id)) continue;
                // The caretaker leaves a building that already has a rally alone. The building is
                // not marked, so it is checked again every tick.
                if (_ctx.Caretaker && b.HasRally) continue;
                // A building is marked only after its rally is accepted. If the order is refused,
                // this and the remaining buildings are tried again next tick.
                if (!_ctx.Issue(Command.SetRally(_ctx.Player, b.Id, GuardPoint))) return;
                _rallied.Add(b.Id);
            }
        }

        /// <summary>The home guard answers a threat or a capture in progress;
        /// otherwise it gathers at the guard point.</summary>
        private void UpdateHome(Squad s)
        {
            var view = _ctx.View;
            if (_intel.ThreatActive || _intel.BeingCaptured >= 0)
            {
                var at = _intel.ThreatCentre;
                if (_intel.BeingCaptured >= 0 && view.TryGetOwnBuilding(_intel.BeingCaptured, out var captured))
                    at = captured.Center;
                // The order is re-issued on entering Engage, when the spot moves more than 10 m,
                // or every 25 turns.
                if (s.State != SquadState.Engage || !AIContext.Within(s.Waypoint, at, 10)
                    || view.Turn - s.LastOrderTurn >= 25)
                {
                    int[] f = Active(s, IsFighter);
                    if (f.Length > 0 && Order(Command.Move(_ctx.Player, f, at, true)))
                    {
                        // The waypoint and order turn are kept only when the order goes through.
                        // The state becomes Engage either way.
                        s.Waypoint = at;
                        s.LastOrderTurn = view.Turn;
                    }
                    s.SetState(SquadState.Engage, view.Turn);
                }
                return;
            }
            if (_ctx.Caretaker && CaretakerHome(s)) return;
            if (s.State == SquadState.Engage || view.Turn - s.LastOrderTurn >= 50)
            {
                s.SetState(SquadState.Idle, view.Turn);
                // Strays are members more than 18 m from the guard point that are neither fighting
                // nor moving. Those busy elsewhere are left alone.
                int[] strays = Active(s, u => !AIContext.Within(u.Position, GuardPoint, 18)
                                              && u.CombatTarget < 0 && !u.Moving);
                if (strays.Length > 0) Order(Command.Move(_ctx.Player, strays, GuardPoint, true));
                s.LastOrderTurn = view.Turn;
            }
        }

        /// <summary>The caretaker counter-attacks enemies close to the base when
        /// the guard is strong enough, and otherwise calls strays and scouts
        /// back. True when it has taken charge of the guard this tick.</summary>
        private bool CaretakerHome(Squad s)
        {
            var view = _ctx.View;
            if (!_ctx.HandingBack && NearbyTarget(out var at, out int building)
                && s.Value * 2 >= _intel.EnemyValueNear(at, 30) * 3)
            {
                if (s.State != SquadState.Engage || !AIContext.Within(s.Waypoint, at, 10)
                    || view.Turn - s.LastOrderTurn >= 25)
                {
                    int[] f = Active(s, IsFighter);
                    if (f.Length > 0
                        && Order(building >= 0 ? Command.AttackBuilding(_ctx.Player, f, building)
                                               : Command.Move(_ctx.Player, f, at, true)))
                    {
                        s.Waypoint = at;
                        s.LastOrderTurn = view.Turn;
                        if (s.State != SquadState.Engage)
                            _ctx.Note("caretaker counter-attacks near the base ("
                                + (building >= 0 ? "building " + building : "soldiers") + ")");
                    }
                    s.SetState(SquadState.Engage, view.Turn);
                }
                return true;
            }
            // Strays and scouts are called back at most once every 25 turns.
            if (view.Turn - _leashTurn < 25) return false;
            int[] strays = Active(s, u => (IsFighter(u) || IsSiege(u)) && !NearBase(u.Position, LeashMetres));
            if (strays.Length > 0 && Order(Command.Move(_ctx.Player, strays, GuardPoint, false)))
                _leashTurn = view.Turn;
            var scouts = new List<int>();
            foreach (var u in view.Own)
                if (_ctx.RoleOf(u.Kind) == UnitRole.Scout && u.GarrisonedIn < 0 && !NearBase(u.Position, LeashMetres))
                    scouts.Add(u.Id);
            if (scouts.Count > 0 && Order(Command.Move(_ctx.Player, scouts.ToArray(), _ctx.Home, false)))
                _leashTurn = view.Turn;
            return false;
        }

        /// <summary>The enemy soldier or building, bar town centres and
        /// capitals, nearest home among those close to the base.</summary>
        private bool NearbyTarget(out FixVec2 at, out int building)
        {
            var view = _ctx.View;
            at = default;
            building = -1;
            Fix64 best = Fix64.MaxValue;
            foreach (var e in view.Enemies)
            {
                var role = _ctx.RoleOf(e.Kind);
                if (role != UnitRole.Army && role != UnitRole.General && role != UnitRole.Siege) continue;
                var d = AIContext.Dist2(e.Position, _ctx.Home);
                if (d < best && NearBase(e.Position, CounterMetres))
                {
                    best = d;
                    at = e.Position;
                }
            }
            foreach (var b in view.SeenBuildings)
            {
                if (_ctx.IsTownCentre(b.Def.Index) || b.IsCapital) continue;
                var d = AIContext.Dist2(b.Center, _ctx.Home);
                // A building wins only when strictly nearer home than the best soldier or building
                // so far. Town centres and capitals are never counter-attack targets.
                if (d < best && NearBase(b.Center, CounterMetres))
                {
                    best = d;
                    at = b.Center;
                    building = b.Id;
                }
            }
            return best < Fix64.MaxValue;
        }

        private bool NearBase(FixVec2 p, int metres)
        {
            var view = _ctx.View;
            // Any tile of own territory counts as near, whatever the distance.
            if (view.IsOwnTerritory(view.TileOf(p))) return true;
            foreach (var b in view.OwnBuildings)
            {
                _ctx.Work++;
                if (AIContext.Within(b.Center, p, metres)) return true;
            }
            return false;
        }

        // ---------------------------------------------------------------
        // Worker shelter

        private void ShelterWorkers()
        {
            if (!_ctx.Profile.GarrisonWorkers) return;
            var view = _ctx.View;
            int force = 0;
            foreach (var s in _squads) force += s.Value;
            // Workers go in when the threat far outweighs the whole force, and
            // come out once it has been calm for a few seconds.
            if (_intel.ThreatActive && _intel.ThreatValue > 2 * force + 150
                && _ctx.Seconds <= _ctx.Profile.ShelterUntilSeconds)
            {
                _calmSince = -1;
                foreach (var tc in _ctx.TownCentres)
                {
                    if (!tc.Complete || !_ctx.CanAct) continue;
                    int room = tc.Def.Garrison - tc.GarrisonCount;
                    if (room <= 0) continue;
                    var men = new List<int>();
                    foreach (var u in view.Own)
                    {
                        // At most as many workers as the town centre has room for are sent in.
                        if (men.Count >= room) break;
                        if (u.Kind != _ctx.Worker || u.GarrisonedIn >= 0 || u.HeadingIntoGarrison) continue;
                        // Nearby, not everywhere on the map.
                        if (!AIContext.Within(u.Position, tc.Center, 40)) continue;
                        // Only a worker with an enemy soldier close to it.
                        if (!EnemySoldierWithin(u.Position, 14)) continue;
                        men.Add(u.Id);
                    }
                    if (men.Count > 0) Order(Command.Garrison(_ctx.Player, men.ToArray(), tc.Id));
                }
                return;
            }
            // The calm timer starts on the first tick without threat. Workers come out after 5
            // seconds of it.
            if (_calmSince < 0) _calmSince = view.Turn;
            if (view.Turn - _calmSince < 5 * view.TurnsPerSecond) return;
            foreach (var tc in _ctx.TownCentres)
            {
                if (tc.GarrisonCount == 0 || !_ctx.CanAct) continue;
                bool anyInside = false;
                foreach (var u in view.Own)
                    if (u.GarrisonedIn == tc.Id && u.Kind == _ctx.Worker)
                    { anyInside = true; break; }
                // The ungarrison order names only the building, so it is held back while the
                // general is still healing inside.
                if (anyInside && !GeneralHealingIn(tc.Id))
                    Order(Command.Ungarrison(_ctx.Player, tc.Id));
            }
        }

        private bool EnemySoldierWithin(FixVec2 p, int metres)
        {
            foreach (var e in _ctx.View.Enemies)
            {
                var role = _ctx.RoleOf(e.Kind);
                if (role != UnitRole.Army && role != UnitRole.General && role != UnitRole.Scout) continue;
                if (AIContext.Within(e.Position, p, metres)) return true;
            }
            return false;
        }

        private bool GeneralHealingIn(int building)
        {
            int gen = _ctx.View.GeneralUnit;
            if (gen < 0) return false;
            foreach (var u in _ctx.View.Own)
                if (u.Id == gen)
                    return u.GarrisonedIn == building && u.HpFraction < Fix64.Parse("0.95");
            return false;
        }

        /// <summary>Shelter the general in the nearest town centre with room
        /// while it is hurt and there is no threat, and let it out once it has
        /// healed.</summary>
        private void MindGeneral()
        {
            // A zero GeneralSafeHp turns general care off entirely.
            if (_ctx.Profile.GeneralSafeHp.Raw == 0L) return;
            var view = _ctx.View;
            int gen = view.GeneralUnit;
            if (gen < 0) return;
            UnitInfo general = default;
            bool found = false;
            foreach (var u in view.Own)
                if (u.Id == gen) { general = u; found = true; break; }
            if (!found) return;
            if (general.GarrisonedIn >= 0)
            {
                if (general.HpFraction >= Fix64.Parse("0.95") || _intel.ThreatActive)
                {
                    bool workersInside = false;
                    foreach (var u in view.Own)
                        if (u.GarrisonedIn == general.GarrisonedIn && u.Kind == _ctx.Worker)
                        { workersInside = true; break; }
                    // Once healed with no threat, the general comes out. Under threat, the general
                    // comes out only if no workers share the building, because the order empties
                    // the building and would send the workers out too.
                    if (!workersInside || !_intel.ThreatActive)
                        Order(Command.Ungarrison(_ctx.Player, general.GarrisonedIn));
                }
                return;
            }
            if (general.HpFraction >= _ctx.Profile.GeneralSafeHp || _intel.ThreatActive
                || general.HeadingIntoGarrison) return;
            BuildingInfo shelter = default;
            bool any = false;
            Fix64 best = Fix64.MaxValue;
            foreach (var tc in _ctx.TownCentres)
            {
                if (!tc.Complete || tc.GarrisonCount >= tc.Def.Garrison) continue;
                var d = AIContext.Dist2(tc.Center, general.Position);
                if (d < best) { best = d; shelter = tc; any = true; }
            }
            // 6400 is the square of 80, so the general only shelters in a town centre within 80 m.
            if (!any || best > Fix64.FromInt(6400)) return;
            // The general is taken out of any field squad and put in the home guard, so no squad
            // keeps ordering it while it is inside.
            foreach (var s in _squads)
            {
                int i = s.Members.IndexOf(gen);
                if (i >= 0) s.RemoveAt(i);
            }
            _home.Add(gen, general.Generation);
            Order(Command.Garrison(_ctx.Player, new[] { gen }, shelter.Id));
        }

        private void UpdateMission(Squad s)
        {
            var view = _ctx.View;
            // Alive counts only members out of garrison. A squad holding a building with every
            // member inside reads zero here, and the Hold check keeps it from being dissolved.
            if (s.Alive == 0)
            {
                // A squad holding a building keeps its target while it waits.
                if (s.State == SquadState.Hold) return;
                if (s.State != SquadState.Retreat && s.Mission != SquadMission.Reinforce) FailedAttacks++;
                Dissolve(s);
                return;
            }
            if (s.Mission == SquadMission.Explore) { UpdateExplore(s); return; }
            if (s.State == SquadState.Retreat) { UpdateRetreat(s); return; }
            if (s.Mission == SquadMission.Reinforce) { UpdateConvoy(s); return; }
            if (s.State == SquadState.Regroup) { UpdateRegroup(s); return; }

            bool inSight = view.TryGetBuilding(s.Target, out var target);
            if (inSight) s.TargetPoint = target.Center;
            else if (_intel.TryGetKnownBuilding(s.Target, out var k)) s.TargetPoint = k.Center;
            // Out of sight and no longer known: pick another target.
            else if (s.State != SquadState.Hold && !PickNewTarget(s)) return;

            // The target is now ours: hold it.
            if (inSight && target.Owner == _ctx.Player && s.State != SquadState.Hold)
            {
                _ctx.Note($"squad #{s.Id} took building {s.Target}");
                Captures++;
                s.SetState(SquadState.Hold, view.Turn);
                s.LastOrderTurn = -1000;
            }

            switch (s.State)
            {
                case SquadState.Gather: UpdateGather(s); break;
                case SquadState.Move: UpdateMove(s); break;
                case SquadState.Engage: UpdateEngage(s); break;
                case SquadState.Siege: UpdateSiege(s, inSight, target); break;
                case SquadState.Capture: UpdateCapture(s, inSight, target); break;
                case SquadState.Hold: UpdateHold(s, inSight, target); break;
                // Any other state, such as Idle, starts the march.
                default: s.SetState(SquadState.Move, view.Turn); break;
            }
        }

        /// <summary>Give a squad another building to go for: the same owner's
        /// first, then anyone's. With none left a recapture squad goes home and
        /// any other squad turns to exploring.</summary>
        private bool PickNewTarget(Squad s)
        {
            int best = PickTarget(s.TargetOwner, s.Centroid);
            if (best < 0) best = PickTarget(-1, s.Centroid);
            if (best < 0)
            {
                if (s.Mission == SquadMission.Recapture) { BeginRetreat(s); return false; }
                s.Mission = SquadMission.Explore;
                s.Target = -1;
                s.HasWaypoint = false;
                return false;
            }
            _intel.TryGetKnownBuilding(best, out var k);
            s.Target = best;
            s.TargetOwner = k.Owner;
            s.TargetPoint = k.Center;
            s.HasWaypoint = false;
            // Siege, capture and hold all belonged to the old target, so the squad marches again.
            if (s.State == SquadState.Siege || s.State == SquadState.Capture || s.State == SquadState.Hold)
                s.SetState(SquadState.Move, _ctx.Turn);
            return true;
        }

        /// <summary>The building to take next: what the intel picks, or, when
        /// that one is being avoided, the nearest known building of that owner
        /// (any owner for -1) that is not avoided and whose owner is not
        /// defeated.</summary>
        private int PickTarget(int owner, FixVec2 from)
        {
            // Raiding targets are asked for only before RaidUntilSeconds.
            int best = _intel.PickTarget(owner, from, _ctx.Seconds < _ctx.Profile.RaidUntilSeconds);
            if (best < 0 || !Avoided(best)) return best;
            int nearest = -1;
            Fix64 bestDist = Fix64.MaxValue;
            foreach (var b in _intel.Buildings)
            {
                if (owner >= 0 && b.Owner != owner) continue;
                if (Avoided(b.Id) || _ctx.View.IsDefeated(b.Owner)) continue;
                var d = AIContext.Dist2(b.Center, from);
                if (d < bestDist) { bestDist = d; nearest = b.Id; }
            }
            return nearest;
        }

        private bool Avoided(int building)
        {
            // _avoid and _avoidUntil are parallel lists and must change together. Expired entries
            // are purged during the scan, which runs backwards so removals are safe. An entry
            // still applies on the turn equal to its limit.
            for (int i = _avoid.Count - 1; i >= 0; i--)
                if (_avoidUntil[i] < _ctx.Turn) { _avoid.RemoveAt(i); _avoidUntil.RemoveAt(i); }
                else if (_avoid[i] == building) return true;
            return false;
        }

        private void Avoid(int building, int seconds)
        {
            _avoid.Add(building);
            // The limit is in turns. 120 s at 10 turns a second avoids the building for 1200
            // turns.
            _avoidUntil.Add(_ctx.Turn + seconds * _ctx.TurnsPerSecond);
        }

        // ---------------------------------------------------------------
        // State logic

        private void UpdateGather(Squad s)
        {
            var view = _ctx.View;
            var staging = _ctx.HasHome ? AIContext.Toward(_ctx.Home, s.TargetPoint, 32) : s.Centroid;
            // Stance and move are ordered once each time the squad enters Gather. The check relies
            // on StateSince having been set on entry.
            if (s.LastOrderTurn < s.StateSince)
            {
                int[] all = Active(s);
                Order(Command.Simple(_ctx.Player, CommandType.SetStance, all, (byte)Stance.Aggressive));
                Order(Command.Move(_ctx.Player, all, staging, true));
                s.LastOrderTurn = view.Turn;
                return;
            }
            int there = 0;
            foreach (int unused in Active(s, x => AIContext.Within(x.Position, staging, 20)))
                there++;
            // The squad marches when 70% of the members counted in Alive are within 20 m of the
            // staging point, or after 40 s. With 10 members, 7 is enough.
            if (there * 10 >= s.Alive * 7 || view.Turn - s.StateSince > 40 * view.TurnsPerSecond)
            {
                s.SetState(SquadState.Move, view.Turn);
                s.HasWaypoint = false;
                s.ProgressPoint = s.Centroid;
                s.ProgressTurn = view.Turn;
            }
        }

        /// <summary>Value of the enemy soldiers near a point, and their
        /// centre.</summary>
        private int EnemiesNear(FixVec2 p, int metres, out FixVec2 centre)
        {
            int value = 0, counted = 0;
            Fix64 sx = Fix64.Zero, sz = Fix64.Zero;
            foreach (var e in _ctx.View.Enemies)
            {
                _ctx.Work++;
                var role = _ctx.RoleOf(e.Kind);
                if (role != UnitRole.Army && role != UnitRole.General) continue;
                if (!AIContext.Within(e.Position, p, metres)) continue;
                // By what it cost, scaled by how much of it is left.
                value += (e.HpFraction * _ctx.ValueOf(e.Kind)).RoundToInt();
                sx += e.Position.X; sz += e.Position.Z; counted++;
            }
            // With no enemies in range, the centre is the point itself.
            centre = counted > 0 ? new FixVec2(sx / counted, sz / counted) : p;
            return value;
        }

        /// <summary>What the enemy has near a point in finished buildings that
        /// shoot; capturable ones count for more.</summary>
        private int ArmedBuildingsNear(FixVec2 p, int metres)
        {
            int v = 0;
            foreach (var b in _ctx.View.SeenBuildings)
                if (b.Def.Attack != null && b.Complete && AIContext.Within(b.Center, p, metres))
                    v += b.Def.Capturable ? 250 : 150;
            return v;
        }

        private bool ShouldRetreat(Squad s, Fix64 ratio)
        {
            if (!_ctx.Profile.Retreat) return false;
            // Armed buildings are counted within 24 m and soldiers within 30 m.
            int opposition = EnemiesNear(s.Centroid, 30, out _) + ArmedBuildingsNear(s.Centroid, 24);
            if (opposition == 0) return false;
            // The squad retreats when its value is below ratio × opposition. At a ratio of 0.8
            // against 500, it retreats below 400.
            return Fix64.FromInt(s.Value) < ratio * opposition;
        }

        /// <summary>Find the first point on the way home from the target that is
        /// outside the target owner's territory, and stage a little beyond it.</summary>
        private void SetStage(Squad s)
        {
            if (!_ctx.HasHome) return;
            var view = _ctx.View;
            Fix64 dist = Fix64.Sqrt(AIContext.Dist2(s.TargetPoint, _ctx.Home));
            // The probe runs from 40 m out in 4 m steps, stopping 30 m short of home. If home is
            // under 70 m away, or no point leaves the owner's territory, no stage is set. With
            // home 200 m away and the border found at 72 m, the stage is 82 m from the target.
            for (int m = 40; m < dist.FloorToInt() - 30; m += 4)
            {
                _ctx.Work++;
                var p = AIContext.Toward(s.TargetPoint, _ctx.Home, m);
                if (view.TerritoryOwner(view.TileOf(p)) != s.TargetOwner)
                {
                    s.StagePoint = _ctx.ClampToMap(AIContext.Toward(s.TargetPoint, _ctx.Home,
                        System.Math.Min(m + 10, dist.FloorToInt() - 30)));
                    s.HasStage = true;
                    return;
                }
            }
        }

        /// <summary>Hold at the staging point while convoys or siege engines
        /// are still coming up, for at most the profile's staging time. True
        /// while the squad is staging.</summary>
        private bool Staging(Squad s)
        {
            if (!s.HasStage || s.Staged) return false;
            var view = _ctx.View;
            // Both sides are squared distances, so the slack is 225 square metres, not 15 m. With
            // the stage 82 m from the target the bound is 6724 + 225 = 6949, about 83.4 m.
            if (AIContext.Dist2(s.Centroid, s.TargetPoint)
                > AIContext.Dist2(s.StagePoint, s.TargetPoint) + Fix64.FromInt(225)) return false;
            if (s.StageSince < 0)
            {
                s.StageSince = view.Turn;
                int[] f = Active(s, IsFighter);
                if (f.Length > 0) Order(Command.Move(_ctx.Player, f, s.StagePoint, true));
                s.HasWaypoint = false;
                s.LastOrderTurn = view.Turn;
            }
            bool waiting = IncomingValue(s, out _, out _) > 0;
            if (!waiting)
            {
                foreach (int id in Active(s, IsSiege))
                    if (view.TryGetOwn(id, Gen(s, id), out var gun) && !AIContext.Within(gun.Position, s.Centroid, 20))
                    { waiting = true; break; }
            }
            if (waiting && view.Turn - s.StageSince < _ctx.Profile.StageSeconds * view.TurnsPerSecond)
            {
                int[] guns = Active(s, u => IsSiege(u) && !u.Moving);
                if (guns.Length > 0 && view.Turn - s.LastOrderTurn >= 25)
                {
                    Order(Command.Move(_ctx.Player, guns, s.StagePoint, false));
                    s.LastOrderTurn = view.Turn;
                }
                return true;
            }
            s.Staged = true;
            s.HasWaypoint = false;
            s.ProgressPoint = s.Centroid;
            s.ProgressTurn = view.Turn;
            _ctx.Note($"squad #{s.Id} assaults from its staging point (x{s.Alive}, value {s.Value}) after {(view.Turn - s.StageSince) / view.TurnsPerSecond} s");
            return false;
        }

        private void UpdateMove(Squad s)
        {
            var view = _ctx.View;
            if (EnemiesNear(s.Centroid, 26, out _) > 0)
            {
                s.SetState(SquadState.Engage, view.Turn);
                UpdateEngage(s);
                return;
            }
            if (Staging(s)) return;
            if (AIContext.Within(s.Centroid, s.TargetPoint, 34))
            {
                s.SetState(SquadState.Siege, view.Turn);
                s.LastOrderTurn = -1000;
                return;
            }
            bool stuck = false;
            if (view.Turn - s.ProgressTurn > 30 * view.TurnsPerSecond)
            {
                if (AIContext.Within(s.Centroid, s.ProgressPoint, 4))
                {
                    s.StuckEvents++;
                    StuckEvents++;
                    stuck = true;
                    // Stuck but close: besiege from where it stands.
                    if (AIContext.Within(s.Centroid, s.TargetPoint, 70))
                    {
                        s.SetState(SquadState.Siege, view.Turn);
                        s.LastOrderTurn = -1000;
                        return;
                    }
                }
                s.ProgressPoint = s.Centroid;
                s.ProgressTurn = view.Turn;
            }
            // A waypoint more than 6 m from the target point means the target has moved, so the
            // march is re-ordered.
            bool drifted = s.HasWaypoint && !AIContext.Within(s.Waypoint, s.TargetPoint, 6);
            if (s.HasWaypoint && !stuck && !drifted && view.Turn - s.LastOrderTurn < 60 * view.TurnsPerSecond)
                return;
            March(s, s.TargetPoint, stuck);
        }

        /// <summary>Walk toward a point. <paramref name="loose"/> is the recovery
        /// for a squad making no progress: its fighters march aggressive rather
        /// than holding fire, so what is in the way is fought through.</summary>
        private void March(Squad s, FixVec2 to, bool loose = false)
        {
            int[] armies = Active(s, IsFighter);
            if (armies.Length > 0)
            {
                // Hold ground keeps the column from chasing what it meets along the way. The loose
                // march switches to aggressive.
                Order(Command.Simple(_ctx.Player, CommandType.SetStance, armies,
                    (byte)(loose ? Stance.Aggressive : Stance.HoldGround)));
                Order(Command.Move(_ctx.Player, armies, to, true));
            }
            int[] siege = Active(s, IsSiege);
            if (siege.Length > 0) Order(Command.Move(_ctx.Player, siege, to, false));
            s.Waypoint = to;
            s.HasWaypoint = true;
            s.LastOrderTurn = _ctx.Turn;
        }

        private void UpdateEngage(Squad s)
        {
            var view = _ctx.View;
            if (ShouldRetreat(s, _ctx.Profile.RetreatRatio)) { BeginRetreat(s); return; }
            // Contact is dropped at 36 m, wider than the 26 m that starts it, so a squad on the
            // edge does not flip between states every update.
            if (EnemiesNear(s.Centroid, 36, out var enemyAt) == 0)
            {
                // Out of contact for a spell: back to the siege or the march.
                if (view.Turn - s.StateSince < 2 * view.TurnsPerSecond) return;
                s.SetState(AIContext.Within(s.Centroid, s.TargetPoint, 34) ? SquadState.Siege : SquadState.Move, view.Turn);
                s.HasWaypoint = false;
                s.LastOrderTurn = -1000;
                return;
            }
            // StateSince is reset on every update with contact, so the 2 second check above
            // measures time since the enemy was last near.
            s.StateSince = view.Turn;       // still in contact: keep fighting
            if (view.Turn - s.LastOrderTurn < 10) return;
            int[] fighters = Active(s, IsFighter);
            if (fighters.Length > 0) Order(Command.Move(_ctx.Player, fighters, enemyAt, true));
            int[] sieges = Active(s, IsSiege);
            if (sieges.Length > 0)
            {
                // The guns keep on the target when it is close, and otherwise
                // stay with the squad.
                if (view.TryGetBuilding(s.Target, out var tb) && tb.Owner != _ctx.Player
                    && AIContext.Within(tb.Center, s.Centroid, 40))
                    Order(Command.AttackBuilding(_ctx.Player, sieges, s.Target));
                else
                    Order(Command.Move(_ctx.Player, sieges, s.Centroid, false));
            }
            if (_ctx.Profile.FocusFire) FocusFire(s);
            s.LastOrderTurn = view.Turn;
        }

        /// <summary>Ranged members all shoot the weakest enemy soldier close to
        /// the squad.</summary>
        private void FocusFire(Squad s)
        {
            int weakest = -1;
            Fix64 lowest = Fix64.MaxValue;
            // The weakest is chosen by absolute health, not health fraction. Only Army-role
            // enemies within 16 m count.
            foreach (var e in _ctx.View.Enemies)
                if (_ctx.RoleOf(e.Kind) == UnitRole.Army && AIContext.Within(e.Position, s.Centroid, 16)
                    && e.Hp < lowest)
                {
                    lowest = e.Hp;
                    weakest = e.Id;
                }
            if (weakest < 0) return;
            int[] ranged = Active(s, u => _ctx.Data.Units[u.Kind].Attack != null && _ctx.Data.Units[u.Kind].Attack.IsRanged);
            if (ranged.Length > 0) Order(Command.AttackUnit(_ctx.Player, ranged, weakest));
        }

        private void UpdateSiege(Squad s, bool inSight, BuildingInfo target)
        {
            var view = _ctx.View;
            if (!s.Sieged) { s.Sieged = true; Sieges++; }
            // A target nearly down is worth staying for against worse odds.
            bool weakened = inSight && target.HpFraction < Fix64.Parse("0.4");
            // Against a target below 40% health, the squad holds on until the odds are twice as
            // bad.
            if (ShouldRetreat(s, weakened ? _ctx.Profile.RetreatRatio / 2 : _ctx.Profile.RetreatRatio))
            {
                BeginRetreat(s);
                return;
            }
            if (inSight && target.Capturable && target.Def.Capturable)
            {
                _ctx.Note($"squad #{s.Id} capturing {s.Target}");
                CaptureAttempts++;
                s.SetState(SquadState.Capture, view.Turn);
                s.LastOrderTurn = -1000;
                s.BestCapture = Fix64.Zero;
                s.CaptureProgressTurn = view.Turn;
                return;
            }
            // Only a drop of more than 3 points of health counts as progress, so small chip damage
            // does not reset the give-up timer. SiegeHp is lowered only here.
            if (inSight && target.HpFraction + Fix64.Parse("0.03") < s.SiegeHp)
            {
                s.SiegeHp = target.HpFraction;
                s.SiegeProgressTurn = view.Turn;
            }
            int[] siege = Active(s, IsSiege);
            int enemies = EnemiesNear(s.TargetPoint, 30, out var enemyAt);
            // No progress on an undefended target for too long: give it up for a while.
            if (enemies == 0
                && view.Turn - s.SiegeProgressTurn > (siege.Length > 0 ? 150 : 60) * view.TurnsPerSecond)
            {
                Avoid(s.Target, 120);
                BeginRetreat(s, true);
                return;
            }
            if (enemies > 0)
                s.SiegeProgressTurn = System.Math.Max(s.SiegeProgressTurn, view.Turn - 30 * view.TurnsPerSecond);
            if (view.Turn - s.LastOrderTurn < 15) return;

            bool armed = inSight
                ? target.Def.Attack != null
                : _intel.TryGetKnownBuilding(s.Target, out var known) && known.HasAttack;
            bool gunsClose = false;
            foreach (int id in siege)
                if (view.TryGetOwn(id, Gen(s, id), out var gun) && AIContext.Within(gun.Position, s.TargetPoint, 26))
                { gunsClose = true; break; }
            if (inSight && Breaching(s, target, siege))
            {
                s.LastOrderTurn = view.Turn;
                return;
            }
            if (inSight && siege.Length > 0)
            {
                var idle = new List<int>();
                foreach (int id in siege)
                    if (view.TryGetOwn(id, Gen(s, id), out var gun) && gun.CombatTarget != s.Target)
                        idle.Add(id);
                // Only guns not already firing on the target are ordered, so those mid-attack are
                // not re-ordered.
                if (idle.Count > 0) Order(Command.AttackBuilding(_ctx.Player, idle.ToArray(), s.Target));
            }
            else if (siege.Length > 0)
                Order(Command.Move(_ctx.Player, siege, s.TargetPoint, false));

            int[] fighters = Active(s, IsFighter);
            if (fighters.Length > 0)
            {
                if (enemies > 0)
                    Order(Command.Move(_ctx.Player, fighters, enemyAt, true));
                else if (armed && siege.Length > 0 && !gunsClose && view.Turn - s.StateSince < 45 * view.TurnsPerSecond)
                {
                    // An armed target: fighters wait out of its reach until the guns are up.
                    var standoff = AIContext.Toward(s.TargetPoint, _ctx.HasHome ? _ctx.Home : s.Centroid, 28);
                    int[] away = Active(s, u => IsFighter(u) && !AIContext.Within(u.Position, standoff, 10));
                    if (away.Length > 0) Order(Command.Move(_ctx.Player, away, standoff, true));
                }
                else if (inSight)
                {
                    // Melee fighters already hitting the target are not re-ordered. Ranged
                    // fighters close in by moving, not by attacking the building.
                    int[] melee = Active(s, u => IsFighter(u) && !IsRanged(u) && u.CombatTarget != s.Target);
                    if (melee.Length > 0) Order(Command.AttackBuilding(_ctx.Player, melee, s.Target));
                    int[] ranged = Active(s, u => IsFighter(u) && IsRanged(u));
                    if (ranged.Length > 0) Order(Command.Move(_ctx.Player, ranged, s.TargetPoint, true));
                }
                else
                    Order(Command.Move(_ctx.Player, fighters, s.TargetPoint, true));
            }
            s.LastOrderTurn = view.Turn;
        }

        /// <summary>For a target inside a ring of walls, attack the nearest wall
        /// or gate on the ring first. True while a breach is being made.</summary>
        private bool Breaching(Squad s, BuildingInfo target, int[] rams)
        {
            if (target.Def.Ring == null || s.BreachedTarget == s.Target) return false;
            var view = _ctx.View;
            // Once the chosen wall or gate is no longer in the view, the breach counts as made for
            // this target. The target is then attacked directly and never breached again.
            if (s.Breach >= 0 && s.BreachFor == s.Target && !view.TryGetBuilding(s.Breach, out _))
            {
                s.BreachedTarget = s.Target;
                s.Breach = -1;
                return false;
            }
            int gap = target.Def.Ring.Gap;
            // The box spans the footprint plus the ring gap plus one tile on each side. A target
            // at X = 10 with Size 3 and Gap 2 gives minX 7 and maxX 15.
            int minX = target.X - gap - 1;
            int minY = target.Y - gap - 1;
            int maxX = target.X + target.Def.Size + gap;
            int maxY = target.Y + target.Def.Size + gap;
            int best = -1;
            Fix64 bestDist = Fix64.MaxValue;
            foreach (var b in view.SeenBuildings)
            {
                _ctx.Work++;
                if (b.Owner != target.Owner) continue;
                if (!b.Def.IsWall && !b.Def.IsGate) continue;
                if (b.X < minX || b.X > maxX || b.Y < minY || b.Y > maxY) continue;
                // Only buildings on the border of the box count, not those inside it. At least one
                // coordinate must sit on an edge, which picks out the ring itself.
                if (b.X != minX && b.X != maxX && b.Y != minY && b.Y != maxY) continue;
                var d = AIContext.Dist2(b.Center, s.Centroid);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = b.Id;
                }
            }
            if (best < 0)
            {
                s.BreachedTarget = s.Target;
                return false;
            }
            s.Breach = best;
            s.BreachFor = s.Target;
            // Breaking a wall counts as siege progress.
            s.SiegeProgressTurn = view.Turn;
            int[] breakers = Active(s, u => IsSiege(u) || (IsFighter(u) && !IsRanged(u) && u.CombatTarget != best));
            if (breakers.Length > 0) Order(Command.AttackBuilding(_ctx.Player, breakers, best));
            int[] ranged = Active(s, u => IsFighter(u) && IsRanged(u));
            if (ranged.Length > 0) Order(Command.Move(_ctx.Player, ranged, s.TargetPoint, true));
            return true;
        }

        private bool IsRanged(UnitInfo u)
        {
            var atk = _ctx.Data.Units[u.Kind].Attack;
            return atk != null && atk.IsRanged;
        }

        /// <summary>Generation to address a unit with: from the squad's member
        /// list, or -1 when the unit is not in it.</summary>
        private int Gen(Squad s, int unit)
        {
            int i = s.Members.IndexOf(unit);
            return i < 0 ? -1 : s.Generations[i];
        }

        private void UpdateCapture(Squad s, bool inSight, BuildingInfo target)
        {
            var view = _ctx.View;
            if (!inSight)
            {
                s.SetState(SquadState.Siege, view.Turn);
                return;
            }
            if (!target.Capturable)
            {
                s.SetState(SquadState.Siege, view.Turn);
                s.LastOrderTurn = -1000;
                return;
            }
            if (ShouldRetreat(s, _ctx.Profile.RetreatRatio / 2)) { BeginRetreat(s); return; }
            // Progress counts only for this player's capture and only if it rose by more than
            // 0.02.
            if (target.CapturingPlayer == _ctx.Player
                && target.CaptureProgress > s.BestCapture + Fix64.Parse("0.02"))
            {
                s.BestCapture = target.CaptureProgress;
                s.CaptureProgressTurn = view.Turn;
            }
            // No capture progress for too long: give it up for a while.
            if (view.Turn - s.CaptureProgressTurn > 50 * view.TurnsPerSecond)
            {
                Avoid(s.Target, 180);
                PickNewTarget(s);
                return;
            }
            if (view.Turn - s.LastOrderTurn < 10) return;
            // The reach is capped at 2 m even where the capture radius is larger.
            int reach = System.Math.Min(2, _ctx.Data.Combat.CaptureRadius.FloorToInt());
            var approach = new List<int>();
            var settle = new List<int>();
            foreach (int id in Active(s, IsCapturer))
            {
                view.TryGetOwn(id, Gen(s, id), out var capturer);
                if (DistanceToFootprint(target, capturer.Position) <= Fix64.FromInt(reach))
                {
                    if (capturer.Stance != Stance.Defensive) settle.Add(id);
                }
                else
                    approach.Add(id);
            }
            if (approach.Count > 0)
            {
                Order(Command.Simple(_ctx.Player, CommandType.SetStance, approach.ToArray(), (byte)Stance.Defensive));
                Order(Command.Move(_ctx.Player, approach.ToArray(), target.Center, false));
            }
            if (settle.Count > 0)
                Order(Command.Simple(_ctx.Player, CommandType.SetStance, settle.ToArray(), (byte)Stance.Defensive));
            // The rest of the fighters cover the capture.
            int[] escort = Active(s, u => IsFighter(u) && !IsCapturer(u));
            if (escort.Length > 0)
            {
                // The escort attacks enemies within 24 m of the target, and otherwise guards the
                // target's centre.
                var to = EnemiesNear(target.Center, 24, out var enemyAt) > 0 ? enemyAt : target.Center;
                Order(Command.Move(_ctx.Player, escort, to, true));
            }
            s.LastOrderTurn = view.Turn;
        }

        /// <summary>Distance from a point to the nearest edge of a building's
        /// footprint, measured along the larger axis.</summary>
        private static Fix64 DistanceToFootprint(BuildingInfo b, FixVec2 p)
        {
            Fix64 minX = GameMap.TileSize * b.X;
            Fix64 maxX = GameMap.TileSize * (b.X + b.Def.Size);
            Fix64 minZ = GameMap.TileSize * b.Y;
            Fix64 maxZ = GameMap.TileSize * (b.Y + b.Def.Size);
            Fix64 dx = p.X < minX ? minX - p.X : p.X > maxX ? p.X - maxX : Fix64.Zero;
            Fix64 dz = p.Z < minZ ? minZ - p.Z : p.Z > maxZ ? p.Z - maxZ : Fix64.Zero;
            // This is the larger of the two axis gaps, not the straight-line distance. It is zero
            // when the point is inside the footprint.
            return Fix64.Max(dx, dz);
        }

        /// <summary>Hold a taken building: garrison a few soldiers in it and keep
        /// the rest close. Once it is lost, or the hold on an enemy capital has
        /// served its time, move on to another target or go home.</summary>
        private void UpdateHold(Squad s, bool inSight, BuildingInfo target)
        {
            var view = _ctx.View;
            bool held = inSight && target.Owner == _ctx.Player;
            // A hold lasts only on an enemy capital. For any other building, or once the owner is
            // defeated or unknown, done is already true and the squad moves on at once. On a
            // capital the squad stays for the grace time plus 30 seconds, so a 60 s grace means a
            // 90 s hold.
            bool done = s.TargetOwner < 0 || view.IsDefeated(s.TargetOwner) || target.CapitalOf != s.TargetOwner
                || view.Turn - s.StateSince > (view.CapitalGraceSeconds + 30) * view.TurnsPerSecond;
            if (!held || done)
            {
                int[] all = Active(s);
                if (all.Length > 0)
                    Order(Command.Simple(_ctx.Player, CommandType.SetStance, all, (byte)Stance.Aggressive));
                // The garrison stays behind.
                for (int i = s.Members.Count - 1; i >= 0; i--)
                    if (view.TryGetOwn(s.Members[i], s.Generations[i], out var member) && member.GarrisonedIn >= 0)
                        s.RemoveAt(i);
                if (s.Members.Count == 0) { Dissolve(s); return; }
                // A recapture squad always goes home after a hold. Others go home only when no
                // target is left.
                if (s.Mission == SquadMission.Recapture || !PickNewTarget(s)) { BeginRetreat(s); return; }
                s.SetState(SquadState.Gather, view.Turn);
                return;
            }
            if (view.Turn - s.LastOrderTurn < 25) return;
            int inside = target.GarrisonCount;
            // Up to 4 army units that can garrison are sent in, counting those already inside.
            if (inside < 4)
            {
                var men = new List<int>();
                foreach (int id in Active(s, x => _ctx.RoleOf(x.Kind) == UnitRole.Army && _ctx.Data.Units[x.Kind].CanGarrison))
                {
                    if (men.Count >= 4 - inside) break;
                    men.Add(id);
                }
                if (men.Count > 0) Order(Command.Garrison(_ctx.Player, men.ToArray(), target.Id));
            }
            int[] strays = Active(s, u => !AIContext.Within(u.Position, target.Center, 16) && u.CombatTarget < 0);
            if (strays.Length > 0) Order(Command.Move(_ctx.Player, strays, target.Center, true));
            s.LastOrderTurn = view.Turn;
        }

        /// <summary>Explore until a target turns up, fighting whatever is met on
        /// the way.</summary>
        private void UpdateExplore(Squad s)
        {
            var view = _ctx.View;
            int next = PickTarget(s.TargetOwner, s.Centroid);
            if (next < 0) next = PickTarget(-1, s.Centroid);
            // Any known building turns the explorer back into an attack squad.
            if (next >= 0)
            {
                _intel.TryGetKnownBuilding(next, out var k);
                s.Mission = SquadMission.Attack;
                s.Target = next;
                s.TargetOwner = k.Owner;
                s.TargetPoint = k.Center;
                s.HasWaypoint = false;
                s.SetState(SquadState.Move, view.Turn);
                return;
            }
            if (EnemiesNear(s.Centroid, 26, out var enemyAt) > 0)
            {
                if (view.Turn - s.LastOrderTurn >= 10)
                {
                    Order(Command.Move(_ctx.Player, Active(s, IsFighter), enemyAt, true));
                    s.LastOrderTurn = view.Turn;
                }
                return;
            }
            bool arrived = s.HasWaypoint && AIContext.Within(s.Centroid, s.Waypoint, 16);
            // A new explore point is ordered on arrival within 16 m, or after 60 s.
            if (s.HasWaypoint && !arrived && view.Turn - s.LastOrderTurn < 60 * view.TurnsPerSecond) return;
            if (!_intel.NextExplorePoint(s.Centroid, out var point)) return;
            s.Waypoint = point;
            s.HasWaypoint = true;
            s.State = SquadState.Move;
            Order(Command.Move(_ctx.Player, Active(s), point, true));
            s.LastOrderTurn = view.Turn;
        }

        private void BeginRetreat(Squad s, bool home = false)
        {
            var view = _ctx.View;
            if (s.Mission != SquadMission.Defend && s.Mission != SquadMission.Reinforce
                && s.LaunchValue > 0 && s.Value * 2 < s.LaunchValue)
                FailedAttacks++;        // came back badly beaten
            // An attack still worth going again with pulls back to regroup
            // behind the target rather than going home.
            int incoming = IncomingValue(s, out var incomingAt, out bool anyIncoming);
            // A regroup needs the Regroup profile flag, an attack mission, fewer than 3 regroups,
            // and a home. The squad plus its incoming convoys must also be worth at least 35% of
            // the launch value. A launch worth 1000 needs 350.
            if (!home && _ctx.Profile.Regroup
                && s.Mission == SquadMission.Attack && s.Regroups < 3
                && (s.Value + incoming) * 100 >= s.LaunchValue * 35     // worth going again with
                && _ctx.HasHome)
            {
                s.Regroups++;
                Fix64 back = Fix64.Sqrt(AIContext.Dist2(s.Centroid, s.TargetPoint)) + Fix64.FromInt(30);
                // The regroup point is the nearest incoming convoy, or else at least 80 m back
                // from the target toward home. A squad 60 m away regroups 90 m back.
                s.RegroupPoint = anyIncoming ? incomingAt
                    : _ctx.ClampToMap(AIContext.Toward(s.TargetPoint, _ctx.Home, System.Math.Max(80, back.FloorToInt())));
                _ctx.Note($"squad #{s.Id} pulls back to regroup from {s.State} (x{s.Alive}, value {s.Value})");
                s.SetState(SquadState.Regroup, view.Turn);
                int[] all = Active(s);
                if (all.Length > 0)
                {
                    Order(Command.Simple(_ctx.Player, CommandType.SetStance, all, (byte)Stance.Aggressive));
                    Order(Command.Move(_ctx.Player, all, s.RegroupPoint, false));
                }
                s.LastOrderTurn = view.Turn;
                return;
            }
            _ctx.Note($"squad #{s.Id} retreats from {s.State} (x{s.Alive}, value {s.Value} of {s.LaunchValue}, enemy {EnemiesNear(s.Centroid, 30, out _)}+{ArmedBuildingsNear(s.Centroid, 24)}, {Fix64.Sqrt(AIContext.Dist2(s.Centroid, s.TargetPoint)).FloorToInt()} m from target)");
            s.SetState(SquadState.Retreat, view.Turn);
            int[] members = Active(s);
            if (members.Length > 0)
            {
                Order(Command.Simple(_ctx.Player, CommandType.SetStance, members, (byte)Stance.Aggressive));
                // A squad with no home stops where it is.
                Order(Command.Move(_ctx.Player, members, _ctx.HasHome ? GuardPoint : s.Centroid, false));
            }
            s.LastOrderTurn = view.Turn;
        }

        /// <summary>Value of the convoys on their way to a squad, and where the
        /// nearest of them is.</summary>
        private int IncomingValue(Squad to, out FixVec2 nearest, out bool any)
        {
            int v = 0; nearest = to.Centroid; any = false;
            Fix64 best = Fix64.MaxValue;
            foreach (var s in _squads)
            {
                if (s.Mission != SquadMission.Reinforce || s.Target != to.Id) continue;
                if (s.State == SquadState.Retreat || s.Alive == 0) continue;
                v += s.Value;
                var d = AIContext.Dist2(s.Centroid, to.Centroid);
                if (d < best) { best = d; nearest = s.Centroid; any = true; }
            }
            return v;
        }

        /// <summary>Wait at the regroup point until the squad has recovered
        /// enough to go again, or give up and go home.</summary>
        private void UpdateRegroup(Squad s)
        {
            var view = _ctx.View;
            int enemies = EnemiesNear(s.Centroid, 30, out var enemyAt);
            if (enemies > 0)
            {
                // Buildings are left out of the odds here, and any loss means going home for good.
                if (Fix64.FromInt(s.Value) < _ctx.Profile.RetreatRatio * enemies) { BeginRetreat(s, true); return; }
                if (view.Turn - s.LastOrderTurn >= 10)
                {
                    Order(Command.Move(_ctx.Player, Active(s, IsFighter), enemyAt, true));
                    s.LastOrderTurn = view.Turn;
                }
                return;
            }
            int waited = view.Turn - s.StateSince;
            int defence = _intel.EnemyValueNear(s.TargetPoint, 40);
            // A convoy on its way is waited for, up to a minute.
            bool waiting = IncomingValue(s, out _, out _) > 0 && waited < 60 * view.TurnsPerSecond;
            // Go again at 85% of launch value, or at half with at least 1.5 times the defence near
            // the target, or at half after 150 s. A launch of 1000 facing 300 of defence can go
            // again at 500.
            bool goAgain = !waiting
                && (s.Value * 100 >= s.LaunchValue * 85
                    || (s.Value * 2 >= s.LaunchValue && s.Value * 2 >= defence * 3)
                    || (waited > 150 * view.TurnsPerSecond && s.Value * 2 >= s.LaunchValue));
            if (goAgain)
            {
                _ctx.Note($"squad #{s.Id} goes again (x{s.Alive}, value {s.Value})");
                // Merged convoys can lift the value above the launch figure. Raising LaunchValue
                // makes later half-strength checks measure against the bigger force.
                s.LaunchValue = System.Math.Max(s.LaunchValue, s.Value);
                s.SetState(SquadState.Move, view.Turn);
                s.HasWaypoint = false;
                s.ProgressPoint = s.Centroid;
                s.ProgressTurn = view.Turn;
                return;
            }
            // After 240 s without recovering, the squad gives up and goes home.
            if (waited > 240 * view.TurnsPerSecond) { BeginRetreat(s, true); return; }
            if (view.Turn - s.LastOrderTurn > 20 * view.TurnsPerSecond)
            {
                int[] strays = Active(s, u => !AIContext.Within(u.Position, s.RegroupPoint, 16));
                if (strays.Length > 0) Order(Command.Move(_ctx.Player, strays, s.RegroupPoint, true));
                s.LastOrderTurn = view.Turn;
            }
        }

        /// <summary>Walk home and rejoin the home guard on arrival, or after
        /// 90 seconds on the way.</summary>
        private void UpdateRetreat(Squad s)
        {
            var view = _ctx.View;
            // The squad rejoins the guard within 26 m of the guard point, or after 90 s on the
            // road.
            if (AIContext.Within(s.Centroid, GuardPoint, 26) || view.Turn - s.StateSince > 90 * view.TurnsPerSecond)
            {
                Dissolve(s);
                return;
            }
            if (view.Turn - s.LastOrderTurn > 20 * view.TurnsPerSecond)
            {
                Order(Command.Move(_ctx.Player, Active(s), GuardPoint, false));
                s.LastOrderTurn = view.Turn;
            }
        }

        /// <summary>Hand a squad's members back to the home guard and drop it.</summary>
        private void Dissolve(Squad s)
        {
            // Garrisoned members go back too, and the home guard skips them while they stay
            // inside.
            for (int i = 0; i < s.Members.Count; i++) _home.Add(s.Members[i], s.Generations[i]);
            s.Members.Clear();
            s.Generations.Clear();
            _squads.Remove(s);
        }
    }
}
