using System;
using System.Collections.Generic;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Map;

namespace WarOfTimes.AI
{
    /// <summary>
    /// Everything the AI knows this turn: its view, its difficulty, its own RNG.
    /// Also the command budget.
    /// </summary>
    public sealed class AIContext
    {
        public readonly PlayerView View;
        public readonly AIProfile Profile;
        public AIMode Mode;
        public Pcg32 Rng; // per player, so the AI's choices do not depend on who else is calling for them
        public readonly GameData Data;
        public readonly byte Player;

        // ---------------- the action budget ----------------
        // Tokens refill every turn up to a cap set by the profile's actions per minute; every
        // issued command costs one action's worth.
        long _tokens;
        readonly long _tokenCap;
        readonly long _tokenRefill;
        const long ActionCost = 1000L;

        // Work units spent since the last time the goal was considered — the profile's budget.
        public long Work;
        public Cost ResearchWaiting;  // soft claim
        public Cost ResearchHeld;     // hard claim

        // ---------------- derived unit/building ids ----------------
        public readonly int Worker, Spearman, Archer, Chariot, ScoutKind, Ram;
        public readonly int General, TownCentre, House, LumberCamp, MiningCamp, Mill, Farm, Barracks, ArcheryRange, Stable, Tower;

        public BuildingInfo Capital; public bool HasCapital;       // first centre we ever had; home if it survives
        public FixVec2 Home; public bool HasHome;
        public int WorkerCount, MilitaryCount, SiegeCount, ScoutCount;
        public int LostValue;   // value lost since last turn
        public bool UnderThreat;
        public int MilitaryBuildings;    // barracks + ranges + stables, complete only
        public int ArmyValue;
        public bool HandingBack;                       // caretaker preparing to give control back
        public readonly List<BuildingInfo> TownCentres = new List<BuildingInfo>();   // complete ones
        public int CaretakerSince = -1;                          // turn caretaker took over

        public int CommandsIssued { get; private set; }
        public int CommandsDropped { get; private set; }

        /// <summary>The work of this turn, ours and the view's together.</summary>
        public long TotalWork => Work + View.Work;
        /// <summary>
        /// Over budget past three quarters of the profile's budget: with a budget of 1000, 751 work
        /// counts as over.
        /// </summary>
        public bool OverBudget => TotalWork > Profile.WorkBudget * 3L / 4L;

        /// <summary>Whether a cost is affordable if the research hold is ignored.</summary>
        public bool CanSpendPastResearch(Cost c)
        {
            // The research hold is lifted only for this one check and put back before returning,
            // so other questions still see it as claimed.
            Release(ResearchHeld);
            bool ok = CanSpend(c);
            Reserve(ResearchHeld);
            return ok;
        }

        // ---------------- civ-specific ids ----------------
        public CivDef Civ { get; private set; }
        public int Swordsman { get; private set; }
        public int Warband { get; private set; }
        public int Crossbowman { get; private set; }
        public int Billman { get; private set; }
        public int HillFort { get; private set; }
        public int Terracotta { get; private set; }
        public int GreatWall { get; private set; }
        public int GreatWallGate { get; private set; }
        public int Academy { get; private set; }
        public int Elephant { get; private set; }
        public int Savaran { get; private set; }
        public int RoadStation { get; private set; }
        public int Caravanserai { get; private set; }
        public int Axeman { get; private set; }
        public int Boyar { get; private set; }
        public int Gord { get; private set; }
        public int Cannon { get; private set; }
        public int Foundry { get; private set; }
        public int Mortar { get; private set; }
        public int Mine { get; private set; }
        public int IronMine { get; private set; }
        public int CoalMine { get; private set; }
        public bool CoalUsed { get; private set; }
        public bool[] EraHasUnits { get; private set; }

        /// <summary>The history shown when a seat takes over mid-match.</summary>
        public readonly List<string> Log = new List<string>();


