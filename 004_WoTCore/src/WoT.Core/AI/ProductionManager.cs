using System;
using System.Collections.Generic;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim.Commands;

namespace WarOfTimes.AI
{
    public sealed class ProductionManager
    {
        private readonly AIContext _ctx;
        private readonly IntelManager _intel;
        private int[] _fighters;
        private readonly int[] _counter;
        public readonly int[] Mix;
        public IReadOnlyList<int> Fighters { get { return _fighters; } }
        public bool WantArmy = true;
        public int WantRams;
        private int _reviveAt = -1;
        private long _countersFor = -1;
        public const int CoalShortBelow = 30;
        public const int IronShortBelow = 40;
        private int[] _playerArmy;
        private int _playerArmyTotal;
        public bool GoldShort;
        private bool _ramReserved;
        private Cost _held;
        public bool GoldScarce;
        public ProductionManager(AIContext ctx, IntelManager intel)
        {
            _ctx = ctx;
            _intel = intel;
            int n = ctx.Data.Units.Count;
            // Indexed by unit kind, like _counter. CivChanged comes last because it fills
            // _counter.
            Mix = new int[n];
            _counter = new int[n];
            CivChanged();
        }

        internal void CivChanged()
        {
            AIContext c = _ctx;
            // Spearman, Archer, Chariot and the scout are always fighters; the other kinds only
            // where this civilisation has them (index 0 or more).
            var list = new List<int> { c.Spearman, c.Archer, c.Chariot };
            if (c.Swordsman >= 0) { list.Add(c.Swordsman); }
            if (c.Warband >= 0) { list.Add(c.Warband); }
            if (c.Crossbowman >= 0) { list.Add(c.Crossbowman); }
            if (c.Billman >= 0) { list.Add(c.Billman); }
            if (c.Terracotta >= 0) { list.Add(c.Terracotta); }
            if (c.Elephant >= 0) { list.Add(c.Elephant); }
            if (c.Savaran >= 0) { list.Add(c.Savaran); }
            if (c.Axeman >= 0) { list.Add(c.Axeman); }
            if (c.Boyar >= 0) { list.Add(c.Boyar); }
            if (c.Cannon >= 0) { list.Add(c.Cannon); }
            if (c.Mortar >= 0) { list.Add(c.Mortar); }
            list.Add(c.ScoutKind);
            _fighters = list.ToArray();
            // Forgets the old key so the counters are rebuilt for the new fighter list even if the
            // key comes out the same.
            _countersFor = -1;
            UpdateCounters();
        }

        // ---- knowledge of combat ---------------------------------------------
        //
        // A unit's strength against another, by the damage it can do the other over
        // the time the other lives, with the bonus a faced armour type adds. Not an
        // assumed table; the rules do the maths, so a changed unit or a civilisation
        // with its own unit makes its own counters with no change here.
        #region counters

        // Recomputed only when what can be trained changes - after an advance or a
        // civilisation pick - never in the fighting loop.
        private void UpdateCounters()
        {
            long key = _ctx.View.Era;
            foreach (int f in _fighters)
            {
                // The key folds in the era and what each fighter trains as, so an upgrade that
                // changes any of them forces a recompute.
                key = key * 31 + _ctx.View.TrainKind(f);
            }
            if (key == _countersFor) { return; }
            _countersFor = key;
            for (int k = 0; k < _counter.Length; k++)
            {
                _counter[k] = BestCounter(k);
            }
        }

        // Our own route to a kind: where it is trained here, or where a superseded
        // kind trains and becomes this one.
        private bool Trainable(int kind)
        {
            int trained = _ctx.View.TrainKind(kind);
            // Tests the kind this one trains as, which must be trainable and an army unit.
            return _ctx.View.CanTrainKind(trained) && _ctx.RoleOf(trained) == UnitRole.Army;
        }

