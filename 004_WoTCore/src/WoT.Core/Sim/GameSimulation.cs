/*
 * Holds the whole match state and advances it deterministically. RunTurn checks the bundle's turn
 * number, passes each command through Apply (counting refusals in Rejected), then runs
 * TicksPerTurn ticks through StepTick. StepTick steps the subsystems in a fixed order and then
 * moves and processes fog. Ownership changes (spawn, kill, transfer, defeat, place, remove) go
 * through helpers here so that population, housing, territory, vision and the per-unit vision
 * table stay in step. Snapshots write a header and then named sections in SectionNames order;
 * FromSnapshot rebuilds the map first, builds a restoring simulation without start placement, then
 * loads the other sections in that order.
 */
using System;
using System.Collections.Generic;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim.Buildings;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Economy;
using WarOfTimes.Sim.Map;
using WarOfTimes.Sim.Pathing;
using WarOfTimes.Sim.Vision;
using Building = WarOfTimes.Sim.Buildings.Building;
using TargetKind = WarOfTimes.Sim.Combat.TargetKind;

namespace WarOfTimes.Sim
{
    /// <summary>
    /// The whole game state: a deterministic machine that eats
    /// command bundles. Two instances given the same starting
    /// settings and the same bundles reach the same hash, on any
    /// machine.
    ///
    /// Turns are the unit of time commands arrive in; ticks are
    /// the unit the engine actually runs. RunTurn feeds one bundle
    /// in and lets it play out.
    /// </summary>
    public sealed class GameSimulation
    {
        public const int TownCentreSight = 20;

        public readonly MatchSettings Settings;
        public readonly GameData Data;
        public readonly GameMap Map;
        public readonly UnitWorld Units;
        public readonly Visibility Vision;
        public readonly int Players;

        public readonly ResourceWorld Resources;
        public readonly BuildingWorld Buildings;
        public readonly Territory Territory;
        public readonly Placement Placement;
        public readonly WorkerSystem Workers;
        internal readonly Production Production;
        public readonly Research Research;

        /// <summary>
        /// One entry per player, indexed by player number: stockpile, population used and housing,
        /// capital id, grace, defeat state and the match counters.
        /// </summary>
        private readonly PlayerState[] _players;
        /// <summary>
        /// Per unit slot, the id of that unit's vision source, or -1 for none. It is sized to the
        /// unit capacity, saved with the units section, and walked every tick to queue vision
        /// moves.
        /// </summary>
        private readonly int[] _visionSource;
        /// <summary>
        /// The last building group number handed out. Each Build, wall run, gate and raised ring
        /// takes ++_lastGroup, while start and scenario buildings use group 0. The value is saved
        /// and folded into the hash.
        /// </summary>
        private int _lastGroup;
        /// <summary>
        /// Set in the constructor when any building def has a Road, so StepTick can skip ListRoads
        /// for data that has none.
        /// </summary>
        private bool _hasRoads;
        /// <summary>
        /// Set when any building or unit def has an Income; it gates PayIncome in StepTick.
        /// </summary>
        private bool _hasIncome;

        /// <summary>
        /// Number of gate pieces RaiseRing tries to put in the middle of each ring side.
        /// </summary>
        public const int GateWidth = 3;
        /// <summary>
        /// Goes in the high 32 bits of the snapshot's first word, with SnapshotMagic in the low 32
        /// bits.
        /// </summary>
        public const int SnapshotFormatVersion = 11;
        private const uint SnapshotMagic = 1398034263u;

        /// <summary>
        /// True only when the caller supplied its own map (and not while restoring). SaveMap then
        /// writes the whole map instead of differences.
        /// </summary>
        private bool _customMap;
        /// <summary>
        /// The shared pristine generated map and its generator hash. SaveMap diffs the live map
        /// against this map to store only the corners that shaping levelled and the tiles that were
        /// cleared.
        /// </summary>
        private GameMap _startMap;
        private ulong _startMapHash;

        /// <summary>
        /// The combat-side systems, created together in CreateCombat. Only the constructor calls
        /// it, after Workers.
        /// </summary>
        public Combat.CombatSystem Combat { get; private set; }
        public Combat.GarrisonSystem Garrisons { get; private set; }
        public Combat.GeneralSystem Generals { get; private set; }
        public Combat.CaptureSystem Capture { get; private set; }
        public Combat.MatchOutcome Outcome { get; private set; }

        /// <summary>The player's live capital, or null once they have none.</summary>
        public Building CapitalOf(int player)
        {
            // A Capital of -1 is how "no capital" is stored. Defeat sets it to -1.
            int id = _players[player].Capital;
            return id < 0 ? null : Buildings[id];
        }

        private void CreateCombat(int capacity)
        {
            // The corpse time in seconds, converted to whole ticks and floored. For example, 3.5 s
            // at 20 ticks per second gives 70 ticks of reuse delay.
            Units.ReuseDelayTicks = (Data.Combat.CorpseTime * Settings.TicksPerSecond).FloorToInt();
            Combat = new Combat.CombatSystem(this, capacity);
            Garrisons = new Combat.GarrisonSystem(this, capacity);
            Generals = new Combat.GeneralSystem(this);
            Capture = new Combat.CaptureSystem(this);
            Outcome = new Combat.MatchOutcome(this);
        }

        /// <summary>The kingdom's leader, standing where the Keep's door opens.</summary>
        private void SpawnGeneral(byte player, Building capital)
        {
            // The general asks for the cell at position Count+8 in the sorted ring order, which is
            // further out than the first cells the start units take. If the rings hold fewer open
            // cells, it takes the nearest open one (k = 0). If there is none at all, it stands on
            // the Keep's centre.
            int kind = Data.Combat.General.Unit;
            FixVec2 toward = DefaultExit(capital);
            if (!SpawnPointNear(capital, toward, Data.Start.Units.Count + 8, out FixVec2 at)
                && !SpawnPointNear(capital, toward, 0, out at))
                at = capital.Center;
            int g = SpawnUnit(player, kind, at, false);
            // It faces along the line from the building's centre to the exit point, the same way
            // the start units face.
            Units.Facing[g] = (toward - capital.Center).Normalized;
        }

        // ---- scenarios -------------------------------------------------------

        public int SpawnUnitAt(byte player, int kind, FixVec2 position)
            => SpawnUnit(player, kind, position, false);

        public Building PlaceFinishedBuilding(byte player, int buildingIndex, int x, int y)
        {
            // Scenario buildings go in finished, in group 0, with no cost paid. MarkDirty makes
            // the next tick recompute territory whatever the building's radius.
            var b = PlaceBuilding(player, Data.Buildings[buildingIndex], x, y, 0, complete: true);
            Territory.MarkDirty();
            return b;
        }

        public void ClearResourceNode(int node)
        {
            // Takes the node's whole remaining amount so that it is empty. An out-of-range index
            // or a node that is already empty is ignored.
            if (node >= 0 && node < Resources.Count && Resources.Amount(node) > 0) Resources.Take(node, Resources.Amount(node));
        }

        public void SetStockpile(int player, Cost stock) => _players[player].SetStock(stock);

        public void SetBuildingHitPoints(Building b, Fix64 hp)
        {
            // Clamped to the range from 1 to the def's full Hp, so a scenario can neither kill the
            // building this way nor overheal it. Stamping LastHitTick makes this count as a hit on
            // the current tick.
            b.HitPoints = Fix64.Clamp(hp, Fix64.One, Fix64.FromInt(b.Def.Hp));
            b.LastHitTick = Tick;
        }

        // ---- commands that need the world ------------------------------------

        /// <summary>The command's units that are the player's own and active, each once.</summary>
        private List<int> OwnActive(Command c)
        {
            // Fills the shared _workers scratch list, so the result is overwritten by the next
            // OwnActive or OwnWorkers call. Callers must finish with it before asking again. The
            // duplicate check is a linear Contains, which is bounded by MaxUnitsPerCommand.
            _workers.Clear();
            foreach (int u in c.Units)
                if (Units.Owner[u] == c.Player && Units.IsActive(u) && !_workers.Contains(u))
                    _workers.Add(u);
            return _workers;
        }

        private bool ApplyAttack(Command c)
        {
            // Arg selects the target kind: 0 is a unit and 1 is a building. Any other value is
            // refused.
            if (c.Arg > 1) return false;
            var kind = c.Arg == 0 ? TargetKind.Unit : TargetKind.Building;
            if (c.Id < 0 || (kind == TargetKind.Unit ? c.Id >= Units.Count : c.Id >= Buildings.Count)) return false;
            var ours = OwnActive(c);
            if (ours.Count == 0) return true;                  // live orders, nobody fit to act
            // An enemy unit that is already gone, or a unit of one's own, leaves the order
            // accepted but unissued, so the command does not count as rejected.
            if (kind == TargetKind.Unit && (!Units.IsActive(c.Id) || Units.Owner[c.Id] == c.Player)) return true;
            // A dead building is accepted with no effect, while attacking one's own live building
            // is refused outright.
            if (kind == TargetKind.Building && !Buildings[c.Id].Alive) return true;
            if (kind == TargetKind.Building && Buildings[c.Id].Owner == c.Player) return false;
            foreach (int u in ours)
            {
                // Work, garrison trips and earlier combat orders are dropped before the new
                // attack, so the unit holds only this order.
                Workers.Clear(u);
                Garrisons.Cancel(u);
                Combat.ClearOrders(u);
                Combat.OrderAttack(u, kind, c.Id);
            }
            return true;
        }

