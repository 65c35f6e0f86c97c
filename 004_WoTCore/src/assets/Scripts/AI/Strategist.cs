using System;
using System.Collections.Generic;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim.Commands;

namespace WarOfTimes.AI
{
    using Math = System.Math;

    /// <summary>
    /// The high level of the AI (DESIGN.md 17.3): score every goal each tick, pick the
    /// best one, and turn it into orders through the other managers. The scores are mostly
    /// if/else with numbers attached so the designer can see what the computer is reasoning.
    /// </summary>
    public sealed class Strategist
    {
        private readonly AIContext _ctx;
        private readonly IntelManager _intel;
        private readonly EconomyManager _economy;
        private readonly BuildManager _build;
        private readonly ProductionManager _production;
        private readonly MilitaryManager _military;

        /// <summary>Latest score per goal, 0..1000.</summary>
        public readonly int[] Scores = new int[8];

        public Goal Current;

        private bool Punishing => _ctx.View.Turn < _punishUntil;

        // Military build order from the profile: building and the worker count it waits for.
        private (int Def, int Workers)[] _plan;
        private int _maxMilitary;

        /// <summary>Player the enemy goals are aimed at. -1 when there is nobody left.</summary>
        public int Enemy = -1;

        private int _ramsWantedSince = -1;
        /// <summary>
        /// It starts far in the past, so the cooldown never blocks the first attack.
        /// </summary>
        private int _lastAttackTurn = -100000;
        private int _peakEnemyArmy;
        private int _maxEnemyArmySeen;
        /// <summary>Biggest enemy threat of the raid under way (18.6); 0 when there is none.</summary>
        private int _raidPeak;
        private int _raidKills;
        /// <summary>Turn until which a beaten-off raid is answered with a counter-attack.</summary>
        private int _punishUntil = -1;
        private int _lastRecaptureTurn = -100000;
        private int _relocateTries;

        // Handed-back base: what a rebuild has to put back (_keep), and whether that
        // list has been taken yet.
        private readonly List<(int Def, WarOfTimes.Math.FixVec2 Pos)> _keep
            = new List<(int, WarOfTimes.Math.FixVec2)>();
        private bool _keepTaken;

        public Strategist(AIContext ctx, IntelManager intel, EconomyManager economy,
            BuildManager build, ProductionManager production, MilitaryManager military)
        {
            _ctx = ctx;
            _intel = intel;
            _economy = economy;
            _build = build;
            _production = production;
            _military = military;
            CivChanged();
        }

        /// <summary>Rebuild the civ specific lists. Called again after the hand over once the civ is known.</summary>
        internal void CivChanged()
        {
            var ctx = _ctx;
            var p = ctx.Profile;
            // The plan is as long as the shorter of the two profile lists, so a mismatch cannot
            // overrun.
            _plan = new (int, int)[Math.Min(p.MilitaryPlan.Length, p.MilitaryPlanWorkers.Length)];
            for (int i = 0; i < _plan.Length; i++)
                _plan[i] = (ctx.Data.BuildingIndex(p.MilitaryPlan[i]), p.MilitaryPlanWorkers[i]);
            _maxMilitary = p.MaxMilitaryBuildings;
            // A civ with elephants gets a stable as the last step of the plan, unless the
            // plan already has one.
            if (ctx.Elephant >= 0 && _plan.Length > 0 && Array.FindIndex(_plan, e => e.Def == ctx.Stable) < 0)
            {
                var p2 = new (int, int)[_plan.Length + 1];
                Array.Copy(_plan, p2, _plan.Length);
                // The stable waits for the last step's worker count plus at most 4, and never less
                // than that count. For example, last step 20 and WorkerTarget 30 give min(24, 28)
                // = 24; with WorkerTarget 21 it is min(24, 20) = 20.
                p2[_plan.Length] = (ctx.Stable, Math.Min(_plan[_plan.Length - 1].Workers + 4,
                    Math.Max(_plan[_plan.Length - 1].Workers, p.WorkerTarget - 2)));
                _plan = p2;
                // The extra stable gets its own slot, so the cap does not block it.
                _maxMilitary++;
            }
        }

