/*
 * Runs one AI seat's turn and holds the numbers that tune it. Think zeroes the per-turn work
 * counters, refreshes the view, and rebuilds the shared context: town centres, home point, unit
 * counts and army attrition. It then updates the played civilization and intel, and runs scouting,
 * the Strategist and the manager pass on seat-staggered cadences that are held back when work is
 * high. Military runs every turn, and the commands queued during the turn are returned.
 * AIProfile.For builds a profile in three layers: the difficulty base, then Hard overrides, then
 * personality adjustments. Seat settings pack difficulty and personality into one small integer.
 */
using System;
using System.Collections.Generic;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Commands;

namespace WarOfTimes.AI
{
    // The brain for one seat: it reads the PlayerView (its own world plus what its seat has
    // seen) and returns the commands for the turn.
    public sealed class AIPlayer
    {
        public readonly PlayerView View;
        public readonly AIProfile Profile;

        /// <summary>
        /// One context shared by every manager: they all read and write the same turn state,
        /// command queue and log through it.
        /// </summary>
        readonly AIContext _ctx;
        public readonly IntelManager Intel;
        public readonly EconomyManager Economy;
        public readonly BuildManager Build;
        public readonly ProductionManager Production;
        public readonly ResearchManager Research;
        public readonly MilitaryManager Military;
        public readonly NavalManager Naval;
        public readonly Strategist Strategist;

        // Cadences are seat-staggered and self-limiting: a manager pass that comes due while
        // the turn's work is already heavy carries over (Deferred counts the carries).
        bool _managersDue;
        /// <summary>
        /// Sticky due flags: each is set on its cadence turn and cleared only when the step
        /// actually runs, so a skipped step is retried every following turn until the work is low
        /// enough.
        /// </summary>
        bool _strategistDue;
        /// <summary>
        /// Cumulative work already attributed to some WorkPart this turn; Charge gives each part
        /// only the growth since the previous charge.
        /// </summary>
        long _charged;
        public long LastWork { get; private set; }
        public long TotalWork { get; private set; }
        /// <summary>
        /// Peak single-turn work over the seat's lifetime.
        /// </summary>
        public long MaxWork { get; private set; }
        public int TurnsThought { get; private set; }
        /// <summary>
        /// Counts only manager passes carried over; a delayed Strategist step is not counted here.
        /// </summary>
        public int Deferred { get; private set; }

        /// <summary>
        /// Indexed by WorkPart, sized Naval + 1 because Naval is the last member. PartWork is
        /// cleared each turn, PartMax keeps each part's peak turn, and PartTotal keeps lifetime
        /// sums.
        /// </summary>
        public readonly long[] PartWork = new long[(int)WorkPart.Naval + 1];
        public readonly long[] PartMax  = new long[(int)WorkPart.Naval + 1];
        public readonly long[] PartTotal = new long[(int)WorkPart.Naval + 1];
        public enum WorkPart { View, Intel, Strategist, Economy, Build, Production, Military, Naval }

        /// <summary>
        /// Keys of this look's army, general and siege units, packed as id and generation.
        /// _armyBefore holds the previous look's keys, and the attrition merge needs both in
        /// ascending order.
        /// </summary>
        List<long> _army = new List<long>();
        List<long> _armyBefore = new List<long>();
        /// <summary>
        /// Unit kinds aligned index by index with _army, so a vanished key can be priced by its
        /// kind.
        /// </summary>
        List<int> _armyKind = new List<int>();
        List<int> _armyKindBefore = new List<int>();

        /// <summary>
        /// Construction order follows the dependencies: Intel and Build come before the managers
        /// that take them, and Economy and Production come before Research. The Strategist is built
        /// last because it takes five of them.
        /// </summary>
        public AIPlayer(PlayerView view, AIProfile profile, ulong matchSeed,
                        AIMode mode = AIMode.Full)
        {
            View = view;
            Profile = profile;
            _ctx = new AIContext(view, profile, mode, matchSeed);
            Intel = new IntelManager(_ctx);
            Build = new BuildManager(_ctx);
            Economy = new EconomyManager(_ctx, Build);
            Production = new ProductionManager(_ctx, Intel);
            Research = new ResearchManager(_ctx, Economy, Production);
            Military = new MilitaryManager(_ctx, Intel);
            Naval = new NavalManager(_ctx, Build, Intel);
            Strategist = new Strategist(_ctx, Intel, Economy, Build, Production, Military);
        }

        public byte Player => View.Player;