        private bool ApplyBattleCry(Command c)
        {
            foreach (int u in OwnActive(c))
            {
                // BattleCryTarget gives the enemy unit this one is engaged with, or a negative
                // value for none. Units not in a fight are skipped.
                int engaged = Combat.BattleCryTarget(u, out _, true);
                if (engaged < 0) continue;
                // If the unit is not already attacking that enemy, it is reordered onto it first.
                // If that order fails, it does not cry. The command as a whole is always accepted.
                if (Combat.TargetKindOf(u) != TargetKind.Unit || Combat.TargetOf(u) != engaged)
                {
                    Workers.Clear(u);
                    Garrisons.Cancel(u);
                    Combat.ClearOrders(u);
                    if (!Combat.OrderAttack(u, TargetKind.Unit, engaged)) continue;
                }
                Combat.CryNow(u);
            }
            return true;
        }

        private bool ApplyGarrison(Command c)
        {
            // The building must be the player's own, alive, finished, and have garrison room
            // defined. Units that cannot enter are passed over silently.
            if (!OwnBuilding(c.Player, c.Id, out Building b) || !b.Complete || b.Def.Garrison == 0) return false;
            foreach (int u in OwnActive(c))
                if (Garrisons.CanEnter(u, b))
                {
                    Workers.Clear(u);
                    Combat.ClearOrders(u);
                    Garrisons.Order(u, b);
                }
            return true;
        }

        private bool ApplyUngarrison(Command c)
        {
            // Unlike Garrison, ejecting does not require the building to be finished, only to be
            // the player's own with a garrison defined.
            if (!OwnBuilding(c.Player, c.Id, out Building b) || b.Def.Garrison == 0) return false;
            Garrisons.EjectAll(b);
            return true;
        }

        /// <summary>Move the throne to another building you own, at a price.</summary>
        private bool ApplyRelocateCapital(Command c)
        {
            var p = _players[c.Player];
            // Every check runs before TryPay, so a refused relocation costs nothing. Choosing the
            // current capital again is refused.
            if (p.Defeated || !OwnBuilding(c.Player, c.Id, out Building b)
                || !b.Complete || !b.Def.Capturable || c.Id == p.Capital) return false;
            if (!p.TryPay(Data.Combat.RelocateCost)) return false;
            p.Capital = b.Id;
            p.GraceTicksLeft = -1;          // paying resets the grace on a newly marked throne
            return true;
        }

        // ---- conquest merges: the loser's stuff goes to the conqueror --------

        internal void KillUnit(int u)
        {
            // Killing a slot that is already dead does nothing, so repeated calls are harmless.
            if (!Units.Alive[u]) return;
            byte player = Units.Owner[u];
            var def = UnitDefOf(u);
            // The slayer is read first, before any system below clears this unit's state. It is
            // either a player index or negative.
            int slayer = Combat.LastHitBy(u);
            // The event is filled only when the feed is on, and carries the unit's generation so a
            // reused slot can be told apart.
            if (Events.Enabled)
            {
                var e = Events.New(SimEventType.UnitDied);
                e.Player = player; e.OtherPlayer = slayer; e.Unit = u; e.UnitGeneration = Units.Generation[u];
                e.UnitKind = Units.Kind[u]; e.Position = Units.Position[u];
                Events.Add(in e);
            }
            // Every system lets go of the unit before Units.Kill frees the slot.
            Workers.Clear(u);
            Garrisons.Cancel(u);
            Garrisons.Remove(u);
            Combat.ClearOrders(u);
            Generals.OnKilled(u);
            // The unit's vision source is dropped and the table entry reset, so StepTick stops
            // moving it.
            if (_visionSource[u] >= 0) Vision.RemoveSource(_visionSource[u]);
            _visionSource[u] = -1;
            // The population slot is freed. The kill is credited only to a different player;
            // self-inflicted or unattributed deaths count only as losses.
            _players[player].PopUsed -= def.Pop;
            _players[player].UnitsLost++;
            if (slayer >= 0 && slayer != player) _players[slayer].UnitsKilled++;
            Units.Kill(u);
        }

        internal void DestroyBuilding(Building b)
        {
            // Garrisoned units are put out before removal. The destroyer is credited only when the
            // last hit came from another player.
            Garrisons.EjectAll(b);
            if (b.LastHitBy >= 0 && b.LastHitBy != b.Owner) _players[b.LastHitBy].BuildingsDestroyed++;
            _players[b.Owner].BuildingsLost++;
            BuildingEvent(SimEventType.BuildingDestroyed, b, b.LastHitBy);
            // Destruction never refunds the production queue; ApplyDelete is the path that passes
            // refund: true.
            RemoveBuilding(b, refund: false);
        }

        /// <summary>
        /// Hands a building to another player with its housing, territory
        /// and sight; a capture is also counted and announced.
        /// </summary>
        internal void TransferBuilding(Building b, byte to, bool captured)
        {
            byte from = b.Owner;
            // Handing a building to its current owner is a no-op.
            if (from == to) return;
            Garrisons.EjectAll(b);
            // Any production queue is lost on transfer, without refund to the old owner.
            Production.CancelAll(b, refund: false);

            // Only a finished building gave housing (FinishBuilding adds it), so only a finished
            // one moves it. The same holds for territory and gate passability.
            if (b.Complete)
            {
                _players[from].PopHousing -= b.Def.Pop;
                _players[to].PopHousing += b.Def.Pop;
                if (b.TerritoryRadius > 0) Territory.MarkDirty();
                // The gate tile now opens for the new owner.
                if (b.Def.IsGate) Units.Grid.SetGate(b.X, b.Y, to);
            }
            // A farmer working the field is sent off, and the field is left unworked.
            if (b.Farmer >= 0) { Workers.Clear(b.Farmer); b.Farmer = -1; }

            // Capture progress and the rally are reset so that nothing of the old owner's claim or
            // orders carries over.
            b.Owner = to;
            b.CaptureSeconds = Fix64.Zero;
            b.CaptureProgress = Fix64.Zero;
            b.CapturingPlayer = -1;
            b.Rally = RallyKind.None; b.RallyNode = -1;
            if (b.VisionSource >= 0) Vision.RemoveSource(b.VisionSource);
            // Sight is re-added for the new owner at the footprint's centre tile. For example, a
            // size-3 building at (10, 4) sees from tile (11, 5).
            b.VisionSource = Vision.AddSource(to, Map.Index(b.X + b.Size / 2, b.Y + b.Size / 2),
                b.Def.Sight, b.Def.Eye, false);

            // Defeat passes captured: false, so buildings merged from a beaten player are not
            // counted as captures or losses.
            if (captured)
            {
                _players[to].BuildingsCaptured++;
                _players[from].BuildingsLost++;
                // The old owner's Capital is not cleared here. If it pointed at this building,
                // both sides get an event, each attributed to its own player.
                if (_players[from].Capital == b.Id)
                {
                    BuildingEvent(SimEventType.CapitalCaptured, b, from);
                    BuildingEvent(SimEventType.CapitalLost, b, to, player: from);
                }
                else if (_players[to].Capital == b.Id) BuildingEvent(SimEventType.CapitalCaptured, b, from);
            }

            // Buildings.Touch and the combat grid's building invalidation let cached building data
            // see the new owner.
            Buildings.Touch();
            Combat.Grid.InvalidateBuildings();
        }

        /// <summary>Building-keyed event, positioned at its centre, attributed to <paramref name="player"/> or the owner.</summary>
        internal void BuildingEvent(SimEventType type, Building b, int other, int player = -1)
        {
            // With the feed off, nothing is built, so a run without listeners pays nothing for
            // events.
            if (!Events.Enabled) return;
            var e = Events.New(type);
            // The player override lets CapitalLost be attributed to the loser while the building
            // already belongs to the taker.
            e.Player = (byte)(player >= 0 ? player : b.Owner); e.OtherPlayer = other;
            e.Building = b.Id; e.BuildingKind = b.Def.Index; e.Position = b.Center;
            Events.Add(in e);
        }

        /// <summary>The defector loses his post and his orders, and sees for his new side.</summary>
        private void TransferUnit(int u, byte to)
        {
            byte from = Units.Owner[u];
            var def = UnitDefOf(u);
            Workers.Clear(u);
            Garrisons.Cancel(u);
            Combat.ClearOrders(u);
            // Only an active unit is halted, so that it stops moving on its old side's order.
            if (Units.IsActive(u)) Units.Halt(u);
            // Population moves with the unit: the old owner frees the slot and the new owner takes
            // it, even above its cap.
            _players[from].PopUsed -= def.Pop;
            _players[to].PopUsed += def.Pop;
            Units.Owner[u] = to;
            if (_visionSource[u] >= 0) Vision.RemoveSource(_visionSource[u]);
            // The unit's vision is rebuilt under its new owner at the unit's current cell.
            _visionSource[u] = Vision.AddSource(to, Units.Grid.CellIndexOf(Units.Position[u]),
                def.Sight, Fix64.Zero, def.Naval);
        }

        internal void Defeat(byte player, int conqueror)
        {
            var p = _players[player];
            // Defeat runs once per player; later calls return at once.
            if (p.Defeated) return;
            p.Defeated = true;
            p.DefeatedTurn = Turn;
            p.DefeatedBy = conqueror;
            p.GraceTicksLeft = -1;
            p.Capital = -1;
            if (conqueror < 0 || _players[conqueror].Defeated) return;       // last one out leaves an empty board
            byte to = (byte)conqueror;

            // The loser's general is killed rather than handed over. The UnitsLost decrement
            // cancels the loss KillUnit counts.
            int g = Generals.UnitOf(player);                  // the battlefield is for soldiers
            if (g >= 0)
            {
                // The general is taken out of any garrison before it is killed.
                Garrisons.Remove(g);
                KillUnit(g);
                p.UnitsLost--;
            }
            // All of the loser's live buildings go to the conqueror. On every building, a capture
            // the loser had in progress is also dropped.
            for (int i = 0; i < Buildings.Count; i++)
            {
                var b = Buildings[i];
                if (b.Alive && b.Owner == player) TransferBuilding(b, to, captured: false);
                if (b.Alive && b.CapturingPlayer == player)
                {
                    b.CapturingPlayer = -1;
                    b.CaptureSeconds = Fix64.Zero;
                    b.CaptureProgress = Fix64.Zero;
                }
            }
            // All of the loser's live units follow, each with its population and vision moved by
            // TransferUnit.
            for (int u = 0; u < Units.Count; u++)
                if (Units.Alive[u] && Units.Owner[u] == player) TransferUnit(u, to);
        }