        private static int Clamp(long v) => (int)Math.Max(0, Math.Min(1000, v));

        /// <summary>Patience in thousandths: 1000 until the profile's impatience time has run
        ///  out, then falling by 500 over ten minutes to no less than 500. Scales the time of
        ///  the first attack and the army an attack needs.</summary>
        private int Patience()
        {
            var p = _ctx.Profile;
            int over = _ctx.Seconds - p.ImpatienceSeconds;
            if (over <= 0) return 1000;
            // For example, 300 seconds past the impatience time gives 1000 - 250 = 750; the floor
            // of 500 is reached 600 seconds past it.
            return Math.Max(500, 1000 - over * 500 / 600);
        }

        public void Step()
        {
            var v = _ctx.View;
            var p = _ctx.Profile;
            ChooseEnemy();

            int workers = _ctx.WorkerCount;
            int myArmy = _military.HomeValue + _military.AwayValue;
            int enemyArmy = Enemy >= 0 ? _intel.EnemyArmyValue[Enemy] : 0;
            // The peak decays by 1% per step and is strictly lower each step while the enemy stays
            // smaller: 1000 becomes 990, and 1 becomes 0.
            _peakEnemyArmy = Math.Max(enemyArmy, (_peakEnemyArmy * 99) / 100);
            if (Enemy >= 0)
                _maxEnemyArmySeen = Math.Max(_maxEnemyArmySeen, _intel.EnemySoldierValue[Enemy]);

            // A big raid beaten off at home (18.6): the home army held and killed at least
            // half of what came. Strike back for two minutes while the enemy is thin.
            if (_intel.ThreatValue > 0)
            {
                // The kill counter is taken only when a raid starts, so the kills below count just
                // what died during this raid.
                if (_raidPeak == 0) _raidKills = _intel.KilledTotal;
                _raidPeak = Math.Max(_raidPeak, _intel.ThreatValue);
            }
            else if (_raidPeak > 0)
            {
                int kills = _intel.KilledTotal - _raidKills;
                // For example, a raid peaking at 800 needs a home army of at least 400 and at
                // least 400 killed before the window opens.
                if (_raidPeak >= 800 && _military.HomeValue * 2 >= _raidPeak && kills * 2 >= _raidPeak)
                {
                    // The decayed peak is dropped to the current enemy army, so the counter-attack
                    // is measured against the thinned enemy.
                    _peakEnemyArmy = enemyArmy;
                    _punishUntil = v.Turn + 120 * v.TurnsPerSecond;
                    _ctx.Note(string.Format("beat off a raid (value {0}): counter-attack window", _raidPeak));
                }
                _raidPeak = 0;
            }

            int patience = Patience();
            int workerTarget = p.WorkerTargetAt(_ctx.Seconds);

            // For example, a target of 40 with 30 workers gives 250. Workers at or above the
            // target give 0, and Max(1, ...) covers a target of 0.
            Scores[(int)Goal.GrowEconomy] = Clamp(1000 * (workerTarget - workers) / Math.Max(1, workerTarget));
            Scores[(int)Goal.BuildArmy] = _ctx.HandingBack ? 0
                : Clamp(300 + (workers >= 10 ? 400 : 0) + (_intel.ThreatValue > 0 ? 300 : 0));

            // Expansion (DESIGN.md 17.2, 17.5): only with the wood in hand, or with a base
            // already up while the gold near home runs low.
            bool safeToSpend = v.Stock(ResourceType.Wood) >= p.ExpandWood
                || _ctx.TownCentres.Count >= 1 && _build.LocalGold() < BuildManager.GoldLowWater;
            Scores[(int)Goal.Expand] = (!p.Expand || _ctx.Caretaker && !_ctx.CaretakerExpands || _ctx.TownCentres.Count >= MaxTownCentres()
                || workers < p.ExpandAtWorkers || _intel.ThreatActive || !safeToSpend)
                ? 0 : 600;

            // Scout while the enemy's main base is still unknown.
            Scores[(int)Goal.Scout] = Enemy >= 0 && _intel.KnowsBaseOf(Enemy) ? 0 : 500;
            // The home army is counted as at least 300, so a tiny home army does not make every
            // threat score 1000. For example, a threat of 600 against a home army of 200 gives
            // 2000, clamped to 1000.
            int threat = _intel.ThreatActive ? Clamp(1000 * _intel.ThreatValue / Math.Max(300, _military.HomeValue)) : 0;
            Scores[(int)Goal.Defend] = threat;

            Scores[(int)Goal.Attack] = AttackScore(myArmy, enemyArmy, patience);
            Scores[(int)Goal.RecaptureCapital] = 0;
            Scores[(int)Goal.RelocateCapital] = 0;

            if (v.CapitalLost) ScoreCapital(myArmy);

            // Hysteresis: switching goals constantly wastes everything in flight.
            Scores[(int)Current] = Clamp(Scores[(int)Current] + 120);
            var best = Goal.GrowEconomy;
            for (int i = 0; i < Scores.Length; i++)
                if (Scores[i] > Scores[(int)best]) best = (Goal)i;
            Current = best;

            ApplyEconomy();
            ApplyBuildPlan();
            ApplyMilitary(myArmy, enemyArmy, threat);
            // This runs after ApplyBuildPlan, which clears WantTownCentre every step, so the value
            // set in ApplyCapital is the one that stands.
            if (v.CapitalLost) ApplyCapital();
        }

