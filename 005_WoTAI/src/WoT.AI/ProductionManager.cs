using System;
using System.Collections.Generic;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim.Commands;

namespace WarOfTimes.AI
{
    /// <summary>
    /// Builds soldiers at the barracks-side buildings.
    ///
    /// It computes the counter for every unit kind with the combat table, the hit points and
    /// the unit costs. It then steers the queues towards the enemy composition it has *seen*,
    /// weighted by how much of each kind was seen. Before enough has been seen it keeps the
    /// profile's mix.
    /// </summary>
    public sealed class ProductionManager
    {
        readonly AIContext _ctx;
        readonly IntelManager _intel;
        // Filled by CivChanged(): every line this civilization can field, plus the scout.
        int[] _fighters;
        /// <summary>
        /// Indexed by unit kind and sized to all units; -1 where we have nothing for that kind.
        /// </summary>
        readonly int[] _counter;                  // enemy kind -> our best counter
        public readonly int[] Mix;                // per line: how many of this are wanted
        public int WantRams;

        // Below these stocks, lines that need coal or iron are thinned out of the mix.
        public const int CoalShortBelow = 30, IronShortBelow = 40;

        public IReadOnlyList<int> Fighters { get { return _fighters; } }
        int[] _playerArmy;                        // the player's army by line
        int _playerArmyTotal;

        public bool GoldShort;                        // economy is holding gold (banking)
        public bool WantArmy = true;
        bool _ramReserved;                        // a siege engine is waiting for a trainer, not coin
        Cost _held;                               // what is set aside for it right now
        public bool GoldScarce;
        int _reviveAt = -1;                       // turn at which the general is revived
        long _countersFor = -1;

        public ProductionManager(AIContext ctx, IntelManager intel)
        {
            _ctx = ctx; _intel = intel;
            int n = ctx.Data.Units.Count;
            Mix = new int[n];
            _counter = new int[n];
            CivChanged();
        }

        /// <summary>Collects the lines this civilization has and recomputes the counters.</summary>
        internal void CivChanged()
        {
            var c = _ctx;
            var f = new List<int> { c.Spearman, c.Archer, c.Chariot };
            if (c.Swordsman >= 0) f.Add(c.Swordsman);
            if (c.Warband >= 0) f.Add(c.Warband);
            if (c.Crossbowman >= 0) f.Add(c.Crossbowman);
            if (c.Billman >= 0) f.Add(c.Billman);
            if (c.Terracotta >= 0) f.Add(c.Terracotta);
            if (c.Elephant >= 0) f.Add(c.Elephant);
            if (c.Savaran >= 0) f.Add(c.Savaran);
            if (c.Axeman >= 0) f.Add(c.Axeman);
            if (c.Boyar >= 0) f.Add(c.Boyar);
            if (c.Cannon >= 0) f.Add(c.Cannon);
            if (c.Mortar >= 0) f.Add(c.Mortar);
            f.Add(c.ScoutKind);
            _fighters = f.ToArray();
            _countersFor = -1;
            UpdateCounters();
        }

        void UpdateCounters()
        {
            // A line's counter changes with the era and with what each line currently trains,
            // so the counters are recomputed only when either changes.
            long key = _ctx.View.Era;
            // The key starts with the era, then folds in each line's current member in _fighters
            // order.
            foreach (int f in _fighters)
                key = key * 31 + _ctx.View.TrainKind(f);
            // A value of -1 in _countersFor forces a recompute. CivChanged sets it because the
            // line list itself has changed.
            if (key == _countersFor) return;
            _countersFor = key;
            for (int i = 0; i < _counter.Length; i++)
                _counter[i] = BestCounter(i);
        }

        /// <summary>A line whose current member can be trained and is an army unit.</summary>
        bool Trainable(int kind)
        {
            int k = _ctx.View.TrainKind(kind);
            return _ctx.View.CanTrainKind(k) && _ctx.RoleOf(k) == UnitRole.Army;
        }