        // The civilization the seat actually plays.
        public CivDef PlannedCiv => _ctx.Civ;

        // How the seat runs (Full by default).
        public AIMode Mode
        {
            // Mode lives on the shared context, so every manager sees a change on the next Think.
            get => _ctx.Mode;
            set => _ctx.Mode = value;
        }
        /// <summary>
        /// Holds the turn on which caretaker mode began, or -1 outside caretaker mode; Think keeps
        /// it current.
        /// </summary>
        public int CaretakerSinceTurn { get => _ctx.CaretakerSince; set => _ctx.CaretakerSince = value; }
        /// <summary>
        /// Same effect as setting HandingBack to true.
        /// </summary>
        public void HandBackSoon() => _ctx.HandingBack = true;
        public bool HandingBack { get => _ctx.HandingBack; set => _ctx.HandingBack = value; }

        // Lifetime command count: every command this seat has submitted.
        public int CommandsIssued => _ctx.CommandsIssued;

        public IReadOnlyList<string> Log => _ctx.Log;
        public int CommandsDropped => _ctx.CommandsDropped;

        // One turn of thinking. Sections carry their own seat-staggered cadence: scouting
        // every 5 turns, the Strategist and the managers at the profile's intervals (skipped
        // while the turn's work is past half the budget), military every turn.
        public List<Command> Think()
        {
            // The context's turn begins before the defeat check. A defeated or decided seat
            // therefore still passes through BeginTurn, but it gets an empty list, and its work
            // stats and TurnsThought stay unchanged.
            _ctx.BeginTurn();
            if (View.Defeated || View.Winner >= 0) return new List<Command>();
            // Work sums context work and view work, so the view's counter and the charge cursor
            // must be reset before the first Charge.
            View.Work = 0;
            _charged = 0;
            Array.Clear(PartWork, 0, PartWork.Length);
            View.Refresh();                              // re-sweep right before any reads
            // Example: a seat switched to Caretaker on turn 120 records 120 and keeps it until the
            // mode changes, at which point it goes back to -1.
            if (Mode != AIMode.Caretaker) _ctx.CaretakerSince = -1;
            else if (_ctx.CaretakerSince < 0) _ctx.CaretakerSince = View.Turn;
            // Context counts and home are rebuilt before the civ and intel updates so everything
            // after reads this turn's figures.
            UpdateContext();
            UpdateCiv();
            Intel.Update();
            // Everything spent so far goes to the View bucket: the refresh, the context rebuild,
            // the civ update and the intel update.
            Charge(WorkPart.View);

            int t = View.Turn, p = View.Player;
            // A caretaker doesn't scout.
            if ((t + p * 3) % 5 == 0 && Mode != AIMode.Caretaker) Intel.StepScout();
            // On turns without a scout step this charges zero, because no work happens between the
            // two charges.
            Charge(WorkPart.Intel);

            // Example: StrategistInterval 15 and seat 2 gives (t + 14) % 15 == 0, that is turns 1,
            // 16, 31. Both intervals must be nonzero, and every profile For builds sets them to at
            // least 3.
            if ((t + p * 7) % Profile.StrategistInterval == 0) _strategistDue = true;
            if ((t + p * 2) % Profile.ManagerInterval == 0) _managersDue = true;
            // The budget check uses the work measured so far this turn. With the 60000 budget, the
            // Strategist runs only while work is under 30000.
            if (_strategistDue && Work < Profile.WorkBudget / 2)
            {
                _strategistDue = false;
                Strategist.Step();
                Charge(WorkPart.Strategist);
            }
            if (_managersDue)
            {
                // When the pass is too heavy, _managersDue stays set and the pass is retried next
                // turn; each carried turn adds one to Deferred.
                if (Work < Profile.WorkBudget / 2)
                {
                    _managersDue = false;
                    // Opens the Build pass before any other manager of the pass steps.
                    Build.BeginPass();
                    // Under threat, production runs ahead of the economy and build passes;
                    // otherwise after them.
                    _ctx.UnderThreat = Intel.ThreatActive;
                    if (_ctx.UnderThreat) { Production.Step(); Charge(WorkPart.Production); }
                    // Research has no Charge of its own, so its work lands in the Economy bucket.
                    Research.Step();
                    Economy.Step();
                    Charge(WorkPart.Economy);
                    Naval.Step();
                    Charge(WorkPart.Naval);
                    Build.Step();
                    Charge(WorkPart.Build);
                    if (!_ctx.UnderThreat) { Production.Step(); Charge(WorkPart.Production); }
                }
                else Deferred++;
            }
            // Military runs every turn, whatever the budget.
            Military.Step();
            Charge(WorkPart.Military);

            LastWork = Work;
            for (int i = 0; i < PartWork.Length; i++)
                if (PartWork[i] > PartMax[i]) PartMax[i] = PartWork[i];
            TotalWork += LastWork;
            if (LastWork > MaxWork) MaxWork = LastWork;
            TurnsThought++;
            // Hands over the commands the managers queued during this turn.
            return _ctx.TakeCommands();
        }