        public AIContext(PlayerView view, AIProfile profile, AIMode mode, ulong matchSeed)
        {
            View = view; Profile = profile; Mode = mode; Data = view.Data; Player = view.Player;
            // The stream number depends on the player, so each seat draws its own sequence from
            // the same match seed.
            Rng = new Pcg32(matchSeed ^ 0x9E37_79B9_7F4A_7C15UL, 1000UL + view.Player);
            // Keeps the cap and refill from going to zero or negative when a profile sets no APM.
            int apm = System.Math.Max(1, profile.Apm);
            // Tokens added per turn, in thousandths of an action. At 120 APM and 10 turns per
            // second this is 120000 / 600 = 200, which is one action every 5 turns. TurnsPerSecond
            // must be non-zero.
            _tokenRefill = apm * ActionCost / (60L * view.TurnsPerSecond);
            // The cap holds ten seconds' worth of actions. At 120 APM it is 20000 tokens, or 20
            // actions banked.
            _tokenCap = apm * ActionCost / 6L;
            // Start full so the first turn can act at once.
            _tokens = _tokenCap;

            Worker = Data.UnitKind("worker"); Spearman = Data.UnitKind("spearman");
            Archer = Data.UnitKind("archer"); Chariot = Data.UnitKind("chariot");
            ScoutKind = Data.UnitKind("scout"); Ram = Data.UnitKind("battering_ram");
            General = Data.Combat.General.Unit;
            TownCentre = Data.Start.Building;
            House = Data.BuildingIndex("house"); LumberCamp = Data.BuildingIndex("lumber_camp");
            MiningCamp = Data.BuildingIndex("mining_camp"); Mill = Data.BuildingIndex("mill");
            Farm = Data.BuildingIndex("farm"); Barracks = Data.BuildingIndex("barracks");
            ArcheryRange = Data.BuildingIndex("archery_range"); Stable = Data.BuildingIndex("stable");
            Tower = Data.BuildingIndex("tower");
            // A seat that has already picked keeps its nation; one with a pending pick takes that.
            CivDef d = View.HasPickedCiv ? View.Civ
                  : View.PendingCiv >= 0 ? Data.Civs[View.PendingCiv]
                  : ChooseCiv(profile, mode);
            SetCiv(d ?? Data.NoCiv);
        }

        /// <summary>
        /// A random nation for this seat, weighted by the profile.
        /// </summary>
        CivDef ChooseCiv(AIProfile profile, AIMode mode)
        {
            // Null here falls back to Data.NoCiv in the constructor.
            if (Data.Civs.Count == 0) return null;
            // A named nation wins unless we are playing as caretaker.
            if (mode != AIMode.Caretaker && profile.Civ != null)
            {
                foreach (CivDef c in Data.Civs) if (c.Id == profile.Civ) return c;
            }
            // A caretaker always uses the balanced weights and ignores the profile's own.
            var weights = mode != AIMode.Caretaker ? profile.CivWeights ?? AIProfile.BalancedCivWeights : AIProfile.BalancedCivWeights;
            var w = new int[Data.Civs.Count];
            int total = 0;
            for (int i = 0; i < w.Length; i++)
            {
                // Nations not named in the weights count as 1. Negative weights count as 0, and if
                // a name is listed twice the last entry wins.
                w[i] = 1;
                if (weights != null) foreach ((string name, int weight) in weights)
                    if (name == Data.Civs[i].Id) w[i] = System.Math.Max(0, weight);
                total += w[i];
            }
            // When every weight is zero, return the first nation rather than asking NextInt for a
            // number below zero.
            if (total == 0) return Data.Civs[0];
            // Weighted pick: with weights [1, 3, 0], total is 4. r = 0 picks the first nation, r =
            // 1..3 the second, and a zero weight is never picked.
            int r = Rng.NextInt(total);
            for (int i = 0; i < w.Length; i++) { if (r < w[i]) return Data.Civs[i]; r -= w[i]; }
            // Only reached if the loop falls through. Since r < total, one nation is always
            // returned above.
            return Data.Civs[w.Length - 1];
        }

        internal void SetCiv(CivDef civ)
        {
            Civ = civ;
            Swordsman    = OwnUnit("swordsman");
            Warband      = OwnUnit("celtic_warband");      // -1 outside the Celts: the branches below
            Crossbowman  = OwnUnit("crossbowman");         // then simply never find anything here
            Billman      = OwnUnit("yeoman_billman");
            HillFort     = OwnBuilding("hill_fort");
            Terracotta   = OwnUnit("terracotta_guard");
            GreatWall    = OwnBuilding("great_wall");
            // Only looked up when the wall exists, since an index of -1 cannot be used.
            GreatWallGate = GreatWall >= 0 ? Data.Buildings[GreatWall].Gate : -1;
            Academy      = OwnBuilding("imperial_academy");
            Elephant     = OwnUnit("war_elephant");
            Savaran      = OwnUnit("savaran");
            RoadStation  = OwnBuilding("royal_road_station");
            Caravanserai = OwnBuilding("caravanserai");
            Axeman       = OwnUnit("slavic_axeman");
            Boyar        = OwnUnit("boyar_knight");
            Gord         = OwnBuilding("gord");
            Cannon       = OwnUnit("field_cannon");
            Foundry      = OwnBuilding("foundry");
            Mortar       = OwnUnit("mortar");
            Mine         = OwnBuilding("mine");
            IronMine     = OwnBuilding("iron_mine");
            CoalMine     = OwnBuilding("coal_mine");
            // These scan every unit, building and tech in the data, not just this civ's, so the
            // result is the same whichever civ is set.
            foreach (UnitDef u in Data.Units) CoalUsed |= u.Cost.Coal > 0;
            foreach (BuildingDef b in Data.Buildings) CoalUsed |= b.Cost.Coal > 0;
            foreach (TechDef t in Data.Techs) CoalUsed |= t.Cost.Coal > 0;
            EraHasUnits = new bool[Data.Eras.Count];
            // Units whose era is outside the era list are skipped.
            foreach (UnitDef u in Data.Units) if (u.Era >= 0 && u.Era < EraHasUnits.Length) EraHasUnits[u.Era] = true;
        }