        /// <summary>How quickly 'attacker' kills 'target' - the combat table, the target's
        /// bonus, and its cooldown.  Zero for a unit without an attack or one that only
        /// hits buildings.</summary>
        long Dps(int attacker, int target)
        {
            var a = _ctx.Data.Units[attacker];
            var t = _ctx.Data.Units[target];
            var att = a.Attack;
            if (att == null || att.BuildingsOnly) return 0;
            Fix64 d = att.Damage * _ctx.Data.Combat.Multiplier(att.Type, t.Armour);
            if (att.Bonus != null && (int)t.Armour < att.Bonus.Count)
                d = d * att.Bonus[(int)t.Armour];
            return (d / att.Cooldown).Raw;
        }

        /// <summary>
        /// The line (of those we can train) that beats 'enemy' for the fewest resources.
        /// </summary>
        int BestCounter(int enemy)
        {
            var e = _ctx.Data.Units[enemy];
            // An enemy that cannot fight units gets no counter (-1), so BuildMix leaves it out of
            // what counts as seen.
            if (e.Attack == null || e.Attack.BuildingsOnly) return -1;
            // Stays -1 when no line is trainable.
            int best = -1; long bestScore = long.MinValue;
            foreach (int line in _fighters)
                if (Trainable(line))
                {
                    var u = _ctx.Data.Units[_ctx.View.TrainKind(line)]; // the branch's current member
                    long cost = _ctx.UnitCost(u.Kind).Total, ecost = e.Cost.Total;
                    // Both sides use the same formula mirrored: own damage rate × range edge × own
                    // hit points × the other side's cost squared. Two identical units score 1000.
                    // If only our cost doubles, the score drops to 250, so cheaper answers win.
                    long mine = Dps(u.Kind, enemy) * RangeEdge(u, e) * u.Hp * ecost * ecost / 1000;
                    // Clamped to at least 1 so an enemy that cannot hurt this line does not divide
                    // by zero; such a line then gets a very large score.
                    long theirs = System.Math.Max(1, Dps(enemy, u.Kind) * RangeEdge(e, u) * e.Hp * cost * cost / 1000);
                    long score = mine * 1000 / theirs;
                    if (score > bestScore) { bestScore = score; best = line; }
                }
            return best;
        }

        static long RangeEdge(UnitDef attacker, UnitDef target)
        {
            // A ranged unit against a melee one doubles its edge; two ranged units, or two
            // melee units, trade evenly.
            return attacker.Attack != null && attacker.Attack.IsRanged &&
                   (target.Attack == null || !target.Attack.IsRanged) ? 2 : 1;
        }

        /// <summary>The counter for this unit, or -1 if we have nothing for it.</summary>
        public int CounterTo(int enemyKind) { return _counter[enemyKind]; }