        private void ChooseEnemy()
        {
            var v = _ctx.View;
            // A defeated enemy is dropped before a new one is chosen.
            if (Enemy >= 0 && v.IsDefeated(Enemy)) Enemy = -1;
            int best = -1;
            long bestScore = long.MaxValue;
            for (int q = 0; q < v.Players; q++)
            {
                if (q == _ctx.Player || v.IsDefeated(q)) continue;
                // Weak enemies are easy to finish; leave the strong one to the others.
                long score = _intel.EnemyArmyValue[q];
                int pick = _intel.PickTarget(q, _ctx.Home, false);
                // A player without a known target is pushed behind every player with one.
                if (pick < 0) score += 100000;
                else
                {
                    // A known target counts the farther the worse.
                    if (_intel.TryGetKnownBuilding(pick, out var kb))
                        score += (FixVec2.DistanceSquared(kb.Center, _ctx.Home) / 1000).FloorToInt();
                }
                // Do not switch for a marginal difference while the current one is alive.
                if (q == Enemy) score = score * 8 / 10;
                if (score < bestScore) { bestScore = score; best = q; }
            }
            Enemy = best;
        }

        /// <summary>
        /// How worth attacking is, 0..1000. The patience of the profile scales both the time
        /// of the first attack and the army an attack needs.
        /// </summary>
        private int AttackScore(int myArmy, int enemyArmy, int patience)
        {
            var p = _ctx.Profile;
            if (_ctx.Caretaker) return 0; // a computer handed back looks after its base first (18.9)
            // The first swing waits for the patience of the game, set by profile: impatient
            // computers fight early, patient ones come with a full pack (DESIGN.md 17.2).
            int first = p.FirstAttackSeconds * patience / 1000;
            if (_ctx.Seconds < first) return 0;
            int fight = p.AttackMinValue * patience / 1000;
            int homeArmy = _military.HomeValue;
            // The enemy is measured at no less than 70% of its recent peak, not only at
            // its latest head count.
            int body = Math.Max(enemyArmy, _peakEnemyArmy * 7 / 10);
            // Past the raid phase, also weigh the enemy by what the trade so far says it
            // should still have, capped by its biggest army seen.
            if (p.TradeEstimate > 0 && _ctx.Seconds >= p.RaidUntilSeconds)
                body = Math.Max(body, (int)Math.Min(
                    (long)_maxEnemyArmySeen * p.TradeEstimateCap / 100L,
                    (long)TradeEstimate() * p.TradeEstimate / 100L));
            if (Punishing && homeArmy >= fight / 2 && homeArmy >= body)
                return 1000;
            // The fallback of 95% applies when the profile leaves FullPopPercent at 0. homeArmy*2
            // >= enemy*3 means at least 1.5 times the enemy.
            if (!(_ctx.View.Me.PopUsed < _ctx.Data.Rules.MaxPopulation * (p.FullPopPercent > 0 ? p.FullPopPercent : 95) / 100)
                && p.TradeEstimate > 0 && homeArmy >= fight && homeArmy * 2 >= Math.Max(enemyArmy, _peakEnemyArmy * 7 / 10) * 3)
                return 1000; // near full population and half again the enemy's size: attack
            if (homeArmy < fight) return 0;
            // The army needed is AttackRatio times the larger of the enemy body and half the
            // minimum, scaled by patience. For example, ratio 1.5, body 1000 and patience 1000
            // give 1500.
            long scale = (p.AttackRatio * Math.Max(body, fight / 2)).RoundToInt() * patience / 1000;
            int failed = Math.Max(0, _military.FailedAttacks - _military.Captures);
            // Each failed attack not offset by a capture raises the bar by 25%, up to double. For
            // example, two failures turn 1500 into 2250.
            scale = scale * Math.Min(200, 100 + 25 * failed) / 100;
            long s = 1000L * homeArmy / Math.Max(1L, scale);
            // Near pop cap even a first attempt beats sitting on a quarter of an army forever.
            if (_ctx.View.Me.PopUsed >= _ctx.Data.Rules.MaxPopulation - 10)
                s += 500;
            // The 7/10 means a full 1000 needs a home army of about 1.43 times the scale, unless
            // near the population cap.
            return Clamp(s * 7 / 10);
        }