        /// <summary>
        /// Counts whole turns run. RunTurn uses it to check that the next bundle is the expected
        /// one.
        /// </summary>
        public int Turn { get; private set; }
        public int Tick => Units.Tick;
        public Fix64 Dt => Units.Dt;
        /// <summary>
        /// Number of commands Apply has refused so far. It is saved with the match section.
        /// </summary>
        public int Rejected { get; private set; }

        public GameSimulation(MatchSettings settings) : this(settings, GameData.Default) { }

        public GameSimulation(MatchSettings settings, GameData data) : this(settings, data, null) { }

        public GameSimulation(MatchSettings settings, GameData data, GameMap map)
            : this(settings, data, map, false) { }

        // ---- state the headless driver tunes ---------------------------------

        /// <summary>
        /// Cells per tick the fog of war may work through. Saved with the
        /// match but not part of the hash.
        /// </summary>
        public long VisionStepBudget = 100_000L;

        /// <summary>
        /// Where things that happen this match go. Off by default: a run
        /// nobody asked about should not pay for telling it. The feed itself
        /// is outside the snapshot and outside the hash — it is a report of
        /// the simulation, not part of it.
        /// </summary>
        public readonly SimEventFeed Events = new SimEventFeed();

        /// <summary>
        /// Scratch lists reused across calls to avoid allocating per command. _workers is shared by
        /// OwnActive and OwnWorkers.
        /// </summary>
        private readonly List<int> _workers = new List<int>();
        /// <summary>
        /// Kept separate from _workers so that ApplyGather can hold fishers and workers at the same
        /// time.
        /// </summary>
        private readonly List<int> _fishers = new List<int>();
        /// <summary>
        /// Reused by CellAround for one ring's sort keys.
        /// </summary>
        private readonly List<long> _ringScratch = new List<long>();

        private GameSimulation(MatchSettings settings, GameData data, GameMap map, bool restoring)
        {
            // The settings are checked before anything is built from them.
            settings.Validate();
            Settings = settings;
            Data = data ?? throw new ArgumentNullException(nameof(data));
            if (map == null)
            {
                // Generated maps are shared; each simulation works on its own copy.
                var e = GeneratedMaps.Find(settings.Map);
                map = e.Pristine.Clone();
                _startMap = e.Pristine;
                _startMapHash = e.Hash;
            }
            else if (!restoring) _customMap = true;
            Map = map;
            // The map must offer exactly one start tile per player the settings ask for.
            if (Map.StartTiles.Length != settings.Map.Players)
                throw new ArgumentException("Map and settings disagree on the number of players");
            Players = settings.Map.Players;

            var grid = Map.BuildNavGrid();
            // Sandbox play adds room for SandboxSoldiers + 1 units, matching SpawnArmy's loop from
            // 0 to n inclusive.
            int soldiers = settings.Start == StartMode.Sandbox ? settings.SandboxSoldiers + 1 : 0;
            // One shared capacity sizes the units, vision table, workers and combat. For example,
            // 2 players with a population cap of 200 and no sandbox give 2 × (0 + 200 + 40) = 480
            // slots.
            int capacity = Players * (soldiers + data.Rules.MaxPopulation + 40);
            Units = new UnitWorld(grid, capacity, settings.TicksPerSecond, Map.BuildWaterGrid());
            // Each kind's speed, radius and naval flag are registered with the unit world before
            // any unit spawns.
            foreach (var u in data.Units) Units.SetKindStats(u.Kind, u.Speed, u.Radius, u.Naval);

            // new systems a data pack might not use: skip the per-tick walk when nothing opts in
            foreach (var b in data.Buildings) { _hasRoads |= b.Road != null; _hasIncome |= b.Income != null; }
            foreach (var u in data.Units) _hasIncome |= u.Income != null;
            // The systems are built in dependency order. Resources and Placement take Vision,
            // Placement needs Buildings and Territory, and the combat systems come last.
            Vision = new Visibility(Map, Players, settings.Fog);
            _visionSource = new int[capacity];
            _players = new PlayerState[Players];
            for (int p = 0; p < Players; p++)
            {
                _players[p] = new PlayerState((byte)p, data.Rules.MaxPopulation);
                _players[p].SetStock(data.Start.Resources);
            }
            Resources = new ResourceWorld(Map, grid, Vision, data) { Events = Events };
            Buildings = new BuildingWorld(Map, grid);
            Resources.Buildings = Buildings;
            Territory = new Territory(Map);
            Placement = new Placement(Map, Buildings, Territory, Resources, Vision, data.Rules);
            Production = new Production(this);
            Research = new Research(this);
            Workers = new WorkerSystem(this, capacity);
            CreateCombat(capacity);
            // A restoring build stops here. Start buildings and units are not placed, because
            // every section is loaded from the snapshot afterwards.
            if (restoring) return;

            var def = data.Buildings[data.Start.Building];
            for (int p = 0; p < Players; p++)
            {
                int t = Map.StartTiles[p];
                // The start tile index is split into x = t % Width and y = t / Width, then shifted
                // by half the size so the building is centred. For example, Width 128, t = 1300
                // and size 4 place it at (18, 8).
                var cap = PlaceBuilding((byte)p, def, t % Map.Width - def.Size / 2, t / Map.Width - def.Size / 2,
                    group: 0, complete: true);
                _players[p].Capital = cap.Id;
            }
            // Territory is computed at once, instead of waiting for a dirty flag on the first
            // tick.
            Territory.Recompute(Buildings);

            for (int p = 0; p < Players; p++)
            {
                // Sandbox players get only the army, with no start units and no general.
                if (settings.Start == StartMode.Sandbox) SpawnArmy((byte)p);
                else
                {
                    SpawnStartUnits((byte)p, CapitalOf(p));
                    SpawnGeneral((byte)p, CapitalOf(p));
                }
            }
        }

        public PlayerState Player(int player) => _players[player];

        /// <summary>The ruleset this empire plays by: chosen, or a tribe's defaults until somebody chooses.</summary>
        public Data.CivDef CivOf(int player)
        {
            // A negative index means no civ has been picked, and the NoCiv defaults apply.
            int i = Research.CivIndexOf(player);
            return i >= 0 ? Data.Civs[i] : Data.NoCiv;
        }

        public bool HasPickedCiv(int player) => Research.CivIndexOf(player) >= 0;

        /// <summary>The empire's chosen civilisation, while its first technology is in hand; else -1.</summary>
        public int PendingCiv(int player) => Research.PendingCiv(player);

        public Cost UnitCost(int player, int kind)
            => CivOf(player).UnitCost(kind);

        public Cost BuildingCost(int player, int index)
            => CivOf(player).BuildingCost(index);

        public Fix64 TrainTime(int player, int kind)
            => CivOf(player).TrainTime(kind);

        public Fix64 ResearchTime(int player, int tech)
            => Research.TimeOf(player, Data.Techs[tech]);

        public UnitDef UnitDefOf(int unit) => Data.Units[Units.Kind[unit]];

        public int EraOf(int player) => Research.EraOf(player);

        /// <summary>The tech-available kind the empire would train <paramref name="kind"/> as today.</summary>
        public int TrainKind(int player, int kind) => Research.CurrentKind(player, kind);

        /// <summary>May this kind be trained at the empire's current techs? Starting units always.</summary>
        public bool CanTrainKind(int player, int kind) => Research.UnitAvailable(player, kind);

        public ResearchResult CheckResearch(int player, int building, int tech)
            => player < 0 || player >= Players ? ResearchResult.WrongBuilding
                : Research.Check(player, building, tech);

        /// <summary>With the road the empire has picked at its gate (or -1, or the default palisade path).</summary>
        public ResearchResult CheckResearch(int player, int building, int tech, int civ)
            => player < 0 || player >= Players ? ResearchResult.WrongBuilding
                : Research.Check(player, building, tech, civ);

        private void SpawnStartUnits(byte player, Building capital)
        {
            var toward = DefaultExit(capital);
            // idx runs on across all kinds, so every start unit takes the next cell in
            // nearest-first ring order.
            int idx = 0;
            void Spawn(KeyValuePair<int, int> kv)
            {
                for (int i = 0; i < kv.Value; i++)
                {
                    // When the three rings around the capital have run out of open cells, the unit
                    // stands on the capital's centre.
                    if (!SpawnPointNear(capital, toward, idx++, out FixVec2 at)) at = capital.Center;
                    int u = SpawnUnit(player, kv.Key, at, false);
                    Units.Facing[u] = (toward - capital.Center).Normalized;
                }
            }
            foreach (var kv in Data.Start.Units) Spawn(kv);
        }