        /// <summary>
        /// Total work this turn: the AI's own work plus the view's refresh and query work.
        /// </summary>
        long Work => _ctx.Work + View.Work;

        /// <summary>
        /// Example: Work is 1200 after View and 1500 after Intel, so Intel is charged 300 and
        /// _charged moves to 1500.
        /// </summary>
        void Charge(WorkPart part)
        {
            long total = Work;
            long delta = total - _charged;
            _charged = total;
            PartWork[(int)part] += delta;
            PartTotal[(int)part] += delta;
        }

        // The civilization the seat plays: the picked one, else the pending one.
        void UpdateCiv()
        {
            PlayerView v = View;
            // Uses the picked civ if there is one, else the pending choice; a negative index means
            // neither exists yet.
            int idx = v.HasPickedCiv ? v.Civ.Index : v.PendingCiv;
            // Returns early when there is no civ or it is unchanged, so CivChanged fires and the
            // note is logged only on a real switch.
            if (idx < 0 || idx == _ctx.Civ.Index) return;
            _ctx.SetCiv(v.Data.Civs[idx]);
            Production.CivChanged();
            Strategist.CivChanged();
            _ctx.Note("plays " + _ctx.Civ.Name);
        }

        void UpdateContext()
        {
            PlayerView v = View;
            // Town centres, capital and the military-building count are rebuilt from scratch on
            // every look.
            _ctx.TownCentres.Clear();
            _ctx.HasCapital = false;
            _ctx.MilitaryBuildings = 0;
            foreach (BuildingInfo own in v.OwnBuildings)
            {
                // A military building is complete, trains at least one kind, is not a town centre
                // and is not a shore building.
                if (own.Complete && own.Def.Trains.Count > 0 && !_ctx.IsTownCentre(own.Def.Index) &&
                    !own.Def.Shore) _ctx.MilitaryBuildings++;
                if (_ctx.IsTownCentre(own.Def.Index))
                {
                    _ctx.TownCentres.Add(own);
                    if (own.Id == v.CapitalId) { _ctx.Capital = own; _ctx.HasCapital = true; }
                }
            }
            // Home falls back in order: the capital, the first town centre, the first building,
            // then the first unit. When the seat has none of these, Home and HasHome keep their
            // values from earlier turns.
            if (_ctx.HasCapital) { _ctx.Home = _ctx.Capital.Center; _ctx.HasHome = true; }
            else if (_ctx.TownCentres.Count > 0) { _ctx.Home = _ctx.TownCentres[0].Center; _ctx.HasHome = true; }
            else if (v.OwnBuildings.Count > 0) { _ctx.Home = v.OwnBuildings[0].Center; _ctx.HasHome = true; }
            else if (v.Own.Count > 0) { _ctx.Home = v.Own[0].Position; _ctx.HasHome = true; }

            // General units are counted in none of these totals, and ArmyValue sums only Army-role
            // units, not siege.
            _ctx.WorkerCount = _ctx.MilitaryCount = _ctx.SiegeCount = _ctx.ScoutCount = 0;
            _ctx.ArmyValue = 0;
            // Attrition: any of my army, general or siege units that drops off my side between
            // looks died, and its value counts as lost. Both lists in id order: a single pass.
            _army.Clear();
            _armyKind.Clear();
            // Cursor into last look's sorted keys for the single merge pass.
            int gi = 0;
            foreach (UnitInfo u in v.Own)
            {
                UnitRole role = _ctx.RoleOf(u.Kind);
                if (role != UnitRole.Army && role != UnitRole.General && role != UnitRole.Siege) continue;
                // The id fills the high 32 bits and the generation the low 32; casting to uint
                // keeps a negative generation from spilling into the id bits. A reused id with a
                // new generation gives a new key, so the old unit still counts as lost.
                long key = ((long)u.Id << 32) | (uint)u.Generation;
                // Every previous key smaller than the current one is missing now and is counted as
                // lost. Example: before holds [A, B, C] and now holds [A, C]. At A, nothing is
                // lost and A matches. At C, B is smaller and is lost, then C matches.
                while (gi < _armyBefore.Count && _armyBefore[gi] < key)
                    _ctx.LostValue += _ctx.ValueOf(_armyKindBefore[gi++]);
                if (gi < _armyBefore.Count && _armyBefore[gi] == key) gi++;
                _army.Add(key);
                _armyKind.Add(u.Kind);
            }
            while (gi < _armyBefore.Count) _ctx.LostValue += _ctx.ValueOf(_armyKindBefore[gi++]);
            (_armyBefore, _army) = (_army, _armyBefore);
            (_armyKindBefore, _armyKind) = (_armyKind, _armyKindBefore);

            foreach (UnitInfo u in v.Own)
                switch (_ctx.RoleOf(u.Kind))
                {
                    case UnitRole.Worker: _ctx.WorkerCount++; break;
                    case UnitRole.Army:
                        _ctx.MilitaryCount++; _ctx.ArmyValue += _ctx.ValueOf(u.Kind); break;
                    case UnitRole.Siege: _ctx.SiegeCount++; break;
                    case UnitRole.Scout: _ctx.ScoutCount++; break;
                }
        }