        /// <summary>
        /// Trade estimate (18.6): the own army plus what it lost, minus what it killed of the
        /// enemy; never below 0.
        /// </summary>
        private int TradeEstimate()
        {
            int stood = _military.HomeValue + _military.AwayValue;
            // Without an enemy, every kill counts.
            int killed = Enemy >= 0 ? _intel.KilledValue[Enemy] : _intel.KilledTotal;
            return Math.Max(0, stood + _ctx.LostValue - killed);
        }

        /// <summary>Capital goals (DESIGN.md 17.7): relocate when that is possible and the capital
        /// cannot be held, otherwise recapture.</summary>
        private void ScoreCapital(int myArmy)
        {
            var v = _ctx.View;
            int danger = _intel.EnemyValueNear(CapitalPoint(), 40);
            bool canRelocate = RelocateTarget() >= 0 && v.CanAfford(_ctx.Data.Combat.RelocateCost);
            // Relocation wins when the army is under 1.5 times the danger, when grace is nearly
            // out, or once a relocation has been issued, so the goal does not flip back.
            if (canRelocate && (myArmy < danger * 3 / 2 || v.GraceSecondsLeft < Fix64.FromInt(50)
                || _relocateTries > 0))
            {
                Scores[(int)Goal.RelocateCapital] = 1000;
                return;
            }
            Scores[(int)Goal.RecaptureCapital] = 950;
        }

        private WarOfTimes.Math.FixVec2 CapitalPoint()
        {
            var v = this._ctx.View;
            // Where the capital was last seen (or now, for a building that is still up).
            return v.TryGetBuilding(v.CapitalId, out var b) ? b.Center
                : _intel.TryGetKnownBuilding(v.CapitalId, out var kb) ? kb.Center
                : _ctx.Home;
        }

        private int RelocateTarget()
        {
            // The finished town centre farthest from the old capital.
            int best = -1;
            // Any distance beats MinValue, so the first finished town centre is taken.
            Fix64 bestDist = Fix64.MinValue;
            var old = CapitalPoint();
            foreach (var b in _ctx.TownCentres)
                if (b.Complete && b.Id != _ctx.View.CapitalId)
                {
                    Fix64 d = AIContext.Dist2(b.Center, old);
                    if (d > bestDist) { bestDist = d; best = b.Id; }
                }
            return best;
        }