        /// <summary>
        /// Hands out the chosen civilisation's extra starting units beside
        /// the building where it was picked, stopping at the population cap.
        /// </summary>
        internal void CivPicked(Buildings.Building at)
        {
            byte player = at.Owner;
            var toward = DefaultExit(at);
            int idx = 0;
            foreach (var kv in CivOf(player).ExtraStartUnits)
                for (int i = 0; i < kv.Value; i++)
                {
                    // The whole handout stops at the first unit that would pass the cap, including
                    // any later kinds.
                    if (_players[player].PopUsed + Data.Units[kv.Key].Pop > Data.Rules.MaxPopulation) return;
                    if (!SpawnPointNear(at, toward, idx++, out FixVec2 p)) p = at.Center;
                    int u = SpawnUnit(player, kv.Key, p, false);
                    Units.Facing[u] = (toward - at.Center).Normalized;
                }
        }

        /// <summary>A sandbox army drawn up in ranks between a base and the middle of the map: something to watch fight.</summary>
        private void SpawnArmy(byte player)
        {
            var grid = Units.Grid;
            FixVec2 home = Map.StartPosition(player);
            // Inward points from the start towards the map centre. A start exactly at the centre
            // would give a zero vector, so a fixed direction is used instead.
            FixVec2 inward = (new FixVec2(grid.WorldWidth / 2, grid.WorldHeight / 2) - home).Normalized;
            if (inward.IsZero) inward = new FixVec2(Fix64.Zero, Fix64.One);
            // Right is inward turned a quarter, and the ranks are laid out along it.
            var right = new FixVec2(inward.Z, -inward.X);

            int n = Settings.SandboxSoldiers;
            // Integer shares: about 40% kind 0, 30% kind 1, the rest kind 2, and one extra kind-3
            // unit at i = n. For example, n = 20 gives kn = 8 and ar = 6: units 0–7 are kind 0,
            // 8–13 are kind 1, 14–19 are kind 2, and unit 20 is kind 3.
            int kn = (n * 2) / 5, ar = (n * 3) / 10;
            var spacing = Fix64.Parse("1.8");
            // The front rank stands 14 world units in from the start position.
            var lineAt = home + inward * Fix64.FromInt(14);
            for (int i = 0; i <= n; i++)
            {
                byte kind = i == n ? (byte)3
                    : i < kn ? (byte)0 : i < kn + ar ? (byte)1 : (byte)2;
                // Ten files per rank. The offset (2·file − 9)/2 centres them, from −4.5 spacings
                // at file 0 to +4.5 at file 9, and each further rank steps back one spacing.
                int rank = i / 10, file = i % 10;
                var p = lineAt + right * (spacing * (2 * file - 9) / 2) - inward * (spacing * rank);
                // A formation point that falls on a blocked cell is moved to an open cell nearby.
                p = OpenNear(grid, p);
                int u = SpawnUnit(player, kind, p, false);
                Units.Facing[u] = inward;
            }
        }

        private static FixVec2 OpenNear(NavGrid grid, FixVec2 p)
        {
            // Searches square rings of radius 0 to 11 around the point's cell. An open cell at
            // ring 0 keeps the exact point. Otherwise the first open cell on the ring in row order
            // gives its cell centre, and if none opens, the point is returned unchanged.
            grid.CellOf(p, out int cx, out int cy);
            for (int ring = 0; ring < 12; ring++)
                for (int dy = -ring; dy <= ring; dy++)
                    for (int dx = -ring; dx <= ring; dx++)
                        if (System.Math.Max(System.Math.Abs(dx), System.Math.Abs(dy)) != ring || grid.IsBlocked(cx + dx, cy + dy)) continue;
                        else return ring == 0 ? p : grid.CellCenter(grid.Index(cx + dx, cy + dy));
            return p;
        }

        // ---- the turn pipeline -----------------------------------------------

        public void RunTurn(TurnBundle bundle)
        {
            // Bundles must arrive in strict turn order, with no gaps and no repeats.
            if (bundle.Turn != Turn)
                throw new InvalidOperationException($"Turn {bundle.Turn} arrived, expected {Turn}");

            Events.BeginTurn(Turn, Tick);
            // All commands apply before any tick runs, in bundle order, and the count of refused
            // ones grows.
            foreach (var c in bundle.Commands)
                if (!Apply(c)) Rejected++;

            for (int i = 0; i < Settings.TicksPerTurn; i++) StepTick();
            Turn++;
        }

        private void StepTick()
        {
            // The tick order is fixed, and determinism depends on it staying the same on every
            // machine. Territory is recomputed last, after anything this tick may have dirtied it.
            Events.BeginTick(Tick);
            Production.Step();
            Workers.Step();
            Garrisons.Step();
            if (_hasRoads) ListRoads();
            Units.Step();
            Combat.Step();
            Capture.Step();
            Outcome.Step();
            if (_hasIncome) PayIncome();
            if (Territory.Dirty) Territory.Recompute(Buildings);

            var grid = Units.Grid;
            // After everything has moved, each unit with a vision source queues its current cell.
            for (int u = 0; u < Units.Count; u++)
                if (_visionSource[u] >= 0)
                    Vision.QueueMove(_visionSource[u], grid.CellIndexOf(Units.Position[u]));
            // Fog work is capped by VisionStepBudget, so a large update may finish over several
            // ticks.
            Vision.ProcessPending(VisionStepBudget);
        }

        /// <summary>This tick's roads, from every standing finished building that has one, in building order.</summary>
        private void ListRoads()
        {
            // Roads are rebuilt from scratch each tick. A road's radius in tiles times TileSize
            // gives world units.
            Units.ClearRoads();
            for (int i = 0; i < Buildings.Count; i++)
            {
                var b = Buildings[i];
                var road = b.Def.Road;
                if (road != null && b.Alive && b.Complete)
                    Units.AddRoad(b.Owner, b.Center, Fix64.FromInt(road.Radius) * GameMap.TileSize, road.Speed);
            }
        }

        /// <summary>
        /// Tribute: every standing income building and every income unit
        /// of an undefeated player pays its deposit on each tick its period
        /// lands on. The period is counted in whole ticks.
        /// </summary>
        private void PayIncome()
        {
            for (int i = 0; i < Buildings.Count; i++)
            {
                var b = Buildings[i];
                var inc = b.Def.Income;
                // A building pays only while alive, finished and owned by an undefeated player,
                // and only on ticks that are multiples of its period.
                if (inc != null && b.Alive && b.Complete && !_players[b.Owner].Defeated && Tick % IncomeTicks(inc) == 0)
                    _players[b.Owner].Deliver(inc.Resource, inc.Amount);
            }
            // Unit income is checked per unit def, and the full unit list is walked only for a def
            // whose period lands on this tick.
            foreach (var def in Data.Units)
            {
                var inc = def.Income;
                if (inc == null || Tick % IncomeTicks(inc) != 0) continue;
                for (int u = 0; u < Units.Count; u++)
                    if (Units.Alive[u] && Units.Kind[u] == def.Kind && !_players[Units.Owner[u]].Defeated)
                        _players[Units.Owner[u]].Deliver(inc.Resource, inc.Amount);
            }
        }

        private int IncomeTicks(IncomeDef income)
            => System.Math.Max(1, (income.Every * Fix64.FromInt(Settings.TicksPerSecond)).RoundToInt());

        /// <summary>Hashed at turn boundaries, so it is comparable across clients however their ticks are split.</summary>
        public ulong ComputeHash()
        {
            // Values are folded in a fixed order, and changing that order changes every hash.
            var h = new StateHasher();
            h.Add(Turn);
            h.Add(Units.ComputeHash());
            for (int p = 0; p < Players; p++) _players[p].AddTo(ref h);
            h.Add(Buildings.ComputeHash());
            h.Add(Resources.ComputeHash());
            h.Add(Workers.ComputeHash(Units.Count));
            h.Add(Territory.Version);
            // Only the count of terrain edits is hashed here, not their contents.
            h.Add(Placement.TerrainEdits.Count);
            h.Add(_lastGroup);
            h.Add(Combat.ComputeHash());
            h.Add(Garrisons.ComputeHash());
            h.Add(Generals.ComputeHash());
            h.Add(Outcome.ComputeHash());
            // Added only when someone has picked a tech: a run that never
            // buys one hashes as if research did not exist.
            if (Research.Any) Research.AddTo(ref h);
            // The fog and territory are derived and costly to fold every turn,
            // so they join the hash only every VisionHashInterval turns.
            if (Turn % VisionHashInterval == 0)
            {
                h.Add(Vision.ComputeHash());
                h.Add(Territory.ComputeHash());
            }
            return h.Value;
        }

        /// <summary>Every this many turns the vision map joins the match hash.</summary>
        public const int VisionHashInterval = 25;

        // ---- commands --------------------------------------------------------

        public PlacementResult CheckPlacement(int player, int buildingIndex, int x, int y)
        {
            // The checks run in order, and the first failure is what gets reported. Affordability
            // is tested only when the spot itself is fine.
            if (buildingIndex < 0 || buildingIndex >= Data.Buildings.Count || player < 0 || player >= Players)
                return PlacementResult.UnknownBuilding;
            var def = Data.Buildings[buildingIndex];
            if (!CivOf(player).HasBuilding(buildingIndex)) return PlacementResult.NotThisCiv;
            if (!Research.BuildingAvailable(player, buildingIndex)) return PlacementResult.NeedsEra;
            var r = Placement.Check(player, def, x, y, true);
            if (r == PlacementResult.Ok && !_players[player].CanAfford(BuildingCost(player, buildingIndex)))
                return PlacementResult.CannotAfford;
            return r;
        }

        /// <summary>How far a building at this spot would claim, for the preview.</summary>
        public int TerritoryRadiusAt(int buildingIndex, int x, int y)
        {
            // An unknown building index claims no territory.
            return buildingIndex < 0 || buildingIndex >= Data.Buildings.Count ? 0
                : Placement.TerritoryRadius(Data.Buildings[buildingIndex], x, y);
        }