        // Damage per tick, as the raw fixed-point value.
        private long Dps(int attacker, int target)
        {
            UnitDef a = _ctx.Data.Units[attacker];
            UnitDef t = _ctx.Data.Units[target];
            AttackDef atk = a.Attack;
            if (atk == null || atk.BuildingsOnly) { return 0; }
            Fix64 dmg = atk.Damage * _ctx.Data.Combat.Multiplier(atk.Type, t.Armour);
            // The bonus applies only where the list has an entry for the target's armour.
            if (atk.Bonus != null && (byte)t.Armour < atk.Bonus.Count) { dmg *= atk.Bonus[(byte)t.Armour]; }
            return (dmg / atk.Cooldown).Raw;
        }

        private int BestCounter(int enemy)
        {
            UnitDef e = _ctx.Data.Units[enemy];
            // An enemy that cannot fight units, or only hits buildings, has no counter (-1).
            if (e.Attack == null || e.Attack.BuildingsOnly) { return -1; }
            int best = -1;
            long bestScore = long.MinValue;
            foreach (int f in _fighters)
            {
                if (!Trainable(f)) { continue; }
                UnitDef u = _ctx.Data.Units[_ctx.View.TrainKind(f)];
                long cu = _ctx.UnitCost(u.Kind).Total;
                long ce = e.Cost.Total;
                // Score is our damage times our life over theirs, each side weighted by the square
                // of the other's cost, so a cheap answer to a dear unit wins. Example: equal
                // damage and health, ours costing 50 and theirs 100, gives ours four times theirs
                // and a score of 4000.
                long ours = Dps(u.Kind, enemy) * RangeEdge(u, e) * u.Hp * ce * ce / 1000L;
                // Floored at 1 so a target that cannot hurt us does not divide by zero.
                long theirs = System.Math.Max(1L, Dps(enemy, u.Kind) * RangeEdge(e, u) * e.Hp * cu * cu / 1000L);
                long score = ours * 1000L / theirs;
                if (score > bestScore) { bestScore = score; best = f; }
            }
            // Returns the fighter entry, not its trained replacement; -1 when nothing is
            // trainable.
            return best;
        }

        // A ranged unit strikes before a melee one reaches it, so its tick of
        // damage lands first.
        private static long RangeEdge(UnitDef a, UnitDef b)
        {
            // 2 only for ranged against unranged; every other pairing is even.
            return a.Attack != null && a.Attack.IsRanged && (b.Attack == null || !b.Attack.IsRanged) ? 2 : 1;
        }

        public int CounterTo(int enemyKind) { return _counter[enemyKind]; }
        #endregion

        #region opposition