        private void ApplyCapital()
        {
            var v = _ctx.View;
            if (Current == Goal.RelocateCapital)
            {
                int target = RelocateTarget();
                if (target >= 0 && _ctx.Issue(Command.RelocateCapital(_ctx.Player, target)))
                {
                    _ctx.Spend(_ctx.Data.Combat.RelocateCost);
                    _relocateTries++;
                    _ctx.Note(string.Format("relocates the capital to {0}", target));
                }
                return;
            }
            // While recapturing, the relocation cost is held back so a later switch to relocating
            // can still pay for it.
            _ctx.Reserve(_ctx.Data.Combat.RelocateCost);
            // A new town centre is wanted only when there is none, or none finished apart from the
            // capital.
            _build.WantTownCentre = _ctx.TownCentres.Count == 0 || RelocateTarget() < 0;
            // Recapture (DESIGN.md 17.7): feed a recapture under way, otherwise launch one
            // with the home army, at most every 30 seconds.
            if (_military.RecaptureUnderway)
                _military.Reinforce(SquadMission.Recapture, 0, 0);
            else if (v.Turn - _lastRecaptureTurn > 30 * v.TurnsPerSecond && _military.HomeValue > 0)
            {
                // The known building's owner is taken first; -1 when the capital is neither known
                // nor in view.
                int owner = _intel.TryGetKnownBuilding(v.CapitalId, out var kb) ? (int)kb.Owner
                    : v.TryGetBuilding(v.CapitalId, out var b) ? (int)b.Owner : -1;
                // Call everyone back first so the recapture goes as one squad.
                _military.RecallAll();
                _military.Launch(SquadMission.Recapture, v.CapitalId, owner, 0, true);
                _lastRecaptureTurn = v.Turn;
            }
            // Rams matter for walls around the capital as well.
            _production.WantRams = Math.Max(_production.WantRams, 2);
        }

        // ------------------------------------------------------------ economy -----

        private void ApplyEconomy()
        {
            var v = _ctx.View;
            var mix = _economy.Split;

            // Early on, before the first barracks: food and wood, almost no gold.
            if (_ctx.WorkerCount < 12 && CountOwn(_ctx.Barracks) == 0)
            {
                mix[(int)ResourceType.Food] = 55; mix[(int)ResourceType.Wood] = 40;
                mix[(int)ResourceType.Stone] = 0; mix[(int)ResourceType.Gold] = 5;
            }
            else
            {
                mix[(int)ResourceType.Food] = 40; mix[(int)ResourceType.Wood] = 40;
                mix[(int)ResourceType.Stone] = 4; mix[(int)ResourceType.Gold] = 16;
            }

            if (!_ctx.Caretaker || _ctx.CaretakerExpands)
            {
                if (Current == Goal.Expand || v.CapitalLost || (_ctx.TownCentres.Count >= 2 && v.Stock(ResourceType.Stone) < 200))
                {
                    // Expansion and a lost capital need stone.
                    mix[(int)ResourceType.Stone] += 8;
                    // The 8 stone come out of food and gold, 4 each.
                    mix[(int)ResourceType.Food] -= 4; mix[(int)ResourceType.Gold] -= 4;
                }
            }
            // Towers are stone (DESIGN.md 17.14): a stone trickle can never pay for them otherwise.
            if (!_ctx.Caretaker && _build.TowersWanted > 0)
                mix[(int)ResourceType.Stone] += _ctx.Profile.StoneBias;

            // Resources scarce against the mean stock get a bigger share, and so do those
            // a waiting build or research needs.
            long stockMean = 0;
            int used = 0;
            for (int r = 0; r < 6; r++)
                if (mix[r] > 0) { stockMean += v.Stock((ResourceType)r); used++; }
            stockMean /= Math.Max(1, used);
            var waiting = _build.WaitingCost;
            for (int r = 0; r < 6; r++)
            {
                if (mix[r] == 0) continue;
                // The share is scaled by mean stock over own stock, both plus 300 to avoid
                // dividing by zero and to damp small stocks, and kept within 0.4x..2.5x. For
                // example, with a mean of 1000 and a stock of 200 the factor is 2600, capped at
                // 2500; with a stock of 3000 it is 393, raised to 400.
                long need = Math.Max(400, Math.Min(2500, 1000 * (stockMean + 300) / (v.Stock((ResourceType)r) + 300)));
                mix[r] = (int)(mix[r] * need / 1000);
                // These additions come after scaling, so a blocked build gets 10 points whatever
                // the stock.
                if (waiting[r] > v.Stock((ResourceType)r)) mix[r] += 10;
                if (_ctx.ResearchWaiting[r] > v.Stock((ResourceType)r)) mix[r] += 10;
            }
            // Normalise to 100 so the economy manager does not have to.
            int total = mix[0] + mix[1] + mix[2] + mix[3];
            for (int r = 0; r < 6; r++)
                mix[r] = mix[r] * 100 / Math.Max(1, total);
            _economy.WorkerTarget = _ctx.Profile.WorkerTargetAt(_ctx.Seconds) + _economy.IronSlots + _economy.CoalSlots;

            // Military decisions that belong to the strategist, not the army manager.
            _production.GoldShort = _economy.Gatherers(ResourceType.Gold) * 100 < mix[(int)ResourceType.Gold] * _ctx.WorkerCount / 2;
            // 1500 seconds is 25 minutes.
            _production.GoldScarce = _ctx.Seconds >= 1500 && _build.LocalGold() < 1600;
        }