        /// <summary>What to build to meet what has been seen.</summary>
        void BuildMix()
        {
            Array.Clear(Mix, 0, Mix.Length);
            var p = _ctx.Profile.ArmyMix;
            // ArmyMix is read by position: 0 spearman, 1 archer, 2 chariot, 3 swordsman, 4
            // warband.
            Mix[_ctx.Spearman] = p[0]; Mix[_ctx.Archer] = p[1]; Mix[_ctx.Chariot] = p[2];
            // Without a swordsman line, its share folds into the spearmen. The warband share does
            // the same unless warbands can be trained now.
            Mix[_ctx.Swordsman >= 0 ? _ctx.Swordsman : _ctx.Spearman] += p[3];
            Mix[_ctx.Warband >= 0 && Trainable(_ctx.Warband) ? _ctx.Warband : _ctx.Spearman] += p[4];
            // Half of the archer line becomes crossbowmen.
            if (_ctx.Crossbowman >= 0 && Trainable(_ctx.Crossbowman))
            { Mix[_ctx.Crossbowman] += Mix[_ctx.Archer] / 2; Mix[_ctx.Archer] -= Mix[_ctx.Archer] / 2; }
            // Billmen take a third of the spearmen and half of the swordsmen - only where we
            // can train them.
            if (_ctx.Billman >= 0 && Trainable(_ctx.Billman))
            { int sw = _ctx.Swordsman >= 0 ? Mix[_ctx.Swordsman] / 2 : 0;
              // The conversions run in this order, and each takes from what the earlier ones left.
              // Spearmen 9 and swordsmen 6 give billmen 3 + 3, leaving 6 and 3 for the terracotta
              // step.
              int move = Mix[_ctx.Spearman] / 3; Mix[_ctx.Billman] += move + sw;
              Mix[_ctx.Spearman] -= move; if (_ctx.Swordsman >= 0) Mix[_ctx.Swordsman] -= sw; }
            // Terracotta soldiers take a quarter of the spearmen and half of the swordsmen.
            if (_ctx.Terracotta >= 0 && Trainable(_ctx.Terracotta))
            { int sw = _ctx.Swordsman >= 0 ? Mix[_ctx.Swordsman] / 2 : 0;
              int move = Mix[_ctx.Spearman] / 4; Mix[_ctx.Terracotta] += move + sw;
              Mix[_ctx.Spearman] -= move; if (_ctx.Swordsman >= 0) Mix[_ctx.Swordsman] -= sw; }
            // Elephants take half of the chariots and a quarter of the swordsmen.
            if (_ctx.Elephant >= 0 && Trainable(_ctx.Elephant))
            { int ch = Mix[_ctx.Chariot] / 2; int sw = _ctx.Swordsman >= 0 ? Mix[_ctx.Swordsman] / 4 : 0;
              Mix[_ctx.Elephant] += ch + sw;
              Mix[_ctx.Chariot] -= ch; if (_ctx.Swordsman >= 0) Mix[_ctx.Swordsman] -= sw; }
            // Savaran take half of the chariots and a quarter of the archers.
            if (_ctx.Savaran >= 0 && Trainable(_ctx.Savaran))
            { int ch = Mix[_ctx.Chariot] / 2; int ar = Mix[_ctx.Archer] / 4;
              Mix[_ctx.Savaran] += ch + ar;
              Mix[_ctx.Chariot] -= ch; Mix[_ctx.Archer] -= ar; }
            // Half of the swordsman line becomes axemen.
            if (_ctx.Axeman >= 0 && Trainable(_ctx.Axeman) && _ctx.Swordsman >= 0)
            { int m = Mix[_ctx.Swordsman] / 2; Mix[_ctx.Axeman] += m; Mix[_ctx.Swordsman] -= m; }
            // Half of the chariot line becomes boyars.
            if (_ctx.Boyar >= 0 && Trainable(_ctx.Boyar))
            { int m = Mix[_ctx.Chariot] / 2; Mix[_ctx.Boyar] += m; Mix[_ctx.Chariot] -= m; }
            if (_ctx.Cannon >= 0 && _ctx.Profile.CannonShare > 0 && Trainable(_ctx.Cannon))
            {
                // The profile's cannon share is taken from the spearmen and the archers.
                int share = _ctx.Profile.CannonShare;
                // A share of 5 takes up to 2 spearmen and up to 3 archers, each capped by what the
                // line still holds. The siege line can therefore get less than its share.
                int sp = System.Math.Min(Mix[_ctx.Spearman], share / 2), ar = System.Math.Min(Mix[_ctx.Archer], share - share / 2);
                Mix[_ctx.Cannon] += sp + ar; Mix[_ctx.Spearman] -= sp; Mix[_ctx.Archer] -= ar;
            }
            // The mortar share likewise.
            if (_ctx.Mortar >= 0 && _ctx.Profile.MortarShare > 0 && Trainable(_ctx.Mortar))
            { int share = _ctx.Profile.MortarShare;
              int sp = System.Math.Min(Mix[_ctx.Spearman], share / 2), ar = System.Math.Min(Mix[_ctx.Archer], share - share / 2);
              Mix[_ctx.Mortar] += sp + ar; Mix[_ctx.Spearman] -= sp; Mix[_ctx.Archer] -= ar; }
            // The scout takes a quarter of the chariot line.
            if (Trainable(_ctx.ScoutKind))
            { int sc = Mix[_ctx.Chariot] / 4; Mix[_ctx.ScoutKind] += sc; Mix[_ctx.Chariot] -= sc; }
            // Caretaking reshapes the mix before the counters are added, so what was seen still
            // pulls on it.
            if (_ctx.Caretaker) FollowPlayer();
            // Only enemies we have a counter for count.  Once enough has been seen (and the
            // profile's accuracy roll succeeds) the mix is halved and the counters get their
            // share of what was seen.
            int seen = 0;
            for (int e = 0; e < _intel.EnemyKindValue.Length; e++)
                if (_counter[e] >= 0) seen += _intel.EnemyKindValue[e];
            // The accuracy roll is made on every Step, so a failed roll keeps the profile mix only
            // until the next tick.
            if (seen >= 300 && _ctx.Rng.Chance(_ctx.Profile.CounterAccuracy))
            {
                // Halving first keeps the profile's lines in play alongside the counters.
                for (int l = 0; l < Mix.Length; l++) Mix[l] /= 2;
                for (int e = 0; e < _intel.EnemyKindValue.Length; e++)
                {
                    int l = _counter[e];
                    if (l >= 0 && _intel.EnemyKindValue[e] != 0)
                        Mix[l] += (int)(50L * _intel.EnemyKindValue[e] / seen);
                }
            }
            // Gold-heavy units cannot be afforded while gold is being banked - get them off
            // the mix as well.
            if (_ctx.View.Stock(ResourceType.Gold) < 150 && GoldShort)
                foreach (int f in _fighters)
                    if (_ctx.UnitCost(f).Gold > 0) Mix[f] /= 3;
            // Coal/iron lines: off the mix once the stock runs down to the floor.
            if (_ctx.View.Stock(ResourceType.Iron) < IronShortBelow)
                foreach (int f in _fighters)
                    if (_ctx.UnitCost(f).Iron > 0) Mix[f] /= 3;
            // Like the gold and iron checks, this divides by three and compounds with them. A line
            // costing both iron and coal ends at a ninth when both run low.
            if (_ctx.View.Stock(ResourceType.Coal) < CoalShortBelow)
                foreach (int f in _fighters)
                    if (_ctx.UnitCost(f).Coal > 0) Mix[f] /= 3;
        }