        /// <summary>Whether this seat has a *finished* mine producing one resource.</summary>
        public bool HasFinishedMine(ResourceType r)
        {
            foreach (BuildingInfo b in View.OwnBuildings)
                if (b.Complete && b.Mine == (int)r) return true;
            return false;
        }
        /// <summary>Whether the mines this cost calls for are all finished.</summary>
        public bool HasMinesFor(Cost c)
            => (c.Iron <= 0 || HasFinishedMine(ResourceType.Iron))
            && (c.Coal <= 0 || HasFinishedMine(ResourceType.Coal));

        /// <summary>Any civ's "main building": the town centre, or the gord where there is one.</summary>
        public bool IsTownCentre(int def) => def == TownCentre || (def == Gord && Gord >= 0);
        /// <summary>What to build to expand: the gord if it can be built now, else the town centre.</summary>
        public int ExpansionCentre => (Gord >= 0 && CanBuildNow(Gord)) ? Gord : TownCentre;

        /// <summary>
        /// Which nation this seat fights under.
        /// </summary>
        public int CivPick => Civ.Index;

        /// <summary>
        /// The first unit with this id decides. The result is -1 when the id is absent or the civ
        /// lacks it.
        /// </summary>
        int OwnUnit(string id) { foreach (UnitDef u in Data.Units) if (u.Id == id)
            return Civ.HasUnit(u.Kind) ? u.Kind : -1; return -1; }
        int OwnBuilding(string id) { foreach (BuildingDef b in Data.Buildings) if (b.Id == id)
            return Civ.HasBuilding(b.Index) ? b.Index : -1; return -1; }

        /// <summary>Whether this building is ours to build in the current era.</summary>
        public bool CanBuildNow(int index)
            => index >= 0 && View.Civ.HasBuilding(index) && View.BuildingInEra(index);

        /// <summary>
        /// What this kind actually costs for us, so the goal and every spending decision see what
        /// purchase will take.
        /// </summary>
        public Cost UnitCost(int kind) => View.UnitCost(View.TrainKind(kind));
        public int LineOf(int kind) => Data.Units[kind].LineRoot;
        public Cost BuildingCost(int index) => View.BuildingCost(index);

        public bool Caretaker => Mode == AIMode.Caretaker;

        /// <summary>
        /// The delay is in seconds and is compared in turns. At 60 s and 10 turns per second,
        /// expansion starts 600 turns after taking over.
        /// </summary>
        public bool CaretakerExpands => Caretaker && !HandingBack && Profile.Expand &&
            Profile.CaretakerExpandSeconds > 0 && CaretakerSince >= 0
            && Turn - CaretakerSince >= Profile.CaretakerExpandSeconds * TurnsPerSecond;

        public int Turn => View.Turn;
        public int Seconds => View.Seconds;
        public int TurnsPerSecond => View.TurnsPerSecond;

        /// <summary>What kind of unit this is, for whoever has to deal with them. Derived from the
        /// loaded files rather than fixed ids.</summary>
        public UnitRole RoleOf(int kind)
        {
            if (kind == Worker) return UnitRole.Worker;
            if (kind == General) return UnitRole.General;
            if (kind == ScoutKind) return UnitRole.Scout;
            UnitDef d = Data.Units[kind];
            if (d.Naval) return UnitRole.Navy;
            if (d.Attack != null && d.Attack.BuildingsOnly) return UnitRole.Siege;
            return d.IsMilitary ? UnitRole.Army : UnitRole.None;
        }

        /// <summary>Total cost of a unit — used to count losses and to rank targets.</summary>
        public int ValueOf(int kind) => Data.Units[kind].Cost.Total;

        // ---------------- per-turn command output ----------------

        internal void BeginTurn()
        {
            _out.Clear();
            // Unspent tokens carry over, but never past the cap.
            _tokens = System.Math.Min(_tokenCap, _tokens + _tokenRefill);
            Work = 0;
            // Claims last one turn only. ResearchHeld is cleared too, but ResearchWaiting carries
            // over.
            for (int i = 0; i < Reserved.Length; i++) Reserved[i] = 0;
            ResearchHeld = default;
        }