        /// <summary>
        /// Arrays are cloned so the snapshot does not change as later turns update the managers'
        /// own arrays.
        /// </summary>
        public AIDebugInfo DebugInfo()
        {
            var d = new AIDebugInfo
            {
                Player = View.Player, Difficulty = Profile.Difficulty,
                Personality = Profile.Personality,
                Mode = Mode, Turn = View.Turn, Goal = Strategist.Current,
                GoalScores = (int[])Strategist.Scores.Clone(), Enemy = Strategist.Enemy,
                WorkerTarget = Economy.WorkerTarget, Workers = _ctx.WorkerCount,
                IdleWorkers = Economy.Idle, ResourceSplit = (int[])Economy.Split.Clone(),
                NoSource = Economy.NoSource,
                Gathering = new[]
                {
                    Economy.Gatherers(ResourceType.Food), Economy.Gatherers(ResourceType.Wood),
                    Economy.Gatherers(ResourceType.Stone), Economy.Gatherers(ResourceType.Gold),
                    Economy.Gatherers(ResourceType.Iron), Economy.Gatherers(ResourceType.Coal)
                },
                Building = Build.LastPlaced, WaitingFor = Build.Waiting,
                ArmyMix = (int[])Production.Mix.Clone(), RamsWanted = Production.WantRams,
                ArmyValue = _ctx.ArmyValue, ThreatValue = Intel.ThreatValue,
                ThreatCentre = Intel.ThreatCentre, ScoutTargetTile = Intel.ScoutTargetTile,
                KnownEnemyBuildings = Intel.Buildings.Count,
                EnemyArmyEstimate = (int[])Intel.EnemyArmyValue.Clone(),
                EnemyKilled = (int[])Intel.KilledValue.Clone(), ArmyLost = _ctx.LostValue,
                LastWork = LastWork, CommandsIssued = CommandsIssued,
                CommandsDropped = CommandsDropped, Log = _ctx.Log.ToArray()
            };
            // A squad without a waypoint reports its centroid as the waypoint.
            foreach (Squad s in Military.Squads)
                d.Squads.Add(new SquadDebug
                {
                    Id = s.Id, Mission = s.Mission, State = s.State, Units = s.Alive,
                    Value = s.Value, Centre = s.Centroid,
                    Target = s.Target, TargetPoint = s.TargetPoint,
                    Waypoint = s.HasWaypoint ? s.Waypoint : s.Centroid,
                    Members = s.Members.ToArray()
                });
            return d;
        }
    }

    // Difficulty and personality settings. Fixed-point numbers, never floats.
    public sealed class AIProfile
    {
        public AIDifficulty Difficulty;
        public AIPersonality Personality;

        public int StrategistInterval;    // cadences, in turns; staggered per seat at use
        public int ManagerInterval;
        public int ReactionTurns;

        public int Apm;
        public long WorkBudget;           // per-turn AI work ceiling

        public int WorkerTarget;          // economy section
        public int LazyPercent;
        public int HouseMargin;           // keep roughly this much pop headroom
        public bool Expand;
        public int MinGuardValue;         // standing defence target (value-weighted)
        public int GuardPerMinute;        // the target grows this much per game-minute past 8 min,
                                          // up to four times the base
        public int ExpandAtWorkers;       // before this many workers, no expansion
        public int MaxTownCentres;        // per-player cap
        public bool Repair;
        public int MaxFarms;              // no more farms once this many are down
        public int MaxMilitaryBuildings;
        public int CounterAccuracy;       // 0..100 percent