        // ---- what the army is made of ----------------------------------------
        //
        // From the profile, shared out among the kinds this civilisation and era can
        // train, then shifted toward counters of what the enemy is seen fielding.
        private void BuildMix()
        {
            Array.Clear(Mix, 0, Mix.Length);
            int[] p = _ctx.Profile.ArmyMix;
            Mix[_ctx.Spearman] = p[0];
            Mix[_ctx.Archer] = p[1];
            Mix[_ctx.Chariot] = p[2];
            // Without a swordsman, its profile share goes to the spears; the warband's likewise
            // without a trainable warband.
            Mix[_ctx.Swordsman >= 0 ? _ctx.Swordsman : _ctx.Spearman] += p[3];
            Mix[_ctx.Warband >= 0 && Trainable(_ctx.Warband) ? _ctx.Warband : _ctx.Spearman] += p[4];
            if (_ctx.Crossbowman >= 0 && Trainable(_ctx.Crossbowman))
            {
                Mix[_ctx.Crossbowman] += Mix[_ctx.Archer] / 2;
                Mix[_ctx.Archer] -= Mix[_ctx.Archer] / 2;
            }
            // Each conversion below takes from the shares as the earlier ones left them, so their
            // order changes the result.
            if (_ctx.Billman >= 0 && Trainable(_ctx.Billman))
            {
                int half = Mix[_ctx.Spearman] / 3;
                int swords = _ctx.Swordsman >= 0 ? Mix[_ctx.Swordsman] / 2 : 0;
                Mix[_ctx.Billman] += half + swords;
                Mix[_ctx.Spearman] -= half;
                if (_ctx.Swordsman >= 0) { Mix[_ctx.Swordsman] -= swords; }
            }
            if (_ctx.Terracotta >= 0 && Trainable(_ctx.Terracotta))
            {
                // A quarter of the spears and half the swordsmen become it.
                int half = Mix[_ctx.Spearman] / 4;
                int swords = _ctx.Swordsman >= 0 ? Mix[_ctx.Swordsman] / 2 : 0;
                Mix[_ctx.Terracotta] += half + swords;
                Mix[_ctx.Spearman] -= half;
                if (_ctx.Swordsman >= 0) { Mix[_ctx.Swordsman] -= swords; }
            }
            if (_ctx.Elephant >= 0 && Trainable(_ctx.Elephant))
            {
                // Paid for out of half the chariots and a quarter of the swords.
                int half = Mix[_ctx.Chariot] / 2;
                int swords = _ctx.Swordsman >= 0 ? Mix[_ctx.Swordsman] / 4 : 0;
                Mix[_ctx.Elephant] += half + swords;
                Mix[_ctx.Chariot] -= half;
                if (_ctx.Swordsman >= 0) { Mix[_ctx.Swordsman] -= swords; }
            }
            if (_ctx.Savaran >= 0 && Trainable(_ctx.Savaran))
            {
                // Half out of the chariots and a quarter out of the bow.
                int half = Mix[_ctx.Chariot] / 2;
                int bow = Mix[_ctx.Archer] / 4;
                Mix[_ctx.Savaran] += half + bow;
                Mix[_ctx.Chariot] -= half;
                Mix[_ctx.Archer] -= bow;
            }
            if (_ctx.Axeman >= 0 && Trainable(_ctx.Axeman) && _ctx.Swordsman >= 0)
            {
                // Half of the sword share.
                int half = Mix[_ctx.Swordsman] / 2;
                Mix[_ctx.Axeman] += half;
                Mix[_ctx.Swordsman] -= half;
            }
            if (_ctx.Boyar >= 0 && Trainable(_ctx.Boyar))
            {
                // Half of the chariot share.
                int half = Mix[_ctx.Chariot] / 2;
                Mix[_ctx.Boyar] += half;
                Mix[_ctx.Chariot] -= half;
            }
            // Only the profile's own share, taken out of the spears and the bow.
            if (_ctx.Cannon >= 0 && _ctx.Profile.CannonShare > 0 && Trainable(_ctx.Cannon))
            {
                int share = _ctx.Profile.CannonShare;
                // Capped by what the spears and bow still hold, so neither goes negative. Example:
                // a share of 15 takes 7 from the spears and 8 from the bow.
                int off = System.Math.Min(Mix[_ctx.Spearman], share / 2);
                int arc = System.Math.Min(Mix[_ctx.Archer], share - share / 2);
                Mix[_ctx.Cannon] += off + arc;
                Mix[_ctx.Spearman] -= off;
                Mix[_ctx.Archer] -= arc;
            }
            if (_ctx.Mortar >= 0 && _ctx.Profile.MortarShare > 0 && Trainable(_ctx.Mortar))
            {
                int share = _ctx.Profile.MortarShare;
                int off = System.Math.Min(Mix[_ctx.Spearman], share / 2);
                int arc = System.Math.Min(Mix[_ctx.Archer], share - share / 2);
                Mix[_ctx.Mortar] += off + arc;
                Mix[_ctx.Spearman] -= off;
                Mix[_ctx.Archer] -= arc;
            }
            if (Trainable(_ctx.ScoutKind))
            {
                int part = Mix[_ctx.Chariot] / 4;
                Mix[_ctx.ScoutKind] += part;
                Mix[_ctx.Chariot] -= part;
            }
            if (_ctx.Caretaker) { FollowPlayer(); }
            int sum = 0;
            // Only enemy kinds that have a counter count toward the total.
            for (int k = 0; k < _intel.EnemyKindValue.Length; k++)
            {
                if (_counter[k] >= 0) { sum += _intel.EnemyKindValue[k]; }
            }
            // Once enough of the enemy has been seen, and as often as the profile's
            // accuracy allows, half the mix goes to counters of what it fields.
            if (sum >= 300 && _ctx.Rng.Chance(_ctx.Profile.CounterAccuracy))
            {
                for (int u = 0; u < Mix.Length; u++) { Mix[u] /= 2; }
                for (int k = 0; k < _intel.EnemyKindValue.Length; k++)
                {
                    int c = _counter[k];
                    if (c >= 0 && _intel.EnemyKindValue[k] != 0)
                    {
                        // At most 50 points are added in all, split by value seen. Example: 200 of
                        // a kind and 100 of another, with sum 300, add 33 and 16 to their
                        // counters.
                        Mix[c] += (int)(50L * _intel.EnemyKindValue[k] / sum);
                    }
                }
            }
            // A shortage cuts the share of every kind that needs the missing resource.
            if (_ctx.View.Stock(ResourceType.Gold) < 150 && GoldShort)
            {
                // A kind needing two or three missing resources is divided each time, e.g. by 9
                // for two.
                foreach (int f in _fighters) { if (_ctx.UnitCost(f).Gold > 0) { Mix[f] /= 3; } }
            }
            if (_ctx.View.Stock(ResourceType.Iron) < IronShortBelow)
            {
                foreach (int f in _fighters) { if (_ctx.UnitCost(f).Iron > 0) { Mix[f] /= 3; } }
            }
            if (_ctx.View.Stock(ResourceType.Coal) < CoalShortBelow)
            {
                foreach (int f in _fighters) { if (_ctx.UnitCost(f).Coal > 0) { Mix[f] /= 3; } }
            }
        }