        /// <summary>
        /// Town centres wanted by now (18.8): the early number, plus one more once that is
        /// reached and the gold near home runs low, up to the profile's maximum.
        /// </summary>
        private int MaxTownCentres()
        {
            var p = _ctx.Profile;
            int target = Math.Min(p.EarlyTownCentres, p.MaxTownCentres);
            // For example, with early 2, maximum 4 and 2 standing, low gold near home gives 3.
            if (_ctx.TownCentres.Count < target || _build.LocalGold() >= BuildManager.GoldLowWater) return target;
            return Math.Min(p.MaxTownCentres, _ctx.TownCentres.Count + 1);
        }

        // ------------------------------------------------------ build and train --

        private int CountOwn(int defIndex)
        {
            int n = 0;
            foreach (var b in _ctx.View.OwnBuildings)
                if (b.Def.Index == defIndex) n++;
            return n;
        }

        /// <summary>
        /// Build the military line in profile order, each building once the worker count allows.
        /// </summary>
        private void ApplyBuildPlan()
        {
            _build.MilitaryPlan.Clear();
            // Expand when it is the goal, or whenever the expansion score allows it.
            _build.WantExpansion = Current == Goal.Expand || (Scores[(int)Goal.Expand] > 0 && _ctx.Profile.Expand);
            _build.WantTownCentre = false;

            // Handed back: put back the key buildings the base had when it was handed
            // over, then at most one more trainer while food and wood allow.
            _build.Rebuild.Clear();
            if (_ctx.Caretaker)
            {
                PlanRebuild();
                if (_build.Rebuild.Count > 0 || _ctx.HandingBack || _intel.ThreatActive) return;
                if (_ctx.View.Stock(ResourceType.Food) + _ctx.View.Stock(ResourceType.Wood) < 1000) return;
                int trainer = NextTrainer();
                if (trainer >= 0) _build.MilitaryPlan.Add(trainer);
                return;
            }
            // A playing computer forgets the old base; the list is taken again at the next hand over.
            _keep.Clear();
            _keepTaken = false;
            int workers = _ctx.WorkerCount;
            bool easy = _ctx.Profile.Difficulty == AIDifficulty.Easy;
            var plan = _plan;
            // How many of each building the base has.
            var have = new Dictionary<int, int>();
            foreach (var b in _ctx.View.OwnBuildings)
            {
                have.TryGetValue(b.Def.Index, out var h0);
                have[b.Def.Index] = h0 + 1;
            }
            var keyed = new Dictionary<int, int>();
            int built = 0;
            for (int i = 0; i < plan.Length; i++)
            {
                int def = plan[i].Def;
                keyed.TryGetValue(def, out var k);
                keyed[def] = k + 1;
                have.TryGetValue(def, out var h);
                // keyed counts how often this building has appeared in the plan so far, so a plan
                // listing barracks twice needs two barracks before it moves past the second entry.
                if (h >= k + 1) { built++; continue; }
                // The plan is worked strictly in order: the first unmet step blocks every later
                // one, and only one building is asked for per step.
                if (built >= _maxMilitary || workers < plan[i].Workers
                    || built >= 4 && _ctx.View.Stock(ResourceType.Food) + _ctx.View.Stock(ResourceType.Wood) < 1200) break;
                _build.MilitaryPlan.Add(def);
                return;
            }
            // The full line is up and food and wood are to spare: more barracks, up to 8.
            if (!easy && built >= _maxMilitary && _ctx.Spendable(ResourceType.Food) >= 1000 && _ctx.Spendable(ResourceType.Wood) >= 600)
            {
                have.TryGetValue(_ctx.Barracks, out var n);
                if (n < 8) _build.MilitaryPlan.Add(_ctx.Barracks);
            }
        }