        public int Rams;
        public int FirstAttackSeconds;    // earliest first contact
        public int AttackMinValue;
        public int TradeEstimate;         // 0..100+ percent
        /// <summary>
        /// Caps TradeEstimate, whose range goes above 100 percent.
        /// </summary>
        public int TradeEstimateCap = 1000;
        public Fix64 AttackRatio;
        public int HomeGuardPercent;      // standing home guard = this percent of the largest enemy's value
        public bool SizedHomeGuard;
        public int HomeGuardFloor;
        public int HomeRiskPercent;
        public int ReinforceBatch;
        public bool RamWaitEachAttack;
        public int AttackCooldownSeconds; // no new campaign sooner than this after one launched
        public int ImpatienceSeconds;
        public bool Retreat;
        public Fix64 RetreatRatio;
        public bool FocusFire;
        public bool Regroup;
        public int FullPopPercent;
        public int StageSeconds;
        public bool Reinforce;
        public bool GarrisonWorkers;
        public int ShelterUntilSeconds;
        public Fix64 GeneralSafeHp;
        public int Towers;
        public int TowersAtWorkers;
        public string Civ;
        public int StoneBias;
        public int RaidUntilSeconds;
        public string[] MilitaryPlan = new string[0];       // military buildings to hold, in order
        public int[] MilitaryPlanWorkers = new int[0];      // per-obligation worker requirement, aligned
                                                            // with MilitaryPlan
        public int[] ArmyMix = { 30, 30, 30, 10, 0 };      // per-kind army shares
        public (string, int)[] CivWeights = BalancedCivWeights;
        public int EraSeconds = 630;      // age advance targets by game time
        public int EraWorkers = 16;       // ... or by worker count
        public int GunpowderSeconds = 1800;
        public int GunpowderWorkers = 36;
        public int IndustrialSeconds = 2160; // below 0: never
        public int IndustrialWorkers = 40;
        public int CoalMines = 2;
        public int CoalStockHigh = 300;
        public int Foundries = 1;
        public int CannonShare = 12;
        public int MortarShare = 6;
        public int GoldMines = 3;
        public int StoneMines = 1;
        public int MineAtWorkers = 24;
        public int MineOreLeft = 600;
        public int IronMines = 3;
        public int IronStockLow = 100;
        public int IronStockHigh = 300;
        public int OpeningWorkers;        // worker target held until OpeningSeconds
        public int OpeningSeconds;
        public int ResearchLevel = 2;
        public int TechGatherers = 6;
        public int MilitaryTechArmy = 800;
        public int TerritoryTechWorkers = 36;
        public int TechInterval = 45;     // cadence of the tech re-plan, in turns

        public int EarlyTownCentres = 2;
        public int ExpandWood = 350;
        public int HillForts = 1;
        public int HillFortAtWorkers = 30;
        public int GreatWalls = 1;
        public int GreatWallAtWorkers = 26;
        public int AcademyAtWorkers = 28;
        public int RoadStations = 2;
        public int RoadStationAtWorkers = 16;
        public int Docks = 1;
        public int DockAtWorkers = 18;
        public int DockSeconds = 360;
        public int FishingBoats = 5;
        public int Warships = 4;
        public int NavySeconds = 840;
        public int NavalAttackShips = 4;
        public int TreasureShips = 1;
        public int Caravanserais = 1;
        public int CaravanseraiAtWorkers = 26;
        public int CaretakerExpandSeconds = 300;

        public static readonly (string, int)[] BalancedCivWeights =
            { ("english", 1), ("chinese", 1), ("persian", 1), ("russian", 1) };

        /// <summary>
        /// Example: MinGuardValue 400 and GuardPerMinute 50 at 600 seconds gives 400 + 120 * 50 /
        /// 60 = 500. The cap of 1600 is reached at 1920 seconds. With the Easy zero base, the
        /// result is always 0.
        /// </summary>
        public int GuardValueAt(int seconds) =>
            System.Math.Min(MinGuardValue * 4,
                MinGuardValue + System.Math.Max(0, seconds - 480) * GuardPerMinute / 60);