        /// <summary>The tiles a palisade run covers, ordered. Shared by the preview and the wall command.</summary>
        public System.Collections.Generic.List<int> WallLine(int x0, int y0, int x1, int y1)
            => Placement.WallLine(x0, y0, x1, y1, Map.Width, Data.Rules.MaxWallLength);

        private bool Apply(Command c)
        {
            // The player index and the command type are range-checked before anything else reads
            // them.
            if (c.Player >= Players || c.Type < Command.FirstType || c.Type > Command.LastType) return false;
            // Building commands must carry no units. Unit commands must carry from 1 to
            // MaxUnitsPerCommand units, each a valid slot. Ownership is checked later, by each
            // handler.
            if (Command.IsBuildingCommand(c.Type))
            {
                if (c.Units.Length != 0) return false;
            }
            else
            {
                if (c.Units.Length == 0 || c.Units.Length > CommandCodec.MaxUnitsPerCommand) return false;
                foreach (int u in c.Units) if (u < 0 || u >= Units.Count) return false;
            }

            switch (c.Type)
            {
                // Telling somebody what to do takes the other thing off them: a
                // worker marching to a fight drops the task, a soldier told to
                // gather lays his weapon down. Garrison is not one of these — you
                // say "take the tower" and do not want to repeat yourself.
                case CommandType.Move:
                case CommandType.AttackMove:
                case CommandType.Stop:
                case CommandType.HoldPosition:
                case CommandType.SetFormation:
                    // Only the player's own active units are detached from work, combat and
                    // garrison trips. The command is then passed whole to Units.Apply and always
                    // counts as accepted.
                    foreach (int u in c.Units)
                        if (Units.Owner[u] == c.Player && Units.IsActive(u))
                        { Workers.Clear(u); Combat.ClearOrders(u); Garrisons.Cancel(u); }
                    Units.Apply(c);
                    return true;

                case CommandType.SetStance:
                    // Stance changes leave current tasks in place.
                    Units.Apply(c);
                    return true;

                case CommandType.Gather:
                    return ApplyGather(c);

                case CommandType.Build:
                    return ApplyBuild(c);

                case CommandType.BuildWall:
                    return ApplyBuildWall(c);

                case CommandType.PlaceGate:
                    return ApplyPlaceGate(c);

                case CommandType.Repair:
                    return ApplyRepair(c);

                case CommandType.Train:
                    return Production.Train(c.Player, c.Id, c.Arg, c.Extra);

                case CommandType.CancelTrain:
                    return Production.Cancel(c.Player, c.Id, c.Extra);

                case CommandType.SetRally:
                    // Arg 0 clears the rally, 1 sets a point and 2 sets a resource node. Anything
                    // higher is refused.
                    if (c.Arg > 2) return false;
                    return Production.SetRally(c.Player, c.Id,
                        c.Arg == 0 ? RallyKind.None : c.Arg == 1 ? RallyKind.Point : RallyKind.Node,
                        c.Target, c.Extra);

                case CommandType.Delete:
                    return ApplyDelete(c);

                case CommandType.Attack:
                    return ApplyAttack(c);

                case CommandType.Garrison:
                    return ApplyGarrison(c);

                case CommandType.Ungarrison:
                    return ApplyUngarrison(c);

                case CommandType.RelocateCapital:
                    return ApplyRelocateCapital(c);

                case CommandType.ReviveGeneral:
                    return Generals.Revive(c.Player, c.Id);

                case CommandType.Research:
                    return Research.Start(c.Player, c.Id, c.Arg, c.Extra);

                case CommandType.CancelResearch:
                    return Research.Cancel(c.Player, c.Id);

                case CommandType.BattleCry:
                    return ApplyBattleCry(c);
            }
            // A type in range with no case here is refused.
            return false;
        }

        private List<int> OwnWorkers(Command c)
        {
            _workers.Clear();
            foreach (int u in c.Units)
            {
                if (Units.Owner[u] != c.Player || !Units.IsActive(u)) continue;
                if (!Workers.IsWorker(u)) continue;   // military units come along with plain Move
                if (!_workers.Contains(u)) _workers.Add(u);
            }
            return _workers;
        }

        private bool OwnBuilding(byte player, int id, out Building b)
        {
            // An out-of-range id gives null and false, as does a dead building or another
            // player's.
            b = id >= 0 && id < Buildings.Count ? Buildings[id] : null;
            return b != null && b.Alive && b.Owner == player;
        }

        /// <summary>Fishers out of the given selection; selection order preserved, duplicates dropped.</summary>
        private List<int> OwnFishers(Command c)
        {
            _fishers.Clear();
            foreach (int u in c.Units)
            {
                // Fills the separate _fishers list, so ApplyGather can hold its _workers result
                // alongside this one.
                if (Units.Owner[u] != c.Player || !Units.IsActive(u) || !Workers.IsFisher(u)) continue;
                if (!_fishers.Contains(u)) _fishers.Add(u);
            }
            return _fishers;
        }

        private bool ApplyGather(Command c)
        {
            var workers = OwnWorkers(c);
            var fishers = OwnFishers(c);
            // Arg 0 gathers from a node and Arg 1 works at a building. A selection with no workers
            // and no fishers is refused.
            if ((workers.Count == 0 && fishers.Count == 0) || c.Arg > 1) return false;

            if (c.Arg == 0)
            {
                int node = c.Id;
                // Nodes without a def and coal nodes cannot be gathered directly. Fish goes to
                // fishers, and every other kind goes to workers.
                if (node < 0 || node >= Resources.Count || Resources.Def(node) == null) return false;
                if (Resources.Kind(node) == ResourceKind.Coal) return false;
                var who = Resources.Kind(node) == ResourceKind.Fish ? fishers : workers;
                if (who.Count == 0) return false;
                // a node that cannot be gathered sends them to the nearest one of its kind
                if (!Resources.IsGatherable(node))
                {
                    node = Resources.FindNearest(Resources.Kind(node), Resources.Center(node), Data.Rules.ResourceSearchRadius);
                    // When no node of that kind lies within the search radius, the command is
                    // accepted but nobody is assigned.
                    if (node < 0) return true;
                }
                foreach (int u in who) Workers.AssignGather(u, node);
                return true;
            }

            if (!OwnBuilding(c.Player, c.Id, out Building b)) return false;

            // Fishers unload only at a finished shore building, and only those the worker system
            // lets unload there.
            if (b.Complete && b.Def.Shore)
                foreach (int u in fishers) if (Workers.CanUnloadAt(u, b)) Workers.AssignDeliver(u, b);

            // With only fishers selected, the building part is accepted as long as there were
            // fishers.
            if (workers.Count == 0) return fishers.Count > 0;
            // The building's state picks the job. Unfinished means build. A farm takes the first
            // worker it accepts. A mine takes whoever it can, and the rest deliver there. A
            // drop-off takes deliveries. Anything else is accepted with nothing assigned.
            if (!b.Complete)
                foreach (int u in workers) Workers.AssignBuild(u, b);
            else if (b.Def.IsFarm)
            {
                // one field is worked by one man
                foreach (int u in workers) if (Workers.AssignFarm(u, b)) break;
            }
            else if (b.Def.IsMine)
            {
                foreach (int u in workers)
                    if (!Workers.AssignMine(u, b)) Workers.AssignDeliver(u, b);
            }
            else if (b.Def.AcceptsAnyDropOff)
            {
                foreach (int u in workers) Workers.AssignDeliver(u, b);
            }
            return true;
        }

        private bool ApplyBuild(Command c)
        {
            var workers = OwnWorkers(c);
            // Every check runs before TryPay, so a refused build costs nothing. The building is
            // then laid unfinished in a new group.
            if (workers.Count == 0 || c.Arg >= Data.Buildings.Count) return false;
            var def = Data.Buildings[c.Arg];
            if (!CivOf(c.Player).HasBuilding(c.Arg) || !Research.BuildingAvailable(c.Player, c.Arg)) return false;
            if (Placement.Check(c.Player, def, c.X, c.Y, true) != PlacementResult.Ok) return false;
            if (!_players[c.Player].TryPay(BuildingCost(c.Player, c.Arg))) return false;

            var b = PlaceBuilding(c.Player, def, c.X, c.Y, ++_lastGroup, complete: false);
            foreach (int u in workers) Workers.AssignBuild(u, b);
            return true;
        }