        /// <summary>While caretaking, the surviving player's own army is the reference force:
        /// each line wanted at a quarter of what the AI would pick anyway, plus three quarters
        /// of what the player has.</summary>
        void FollowPlayer()
        {
            TakePlayerArmy();
            // Below 200 the profile mix is kept as it is.
            if (_playerArmyTotal < 200) return; // next to nothing left to protect
            // For example, a mix of 20 and a line holding 300 of 600 player value gives 5 + 37 =
            // 42.
            for (int l = 0; l < Mix.Length; l++)
                Mix[l] = Mix[l] / 4 + (int)(75L * _playerArmy[l] / _playerArmyTotal);
        }

        /// <summary>The kind the player has most of, once there is an army to look at; -1 before
        /// then.</summary>
        public int PlayerMainKind()
        {
            TakePlayerArmy();
            int best = -1;
            // Comparison is strict, so on a tie the lower line index wins.
            for (int l = 0; l < _playerArmy.Length; l++)
                if (_playerArmy[l] > 0 && (best < 0 || _playerArmy[l] > _playerArmy[best]))
                    best = l;
            return best;
        }

        void TakePlayerArmy()
        {
            // Computed once and kept until Step clears it; Step does that only outside caretaking.
            if (_playerArmy != null) return;
            _playerArmy = new int[Mix.Length];
            _playerArmyTotal = 0;
            foreach (var u in _ctx.View.Own)
                if (_ctx.RoleOf(u.Kind) == UnitRole.Army)
                { _playerArmy[_ctx.LineOf(u.Kind)] += _ctx.ValueOf(u.Kind);
                  _playerArmyTotal += _ctx.ValueOf(u.Kind); }
        }