        private bool KeyBuilding(BuildingDef d) => d.Index == _ctx.Tower || _ctx.IsTownCentre(d.Index) || d.Trains.Count > 0;

        /// <summary>
        /// What a rebuild puts back: the key buildings (towers, town centres, trainers)
        /// the base had when the list was taken, once each. Nothing is rebuilt while handing
        /// back, under threat, with the capital lost, with fewer than 10 workers, or with an
        /// enemy near the site.
        /// </summary>
        private void PlanRebuild()
        {
            var v = _ctx.View;
            // The list is taken once, on the first caretaker step after a hand over.
            if (!_keepTaken)
            {
                _keepTaken = true;
                foreach (var b in v.OwnBuildings)
                    if (KeyBuilding(b.Def)) _keep.Add((b.Def.Index, b.Center));
                // Nothing but town centres and towers: add a trainer for the main unit kind
                // near home, toward the map centre.
                bool hasTrainer = false;
                foreach (var k in _keep) if (!_ctx.IsTownCentre(k.Def) && k.Def != _ctx.Tower) hasTrainer = true;
                if (!hasTrainer && _ctx.HasHome)
                {
                    int mainKind = _production.PlayerMainKind();
                    int trainer = mainKind >= 0 ? TrainerOf(mainKind) : -1;
                    // The fallback is a barracks 20 toward the map centre.
                    _keep.Add((trainer >= 0 ? trainer : _ctx.Barracks,
                        AIContext.Toward(_ctx.Home, v.MapCentre, 20)));
                }
            }
            if (_ctx.HandingBack || _intel.ThreatActive || v.CapitalLost || _ctx.WorkerCount < 10) return;
            var have = new Dictionary<int, int>();
            foreach (var b in v.OwnBuildings)
            {
                have.TryGetValue(b.Def.Index, out var h);
                have[b.Def.Index] = h + 1;
            }
            var taken = new Dictionary<int, int>();
            foreach (var k in _keep)
            {
                taken.TryGetValue(k.Def, out var n);
                taken[k.Def] = n + 1;
                have.TryGetValue(k.Def, out var h);
                // Matched per entry of the same kind: with two towers kept and one standing, the
                // first entry sees h=1, n=0 and is skipped, while the second sees h=1, n=1 and is
                // rebuilt unless a tower already stands within 4 of its spot.
                if (h <= n && !StandsAt(k.Def, k.Pos) && _intel.EnemyValueNear(k.Pos, 30) <= 0)
                    _build.Rebuild.Add(k);
            }
        }

        private int NextTrainer()
        {
            // The trainer of the fighter kind with the biggest share of the mix for the
            // trainers it already has.
            int military = 0;
            var have = new int[_production.Mix.Length];
            foreach (var b in _ctx.View.OwnBuildings)
            {
                if (_ctx.IsTownCentre(b.Def.Index) || b.Def.Trains.Count == 0) continue;
                military++;
                foreach (int k in b.Def.Trains) have[k]++;
            }
            if (military >= _maxMilitary) return -1;
            int best = -1;
            long bestScore = 0;
            foreach (int k in _production.Fighters)
            {
                // Share per trainer plus one: a kind at 60 with one trainer scores 30000, and a
                // kind at 40 with none scores 40000 and wins. Kinds with a share of 0 are never
                // picked, since the score has to exceed 0.
                long target = 1000L * _production.Mix[k] / (have[k] + 1);
                if (target <= bestScore) continue;
                if (TrainerOf(k) < 0) continue;
                bestScore = target;
                best = k;
            }
            if (best < 0) return -1;
            return TrainerOf(best);
        }

        private int TrainerOf(int kind)
        {
            foreach (var b in _ctx.Data.Buildings)
                if (!_ctx.IsTownCentre(b.Index) && b.CanTrain(kind)) return b.Index;
            return -1;
        }