        /// <summary>
        /// A stretch of palisade laid in one order and one group. Tiles that
        /// are busy are skipped, laying stops when the stock runs out, and
        /// what was laid stands.
        /// </summary>
        private bool ApplyBuildWall(Command c)
        {
            var workers = OwnWorkers(c);
            if (workers.Count == 0 || c.Arg >= Data.Buildings.Count) return false;
            var piece = Data.Buildings[c.Arg];
            // Both ends of the run must be on the map, and the piece must be a wall the civ has
            // and the era allows.
            if (!piece.IsWall || !CivOf(c.Player).HasBuilding(c.Arg) || !Research.BuildingAvailable(c.Player, c.Arg)
                || !Map.InBounds(c.X, c.Y) || !Map.InBounds(c.X2, c.Y2)) return false;
            var tiles = Placement.WallLine(c.X, c.Y, c.X2, c.Y2, Map.Width, Data.Rules.MaxWallLength);
            // Extra >= 0 asks for a gate centred at that position in the run. It must leave room
            // for a piece on each side (1 to Count − 2), and the wall must have a gate def.
            if (c.Extra >= 0 && (piece.Gate < 0 || c.Extra < 1 || c.Extra >= tiles.Count - 1)) return false;
            int group = ++_lastGroup;

            int placed = 0;
            for (int i = 0; i < tiles.Count; i++)
            {
                // The three positions around Extra become gate pieces. For example, Extra = 4 puts
                // gates at positions 3, 4 and 5 of the run.
                var def = c.Extra >= 0 && i >= c.Extra - 1 && i <= c.Extra + 1
                    ? Data.Buildings[piece.Gate] : piece;
                int x = tiles[i] % Map.Width, y = tiles[i] / Map.Width;
                // A blocked tile is skipped. Running out of stock stops the run, and the pieces
                // already laid and paid for stay.
                if (Placement.Check(c.Player, def, x, y, true) != PlacementResult.Ok) continue;
                if (!_players[c.Player].TryPay(BuildingCost(c.Player, def.Index))) break;
                PlaceBuilding(c.Player, def, x, y, group, complete: false);
                placed++;
            }
            // When nothing was laid, the group number is handed back and the command is refused.
            if (placed == 0) { _lastGroup--; return false; }
            foreach (int u in workers)
            {
                // nearest piece of the run that was laid
                Building best = null; Fix64 bestD = Fix64.MaxValue;
                // The search covers the final `placed` entries of the building list, which this
                // loop treats as the run just laid. Each worker goes to the piece nearest by
                // squared distance, and ties keep the earlier piece.
                for (int i = Buildings.Count - placed; i < Buildings.Count; i++)
                {
                    Fix64 d = FixVec2.DistanceSquared(Buildings[i].Center, Units.Position[u]);
                    if (d < bestD) { bestD = d; best = Buildings[i]; }
                }
                Workers.AssignBuild(u, best);
            }
            return true;
        }

        /// <summary>
        /// Opening a stretch of palisade: three own pieces in a line come down
        /// and are replaced by gate pieces, paid for as three.
        /// </summary>
        private bool ApplyPlaceGate(Command c)
        {
            var workers = OwnWorkers(c);
            if (workers.Count == 0 || c.Arg >= Data.Buildings.Count) return false;
            var piece = Data.Buildings[c.Arg];
            if (!piece.IsWall || piece.Gate < 0 || !Research.BuildingAvailable(c.Player, c.Arg)) return false;
            // GateRun gives the axis through the chosen tile. The three gate pieces are paid for
            // before any wall comes down, so failing to pay leaves the wall standing.
            if (!GateRun(c.Player, c.Arg, c.X, c.Y, out int dx, out int dy)) return false;
            var gate = Data.Buildings[piece.Gate];
            if (!_players[c.Player].TryPay(BuildingCost(c.Player, gate.Index).Times(3))) return false;

            int group = ++_lastGroup;
            Building middle = null;
            for (int k = -1; k <= 1; k++)
            {
                int x = c.X + k * dx, y = c.Y + k * dy;
                // Each old wall piece is removed without refund, and a gate piece is laid
                // unfinished on its tile in one new group. The workers are sent to the middle
                // piece.
                RemoveBuilding(Buildings[Buildings.At(x, y)], refund: false);
                var b = PlaceBuilding(c.Player, gate, x, y, group, complete: false);
                if (k == 0) middle = b;
            }
            foreach (int u in workers) Workers.AssignBuild(u, middle);
            return true;
        }

        /// <summary>
        /// The facing of a wall you can open: three of your own pieces of
        /// that wall, in a line through the given tile.
        /// </summary>
        public bool GateRun(int player, int wallIndex, int x, int y, out int dx, out int dy)
        {
            // The axes are tried in GateAxes order, and the first one where the tile and both its
            // neighbours are the player's live pieces of that wall wins. dx and dy come out as 0
            // on failure.
            for (int a = 0; a < GateAxes.Length; a += 2)
            {
                dx = GateAxes[a]; dy = GateAxes[a + 1];
                if (IsOwnPiece(player, wallIndex, x, y)
                    && IsOwnPiece(player, wallIndex, x - dx, y - dy)
                    && IsOwnPiece(player, wallIndex, x + dx, y + dy)) return true;
            }
            dx = dy = 0;
            return false;
        }

        private bool IsOwnPiece(int player, int index, int x, int y)
        {
            // A tile off the map or holding no building is never a piece.
            if (!Map.InBounds(x, y)) return false;
            int i = Buildings.At(x, y);
            if (i < 0) return false;
            var b = Buildings[i];
            return b.Alive && b.Owner == player && b.Def.Index == index;
        }

        private static readonly int[] GateAxes = { 1, 0, 0, 1, 1, 1, 1, -1 };   // east, north, and the two diagonals

        private bool ApplyRepair(Command c)
        {
            var workers = OwnWorkers(c);
            if (workers.Count == 0 || !OwnBuilding(c.Player, c.Id, out Building b)) return false;
            // An unfinished building is built, and a damaged finished one is repaired. A building
            // at full health is accepted with nothing assigned.
            if (!b.Complete) foreach (int u in workers) Workers.AssignBuild(u, b);
            else if (b.HitPoints < Fix64.FromInt(b.Def.Hp)) foreach (int u in workers) Workers.AssignRepair(u, b);
            return true;
        }

        private bool ApplyDelete(Command c)
        {
            if (!OwnBuilding(c.Player, c.Id, out Building b)) return false;
            // The building's own cost comes back only if construction never started (zero work).
            // RemoveBuilding then refunds the production queue.
            if (!b.Complete && b.Work.Raw == 0) _players[b.Owner].Refund(BuildingCost(b.Owner, b.Def.Index));
            Garrisons.EjectAll(b);
            // A deletion is announced like a destruction with no other player, but no loss or kill
            // is counted.
            BuildingEvent(SimEventType.BuildingDestroyed, b, -1);
            RemoveBuilding(b, refund: true);
            return true;
        }

        /// <summary>Turns a player's standing units of one kind into another, rescaling their health.</summary>
        internal void UpgradeUnits(byte player, int from, int to)
        {
            var f = Data.Units[from]; var t = Data.Units[to];
            for (int u = 0; u < Units.Count; u++)
            {
                if (!Units.Alive[u] || Units.Owner[u] != player || Units.Kind[u] != from) continue;
                // Health is rescaled from the old kind's Hp to the new one's before the kind
                // changes.
                Combat.Rescale(u, f.Hp, t.Hp);
                Units.Kind[u] = (byte)to;
                // a changed sight needs a new vision source
                if (_visionSource[u] >= 0 && f.Sight != t.Sight)
                {
                    Vision.RemoveSource(_visionSource[u]);
                    _visionSource[u] = Vision.AddSource(player, Units.Grid.CellIndexOf(Units.Position[u]), t.Sight, Fix64.Zero, t.Naval);
                }
            }
        }

        internal Building PlaceBuilding(byte player, Data.BuildingDef def, int x, int y, int group, bool complete)
        {
            // The territory radius and mine deposit are read before the building occupies its
            // tiles, and levelling happens before it is added.
            int radius = Placement.TerritoryRadius(def, x, y);
            if (def.Level) Placement.Level(x, y, def.Size);
            int vein = Placement.DepositFor(def, x, y);
            var b = Buildings.Add(def, player, x, y, group);
            b.TerritoryRadius = radius;
            if (def.Mine != null)
            {
                b.Deposit = vein;
                // A mine on a deposit digs that deposit's resource. Without one, it takes the
                // first resource its def lists.
                b.MineResource = vein >= 0 ? Resources.DepositResource(vein) : def.Mine.Resources[0];
            }
            BuildingEvent(SimEventType.BuildingPlaced, b, -1);
            // Units standing on a blocking footprint are moved out as soon as it is placed.
            if (def.Blocks) PushUnitsOut(b);
            b.VisionSource = Vision.AddSource(player,
                Map.Index(x + def.Size / 2, y + def.Size / 2), def.Sight, def.Eye, false);
            // Buildings placed complete get housing, territory and any ring at once.
            if (complete) FinishBuilding(b);
            return b;
        }

        internal void FinishBuilding(Building b)
        {
            // Housing is added here and taken away only by removal or transfer of a finished
            // building. Territory is marked dirty only for buildings that claim some.
            Buildings.Finish(b);
            BuildingEvent(SimEventType.BuildingFinished, b, -1);
            _players[b.Owner].PopHousing += b.Def.Pop;
            if (b.TerritoryRadius > 0) Territory.MarkDirty();
            if (b.Def.Ring != null) RaiseRing(b);
        }

        /// <summary>
        /// Four straight walls around the building, each with a gate in its
        /// middle when all the gate's tiles are free. Tiles that are taken
        /// are skipped.
        /// </summary>
        private void RaiseRing(Building b)
        {
            // The ring's corners are at x0 and x0 + size. For example, X = 10, Size = 4 and Gap =
            // 1 give x0 = 8 and size = 7, so walls stand on x = 8 and x = 15 with gap tiles at 9
            // and 14. gateAt = (7 + 1 − 3) / 2 = 2, which puts the gate at positions 2 to 4 (x =
            // 10 to 12).
            var wall = Data.Buildings[b.Def.Ring.Wall];
            var gate = Data.Buildings[wall.Gate];
            int x0 = b.X - b.Def.Ring.Gap - 1;
            int y0 = b.Y - b.Def.Ring.Gap - 1;
            int size = b.Def.Size + 2 * b.Def.Ring.Gap + 1;
            int gateAt = (size + 1 - GateWidth) / 2;
            // The whole ring, gates included, shares one new group.
            int group = ++_lastGroup;

            for (int side = 0; side < 4; side++)
            {
                bool southNorth = side < 2;                  // runs along x at a fixed y
                // Sides 0 and 1 run from 0 to size and include both corners. Sides 2 and 3 run
                // from 1 to size − 1, because the corners are already taken.
                int from = southNorth ? 0 : 1;
                int till = southNorth ? size : size - 1;

                // A side gets its gate only if all its gate tiles are free. Otherwise it is laid
                // as plain wall throughout.
                bool stand = true;
                for (int i = gateAt; i < gateAt + GateWidth; i++)
                    stand &= RingTileFree(b.Owner, gate, RingX(x0, size, side, i), RingY(y0, size, side, i));

                for (int i = from; i <= till; i++)
                {
                    var piece = stand && i >= gateAt && i < gateAt + GateWidth ? gate : wall;
                    int x = RingX(x0, size, side, i), y = RingY(y0, size, side, i);
                    // A tile that is taken or outside the owner's or neutral territory is left
                    // empty. The pieces are placed finished, at no cost.
                    if (RingTileFree(b.Owner, piece, x, y))
                        PlaceBuilding(b.Owner, piece, x, y, group, complete: true);
                }
            }
        }