        public int WorkerTargetAt(int seconds)
        {
            // Without an opening (OpeningWorkers 0), or once the opening has passed, the full
            // target applies. Example: a Normal Rusher holds 20 workers until 780 seconds, then
            // 44.
            if (OpeningWorkers <= 0 || seconds >= OpeningSeconds) return WorkerTarget;
            return System.Math.Min(OpeningWorkers, WorkerTarget);
        }

        // A seat's AI setting packs the difficulty in the low two bits and the personality in
        // the next two; below zero means no AI.
        public static AIDifficulty? DifficultyFor(MatchSettings settings, int seat)
        {
            // Null settings or a negative level mean the seat has no AI. A low-bits value of 3
            // maps to Normal, and 0 to 2 cast straight to the enum.
            int level = settings == null ? -1 : settings.AiLevel(seat);
            if (level < 0) return null;
            int d = level & 3;
            return d > 2 ? AIDifficulty.Normal : (AIDifficulty)d;
        }

        public static AIPersonality PersonalityFor(MatchSettings settings, int seat)
        {
            int level = settings == null ? -1 : settings.AiLevel(seat);
            // Reads bits 2 and 3; a seat without AI reports Balanced.
            return level >= 0 ? (AIPersonality)((level >> 2) & 3) : AIPersonality.Balanced;
        }

        public static AIProfile ForSeat(MatchSettings settings, int seat)
        {
            AIDifficulty? difficulty = DifficultyFor(settings, seat);
            // Returns null for a seat without AI, so callers must check before use.
            return difficulty.HasValue ? For(difficulty.Value, PersonalityFor(settings, seat)) : null;
        }

        public static sbyte ToSetting(AIDifficulty? difficulty, AIPersonality personality = AIPersonality.Balanced)
        {
            if (!difficulty.HasValue) return -1;
            // Inverse of the two readers: difficulty d and personality q become d | q << 2. For
            // example, d = 2 and q = 1 give 6, which reads back as 2 and 1.
            return (sbyte)((int)difficulty.Value | ((int)personality << 2));
        }

        public static AIPersonality RandomPersonality(ulong matchSeed, int seat)
        {
            // Seeded from the match seed with a stream that depends on the seat, so the same seed
            // and seat always give the same pick, while different seats draw independently.
            var rng = new Pcg32(matchSeed ^ 6364136223846793005UL, 2000UL + (ulong)seat);
            return (AIPersonality)rng.NextInt(4);
        }