        /// <summary>
        /// One tick: queue soldiers at this captain's fighting buildings, the most-wanted-
        /// and-emptiest line first, at most two at a time (one on easy or while caretaking).
        /// Rams come first while they are wanted and the army is strong enough.
        /// </summary>
        public void Step()
        {
            // Runs before the WantArmy check, so the general is revived even while no army is
            // wanted.
            ReviveGeneral();
            if (!_ctx.Caretaker) _playerArmy = null;
            if (!WantArmy || _ctx.HandingBack) return;
            // Counters come before the mix because BuildMix reads _counter.
            UpdateCounters();
            BuildMix();
            var v = _ctx.View;
            var have = new int[Mix.Length];
            int armyValue = 0, rams = 0, scouts = 0, siege = 0;
            foreach (var u in v.Own)
            {
                if (_ctx.LineOf(u.Kind) == _ctx.Ram) rams++;
                if (u.Kind == _ctx.ScoutKind) scouts++;
                if (_ctx.RoleOf(u.Kind) == UnitRole.Army)
                { have[_ctx.LineOf(u.Kind)] += _ctx.ValueOf(u.Kind); armyValue += _ctx.ValueOf(u.Kind); }
            }
            int cap = _ctx.Profile.Difficulty == AIDifficulty.Easy || _ctx.Caretaker ? 1 : 2;
            int pending = 0;
            // Each ram-capable building with anything queued counts as one pending ram, whatever
            // it is training.
            foreach (var b in v.OwnBuildings)
                if (b.Complete && b.Def.CanTrain(_ctx.Ram)) pending += b.QueueCount > 0 ? 1 : 0;
            // Reserved only when fewer rams exist or are pending than wanted, something can train
            // one, and the army has three quarters of AttackMinValue (for example 300 of 400).
            _ramReserved = rams + pending < WantRams && HasTrainer(_ctx.Ram) && armyValue >= _ctx.Profile.AttackMinValue * 3 / 4;
            // Banking gold for the rams only while gold is scarce - the hold is at most what
            // the rams still wanted cost.
            var ramCost = _ctx.UnitCost(_ctx.Ram);
            int remaining = WantRams - rams - pending;
            // The hold is clamped between 0 and remaining × the ram's gold. Two rams still wanted
            // at 100 gold each hold at most 200, and never more than is spendable.
            int hold = GoldScarce && remaining > 0 && HasTrainer(_ctx.Ram)
                ? System.Math.Min(System.Math.Max(0, _ctx.Spendable(ResourceType.Gold)), remaining * ramCost.Gold) : 0;
            _held = _ramReserved ? ramCost : new Cost();
            // The gold part is raised to the hold if that is larger. Other resources keep the
            // ram's cost, or zero.
            if (hold > _held.Gold) _held = _held.With(ResourceType.Gold, hold);
            _ctx.Reserve(_held);

            // The caretaker's troops follow the player's own army (FollowPlayer shapes
            // the mix), bought at the buildings that train it - most wanted line each.
            var buildings = _ctx.Caretaker ? MostWantedFirst(have, armyValue) : v.OwnBuildings;
            foreach (var b in buildings)
            {
                if (!b.Complete || b.Def.Trains.Count == 0) continue;
                if (_ctx.IsTownCentre(b.Def.Index)) continue;
                if (b.QueueCount >= cap) continue;
                if (b.TrainingBlockedByHousing) continue;
                if (b.Research >= 0) continue;
                if (!_ctx.CanAct) continue;
                int kind = Choose(b, have, armyValue, ref rams, ref scouts);
                if (kind < 0) continue;
                var cost = _ctx.UnitCost(kind);
                bool ram = kind == _ctx.Ram;
                // A ram may be paid out of its own hold.
                if (ram ? !CanBuyRam() : !_ctx.CanSpend(cost)) continue;
                // A refused order ends this tick's training at every building.
                if (!_ctx.Issue(Command.Train(_ctx.Player, b.Id, kind, 1))) break;
                // The hold is released before Spend and the rest is reserved again, so coin paid
                // for the ram is not also counted as held.
                if (ram) { _ctx.Release(_held); _held = _held.MinusClamped(cost); _ctx.Reserve(_held); _ramReserved = false; }
                // Updating have and armyValue lets the next building weigh this unit, which
                // spreads orders over lines.
                _ctx.Spend(cost); have[kind] += _ctx.ValueOf(kind); armyValue += _ctx.ValueOf(kind);
            }
        }

        /// <summary>The player's army buildings in deficit order for the caretaking pick:
        /// (mix share × (army value + 100)) − 100×have, best first. Insertion sort — a
        /// captain has only a handful of army buildings.</summary>
        List<BuildingInfo> MostWantedFirst(int[] have, int armyValue)
        {
            var built = new List<BuildingInfo>();
            var score = new List<long>();
            foreach (var b in _ctx.View.OwnBuildings)
            {
                if (!b.Complete || b.Def.Trains.Count == 0 || _ctx.IsTownCentre(b.Def.Index)) continue;
                long s = long.MinValue;
                foreach (int k in b.Def.Trains)
                    if (_ctx.RoleOf(_ctx.View.TrainKind(k)) == UnitRole.Army)
                        s = System.Math.Max(s, Mix[k] * (long)(armyValue + 100) - 100L * have[k]);
                // New entries go after equal scores, so ties keep building order. A building with
                // no army line scores long.MinValue and goes last.
                int at = built.Count;
                while (at > 0 && score[at - 1] < s) at--;
                built.Insert(at, b); score.Insert(at, s);
            }
            return built;
        }