        private static int RingX(int x0, int last, int side, int i)
            => side >= 2 ? (side == 2 ? x0 : x0 + last) : x0 + i;

        private static int RingY(int y0, int last, int side, int i)
            => side < 2 ? (side == 0 ? y0 : y0 + last) : y0 + i;

        private bool RingTileFree(byte owner, Data.BuildingDef piece, int x, int y)
        {
            if (Placement.Check(owner, piece, x, y, false) != PlacementResult.Ok) return false;
            // The piece must also stand on unclaimed ground or on the owner's own territory.
            byte t = Territory.OwnerAt(Map.Index(x, y));
            return t == Territory.None || t == owner;
        }

        // ---- structural mutation: production reserves pop, removal refunds it ----

        internal void RemoveBuilding(Building b, bool refund)
        {
            // The production queue is cancelled first, with or without refund as the caller says.
            Production.CancelAll(b, refund);

            // Only a finished building had added housing and territory, so only a finished one
            // takes them away.
            if (b.Complete)
            {
                _players[b.Owner].PopHousing -= b.Def.Pop;
                if (b.TerritoryRadius > 0) Territory.MarkDirty();
            }
            if (b.VisionSource >= 0) Vision.RemoveSource(b.VisionSource);
            Buildings.Remove(b);
            // The farmer link is cleared on the building, while the farmer's own task is left to
            // the worker system.
            if (b.Farmer >= 0) b.Farmer = -1;
        }

        internal int SpawnUnit(byte player, int kind, FixVec2 position, bool popReserved)
        {
            var def = Data.Units[kind];
            int u = Units.Spawn(player, (byte)kind, position);
            // Every spawned unit gets its own vision source, at its spawn cell.
            _visionSource[u] = Vision.AddSource(player, Units.Grid.CellIndexOf(position),
                def.Sight, Fix64.Zero, def.Naval);
            // popReserved is true when the caller already counted this unit's population, so it is
            // not counted twice.
            if (!popReserved) _players[player].PopUsed += def.Pop;
            // All per-unit system state is reset for the slot, since slots are reused after a
            // death.
            Workers.Reset(u);
            Combat.OnSpawn(u);
            Garrisons.Cancel(u);
            if (def.IsGeneral) Generals.OnSpawn(u);
            return u;
        }

        private void PushUnitsOut(Building b)
        {
            for (int u = 0; u < Units.Count; u++)
            {
                // Only active units whose current cell lies inside the new footprint are moved.
                if (!Units.IsActive(u)) continue;
                Units.Grid.CellOf(Units.Position[u], out int cx, out int cy);
                if (!b.Covers(cx, cy)) continue;
                // Each moved unit goes to the open cell within three rings nearest its own
                // position. A unit with no open cell in reach stays where it is.
                if (CellAround(b.X, b.Y, b.Size, Units.Owner[u], Units.Position[u], 0,
                               3, corners: true, out FixVec2 p))
                    Units.Teleport(u, p);
            }
        }

        internal FixVec2 DefaultExit(Building b)
        {
            var g = Units.Grid;
            // The point 10 world units from the building's centre towards the map's centre. A
            // building exactly at the centre uses a fixed direction instead.
            var dir = (new FixVec2(g.WorldWidth / 2, g.WorldHeight / 2) - b.Center).Normalized;
            if (dir.IsZero) dir = new FixVec2(Fix64.Zero, -Fix64.One);
            return b.Center + dir * Fix64.FromInt(10);
        }

        /// <summary>The k-th open cell around a footprint, ring by ring outward, those nearest <paramref name="toward"/> first.</summary>
        private bool CellAround(int x, int y, int size, int player, FixVec2 toward, int k, int maxRing, bool corners, out FixVec2 at)
            => CellAround(Units.Grid, x, y, size, player, toward, k, maxRing, corners, out at);

        private bool CellAround(NavGrid g, int x, int y, int size, int player, FixVec2 toward, int k, int maxRing, bool corners, out FixVec2 at)
        {
            // Looks through rings 1 to maxRing around the footprint and keeps only cells on the
            // ring's border that are open to the player. Without corners, only cells lying level
            // with a side are kept. The k-th cell counts across rings, so with 12 open cells in
            // ring 1, k = 15 is the fourth cell of ring 2.
            for (int ring = 1; ring <= maxRing; ring++)
            {
                _ringScratch.Clear();
                for (int cy = y - ring; cy < y + size + ring; cy++)
                    for (int cx = x - ring; cx < x + size + ring; cx++)
                    {
                        // A cell not on any of the four edges of this ring is interior, and is
                        // skipped.
                        if (cx != x - ring && cy != y - ring && cx != x + size + ring - 1 && cy != y + size + ring - 1) continue;
                        if (g.IsBlockedFor(cx, cy, player)) continue;
                        if (!corners && !(cx >= x && cx < x + size || cy >= y && cy < y + size)) continue;
                        int i = g.Index(cx, cy);
                        long dSq = FixVec2.DistanceSquared(g.CellCenter(i), toward).Raw;
                        // The sort key packs squared distance above the cell index. Distance is
                        // capped to 38 bits so the shift by 24 stays inside a long. Sorting then
                        // orders cells nearest first, with ties broken by lower index.
                        _ringScratch.Add((System.Math.Min(dSq, (1L << 38) - 1) << 24) | (uint)i);
                    }
                _ringScratch.Sort();
                // The low 24 bits of the key give back the cell index.
                if (k < _ringScratch.Count) { at = g.CellCenter((int)(_ringScratch[k] & 0xFFFFFF)); return true; }
                // When this ring is too small, its cells are counted off and the search moves to
                // the next ring out.
                k -= _ringScratch.Count;
            }
            at = default; return false;
        }

        /// <summary>The open cell on the ring beside a footprint's sides nearest <paramref name="from"/>.</summary>
        internal bool OpenCellBeside(int x, int y, int size, int player, FixVec2 from, out FixVec2 at)
            => CellAround(x, y, size, player, from, 0, 1, false, out at);

        /// <summary>The k-th of those cells, near first: one farmer each.</summary>
        internal bool OpenCellBeside(int x, int y, int size, int player, FixVec2 from, int k, out FixVec2 at)
            => CellAround(x, y, size, player, from, k, 1, false, out at);

        /// <summary>The k-th open cell around a building, those nearest <paramref name="toward"/> first, for spawning.</summary>
        internal bool SpawnPointNear(Building b, FixVec2 toward, int k, out FixVec2 at)
            => CellAround(b.X, b.Y, b.Size, b.Owner, toward, k,
                          3, corners: true, out at);

        /// <summary>The same on the water grid, for ships.</summary>
        internal bool ShipSpawnPointNear(Building b, FixVec2 toward, int k, out FixVec2 at)
            => CellAround(Units.WaterGrid, b.X, b.Y, b.Size, b.Owner, toward, k,
                          3, corners: true, out at);

        /// <summary>Nearest open sea to a building's footprint, growing the search one ring at a time until
        /// <paramref name="maxRing"/>.</summary>
        internal bool ShipSpotNear(Building b, int player, FixVec2 toward, int maxRing, out FixVec2 at)
            => CellAround(Units.WaterGrid, b.X, b.Y, b.Size, player, toward, 0, maxRing, corners: true, out at);

        /// <summary>The k-th open cell beside a footprint, on the grid the unit moves on.</summary>
        internal bool OpenCellBesideFor(int unit, int x, int y, int size, FixVec2 from, int k,
                                        out FixVec2 at)
            => CellAround(Units.GridOf(unit), x, y, size, Units.Owner[unit], from, k, 1, false, out at);

        // ---- snapshots -------------------------------------------------------

        /// <summary>
        /// Everything needed to resume this match elsewhere and reach the same
        /// later hashes.
        /// </summary>
        public byte[] SaveSnapshot() => Encode(null, null);

        /// <summary>The hash of each section of a fresh snapshot.</summary>
        public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, ulong>> SectionHashes()
            => Snapshot.SectionHashes(SaveSnapshot());

        /// <summary>
        /// The snapshot's writes, in order. Two snapshots with the same byte
        /// length lay their shared prefix at the same offsets, so where they
        /// stop agreeing is where the fields stop lining up.
        /// </summary>
        public System.Collections.Generic.List<SnapshotEntry> TraceSnapshot()
        {
            // Encode records each write in the list, giving a field-by-field layout of the
            // snapshot.
            var list = new System.Collections.Generic.List<SnapshotEntry>();
            Encode(list, null);
            return list;
        }