        // Toward what the player is actually fielding, by line.
        private void FollowPlayer()
        {
            TakePlayerArmy();
            // Below 200 of player army value the mix is left as built. Otherwise a quarter of it
            // stays and 75 points follow the player's lines.
            if (_playerArmyTotal < 200) { return; }
            for (int k = 0; k < Mix.Length; k++)
            {
                Mix[k] = Mix[k] / 4 + (int)(75L * _playerArmy[k] / _playerArmyTotal);
            }
        }

        public int PlayerMainKind()
        {
            TakePlayerArmy();
            int best = -1;
            for (int k = 0; k < _playerArmy.Length; k++)
            {
                // Strict greater-than keeps the lower index on a tie; -1 when the player has no
                // army.
                if (_playerArmy[k] > 0 && (best < 0 || _playerArmy[k] > _playerArmy[best])) { best = k; }
            }
            return best;
        }

        private void TakePlayerArmy()
        {
            // Taken once and reused until Step clears it, which it does only while not a
            // caretaker.
            if (_playerArmy != null) { return; }
            _playerArmy = new int[Mix.Length];
            _playerArmyTotal = 0;
            foreach (UnitInfo o in _ctx.View.Own)
            {
                if (_ctx.RoleOf(o.Kind) == UnitRole.Army)
                {
                    _playerArmy[_ctx.LineOf(o.Kind)] += _ctx.ValueOf(o.Kind);
                    _playerArmyTotal += _ctx.ValueOf(o.Kind);
                }
            }
        }

        #endregion