        public static AIProfile For(AIDifficulty difficulty, AIPersonality personality = AIPersonality.Balanced)
        {
            // Built in layers: the difficulty base, then Hard overrides, then personality.
            // Personality scales values already set, so the order changes the results. Example: a
            // Normal Turtle's AttackMinValue is 2200 * 3 / 2 = 3300.
            var p = new AIProfile { Difficulty = difficulty, Personality = personality };
            if (difficulty == AIDifficulty.Easy)
            {
                p.StrategistInterval = 25; p.ManagerInterval = 15; p.ReactionTurns = 40;
                p.Apm = 40; p.WorkBudget = 60000;
                p.WorkerTarget = 20; p.LazyPercent = 30; p.HouseMargin = 1;
                p.Expand = false; p.MinGuardValue = 0; p.GuardPerMinute = 0;
                p.ExpandAtWorkers = 999; p.MaxTownCentres = 1; p.Repair = false;
                p.MaxFarms = 8; p.MaxMilitaryBuildings = 2; p.CounterAccuracy = 40;
                p.Rams = 3; p.FirstAttackSeconds = 960; p.AttackMinValue = 1500;
                p.AttackRatio = Fix64.One;
                p.HomeGuardPercent = 0; p.SizedHomeGuard = false;
                p.ImpatienceSeconds = 1800; p.AttackCooldownSeconds = 360;
                p.Retreat = false; p.RetreatRatio = Fix64.Zero;
                p.FocusFire = false; p.Regroup = false;
                p.Reinforce = false; p.GarrisonWorkers = false;
                p.GeneralSafeHp = Fix64.Zero;
                p.MilitaryPlan = new[] { "barracks", "archery_range" };
                p.MilitaryPlanWorkers = new[] { 14, 18 };
                p.HillForts = 0; p.GreatWalls = 0;
                p.RoadStations = 1; p.RoadStationAtWorkers = 18; p.CaravanseraiAtWorkers = 18;
                p.EraSeconds = 1200; p.EraWorkers = 16;
                p.GunpowderSeconds = 2700; p.GunpowderWorkers = 18;
                // Negative means Easy never targets the industrial age.
                p.IndustrialSeconds = -1;
                p.CoalMines = 0; p.Foundries = 0; p.GoldMines = 1; p.StoneMines = 0;
                p.MineAtWorkers = 18; p.IronMines = 0;
                p.CannonShare = 0; p.MortarShare = 0;
                p.ResearchLevel = 1; p.TechGatherers = 8; p.TechInterval = 120;
            }
            else
            {
                // This branch is the base for both Normal and Hard.
                p.StrategistInterval = 15; p.ManagerInterval = 5; p.ReactionTurns = 10;
                p.Apm = 90; p.WorkBudget = 60000;
                p.WorkerTarget = 44; p.LazyPercent = 0; p.HouseMargin = 3;
                p.Expand = true; p.MinGuardValue = 400; p.GuardPerMinute = 50;
                p.ExpandAtWorkers = 28; p.MaxTownCentres = 4; p.Repair = true;
                p.MaxFarms = 24; p.MaxMilitaryBuildings = 6; p.CounterAccuracy = 85;
                p.Rams = 6; p.FirstAttackSeconds = 600; p.AttackMinValue = 2200;
                p.AttackRatio = Fix64.Parse("1.5");
                p.TradeEstimate = 130; p.FullPopPercent = 85;
                p.HomeGuardPercent = 15; p.SizedHomeGuard = true;
                p.HomeGuardFloor = 450; p.HomeRiskPercent = 75; p.ReinforceBatch = 500;
                p.ImpatienceSeconds = 1320; p.AttackCooldownSeconds = 45;
                p.Retreat = true; p.RetreatRatio = Fix64.Parse("0.7");
                p.FocusFire = false; p.Regroup = false;
                p.StageSeconds = 60; p.Reinforce = true; p.GarrisonWorkers = true;
                p.ShelterUntilSeconds = 1200;
                p.GeneralSafeHp = Fix64.Parse("0.35");
                p.MilitaryPlan = new[] { "barracks", "stable", "archery_range", "barracks", "barracks", "stable" };
                p.MilitaryPlanWorkers = new[] { 11, 20, 26, 34, 40, 44 };
            }
            if (difficulty == AIDifficulty.Hard) MakeHard(p);
            ApplyPersonality(p, personality);
            return p;
        }

        /// <summary>
        /// Overrides only the listed fields; WorkBudget and everything else stay at the Normal
        /// base.
        /// </summary>
        static void MakeHard(AIProfile p)
        {
            p.WorkerTarget = 50;
            p.MinGuardValue = 300;
            p.GuardPerMinute = 50;
            p.MilitaryPlan = new[] { "archery_range", "barracks", "stable", "archery_range", "barracks", "stable" };
            p.StrategistInterval = 10; p.ManagerInterval = 3; p.ReactionTurns = 5;
            p.Apm = 150;
            p.CounterAccuracy = 100;
            p.FocusFire = true;
            p.EraSeconds = 720; p.EraWorkers = 20;
            p.GunpowderSeconds = 1680; p.GunpowderWorkers = 40;
            p.IndustrialSeconds = 2040; p.IndustrialWorkers = 44;
            p.CoalMines = 3; p.GoldMines = 4; p.IronMines = 4;
            p.TechGatherers = 5; p.TechInterval = 30;
        }