        /// <summary>Whether a ram can be paid for, counting what is held for it.</summary>
        bool CanBuyRam()
        {
            // The ram's own hold is released for the check so it counts as spendable, then put
            // back whatever the answer.
            _ctx.Release(_held);
            bool yes = _ctx.CanSpend(_ctx.UnitCost(_ctx.Ram));
            _ctx.Reserve(_held);
            return yes;
        }

        bool HasTrainer(int kind)
        {
            foreach (var b in _ctx.View.OwnBuildings)
                if (b.Complete && b.Def.CanTrain(kind)) return true;
            return false;
        }

        int Choose(BuildingInfo b, int[] have, int armyValue, ref int rams, ref int scouts)
        {
            var trains = b.Def.Trains;
            bool hasRam = false, hasScout = false;
            foreach (int k in trains)
            {
                if (k == _ctx.Ram) hasRam = true;
                if (k == _ctx.ScoutKind) hasScout = true;
            }
            bool strong = armyValue >= _ctx.Profile.AttackMinValue * 3 / 4;
            // rams is passed by ref, so a later building in the same tick sees this ram and stops
            // at WantRams.
            if (hasRam && rams < WantRams && strong && CanBuyRam()) { rams++; return _ctx.Ram; }
            // One scout while no enemy base is known and the scout line is not upgraded yet.
            if (hasScout && scouts == 0 && _ctx.View.TrainKind(_ctx.ScoutKind) == _ctx.ScoutKind
                && !AnyEnemyBaseKnown() && _ctx.Profile.Difficulty != AIDifficulty.Easy && !_ctx.Caretaker)
            { scouts++; return _ctx.ScoutKind; }

            int best = -1; long bestScore = long.MinValue;
            foreach (int k in trains)
            {
                if (Mix[k] == 0 || !Trainable(k)) continue;
                // This is a deficit score. A mix of 10, army value 500 and 30 of this line held
                // gives 10 × 600 − 3000 = 3000.
                long s = Mix[k] * (long)(armyValue + 100) - 100L * have[k];
                // A siege engine is only built while its line is short.
                if ((k == _ctx.Cannon || k == _ctx.Mortar) && s < 0) continue;
                // What cannot be paid for now goes last.
                if (!_ctx.CanSpend(_ctx.UnitCost(k))) s -= 1_000_000;
                // An unaffordable line wins only when nothing affordable is wanted; Step then
                // skips the building this tick.
                if (s > bestScore) { bestScore = s; best = k; }
            }
            return best;
        }

        public bool AnyEnemyBaseKnown()
        {
            for (int p = 0; p < _ctx.View.Players; p++)
                if (p != _ctx.Player && !_ctx.View.IsDefeated(p) && _intel.KnowsBaseOf(p)) return true;
            return false;
        }

        /// <summary>A dead general is revived at the capital - at once, or after a minute
        /// on easy.</summary>
        void ReviveGeneral()
        {
            var v = _ctx.View;
            if (!v.GeneralDead || !v.CanReviveGeneral || !_ctx.HasCapital)
            { _reviveAt = -1; return; }
            // Set once when the general first becomes revivable. It is reset to -1 whenever that
            // stops, so a later death starts a fresh delay.
            if (_reviveAt < 0)
                _reviveAt = v.Turn + (_ctx.Profile.Difficulty == AIDifficulty.Easy
                    ? 60 * v.TurnsPerSecond : 0);
            if (v.Turn < _reviveAt) return;
            var cost = _ctx.UnitCost(_ctx.General);
            // If unaffordable, the cost is reserved so other spending leaves room, and the revive
            // is retried on the next Step.
            if (!_ctx.CanSpend(cost)) { _ctx.Reserve(cost); return; }
            // Paid only if the command was accepted.
            if (_ctx.Issue(Command.ReviveGeneral(_ctx.Player, _ctx.Capital.Id))) _ctx.Spend(cost);
        }
    }
}