        public void Step()
        {
            // Runs before the WantArmy check, so the general is called back even when no army is
            // wanted.
            ReviveGeneral();
            if (!_ctx.Caretaker) { _playerArmy = null; }
            if (!WantArmy || _ctx.HandingBack) { return; }
            UpdateCounters();
            BuildMix();
            PlayerView me = _ctx.View;
            int[] have = new int[Mix.Length];
            int armyValue = 0;
            int rams = 0;
            int scouts = 0;
            foreach (UnitInfo u in me.Own)
            {
                if (_ctx.LineOf(u.Kind) == _ctx.Ram) { rams++; }
                if (u.Kind == _ctx.ScoutKind) { scouts++; }
                if (_ctx.RoleOf(u.Kind) != UnitRole.Army) { continue; }
                have[_ctx.LineOf(u.Kind)] += _ctx.ValueOf(u.Kind);
                armyValue += _ctx.ValueOf(u.Kind);
            }
            // How many units a building may have queued before it is skipped.
            int queue = _ctx.Profile.Difficulty == AIDifficulty.Easy || _ctx.Caretaker ? 1 : 2;

            // Rams already in a queue count toward the ones wanted.
            int queuedRams = 0;
            foreach (BuildingInfo b in me.OwnBuildings)
            {
                // One per complete ram building with anything queued, whatever the queue holds.
                if (b.Complete && b.Def.CanTrain(_ctx.Ram)) { queuedRams += b.QueueCount > 0 ? 1 : 0; }
            }
            // A ram is saved for only while short of the wanted number, with a
            // building that trains it, and with an army close to worth sending.
            _ramReserved = rams + queuedRams < WantRams && HasTrainer(_ctx.Ram)
                && armyValue >= _ctx.Profile.AttackMinValue * 3 / 4;
            Cost ramCost = _ctx.UnitCost(_ctx.Ram);
            int need = WantRams - rams - queuedRams;
            // When gold is scarce, the gold for the missing rams is held back as well.
            int ramGold = GoldScarce && need > 0 && HasTrainer(_ctx.Ram)
                ? System.Math.Min(System.Math.Max(0, _ctx.Spendable(ResourceType.Gold)), need * ramCost.Gold) : 0;
            _held = _ramReserved ? ramCost : default;
            if (ramGold > _held.Gold) { _held = _held.With(ResourceType.Gold, ramGold); }
            _ctx.Reserve(_held);
            // From here rams includes queued ones, so Choose does not order past WantRams.
            rams += queuedRams;

            // A caretaker serves the buildings whose units the mix wants most first;
            // otherwise the town's own order.
            foreach (BuildingInfo b in _ctx.Caretaker ? MostWantedFirst(have, armyValue) : me.OwnBuildings)
            {
                if (!b.Complete || b.Def.Trains.Count == 0) { continue; }
                if (_ctx.IsTownCentre(b.Def.Index)) { continue; }
                if (b.QueueCount >= queue || b.TrainingBlockedByHousing) { continue; }
                if (b.Research >= 0) { continue; }
                if (!_ctx.CanAct) { continue; }
                int pick = Choose(b, have, armyValue, ref rams, ref scouts);
                if (pick < 0) { continue; }
                Cost c = _ctx.UnitCost(pick);
                bool isRam = pick == _ctx.Ram;
                if (isRam ? !CanBuyRam() : !_ctx.CanSpend(c)) { continue; }
                // A refused command ends the step rather than trying other buildings.
                if (!_ctx.Issue(Command.Train(_ctx.Player, b.Id, _ctx.View.TrainKind(pick), 1))) { return; }
                // The bought ram's cost comes out of what is held, so the same money is not both
                // reserved and spent.
                if (isRam) { _ctx.Release(_held); _held = _held.MinusClamped(c); _ctx.Reserve(_held); _ramReserved = false; }
                _ctx.Spend(c);
                // Counted at once so the next building sees this unit in the mix.
                have[pick] += _ctx.ValueOf(pick);
                armyValue += _ctx.ValueOf(pick);
            }
        }

        // Buildings ordered by how much the mix wants what they train, less what
        // the army already has of it.
        #region recruiting

        private List<BuildingInfo> MostWantedFirst(int[] have, int armyValue)
        {
            var found = new List<BuildingInfo>();
            var want = new List<long>();
            foreach (BuildingInfo b in _ctx.View.OwnBuildings)
            {
                if (!b.Complete || b.Def.Trains.Count == 0 || _ctx.IsTownCentre(b.Def.Index)) { continue; }
                long w = long.MinValue;
                foreach (int k in b.Def.Trains)
                {
                    if (_ctx.RoleOf(_ctx.View.TrainKind(k)) == UnitRole.Army)
                    {
                        // How far the mix's share of this kind runs ahead of what is fielded;
                        // buildings training no army kind stay at long.MinValue and come last.
                        w = System.Math.Max(w, (long)Mix[k] * (armyValue + 100) - 100L * have[k]);
                    }
                }
                int i = found.Count;
                // Insertion keeps buildings sorted high to low; equal wants keep their original
                // order.
                while (i > 0 && want[i - 1] < w) { i--; }
                found.Insert(i, b);
                want.Insert(i, w);
            }
            return found;
        }