        /// <summary>
        /// Balanced, and any personality without a case, leaves the profile unchanged.
        /// </summary>
        static void ApplyPersonality(AIProfile p, AIPersonality personality)
        {
            bool easy = p.Difficulty == AIDifficulty.Easy;
            switch (personality)
            {
                case AIPersonality.Rusher:
                    p.OpeningWorkers = 20;
                    p.OpeningSeconds = 780;
                    // Normal goes from 28 to 36; Easy's 999 grows to 1007, so Easy still never
                    // expands this way.
                    p.ExpandAtWorkers += 8;
                    p.EarlyTownCentres = 1;
                    p.ArmyMix = new[] { 15, 50, 20, 0, 15 };
                    p.MilitaryPlan = easy
                        ? new[] { "archery_range", "barracks" }
                        : new[] { "archery_range", "barracks", "archery_range", "stable", "barracks", "stable" };
                    p.MilitaryPlanWorkers = easy ? new[] { 9, 14 } : new[] { 8, 12, 24, 28, 32, 36 };
                    if (!easy)
                    {
                        // Normal example: AttackMinValue 2200 becomes 1100, AttackRatio 1.5
                        // becomes 1.2, and the cooldown becomes Max(30, 45 * 2 / 3) = 30 seconds.
                        p.AttackMinValue = p.AttackMinValue / 2;
                        p.AttackRatio = p.AttackRatio * Fix64.Parse("0.8");
                        p.AttackCooldownSeconds = System.Math.Max(30, p.AttackCooldownSeconds * 2 / 3);
                        p.RaidUntilSeconds = 900;
                        p.GreatWalls = 0;
                        p.AcademyAtWorkers = 32;
                        p.RoadStations = 1;
                        p.RoadStationAtWorkers = 12;
                        p.CaravanseraiAtWorkers = 30;
                        p.EraSeconds += 180;
                        p.GunpowderSeconds += 180;
                        // Adds time only when a target exists, so a negative "never" stays
                        // negative.
                        if (p.IndustrialSeconds >= 0) p.IndustrialSeconds += 180;
                        p.Civ = "persian";
                    }
                    break;
                case AIPersonality.Turtle:
                    p.Towers = easy ? 2 : 4;
                    p.TowersAtWorkers = 18;
                    p.StoneBias = 6;
                    if (!easy) p.HillForts = 2;
                    p.GreatWalls = easy ? 1 : 3;
                    p.GreatWallAtWorkers = 20;
                    p.Caravanserais = easy ? 1 : 2;
                    p.Civ = "chinese";
                    // Easy sets GarrisonWorkers false, so an Easy Turtle gets 0 here.
                    p.ShelterUntilSeconds = p.GarrisonWorkers ? 2100 : 0;
                    // Normal's first attack moves from 600 to 900 seconds and Easy's from 960 to
                    // 1440. Hard's guard base of 300 becomes 450.
                    p.FirstAttackSeconds = p.FirstAttackSeconds * 3 / 2;
                    p.AttackMinValue = p.AttackMinValue * 3 / 2;
                    p.HomeGuardFloor = p.HomeGuardFloor * 2;
                    // Normal's 75 rises to the cap of 100; Easy's 0 becomes 25.
                    p.HomeRiskPercent = System.Math.Min(100, p.HomeRiskPercent + 25);
                    p.MinGuardValue = p.MinGuardValue * 3 / 2;
                    p.ArmyMix = new[] { 25, 45, 15, 15, 0 };
                    p.TerritoryTechWorkers = 26;
                    p.EraSeconds += 60;
                    p.GunpowderSeconds += 60;
                    if (p.IndustrialSeconds >= 0) p.IndustrialSeconds += 60;
                    // Hard keeps the plan set in MakeHard; the worker thresholds stay as the base
                    // set them in every case.
                    if (p.Difficulty != AIDifficulty.Hard)
                        p.MilitaryPlan = easy
                            ? new[] { "barracks", "archery_range" }
                            : new[] { "barracks", "archery_range", "stable", "archery_range", "barracks", "stable" };
                    break;
                case AIPersonality.Expander:
                    // Normal 44 becomes 55, Hard 50 becomes 62 after integer division, and Easy 20
                    // becomes 25. MaxFarms grows from 24 to 36 on Normal.
                    p.WorkerTarget = p.WorkerTarget * 5 / 4;
                    p.MaxFarms = p.MaxFarms * 3 / 2;
                    // Normal gives Max(14, 28 - 10) = 18.
                    p.ExpandAtWorkers = easy ? 18 : System.Math.Max(14, p.ExpandAtWorkers - 10);
                    p.EarlyTownCentres = easy ? 1 : 3;
                    p.MaxTownCentres = easy ? 2 : 5;
                    p.Expand = true;
                    p.ExpandWood = 300;
                    if (!easy)
                    {
                        p.HillForts = 2;
                        p.HillFortAtWorkers = 24;
                    }
                    p.AcademyAtWorkers = 24;
                    p.RoadStations = easy ? 2 : 3;
                    p.Caravanserais = easy ? 1 : 2;
                    p.CaravanseraiAtWorkers = 24;
                    p.CivWeights = new[] { ("english", 3), ("chinese", 4), ("persian", 3), ("russian", 4) };
                    p.TerritoryTechWorkers = 24;
                    // Expander reaches each age sooner, but a negative industrial "never" is left
                    // alone.
                    p.EraSeconds -= 60;
                    p.GunpowderSeconds -= 120;
                    if (p.IndustrialSeconds >= 0) p.IndustrialSeconds -= 120;
                    p.FirstAttackSeconds = p.FirstAttackSeconds * 5 / 4;
                    p.DockAtWorkers = 40;
                    break;
            }
        }
    }
}