        private byte[] Encode(System.Collections.Generic.List<SnapshotEntry> trace,
                              System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, byte[]>> sectionsOut)
        {
            var w = new ByteWriter(64 * 1024);
            // The header is the version and magic word, then the data hash and the settings, then
            // the section count, then each section as a name and a byte block.
            w.UInt64(((ulong)SnapshotFormatVersion << 32) | SnapshotMagic);
            w.UInt64(Data.Hash);
            Settings.Write(w);
            w.VarUInt((ulong)SectionNames.Length);
            foreach (var name in SectionNames)
            {
                // Each section is written to its own buffer, so its bytes can be returned through
                // sectionsOut and hashed separately.
                var section = new SnapshotWriter(name, trace);
                SaveSection(name, section);
                var bytes = section.ToArray();
                w.String(name);
                w.Bytes(bytes);
                sectionsOut?.Add(new System.Collections.Generic.KeyValuePair<string, byte[]>(name, bytes));
            }
            return w.ToArray();
        }

        private void SaveSection(string name, SnapshotWriter s)
        {
            // Unit-indexed arrays are saved only up to the current unit count.
            int n = Units.Count;
            switch (name)
            {
                case "match":
                    s.Int("Turn", Turn);
                    s.Int("Rejected", Rejected);
                    s.Int("LastGroup", _lastGroup);
                    s.Int("VisionStepBudget", VisionStepBudget);
                    break;
                case "map":
                    SaveMap(s);
                    break;
                case "pathing":
                    Units.Grid.Save(s);
                    Units.Fields.Save(s);
                    Units.WaterFields.Save(s);
                    break;
                case "units":
                    Units.Save(s);
                    s.Ints("VisionSource", _visionSource, n);
                    break;
                case "vision":
                    Vision.Save(s);
                    break;
                case "resources":
                    Resources.Save(s);
                    break;
                case "buildings":
                    Buildings.Save(s);
                    break;
                case "territory":
                    Territory.Save(s);
                    break;
                case "players":
                    for (int p = 0; p < Players; p++) _players[p].Save(s);
                    break;
                case "workers":
                    Workers.Save(s, n);
                    break;
                case "combat":
                    Combat.Save(s);
                    break;
                case "garrisons":
                    Garrisons.Save(s);
                    break;
                case "generals":
                    Generals.Save(s);
                    break;
                case "outcome":
                    Outcome.Save(s);
                    break;
                case "research":
                    Research.Save(s);
                    break;
                default:
                    throw new InvalidOperationException("Unknown snapshot section " + name);
            }
        }

        private void LoadSection(string name, SnapshotReader r)
        {
            int n = Units.Count;
            switch (name)
            {
                case "match":
                    // Counters are read with range checks, so a snapshot with negative values
                    // fails to load.
                    Turn = r.Int(0, int.MaxValue);
                    Rejected = r.Int(0, int.MaxValue);
                    _lastGroup = r.Int(0, int.MaxValue);
                    VisionStepBudget = r.Int();
                    break;
                case "map":
                    break;   // loaded before the simulation exists — see FromSnapshot
                case "pathing":
                    Units.Grid.Load(r);
                    Units.Fields.Load(r);
                    Units.WaterFields.Load(r);
                    break;
                case "units":
                    Units.Load(r);
                    // The vision table is read up to the count the units section just restored,
                    // which is why units load before this.
                    r.Ints(_visionSource, Units.Count);
                    break;
                case "vision":
                    Vision.Load(r);
                    break;
                case "resources":
                    Resources.Load(r);
                    break;
                case "buildings":
                    Buildings.Load(r, Data, Players);
                    break;
                case "territory":
                    Territory.Load(r);
                    break;
                case "players":
                    for (int p = 0; p < Players; p++) _players[p].Load(r);
                    break;
                case "workers":
                    Workers.Load(r, n);
                    break;
                case "combat":
                    Combat.Load(r);
                    break;
                case "garrisons":
                    Garrisons.Load(r);
                    break;
                case "generals":
                    Generals.Load(r);
                    break;
                case "outcome":
                    Outcome.Load(r);
                    break;
                case "research":
                    Research.Load(r);
                    break;
            }
        }

        private void SaveMap(SnapshotWriter s)
        {
            // The flag is written first, because FromSnapshot reads it before any simulation
            // exists.
            s.Bool("Custom", _customMap);
            if (_customMap) { Map.SaveFull(s); }
            else
            {
                // A generated map is stored as its generator's hash and
                // what shaping changed; the seed is in the header.
                s.Hash("GeneratedHash", _startMapHash);
                var pristine = _startMap;
                var ch = pristine.CornerHeight; var oc = pristine.Occupant;
                // In ascending corner order.
                var edited = new System.Collections.Generic.List<int>();
                var height = new System.Collections.Generic.List<Fix64>();
                // Corner heights that differ from the pristine map are recorded as ascending
                // indices with their new heights.
                for (int i = 0; i < ch.Length; i++)
                    if (Map.CornerHeight[i] != ch[i]) { edited.Add(i); height.Add(Map.CornerHeight[i]); }
                s.Ints("LevelledCorner", edited);
                s.Fixes("LevelledHeight", height.ToArray(), height.Count);

                var cleared = new System.Collections.Generic.List<int>();
                // A tile's occupant may only have changed to -1 (cleared). Any other change cannot
                // be expressed, so saving throws.
                for (int i = 0; i < oc.Length; i++)
                {
                    if (Map.Occupant[i] == oc[i]) continue;
                    if (Map.Occupant[i] != -1)
                        throw new InvalidOperationException("A map tile gained a resource: snapshots only store cleared tiles");
                    cleared.Add(i);
                }
                s.Ints("ClearedTile", cleared);
            }
            // Placement state closes the map section. FromSnapshot reads it back after the
            // simulation is built.
            Placement.Save(s);
        }

        /// <summary>
        /// Rebuilds a simulation that was saved from <see cref="SaveSnapshot"/>.
        /// The settings and the rules have to be the ones used to write it:
        /// the hashes are there to catch a mistake about which.
        /// </summary>
        public static GameSimulation FromSnapshot(byte[] snapshot)
            => FromSnapshot(snapshot, GameData.Default);

        /// <summary>
        /// Load a snapshot under an explicit rule-set: a snapshot saved under
        /// one ruleset must be restored under the same one (its hashes attest
        /// this), so a caller keeping several rule-sets must say which.
        /// </summary>
        public static GameSimulation FromSnapshot(byte[] snapshot, GameData data)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            if (data == null) throw new ArgumentNullException(nameof(data));
            // The data hash must match the rules passed in, before anything else is read.
            var header = Snapshot.ReadHeader(snapshot);
            if (header.DataHash != data.Hash)
                throw new InvalidOperationException(
                    $"Snapshot was saved with different game data ({header.DataHash:X16}, this build has {data.Hash:X16})");

            // When a name repeats, the later section wins. Every name in SectionNames must be
            // present, and names outside it are ignored.
            var sections = new System.Collections.Generic.Dictionary<string, byte[]>();
            foreach (var (name, bytes) in header.Sections)
                sections[name] = bytes;
            foreach (var name in SectionNames)
                if (!sections.ContainsKey(name)) throw new FormatException("Snapshot has no '" + name + "' section");

            var mapReader = new SnapshotReader("map", sections["map"]);
            // Custom maps are read whole. Generated ones are rebuilt from this build's generator
            // for the saved settings, and that generator's hash must match.
            bool custom = mapReader.Bool();
            GameMap map; GeneratedMaps.Entry gen = null;
            if (custom)
                map = GameMap.LoadFull(mapReader);
            else
            {
                // Only what shaping touched was stored; the rest is the same
                // terrain this build generates for this seed, which is what
                // the hash check is for.
                gen = GeneratedMaps.Find(header.Settings.Map);
                ulong hash = mapReader.Hash();
                if (gen.Hash != hash)
                    throw new InvalidOperationException(
                        $"Snapshot map differs from this build's map generator ({hash:X16}, generated {gen.Hash:X16})");
                // Each corner and tile index is range-checked before the saved edits are applied
                // to a fresh clone.
                map = gen.Pristine.Clone();
                var corners = mapReader.IntList();
                var heights = new Fix64[corners.Count];
                mapReader.Fixes(heights, corners.Count);
                for (int i = 0; i < corners.Count; i++)
                {
                    if (corners[i] < 0 || corners[i] >= map.CornerHeight.Length) throw new FormatException("Snapshot corner out of range");
                    map.CornerHeight[corners[i]] = heights[i];
                }
                foreach (int t in mapReader.IntList())
                {
                    if (t < 0 || t >= map.TileCount) throw new FormatException("Snapshot tile out of range");
                    map.Occupant[t] = -1;
                }
            }

            // The restoring constructor skips start placement. The initializer then sets the map
            // bookkeeping that SaveMap will need for later snapshots.
            var sim = new GameSimulation(header.Settings, data, map, restoring: true)
            {
                _customMap = custom, _startMap = gen?.Pristine, _startMapHash = gen?.Hash ?? 0
            };
            // The rest of the map section belongs to Placement, and the section must then be used
            // up exactly.
            sim.Placement.Load(mapReader);
            mapReader.ExpectEnd();

            // The other sections load in SectionNames order, and each must be read to its end.
            foreach (var name in SectionNames)
            {
                if (name == "map") continue;
                var r = new SnapshotReader(name, sections[name]);
                sim.LoadSection(name, r);
                r.ExpectEnd();
            }
            return sim;
        }

        /// <summary>
        /// This order is both the write order and the load order. The units section comes before
        /// any section sized by the unit count.
        /// </summary>
        public static readonly string[] SectionNames =
        {
            "match", "map", "pathing", "units", "vision", "resources", "buildings", "territory",
            "players", "workers", "combat", "garrisons", "generals", "outcome", "research"
        };
    }
}