        // ------------------------------------------------------------ military ----

        private bool StandsAt(int def, WarOfTimes.Math.FixVec2 at)
        {
            foreach (var b in _ctx.View.OwnBuildings)
                if (b.Def.Index == def && AIContext.Within(b.Center, at, 4)) return true;
            return false;
        }

        private void ApplyMilitary(int myArmy, int enemyArmy, int threat)
        {
            var v = _ctx.View;
            var p = _ctx.Profile;
            _production.WantArmy = Scores[(int)Goal.BuildArmy] > 0;
            // A caretaker calls any attack home and wants no rams.
            if (_ctx.Caretaker) { _production.WantRams = 0; if (_military.AttackUnderway) _military.RecallAll(); return; }
            int first = p.FirstAttackSeconds * Patience() / 1000; // same clock as AttackScore (18.6)
            // Rams only once the first attack is near and a barracks stands.
            bool needRams = _ctx.Seconds >= first - 150 && CountOwn(_ctx.Barracks) > 0;
            _production.WantRams = needRams ? p.Rams : 0;
            // The clock is set only once, the first time rams are wanted.
            if (needRams && _ramsWantedSince < 0) _ramsWantedSince = v.Turn;
            // Above easy, an attack under way gives way to defence against a threat well
            // above the home army (DESIGN.md 17.2).
            if (Current == Goal.Defend && _military.AttackUnderway
                && p.Difficulty != AIDifficulty.Easy && _intel.ThreatValue > _military.HomeValue * 3 / 2)
            {
                _military.RecallAll();
            }
            // Keep feeding an attack under way while home is safe.
            if (_military.AttackUnderway && p.Reinforce && !_intel.ThreatActive)
                _military.SendReinforcements(p.ReinforceBatch);
            // With an attack under way, another one goes only while the home army far
            // outweighs it.
            bool secondAttackAllowed = _military.AttackUnderway && _military.HomeValue > 2 * _military.AttackValue + p.AttackMinValue;
            if (Current != Goal.Attack || (_military.AttackUnderway && !secondAttackAllowed) || v.CapitalLost) return;
            if (v.Turn - _lastAttackTurn < p.AttackCooldownSeconds * v.TurnsPerSecond) return;
            int rams = _ctx.SiegeCount;
            // Ready when the rams are there, after three minutes of waiting for them, or
            // within 10 of the population cap.
            bool ready = rams >= p.Rams || (_ramsWantedSince >= 0 && v.Turn - _ramsWantedSince > 180 * v.TurnsPerSecond)
                || v.Me.PopUsed >= _ctx.Data.Rules.MaxPopulation - 10;

            // Too short of gold for a ram: go without waiting for siege (DESIGN.md 17.12).
            bool goldScarce = _production.GoldScarce
                && v.Stock(ResourceType.Gold) < _ctx.UnitCost(_ctx.Ram).Gold && _build.LocalGold() < _ctx.UnitCost(_ctx.Ram).Gold;
            bool wantSiege = ready || goldScarce;
            bool raid = _ctx.Seconds < p.RaidUntilSeconds;
            int target = _intel.PickTarget(Enemy >= 0 ? Enemy : -1, _ctx.Home, raid);
            if (target < 0)
            {
                // The explore launch also starts the attack cooldown.
                _military.Launch(SquadMission.Explore, -1, Enemy, p.HomeGuardPercent, false);
                _lastAttackTurn = v.Turn;
                return;
            }
            _intel.TryGetKnownBuilding(target, out var kb);
            // A target that cannot be captured yet waits for siege, unless striking back (17.12).
            if (_ctx.Data.Buildings[kb.DefIndex].Capturable && !kb.Capturable && !wantSiege && !Punishing)
                return;
            // Above easy the squad may switch targets on the way.
            _military.Launch(SquadMission.Attack, target, kb.Owner, p.HomeGuardPercent, p.Difficulty != AIDifficulty.Easy);
            _lastAttackTurn = v.Turn;
            // Some profiles wait for rams again before every attack.
            if (p.RamWaitEachAttack) _ramsWantedSince = v.Turn;
        }
    }
}