        /// <summary>Whether there is allowance for this many actions beyond the next one.</summary>
        public bool HasSpareActions(int keep) => _tokens >= ActionCost * (1 + keep);

        /// <summary>Whether anything can be done at all this turn.</summary>
        public bool CanAct => _tokens >= ActionCost;

        /// <summary>Queue one action. Returns false if this turn's budget is spent.</summary>
        public bool Issue(Command c)
        {
            // A dropped command costs nothing and is only counted.
            if (_tokens < ActionCost) { CommandsDropped++; return false; }
            _tokens -= ActionCost;
            c.Normalise();
            _out.Add(c);
            CommandsIssued++;
            Work += 5; // the decision itself
            return true;
        }

        /// <summary>
        /// A copy, so the next BeginTurn clearing _out does not empty what the caller took.
        /// </summary>
        internal List<Command> TakeCommands() { return new List<Command>(_out); }
        readonly List<Command> _out = new List<Command>();

        /// <summary>Something the AI did or tried, for the story of a match that changed seat.</summary>
        public void Note(string text)
        {
            int s = View.Seconds;
            // Shown as minutes and seconds: 125 seconds gives "2:05".
            Log.Add($"{s/60}:{s%60:00} {text}");
            // Keeps only the latest 40 entries.
            if (Log.Count > 40) Log.RemoveAt(0);
        }

        // ---------------- money ----------------

        /// <summary>What has been claimed this turn, per resource; claimed money counts as spent.</summary>
        public int[] Reserved = new int[Cost.Count];

        /// <summary>
        /// Negative when claims exceed the stock.
        /// </summary>
        public int Spendable(ResourceType r) => View.Stock(r) - Reserved[(int)r];
        public bool CanSpend(Cost c)
        {
            // Only resources the cost asks for are checked; a zero or negative entry never blocks.
            for (int r = 0; r < Cost.Count; r++) if (c[r] > 0 && View.Stock((ResourceType)r) - Reserved[r] < c[r])
                return false;
            return true;
        }
        /// <summary>
        /// Whether a purchase this question already claims can be paid for, its own claim not
        /// counted against it.
        /// </summary>
        public bool CanSpendReserved(Cost c)
        {
            // This cost's own share is taken out of the claims, floored at zero. For example,
            // stock 100 with 150 claimed, 80 of it this cost's: 100 - 70 = 30, which is below 80,
            // so false.
            for (int r = 0; r < Cost.Count; r++) if (c[r] > 0 && View.Stock((ResourceType)r) - System.Math.Max(0, Reserved[r] - c[r]) < c[r])
                return false;
            return true;
        }
        /// <summary>Claim for now, spendable or hoardable.</summary>
        public void Reserve(Cost c) { for (int r = 0; r < Cost.Count; r++) Reserved[r] += c[r]; }
        /// <summary>Let go of a claim that turned out not to be needed after all, so another
        /// question may spend what it was holding.</summary>
        public void Release(Cost c) { for (int r = 0; r < Cost.Count; r++) Reserved[r] = System.Math.Max(0, Reserved[r] - c[r]); }
        // Same as Reserve.
        public void Spend(Cost c) => Reserve(c);

        public static Fix64 Dist2(FixVec2 a, FixVec2 b) => FixVec2.DistanceSquared(a, b);
        public static Fix64 Metres(int m) => Fix64.FromInt(m);
        public static bool Within(FixVec2 a, FixVec2 b, int metres) =>
            FixVec2.DistanceSquared(a, b) <= Fix64.FromInt(metres * metres);

        public static FixVec2 Toward(FixVec2 from, FixVec2 to, int metres)
        {
            FixVec2 d = to - from;
            Fix64 len = d.Length;
            Fix64 step = Fix64.FromInt(metres);
            // Returns the target when it is within one step, and when the two points coincide so
            // there is no division by a zero length.
            if (len <= step || len.Raw == 0) return to;
            // Moves exactly `metres` along the line: from (0,0) toward (30,40) with 10 gives
            // (6,8).
            return from + d * (step / len);
        }

        public FixVec2 ClampToMap(FixVec2 p)
        {
            // Keeps points one unit inside every edge of the map.
            Fix64 maxX = GameMap.TileSize * View.MapWidth  - Fix64.One;
            Fix64 maxZ = GameMap.TileSize * View.MapHeight - Fix64.One;
            return new FixVec2(Fix64.Clamp(p.X, Fix64.One, maxX), Fix64.Clamp(p.Z, Fix64.One, maxZ));
        }
    }
}
