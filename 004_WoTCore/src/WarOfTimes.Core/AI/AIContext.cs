/*
 * Wraps one AI player's dealings with the game: it holds that player's view, profile, mode, a
 * seeded random generator and the game data. It also looks up unit and building indices, first the
 * shared ones and then, through SetCiv, the ones specific to the chosen civ. Each turn, BeginTurn
 * refills an action-token budget, clears the command list and zeroes the per-turn reservations.
 * Issue then spends one token per command into that list, and TakeCommands copies it out.
 * CanSpend, Reserve and Release all read and write the same Reserved array, so callers in one turn
 * don't count the same stock twice. Small fixed-point geometry helpers round it out.
 */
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
    /// Everything one AI player has to act through — its single input is the PlayerView,
    /// its single output is a list of ordinary commands.
    /// </summary>
    public sealed class AIContext
    {
        public readonly PlayerView View;
        public readonly AIProfile Profile;
        public AIMode Mode;

        /// <summary>
        /// Seeded from the match seed and a per-player stream, so a given match seed gives each
        /// player its own repeatable sequence.
        /// </summary>
        public Pcg32 Rng;
        public readonly GameData Data;
        public readonly byte Player;

        // ---- the budget ------------------------------------------------------

        private long _tokens;                // refilled from APM
        private readonly long _tokenCap;
        private readonly long _tokenRefill;
        /// <summary>
        /// Tokens are counted in thousandths of an action, so integer refill can carry fractions of
        /// an action from turn to turn.
        /// </summary>
        private const long ActionCost = 1000L;
        /// <summary>
        /// Grows by 5 for each command Issue accepts and is zeroed by BeginTurn. TotalWork adds the
        /// view's own work count.
        /// </summary>
        public long Work;                    // spent this turn
        public long TotalWork => Work + View.Work;

        /// <summary>More than three quarters of the budget gone.</summary>
        public bool OverBudget => TotalWork > Profile.WorkBudget * 3 / 4;

        // ---- the shared accounting ------------------------------------------

        /// <summary>Reserved per resource, so two subsystems asking for the same wood in
        /// the same frame can't both count it. Reset every turn.</summary>
        public int[] Reserved = new int[6];
        /// <summary>
        /// ResearchHeld is cleared each turn by BeginTurn. CanSpendPastResearch releases it and
        /// then reserves it again, so those two calls must stay paired.
        /// </summary>
        public Cost ResearchWaiting;
        public Cost ResearchHeld;      // set for this turn's decisions only

        /// <summary>Affordable now, ignoring what's held for research.</summary>
        public bool CanSpendPastResearch(Cost c)
        {
            Release(ResearchHeld);
            bool ok = CanSpend(c);
            Reserve(ResearchHeld);
            return ok;
        }

        public int CommandsIssued { get; private set; }
        public int CommandsDropped { get; private set; }

        /// <summary>
        /// Cleared by BeginTurn and filled by Issue. TakeCommands hands out a copy, so a caller's
        /// list survives the next clear.
        /// </summary>
        private readonly List<Command> _out = new List<Command>();

        // ---- resolved once ----------------------------------------------------

        public CivDef Civ { get; private set; }

        /// <summary>
        /// These kinds are looked up by id once, in the constructor, whatever the civ. The
        /// civ-specific ones below are set by SetCiv.
        /// </summary>
        public readonly int Worker, Spearman, Archer, Chariot, ScoutKind, Ram, General;
        public readonly int TownCentre, House, LumberCamp, MiningCamp, Mill, Farm;
        public readonly int Barracks, ArcheryRange, Stable, Tower;

        // -1 where the civ lacks them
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

        /// <summary>Whether any unit, building or tech in the data costs coal.</summary>
        public bool CoalUsed { get; private set; }

        /// <summary>Per era, whether any unit belongs to it.</summary>
        public bool[] EraHasUnits { get; private set; }

        public readonly List<BuildingInfo> TownCentres = new List<BuildingInfo>();
        public BuildingInfo Capital;
        public bool HasCapital;
        public FixVec2 Home;
        public bool HasHome;

        // ---- this turn's counts ----------------------------------------------

        public int WorkerCount, MilitaryCount, SiegeCount, ScoutCount;
        public int LostValue;             // own military destroyed since last turn
        public bool UnderThreat;
        public int MilitaryBuildings;     // own, finished
        public int ArmyValue;

        public bool HandingBack;
        /// <summary>
        /// A value of -1 means no caretaker start has been recorded; CaretakerExpands requires it
        /// to be 0 or more.
        /// </summary>
        public int CaretakerSince = -1;
        /// <summary>
        /// Note keeps only the newest 40 entries.
        /// </summary>
        public readonly List<string> Log = new List<string>();

        public AIContext(PlayerView view, AIProfile profile, AIMode mode, ulong matchSeed)
        {
            View = view;
            Profile = profile;
            Mode = mode;
            Data = view.Data;
            Player = view.Player;
            // The seed is mixed with a fixed constant, and the stream index is 1000 plus the
            // player number.
            Rng = new Pcg32(matchSeed ^ 0x9E3779B97F4A7C15UL, 1000UL + view.Player);

            // APM is clamped to at least 1 so that a zero or negative profile value can't give a
            // zero cap.
            int apm = System.Math.Max(1, profile.Apm);
            // Example: at 60 APM and 10 turns per second, refill = 60*1000/600 = 100 per turn,
            // which is one action per second. The cap = 60*1000/6 = 10000, which is ten actions,
            // or ten seconds of APM.
            _tokenRefill = apm * ActionCost / (60L * view.TurnsPerSecond);
            _tokenCap = apm * ActionCost / 6L;
            _tokens = _tokenCap;

            Worker = Data.UnitKind("worker");
            Spearman = Data.UnitKind("spearman");
            Archer = Data.UnitKind("archer");
            Chariot = Data.UnitKind("chariot");
            ScoutKind = Data.UnitKind("scout");
            Ram = Data.UnitKind("battering_ram");
            General = Data.Combat.General.Unit;
            TownCentre = Data.Start.Building;
            House = Data.BuildingIndex("house");
            LumberCamp = Data.BuildingIndex("lumber_camp");
            MiningCamp = Data.BuildingIndex("mining_camp");
            Mill = Data.BuildingIndex("mill");
            Farm = Data.BuildingIndex("farm");
            Barracks = Data.BuildingIndex("barracks");
            ArcheryRange = Data.BuildingIndex("archery_range");
            Stable = Data.BuildingIndex("stable");
            Tower = Data.BuildingIndex("tower");

            // The civ comes from the first source that applies: a civ already picked in the view,
            // then a pending civ index, then ChooseCiv.
            CivDef civ = View.HasPickedCiv ? View.Civ
                       : View.PendingCiv >= 0 ? Data.Civs[View.PendingCiv]
                       : ChooseCiv(profile, mode);
            // ChooseCiv returns null when the data has no civs, so Data.NoCiv is used instead.
            SetCiv(civ ?? Data.NoCiv);
        }

        /// <summary>The profile's own civ if it names one (not for a caretaker), else a
        /// weighted random pick; civs missing from the weights count 1.</summary>
        private CivDef ChooseCiv(AIProfile profile, AIMode mode)
        {
            // With no civs there is nothing to pick; the caller then falls back to NoCiv.
            if (Data.Civs.Count == 0) return null;
            // If the named civ id isn't found, the code falls through to the weighted pick.
            if (mode != AIMode.Caretaker && profile.Civ != null)
            {
                foreach (CivDef c in Data.Civs)
                    if (c.Id == profile.Civ) return c;
            }

            // A caretaker always uses the balanced weights and ignores the profile's own.
            var weights = mode != AIMode.Caretaker
                ? profile.CivWeights ?? AIProfile.BalancedCivWeights
                : AIProfile.BalancedCivWeights;
            int[] w = new int[Data.Civs.Count];
            int total = 0;
            for (int i = 0; i < w.Length; i++)
            {
                // Every civ starts at weight 1. A matching entry overrides it, negative weights
                // become 0, and when an id appears twice the later entry wins.
                w[i] = 1;
                foreach (var entry in weights)
                    if (entry.Item1 == Data.Civs[i].Id) w[i] = System.Math.Max(0, entry.Item2);
                total += w[i];
            }
            // If every weight is 0, the first civ is returned.
            if (total == 0) return Data.Civs[0];

            // Example: with weights [2,0,3] the total is 5. A pick of 0–1 returns civ 0, and 2–4
            // returns civ 2; civ 1 is never chosen.
            int pick = Rng.NextInt(total);
            for (int i = 0; i < w.Length; i++)
            {
                if (pick < w[i]) return Data.Civs[i];
                pick -= w[i];
            }
            return Data.Civs[w.Length - 1];
        }

        /// <summary>
        /// Each civ-specific index is -1 if the id is absent from the data or the civ lacks it.
        /// Only Civ and these indices depend on the civ; CoalUsed and EraHasUnits are built from
        /// all the data.
        /// </summary>
        internal void SetCiv(CivDef civ)
        {
            Civ = civ;
            Swordsman = OwnUnit("swordsman");
            Warband = OwnUnit("celtic_warband");
            Crossbowman = OwnUnit("crossbowman");
            Billman = OwnUnit("yeoman_billman");
            HillFort = OwnBuilding("hill_fort");
            Terracotta = OwnUnit("terracotta_guard");
            GreatWall = OwnBuilding("great_wall");
            // The gate index is read only when the wall exists, because indexing Buildings with -1
            // would fail.
            GreatWallGate = GreatWall >= 0 ? Data.Buildings[GreatWall].Gate : -1;
            Academy = OwnBuilding("imperial_academy");
            Elephant = OwnUnit("war_elephant");
            Savaran = OwnUnit("savaran");
            RoadStation = OwnBuilding("royal_road_station");
            Caravanserai = OwnBuilding("caravanserai");
            Axeman = OwnUnit("slavic_axeman");
            Boyar = OwnUnit("boyar_knight");
            Gord = OwnBuilding("gord");
            Cannon = OwnUnit("field_cannon");
            Foundry = OwnBuilding("foundry");
            Mortar = OwnUnit("mortar");
            Mine = OwnBuilding("mine");
            IronMine = OwnBuilding("iron_mine");
            CoalMine = OwnBuilding("coal_mine");

            // CoalUsed is OR-ed across every unit, building and tech, whichever civ owns them.
            foreach (UnitDef u in Data.Units) CoalUsed |= u.Cost.Coal > 0;
            foreach (BuildingDef b in Data.Buildings) CoalUsed |= b.Cost.Coal > 0;
            foreach (TechDef t in Data.Techs) CoalUsed |= t.Cost.Coal > 0;

            EraHasUnits = new bool[Data.Eras.Count];
            // Units whose era falls outside the era list are skipped rather than indexed.
            foreach (UnitDef u in Data.Units)
                if (u.Era >= 0 && u.Era < EraHasUnits.Length) EraHasUnits[u.Era] = true;
        }

        public bool HasFinishedMine(ResourceType r)
        {
            // A building counts only when it is complete and its Mine byte equals the resource's
            // value.
            foreach (BuildingInfo mine in View.OwnBuildings)
                if (mine.Complete && mine.Mine == (byte)r) return true;
            return false;
        }

        public bool HasMinesFor(Cost c)
        {
            // A cost with no iron needs no iron mine, and one with no coal needs no coal mine.
            return (c.Iron <= 0 || HasFinishedMine(ResourceType.Iron)) && (c.Coal <= 0 || HasFinishedMine(ResourceType.Coal));
        }
        /// <summary>Town centre or gord — both are settlement centres.</summary>
        public bool IsTownCentre(int def) { return def == TownCentre || (def == Gord && Gord >= 0); }
        /// <summary>
        /// A gord is used whenever the civ can build one in the current era; otherwise a town
        /// centre is used.
        /// </summary>
        public int ExpansionCentre { get { return CanBuildNow(Gord) ? Gord : TownCentre; } }

        public int CivPick { get { return Civ.Index; } }

        /// <summary>
        /// Only the first unit with a matching id is checked.
        /// </summary>
        private int OwnUnit(string id)
        {
            foreach (UnitDef unit in Data.Units)
                if (unit.Id == id) return Civ.HasUnit(unit.Kind) ? unit.Kind : -1;
            return -1;
        }
        private int OwnBuilding(string id)
        {
            foreach (BuildingDef b in Data.Buildings)
                if (b.Id == id) return Civ.HasBuilding(b.Index) ? b.Index : -1;
            return -1;
        }

        /// <summary>
        /// The negative check comes first, so a -1 from OwnBuilding is rejected before the civ or
        /// era lookups. This reads View.Civ, not the Civ field.
        /// </summary>
        public bool CanBuildNow(int index)
        {
            return index >= 0 && View.Civ.HasBuilding(index) && View.BuildingInEra(index);
        }

        public Cost UnitCost(int kind)
        {
            // The kind is mapped through View.TrainKind before pricing, so the cost is that of the
            // mapped kind.
            return View.UnitCost(View.TrainKind(kind));
        }

        /// <summary>The root of a unit's line.</summary>
        public int LineOf(int kind) { return Data.Units[kind].LineRoot; }


        public Cost BuildingCost(int index)
        {
            return View.BuildingCost(index);
        }

        /// <summary>
        /// CaretakerExpands works in turns. Example: with CaretakerExpandSeconds 120 at 10 turns
        /// per second, it turns true once Turn - CaretakerSince reaches 1200.
        /// </summary>
        public bool Caretaker { get { return Mode == AIMode.Caretaker; } }

        /// <summary>A caretaker expands once it has been one for CaretakerExpandSeconds,
        /// unless it is handing the seat back.</summary>
        public bool CaretakerExpands => Caretaker && !HandingBack && Profile.Expand &&
                                        Profile.CaretakerExpandSeconds > 0 &&
                                        CaretakerSince >= 0 &&
                                        Turn - CaretakerSince >= Profile.CaretakerExpandSeconds * TurnsPerSecond;

        public int Turn { get { return View.Turn; } }
        public int Seconds { get { return View.Seconds; } }
        public int TurnsPerSecond { get { return View.TurnsPerSecond; } }

        public UnitRole RoleOf(int kind)
        {
            // Worker, general and scout are matched by kind before any data flag is checked, so a
            // general that is also military still gets the General role.
            if (kind == Worker) return UnitRole.Worker;
            if (kind == General) return UnitRole.General;
            if (kind == ScoutKind) return UnitRole.Scout;
            UnitDef d = Data.Units[kind];
            // Naval is tested before siege, so a naval unit that attacks only buildings is Navy.
            if (d.Naval) return UnitRole.Navy;
            if (d.Attack != null && d.Attack.BuildingsOnly) return UnitRole.Siege;
            return d.IsMilitary ? UnitRole.Army : UnitRole.None;
        }

        public int ValueOf(int kind)
        {
            // This is the base cost from the data. Unlike UnitCost, it skips the view's training
            // mapping and pricing.
            return Data.Units[kind].Cost.Total;
        }

        // ---- per-turn bookkeeping ---------------------------------------------

        internal void BeginTurn()
        {
            _out.Clear();
            // Refill one turn's worth; the cap is ten seconds' worth so a quiet stretch
            // banks for a busy one but can't store an unbounded hoard.
            _tokens = System.Math.Min(_tokenCap, _tokens + _tokenRefill);
            // Work, reservations and the research hold all reset each turn, while the token
            // balance carries over.
            Work = 0;
            for (int k = 0; k < Reserved.Length; k++) Reserved[k] = 0;
            ResearchHeld = default(Cost);
        }

        /// <summary>
        /// Whether there are tokens for one action beyond a reserve of <paramref name="keep"/> actions.
        /// </summary>
        public bool HasSpareActions(int keep)
        {
            // Example: keep = 2 needs 3000 tokens, which is the action itself plus two held back.
            return _tokens >= ActionCost * (1 + keep);
        }

        /// <summary>True when another action would be accepted.</summary>
        public bool CanAct { get { return _tokens >= ActionCost; } }

        /// <summary>
        /// Returns false (and counts the drop) when out of tokens.
        /// </summary>
        public bool Issue(Command c)
        {
            // A command refused for lack of tokens is not added to the list.
            if (_tokens < ActionCost) { CommandsDropped++; return false; }
            _tokens -= ActionCost;
            c.Normalise();
            _out.Add(c);
            CommandsIssued++;
            // Only accepted commands add to Work.
            Work += 5;
            return true;
        }

        internal List<Command> TakeCommands()
        {
            return new List<Command>(_out);
        }

        public void Note(string text)
        {
            int s = View.Seconds;
            // Example: 125 seconds gives "2:05 text".
            Log.Add(s / 60 + ":" + (s % 60).ToString("00") + " " + text);
            if (Log.Count > 40) Log.RemoveAt(0);
        }

        // ---- resources ---------------------------------------------------------

        public int Spendable(ResourceType r)
        {
            // The result can be negative when reservations exceed stock.
            return View.Stock(r) - Reserved[(int)r];
        }

        public bool CanSpend(Cost c)
        {
            for (int k = 0; k < 6; k++)
            {
                // Zero and negative components are skipped, so only positive needs are checked
                // against stock minus reservations.
                if (c[k] <= 0) continue;
                ResourceType r = (ResourceType)k;
                if (View.Stock(r) - Reserved[k] < c[k]) return false;
            }
            return true;
        }

        /// <summary>
        /// Like CanSpend, but counting <paramref name="c"/> itself as already among the
        /// reserved amounts — for an item whose cost was reserved earlier.
        /// </summary>
        public bool CanSpendReserved(Cost c)
        {
            for (int k = 0; k < 6; k++)
            {
                if (c[k] <= 0) continue;
                ResourceType r = (ResourceType)k;
                // The item's own share is taken out of the reserved amount first. Example: stock
                // 100 and Reserved 150, of which 80 is this item's. Others hold 70, and 100 - 70 =
                // 30 < 80, so the result is false. With stock 200, 130 ≥ 80 gives true.
                if (View.Stock(r) - System.Math.Max(0, Reserved[k] - c[k]) < c[k]) return false;
            }
            return true;
        }

        public void Reserve(Cost c)
        {
            // Components are added as they are, including zeros.
            for (int k = 0; k < 6; k++) Reserved[k] += c[k];
        }

        public void Release(Cost c)
        {
            // Each slot is clamped at zero, so releasing more than was reserved leaves 0 rather
            // than a negative amount.
            for (int k = 0; k < 6; k++) Reserved[k] = System.Math.Max(0, Reserved[k] - c[k]);
        }

        /// <summary>
        /// Spending is the same accounting as reserving here. Kept as a named alias for
        /// intent at the call site.
        /// </summary>
        public void Spend(Cost c) { Reserve(c); }

        // ---- small geometry ------------------------------------------------------

        public static Fix64 Dist2(FixVec2 a, FixVec2 b) { return FixVec2.DistanceSquared(a, b); }

        public static Fix64 Metres(int m) { return Fix64.FromInt(m); }

        public static bool Within(FixVec2 a, FixVec2 b, int metres)
        {
            // Squared distances are compared, which avoids a square root.
            return FixVec2.DistanceSquared(a, b) <= Fix64.FromInt(metres * metres);
        }

        public static FixVec2 Toward(FixVec2 from, FixVec2 to, int metres)
        {
            FixVec2 d = to - from;
            Fix64 len = d.Length;
            Fix64 want = Fix64.FromInt(metres);
            if (len <= want || len.Raw == 0) return to; // already close — just step onto the thing itself
            // The offset is scaled by want/len. Example: from (0,0) toward (10,0) with 4 metres
            // gives (4,0).
            return from + d * (want / len);
        }

        public FixVec2 ClampToMap(FixVec2 p)
        {
            // The map spans TileSize times the tile count. Points are clamped to one unit inside
            // each edge.
            Fix64 maxX = GameMap.TileSize * View.MapWidth - Fix64.One;
            Fix64 maxZ = GameMap.TileSize * View.MapHeight - Fix64.One;
            return new FixVec2(Fix64.Clamp(p.X, Fix64.One, maxX), Fix64.Clamp(p.Z, Fix64.One, maxZ));
        }
    }
}