        // Whether a ram can be paid for out of the money held back for it.
        private bool CanBuyRam()
        {
            // The ram's own hold is lifted for the check, or it would block itself, and put back
            // before returning.
            _ctx.Release(_held);
            bool ok = _ctx.CanSpend(_ctx.UnitCost(_ctx.Ram));
            _ctx.Reserve(_held);
            return ok;
        }

        private bool HasTrainer(int kind)
        {
            foreach (BuildingInfo b in _ctx.View.OwnBuildings)
            {
                if (b.Complete && b.Def.CanTrain(kind)) { return true; }
            }
            return false;
        }

        private int Choose(BuildingInfo b, int[] have, int armyValue, ref int rams, ref int scouts)
        {
            IReadOnlyList<int> trains = b.Def.Trains;
            bool rammer = false, scout = false;
            foreach (int k in trains)
            {
                if (k == _ctx.Ram) { rammer = true; }
                if (k == _ctx.ScoutKind) { scout = true; }
            }
            bool strong = armyValue >= _ctx.Profile.AttackMinValue * 3 / 4;
            // A ram comes before anything else once the army is three quarters of the attack
            // value.
            if (rammer && rams < WantRams && strong && CanBuyRam()) { rams++; return _ctx.Ram; }
            // A scout only when none exists, the scout kind is not superseded, no enemy base is
            // known, and the AI is neither Easy nor a caretaker.
            if (scout && scouts == 0 && _ctx.View.TrainKind(_ctx.ScoutKind) == _ctx.ScoutKind && !AnyEnemyBaseKnown()
                && _ctx.Profile.Difficulty != AIDifficulty.Easy && !_ctx.Caretaker)
            {
                scouts++;
                return _ctx.ScoutKind;
            }
            int best = -1;
            long bestScore = long.MinValue;
            foreach (int k in trains)
            {
                if (Mix[k] == 0 || !Trainable(k)) { continue; }
                // Compares the mix's percent with the kind's part of the army. Example: Mix 20,
                // army 400, have 100 gives 20*500 - 10000 = 0, exactly on target.
                long score = (long)Mix[k] * (armyValue + 100) - 100L * have[k];
                // Cannons and mortars only while the mix still asks for more.
                if ((k == _ctx.Cannon || k == _ctx.Mortar) && score < 0) { continue; }
                // A kind that cannot be paid for now goes behind the rest, but
                // stays in the running.
                if (!_ctx.CanSpend(_ctx.UnitCost(k))) { score -= 1000000; }
                if (score > bestScore) { bestScore = score; best = k; }
            }
            // -1 when no kind here has a share in the mix.
            return best;
        }

        // An enemy base somewhere we know of. A scout is not built when there is
        // one to send to it.
        public bool AnyEnemyBaseKnown()
        {
            for (int p = 0; p < _ctx.View.Players; p++)
            {
                // The AI itself and defeated players do not count.
                if (p == _ctx.Player || _ctx.View.IsDefeated(p)) { continue; }
                if (_intel.KnowsBaseOf(p)) { return true; }
            }
            return false;
        }

        #endregion

        // An Easy AI waits a minute before calling its general back.
        private void ReviveGeneral()
        {
            PlayerView me = _ctx.View;
            if (!me.GeneralDead || !me.CanReviveGeneral || !_ctx.HasCapital)
            {
                // Cleared whenever there is nothing to revive, so each death starts a fresh delay.
                _reviveAt = -1;
                return;
            }
            if (_reviveAt < 0)
            {
                // Easy waits 60 seconds in turns; others act at once.
                _reviveAt = me.Turn + (_ctx.Profile.Difficulty == AIDifficulty.Easy ? 60 * me.TurnsPerSecond : 0);
            }
            if (me.Turn < _reviveAt) { return; }
            Cost c = _ctx.UnitCost(_ctx.General);
            // Holding the cost keeps other spending from using the money.
            if (!_ctx.CanSpend(c)) { _ctx.Reserve(c); return; }
            if (_ctx.Issue(Command.ReviveGeneral(_ctx.Player, _ctx.Capital.Id)))
            {
                // Paid only if the command was accepted.
                _ctx.Spend(c);
            }
        }
    }
}
