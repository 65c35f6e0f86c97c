using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim.Buildings;
using WarOfTimes.Sim.Map;

namespace WarOfTimes.Sim.Economy;

/// <summary>
/// The worker brain. What a worker DOES comes from its unit type's "worker" block in data/units.json
/// (data-driven, never hard-coded): how fast it builds and gathers, how much it carries.
///
/// The tasks are build and repair, gathering one node until the carry is full or the
/// node is gone, farming at a farm, and tending a mine. A carried load goes to the
/// nearest drop-off that takes it; a mine's output is delivered at the mine.
///
/// A worker goes where it was put: it walks to its target and stops within reach. "In
/// reach" is measured to the target's footprint, widened by the reach rule and the
/// unit's own radius, so big buildings are found by their edge, not only their corner.
/// </summary>
public sealed class WorkerSystem
{
    private const int MaxAttempts = 7;  // approaches spent on one target before it is abandoned
    private const int MaxFails = 3;     // foragings spent on one node that never yields before it is abandoned
    private const int IdleHelpCalmSeconds = 10;  // a building must out-live the attack before a worker walks back

    /// <summary>How far a fisher looks for another fish node, in tiles.</summary>
    private const int FishSearchRadius = 40;

    private readonly GameSimulation _sim;
    private readonly UnitWorld _units;
    private readonly ResourceWorld _res;
    private readonly BuildingWorld _buildings;
    private readonly Fix64 _reach;

    private readonly WorkerTask[] _task;
    private readonly WorkerPhase[] _phase;
    private readonly int[] _target;             // resource node id, building id, or -1
    private readonly ResourceType[] _carryType;
    private readonly int[] _carry;
    private readonly Fix64[] _progress;         // fraction of the next unit gathered
    private readonly int[] _dropOff;            // where the delivery is headed, or -1
    private readonly byte[] _attempts;          // approaches spent on the current target
    private readonly byte[] _fails;             // foragings spent on the current node with nothing to show
    private readonly int[] _timer;              // ticks left waiting out a blockage
    private readonly WorkerTask[] _resumeTask;  // what to take up again once a repair or build is done
    private readonly int[] _resumeTarget;

    internal WorkerSystem(GameSimulation sim, int capacity)
    {
        _sim = sim;
        _units = sim.Units;
        _res = sim.Resources;
        _buildings = sim.Buildings;
        _reach = sim.Data.Rules.Reach;

        _task = new WorkerTask[capacity];
        _phase = new WorkerPhase[capacity];
        _target = new int[capacity];
        _carryType = new ResourceType[capacity];
        _carry = new int[capacity];
        _progress = new Fix64[capacity];
        _dropOff = new int[capacity];
        _attempts = new byte[capacity];
        _fails = new byte[capacity];
        _timer = new int[capacity];
        _resumeTask = new WorkerTask[capacity];
        _resumeTarget = new int[capacity];

        for (int i = 0; i < capacity; i++)
        {
            // Zero is a valid id, so -1 marks "none" for targets, drop-offs and resume targets.
            _target[i] = -1;
            _dropOff[i] = -1;
            _resumeTarget[i] = -1;
        }
    }

    // === queries =============================================================

    public WorkerTask TaskOf(int unit) => _task[unit];
    public WorkerPhase PhaseOf(int unit) => _phase[unit];
    /// <summary>
    /// A stale target left behind after a task ends is hidden from callers.
    /// </summary>
    public int TargetOf(int unit) => _task[unit] == WorkerTask.None ? -1 : _target[unit];
    public int CarryOf(int unit) => _carry[unit];
    public int DropOffOf(int unit) => _phase[unit] == WorkerPhase.ToDropOff ? _dropOff[unit] : -1;
    public ResourceType CarryTypeOf(int unit) => _carryType[unit];

    /// <summary>Is this unit a worker? A "worker" block in data/units.json.</summary>
    public bool IsWorker(int unit) => _sim.Data.Units[_units.Kind[unit]].IsWorker;

    /// <summary>Is this unit a fisher — the second worker kind, its own count and need?</summary>
    public bool IsFisher(int unit) => _sim.Data.Units[_units.Kind[unit]].IsFisher;

    /// <summary>
    /// Whether this unit's KIND is allowed to harvest THIS node: a FISH NODE belongs to a
    /// FISHER and to nobody else, coal is never gathered by hand, and every other land node
    /// belongs to a worker (so a plain worker can never be handed a lake).
    /// </summary>
    public bool CanGather(int unit, int node)
    {
        if (!_res.IsGatherable(node)) return false;
        UnitDef def = _sim.Data.Units[_units.Kind[unit]];
        ResourceKind kind = _res.Kind(node);
        if (kind == ResourceKind.Coal) return false;
        return kind == ResourceKind.Fish ? def.IsFisher : def.IsWorker;
    }

    /// <summary>How many of the owner's workers are tending this mine.</summary>
    public int MinersOf(Building mine)
    {
        int n = 0;
        for (int u = 0; u < _units.Count; u++)
            if (_task[u] == WorkerTask.Mine && _target[u] == mine.Id && _units.Alive[u]) n++;
        return n;
    }

    /// <summary>What this busy mine produces each second — its base rate times its owner's
    /// gather upgrades and the civ's own doing.</summary>
    public Fix64 MineRate(Building mine)
    {
        if (mine == null || !mine.Alive || !mine.Complete || mine.Def.Mine == null) return Fix64.Zero;
        int owner = mine.Owner;
        ResourceType resource = mine.MineResource;
        Fix64 gatherBonus = _sim.Research.GatherBonus(owner, resource);

        Fix64 baseRate;
        // This is the same test StepMine uses to decide whether to draw from the deposit, so the
        // rate switches at the same moment the draws stop.
        if (mine.Deposit >= 0 && _res.Amount(mine.Deposit) > 0)
        {
            NodeDef def = _res.Def(mine.Deposit);
            Fix64 civRate = _sim.CivOf(owner).NodeGatherRate(resource);
            baseRate = civRate != Fix64.One ? def.GatherRate * civRate : def.GatherRate;
        }
        else                                     // record-only mine: one unit every Rate seconds
        {
            baseRate = mine.Def.Mine.Rate;
            Fix64 mineBonus = _sim.Research.MineBonus(owner, resource);
            if (mineBonus.Raw != 0) baseRate = baseRate + baseRate * mineBonus;
        }

        // The gather upgrades stack on top of the mine's own rate.
        return gatherBonus.Raw != 0 ? baseRate + baseRate * gatherBonus : baseRate;
    }

    /// <summary>Is this unit a free worker? A worker is free once it has no task and is
    /// not due at a drop-off.</summary>
    public bool IsIdle(int unit) =>
        (IsWorker(unit) || IsFisher(unit)) && _task[unit] == WorkerTask.None &&
        _phase[unit] != WorkerPhase.ToDropOff;

    private WorkerStats Stats(int unit) => _sim.Data.Units[_units.Kind[unit]].Worker;
    /// <summary>What one load holds for this worker: a fisher's own fish carry, otherwise the
    /// worker's base carry plus the carry research its owner has paid for.</summary>
    private int Capacity(int unit)
    {
        UnitDef def = _sim.Data.Units[_units.Kind[unit]];
        // A fisher's fish carry gets no carry research.
        return def.IsFisher ? def.FishCarry : def.Worker.Carry + _sim.Research.CarryBonus(_units.Owner[unit]);
    }

    /// <summary>How far a worker LOOKS for another node like this one: fish nodes sit further
    /// apart, so a fisher searches further; every other node uses the data default.</summary>
    private int SearchRadius(int node) => _res.Kind(node) == ResourceKind.Fish ? FishSearchRadius : _sim.Data.Rules.ResourceSearchRadius;

    /// <summary>How fast a worker puts up and mends, with what its owner has learned.</summary>
    private Fix64 BuildRate(int unit)
    {
        Fix64 baseRate = Stats(unit).BuildRate;
        Fix64 buildBonus = _sim.Research.BuildBonus(_units.Owner[unit]);
        return buildBonus.Raw != 0 ? baseRate + baseRate * buildBonus : baseRate;
    }

    // === the worker's state ==================================================

    /// <summary>Forget the worker's task, freeing a farm seat it held; the caller decides where it stands next.</summary>
    internal void Clear(int u)
    {
        // Only the seat this worker actually holds is released. Carry is left alone here; callers
        // that drop the load zero it themselves.
        if (_task[u] == WorkerTask.Farm && _target[u] >= 0 && _buildings[_target[u]].Farmer == u)
            _buildings[_target[u]].Farmer = -1;
        _task[u] = WorkerTask.None;
        _phase[u] = WorkerPhase.ToTarget;
        _target[u] = -1;
        _dropOff[u] = -1;
        _attempts[u] = 0;
        _fails[u] = 0;
        _progress[u] = Fix64.Zero;
        _resumeTask[u] = WorkerTask.None;
        _resumeTarget[u] = -1;
    }

    /// <summary>Start a task. A build or repair remembers the gather, farm or mine work it
    /// interrupted (or keeps what an earlier build or repair remembered) to resume afterwards.</summary>
    private void Start(int u, WorkerTask task, int target)
    {
        WorkerTask resumeTask = WorkerTask.None;
        int resumeTarget = -1;
        if (task == WorkerTask.Build || task == WorkerTask.Repair)
        {
            if (_task[u] == WorkerTask.Gather || _task[u] == WorkerTask.Farm || _task[u] == WorkerTask.Mine)
            { resumeTask = _task[u]; resumeTarget = _target[u]; }
            else if (_task[u] == WorkerTask.Build || _task[u] == WorkerTask.Repair)
            { resumeTask = _resumeTask[u]; resumeTarget = _resumeTarget[u]; }
        }
        // The resume fields are read before Clear, because Clear wipes them. Nested builds hand
        // the oldest interrupted work down, so a chain of builds still ends back at that work.
        Clear(u);
        _task[u] = task;
        _target[u] = target;
        _resumeTask[u] = resumeTask;
        _resumeTarget[u] = resumeTarget;
    }

    /// <summary>Give the worker a gather order.</summary>
    internal void AssignGather(int unit, int node)
    {
        Start(unit, WorkerTask.Gather, node);
    }

    /// <summary>Give a worker a farm to tend, if its seat is free. Nothing is moved here;
    /// the work phase walks the worker onto the farm.</summary>
    internal bool AssignFarm(int unit, Building farm)
    {
        if (farm.Farmer >= 0 && farm.Farmer != unit) return false;        // another owns this seat
        // Start calls Clear, which frees a seat this unit already held. The seat is only claimed
        // after that call, so re-assigning the same farm keeps it.
        Start(unit, WorkerTask.Farm, farm.Id);
        farm.Farmer = unit;
        return true;
    }

    /// <summary>Give a worker a mine to tend, if the mine has a seat free. Nothing is
    /// moved here; the work phase walks the worker to the mine.</summary>
    internal bool AssignMine(int unit, Building mine)
    {
        if (mine.Def.Mine == null || !mine.Complete || mine.Owner != _units.Owner[unit]) return false;
        // A worker already on this mine is not restarted, so its progress and partial carry are
        // kept. It also avoids counting itself against the seat limit.
        if (_task[unit] == WorkerTask.Mine && _target[unit] == mine.Id) return true;
        if (MinersOf(mine) >= mine.Def.Mine.Workers) return false;
        Start(unit, WorkerTask.Mine, mine.Id);
        return true;
    }

    /// <summary>Give a worker a building site to put up.</summary>
    internal void AssignBuild(int unit, Building site)
    {
        Start(unit, WorkerTask.Build, site.Id);
    }

    /// <summary>Give a worker a hurt building to mend.</summary>
    internal void AssignRepair(int unit, Building b)
    {
        Start(unit, WorkerTask.Repair, b.Id);
    }

    /// <summary>Remove a worker from the world: forget the task, empty the hands.</summary>
    internal void Reset(int unit)
    {
        Clear(unit);
        _carry[unit] = 0;
        _carryType[unit] = ResourceType.Food;     // back to the default carry type
        _timer[unit] = 0;
    }

    /// <summary>Deliver what the worker is carrying, if it is carrying a thing its drop-off takes.</summary>
    internal bool AssignDeliver(int unit, Building dropOff)
    {
        if (_carry[unit] == 0 || !dropOff.Accepts(_carryType[unit])) return false;
        _phase[unit] = WorkerPhase.ToDropOff;
        _dropOff[unit] = dropOff.Id;
        _attempts[unit] = 0;
        return true;
    }

    // === the step ============================================================

    internal void Step()
    {
        int idleRadius = _sim.Data.Rules.IdleHelpRadius;
        int period = _sim.Settings.TicksPerSecond;
        int now = _sim.Tick;

        for (int u = 0; u < _units.Count; u++)
        {
            // A worker with nothing to do looks out for work — once a second,
            // staggered by unit id so the looking is spread over the ticks.
            if (_task[u] == WorkerTask.None && _phase[u] != WorkerPhase.ToDropOff &&
                _phase[u] != WorkerPhase.Waiting)
            { if (idleRadius > 0 && (now + u) % period == 0) LookForWork(u, idleRadius); continue; }

            // Delivery and waiting take precedence over the task. The task steps only run in the
            // ToTarget and Working phases.
            switch (_phase[u])
            {
                case WorkerPhase.ToDropOff: StepDropOff(u); continue;
                case WorkerPhase.Waiting:
                    // When the wait runs out, the drop-off is cleared so StepDropOff re-picks the
                    // nearest one.
                    if (--_timer[u] <= 0) { _phase[u] = WorkerPhase.ToDropOff; _dropOff[u] = -1; _attempts[u] = 0; }
                    continue;
            }

            switch (_task[u])
            {
                case WorkerTask.Gather: StepGather(u); break;
                case WorkerTask.Farm: StepFarm(u); break;
                case WorkerTask.Mine: StepMine(u); break;
                case WorkerTask.Build: StepBuild(u); break;
                case WorkerTask.Repair: StepRepair(u); break;
            }
        }
    }

    /// <summary>Gather one load: walk to the node, stand in reach, harvest until the
    /// carry is full or the node is gone, then head for a drop-off.</summary>
    private void StepGather(int u)
    {
        int node = _target[u];
        if (!_res.IsGatherable(node))
        {
            // Killed or fully worked since it was decided: find another. Staying at
            // the stale target would strand a carried load or idle a free worker.
            int found = _res.FindNearest(_res.Kind(node), _res.Center(node), SearchRadius(node), node);
            if (found < 0) { GoHomeOrIdle(u); return; }
            _target[u] = node = found;
            _phase[u] = WorkerPhase.ToTarget;
            _attempts[u] = 0;
        }

        // Distance is measured to the node's FOOTPRINT, not its origin: nodes
        // wider than one tile must harvest from any edge.
        _res.Footprint(node, out int nodeX, out int nodeY, out int nodeSize);

        if (_phase[u] == WorkerPhase.ToTarget)
        {
            // Walk onto the node's tile unless the node blocks movement.
            var r = ApproachRect(u, nodeX, nodeY, nodeSize, !_sim.Map.Resources[node].BlocksMovement);
            if (r == Approach.Failed)
                // The node cannot be reached: try another nearby one a few times, then give up.
                { if (++_fails[u] < MaxFails) { int f = _res.FindNearest(_res.Kind(node), _res.Center(node), SearchRadius(node), node); if (f >= 0) { _target[u] = f; _attempts[u] = 0; return; } } GoHomeOrIdle(u); return; }
            if (r == Approach.Walking) return;
            _phase[u] = WorkerPhase.Working;
        }

        // Drifting out of reach sends the worker back to walking, and the attempts spent so far
        // are kept.
        if (!InReach(u, nodeX, nodeY, nodeSize)) { _phase[u] = WorkerPhase.ToTarget; return; }
        _fails[u] = 0;

        // A living node only takes damage and yields nothing until it is killed.
        if (_res.IsAlive(node))              // game is hunted, not picked
        {
            _res.Damage(node, Stats(u).HuntDamage * _sim.Dt);
            return;
        }

        NodeDef nd = _res.Def(node);
        // A carry of a different resource is thrown away, never mixed into the new one.
        if (_carry[u] > 0 && _carryType[u] != nd.Resource) _carry[u] = 0;
        _carryType[u] = nd.Resource;

        byte owner = _units.Owner[u];
        int cap = Capacity(u);
        Fix64 gatherBonus = _sim.Research.GatherBonus(owner, nd.Resource);
        CivDef civ = _sim.CivOf(owner);
        Fix64 rate = civ.NodeGatherRate(nd.Resource);
        Fix64 use = civ.NodeUse(nd.Resource);
        if (rate != Fix64.One) rate = nd.GatherRate * rate;
        else rate = nd.GatherRate;
        Fix64 worked = gatherBonus.Raw != 0 ? rate + rate * gatherBonus : rate;
        _progress[u] += worked * _sim.Dt;

        // Each gathered unit takes from the node what the civ's use ratio says: UsedBy
        // hands back a unit only when the running total steps over a whole, so the node
        // loses exactly what the loads add up to. Take is capped at what is there; when
        // it yields nothing the load stops short.
        while (_progress[u] >= Fix64.One && _carry[u] < cap)
        {
            // Worked example with use 1.5: UsedBy gives 0, 1, 3, 4, 6 for n = 0..4, so successive
            // units take 1, 2, 1, 2 and n units always take UsedBy(n) in total. With use 0.5 the
            // takes are 0, 1, 0, 1, so every other unit costs the node nothing.
            int took = use == Fix64.One ? 1 : UsedBy(_carry[u] + 1, use) - UsedBy(_carry[u], use);
            // A take of zero skips Take entirely, so that unit is carried without touching the
            // node. Only a non-zero take that comes back empty stops the load short.
            if (took > 0 && _res.Take(node, took) == 0) break;
            _carry[u]++;
            _progress[u] -= Fix64.One;
        }

        // A node that runs out mid-load still sends the partial load home.
        if (_carry[u] >= cap || _res.IsDepleted(node)) HeadForDropOff(u);
    }

    /// <summary>The whole units taken from a node after <paramref name="n"/> units gathered —
    /// so <c>UsedBy(n) - UsedBy(n-1)</c> is exactly what one unit takes. A small epsilon lets a
    /// product landing a hair below a whole still count it.</summary>
    private static int UsedBy(int n, Fix64 use) =>
        (Fix64.FromInt(n) * use + UseEpsilon).FloorToInt();

    /// <summary>The rounding tolerance of UsedBy, in raw fixed-point steps.</summary>
    private static readonly Fix64 UseEpsilon = Fix64.FromRaw(4096L);

    /// <summary>A farm worker at its seat: work every tick and gather food into the
    /// carry; a full carry heads for a drop-off.</summary>
    private void StepFarm(int u)
    {
        Building farm = _buildings[_target[u]];
        if (!farm.Alive || !farm.Complete || farm.Farmer != u || farm.Owner != _units.Owner[u])
        { GoHomeOrIdle(u); return; }

        if (_phase[u] == WorkerPhase.ToTarget)
        {
            // Onto the plot.
            var r = ApproachRect(u, farm.X, farm.Y, farm.Size, true);
            if (r == Approach.Failed) { GoHomeOrIdle(u); return; }
            if (r == Approach.Walking) return;
            _phase[u] = WorkerPhase.Working;
        }

        if (!InReach(u, farm.X, farm.Y, farm.Size)) { _phase[u] = WorkerPhase.ToTarget; return; }

        WorkerStats stats = Stats(u);
        if (_carry[u] > 0 && _carryType[u] != ResourceType.Food) _carry[u] = 0;
        _carryType[u] = ResourceType.Food;
        Fix64 yield = _sim.CivOf(farm.Owner).FarmRate(farm.Def.Index);
        Fix64 gatherBonus = _sim.Research.GatherBonus(farm.Owner, ResourceType.Food);
        if (gatherBonus.Raw != 0) yield += yield * gatherBonus;
        // The farm's cap is the worker carry plus research, and Capacity is not used. A fisher's
        // FishCarry therefore never applies here.
        int cap = stats.Carry + _sim.Research.CarryBonus(farm.Owner);
        _progress[u] += yield * _sim.Dt;
        while (_progress[u] >= Fix64.One && _carry[u] < cap)
        { _carry[u]++; _progress[u] -= Fix64.One; }
        if (_carry[u] >= cap) HeadForDropOff(u);              // the produce is carried home
    }

    /// <summary>A miner at its mine: work every tick at the mine's rate, drawing down the
    /// mine's deposit if it has one, and deliver each full carry straight to the owner.
    /// A mine that is gone, unbuilt or no longer the worker's owner's sends it home.</summary>
    private void StepMine(int u)
    {
        Building mine = _buildings[_target[u]];
        if (!mine.Alive || !mine.Complete || mine.Owner != _units.Owner[u] || mine.Def.Mine == null)
        {
            GoHomeOrIdle(u); return;
        }

        if (_phase[u] == WorkerPhase.ToTarget)
        {
            var r = ApproachRect(u, mine.X, mine.Y, mine.Size, !mine.Def.Blocks);
            if (r == Approach.Failed) { GoHomeOrIdle(u); return; }
            if (r == Approach.Walking) return;
            _phase[u] = WorkerPhase.Working;
        }

        if (!InReach(u, mine.X, mine.Y, mine.Size)) { _phase[u] = WorkerPhase.ToTarget; return; }
        _fails[u] = 0;

        ResourceType resource = mine.MineResource;
        if (_carry[u] > 0 && _carryType[u] != resource) _carry[u] = 0;
        _carryType[u] = resource;

        int cap = Capacity(u);
        _progress[u] += MineRate(mine) * _sim.Dt;

        // Take from the mine's deposit as the worker gathers, by the civ's use ratio like a
        // node. Once the deposit runs dry the mine goes on at its record rate.
        int deposit = mine.Deposit;
        Fix64 ratio = deposit >= 0 ? _sim.CivOf(mine.Owner).NodeUse(resource) : Fix64.One;
        while (_progress[u] >= Fix64.One && _carry[u] < cap)
        {
            // Only a deposit with something left is drawn down, and the result of Take is not
            // checked. Once the deposit is empty the miner goes on filling at the record rate from
            // MineRate.
            if (deposit >= 0 && _res.Amount(deposit) > 0)
            {
                int took = ratio == Fix64.One ? 1 : UsedBy(_carry[u] + 1, ratio) - UsedBy(_carry[u], ratio);
                if (took > 0) _res.Take(deposit, took);
            }
            _carry[u]++;
            _progress[u] -= Fix64.One;
        }

        // Delivered at the mine, straight away: a miner never walks to a drop-off.
        if (_carry[u] >= cap) { _sim.Player(mine.Owner).Deliver(resource, _carry[u]); _carry[u] = 0; }
    }

    /// <summary>At a building site: build at the "worker" build_rate.</summary>
    private void StepBuild(int u)
    {
        Building b = _buildings[_target[u]];
        if (!b.Alive || b.Complete || b.Owner != _units.Owner[u])
        { NextAfterBuilding(u, b); return; }

        if (_phase[u] == WorkerPhase.ToTarget)
        {
            // A blocking site is never stood on: the worker walks to a cell beside it,
            // from where the build goes on.
            var r = ApproachRect(u, b.X, b.Y, b.Size, !b.Def.Blocks);
            // skipDone stops the site that could not be reached from being picked again as the
            // next job.
            if (r == Approach.Failed) { NextAfterBuilding(u, b, true); return; }
            if (r == Approach.Walking) return;
            _phase[u] = WorkerPhase.Working;
        }

        if (!InReach(u, b.X, b.Y, b.Size)) { _phase[u] = WorkerPhase.ToTarget; return; }

        b.Work += BuildRate(u) * _sim.Dt;
        // Worked example: Hp 500, Progress 0.4 and 50 damage taken give 150. The floor of one
        // keeps a freshly started or battered site from reading as destroyed.
        b.HitPoints = Fix64.Max(Fix64.One,
            Fix64.FromInt(b.Def.Hp) * b.Progress - b.DamageTaken);   // steady climb, never a blast
        if (b.Work >= b.Def.BuildTime)
        {
            _sim.FinishBuilding(b);
            // This runs after FinishBuilding, so `done` is already complete. That lets a farm or
            // mine take its builder on as farmer or miner.
            NextAfterBuilding(u, b);   // carry on through the same job before stepping away
        }
    }

    /// <summary>At a damaged building: mend at the "worker" build_rate times the repair speed, with
    /// the repair's material share drawn from the owner's stock as the health goes back. A
    /// building the owner cannot afford to mend just stops growing — nothing is free, and the
    /// player's stock is never driven negative.</summary>
    private void StepRepair(int u)
    {
        Building b = _buildings[_target[u]];
        if (!b.Alive || !b.Complete || b.Owner != _units.Owner[u] ||
            b.HitPoints >= Fix64.FromInt(b.Def.Hp))
        { ResumeOrIdle(u); return; }

        if (_phase[u] == WorkerPhase.ToTarget)
        {
            // A blocking building is never stood on: the worker walks to a cell beside
            // it, from where the mending goes on.
            var r = ApproachRect(u, b.X, b.Y, b.Size, !b.Def.Blocks);
            if (r == Approach.Failed) { ResumeOrIdle(u); return; }
            if (r == Approach.Walking) return;
            _phase[u] = WorkerPhase.Working;
        }

        if (!InReach(u, b.X, b.Y, b.Size)) { _phase[u] = WorkerPhase.ToTarget; return; }

        CombatDef combat = _sim.Data.Combat;
        Fix64 maxHp = Fix64.FromInt(b.Def.Hp);
        // The step is capped at the missing health, so a repair never overshoots max. Worked
        // example: max 1000, build rate 1, repair speed 1, Dt 0.05 and build time 50 give 1 hp a
        // tick.
        Fix64 hp = Fix64.Min(maxHp - b.HitPoints,
            maxHp * BuildRate(u) * combat.RepairSpeed * _sim.Dt / b.Def.BuildTime);

        PlayerState player = _sim.Player(b.Owner);
        Cost full = _sim.BuildingCost(b.Owner, b.Def.Index);
        int[] due = new int[Cost.Count];
        for (int i = 0; i < Cost.Count; i++)
        {
            Fix64 owed = b.RepairOwed[i] +
                Fix64.FromInt(full[i]) * combat.RepairCostFraction * hp / maxHp;
            // Worked example: a cost of 100 wood, a fraction of 0.5 and 1% of max health mended in
            // a tick makes 0.5 owed. The floor gives 0 due and 0.5 carries over; the next tick
            // owes 1.0, so 1 is due and nothing carries.
            due[i] = owed.FloorToInt();                          // floor keeps accumulate exact
        }
        // The six values rely on Cost.Count being six.
        Cost draw = new Cost(due[0], due[1], due[2], due[3], due[4], due[5]);
        // When payment fails, neither the health nor RepairOwed moves, so the same share is asked
        // again next tick and nothing is mended for free.
        if (!player.TryPay(draw)) return;                        // hold what is owed, try again later
        // This share must be the same expression as in the loop above. RepairOwed then keeps only
        // the fractional remainder left after the whole units just paid.
        for (int i = 0; i < Cost.Count; i++)
            b.RepairOwed[i] = b.RepairOwed[i]
                + Fix64.FromInt(full[i]) * combat.RepairCostFraction * hp / maxHp
                - Fix64.FromInt(due[i]);
        b.HitPoints += hp;
    }

    /// <summary>The limit on a search through connected walls and gates: a real run of wall
    /// is far shorter, so the search stops after MaxWallSearch buildings and a sprawling
    /// base can never stall a tick.</summary>
    private const int MaxWallSearch = 512;

    // The search's own scratch lists, reused call to call so no search allocates.
    private readonly System.Collections.Generic.List<int> _wallQueue = new();
    /// <summary>
    /// Because these lists are shared, the search must never run inside another call of itself.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<int> _wallSeen = new();

    /// <summary>
    /// The unfinished wall or gate nearest the worker among those connected to
    /// <paramref name="done"/> through the owner's adjacent walls and gates, or -1.
    /// </summary>
    private int ConnectedFoundation(Building done, byte owner, FixVec2 pos, bool skipDone)
    {
        int pick = -1;
        Fix64 pickDist = Fix64.MaxValue;

        _wallQueue.Clear();
        _wallSeen.Clear();
        _wallQueue.Add(done.Id);
        _wallSeen.Add(done.Id);
        // The visits are bounded by MaxWallSearch. The starting building may be of any kind, but
        // only walls and gates are queued after it.
        for (int n = 0; n < _wallQueue.Count && n < MaxWallSearch; n++)
        {
            Building b = _buildings[_wallQueue[n]];
            if (b.Alive && b.Owner == owner && !b.Complete && (!skipDone || !ReferenceEquals(b, done)))
            {
                Fix64 d = FixVec2.DistanceSquared(b.Center, pos);
                if (d < pickDist) { pickDist = d; pick = b.Id; }
            }
            // Only the eight tiles around each building's origin tile are probed.
            for (int oy = -1; oy <= 1; oy++)
                for (int ox = -1; ox <= 1; ox++)
                {
                    int x = b.X + ox, y = b.Y + oy;
                    if (!_sim.Map.InBounds(x, y)) continue;
                    int other = _buildings.At(x, y);
                    if (other < 0 || _wallSeen.Contains(other)) continue;
                    Building nb = _buildings[other];
                    if (!nb.Alive || nb.Owner != owner || !(nb.Def.IsWall || nb.Def.IsGate)) continue;

                    _wallSeen.Add(other);
                    _wallQueue.Add(other);
                }
        }
        return pick;
    }

    /// <summary>
    /// What a builder does when it finishes (or gives up on) a building: walk on to the
    /// nearest unfinished building of the same placed group, else to the nearest unfinished
    /// part of a connected wall; else take up a farm or mine it has just put up, or gather
    /// for a fresh drop-off; else resume what it did before, or idle.
    /// </summary>
    private void NextAfterBuilding(int u, Building done, bool skipDone = false)
    {
        byte owner = _units.Owner[u];
        FixVec2 pos = _units.Position[u];

        int next = -1;
        Fix64 nextDist = Fix64.MaxValue;
        // A group of 0 means the building was placed alone.
        if (done.Group > 0)                      // placed together: finish the group first
        {
            for (int i = 0; i < _buildings.Count; i++)
            {
                Building w = _buildings[i];
                if (w.Group != done.Group || !w.Alive || w.Complete || w.Owner != owner) continue;
                if (skipDone && ReferenceEquals(w, done)) continue;
                Fix64 d = FixVec2.DistanceSquared(w.Center, pos);
                if (d < nextDist) { nextDist = d; next = i; }
            }
        }
        // The connected wall is searched only when no other part of the group is left.
        if (next < 0 && (done.Def.IsWall || done.Def.IsGate))   // the rest of the wall
            next = ConnectedFoundation(done, owner, pos, skipDone);
        if (next >= 0) { AssignBuild(u, _buildings[next]); return; }

        if (done.Alive && done.Complete && done.Def.IsFarm && AssignFarm(u, done)) return;   // the farmer stays
        if (done.Alive && done.Complete && done.Def.IsMine)
        {
            // A mine with a seat free takes its builder as a miner; with none free, the
            // worker goes back to what it did before.
            if (AssignMine(u, done)) return;
            ResumeOrIdle(u);
            return;
        }
        if (done.Alive && done.Complete && done.Def.AcceptsAnyDropOff && done.Def.Trains.Count == 0)
        {
            // A drop-off becomes its own diggings: the worker moves straight over to
            // gather what it takes, before stepping away.
            int node = NearestNodeFor(done);
            if (node >= 0) { AssignGather(u, node); return; }
        }
        ResumeOrIdle(u);
    }

    /// <summary>What a worker does when it cannot work on (build or mend) any longer:
    /// resume what it was doing if there is still anything left to do, otherwise drop
    /// back to idling at wherever it stands.</summary>
    private void ResumeOrIdle(int u)
    {
        WorkerTask resumeTask = _resumeTask[u];
        int resumeTarget = _resumeTarget[u];
        // The resume fields are captured above because Clear resets them. Any resume that fails
        // leaves the worker idle where it stands.
        Clear(u);

        // Only a defined node is required here. If it has since run out, StepGather searches the
        // area for another of the same kind.
        if (resumeTask == WorkerTask.Gather &&
            resumeTarget >= 0 && resumeTarget < _res.Count && _res.Def(resumeTarget) != null)
        { AssignGather(u, resumeTarget); return; }
        if (resumeTask == WorkerTask.Mine && resumeTarget >= 0 && resumeTarget < _buildings.Count)
        { Building m = _buildings[resumeTarget]; if (m.Alive) AssignMine(u, m); return; }
        if (resumeTask == WorkerTask.Farm && resumeTarget >= 0 && resumeTarget < _buildings.Count)
        { Building f = _buildings[resumeTarget]; if (f.Alive && f.Complete && f.Owner == _units.Owner[u]) AssignFarm(u, f); }
    }

    /// <summary>
    /// A worker with nothing to do looks out for work in its own base, nearest
    /// building first: an unbuilt site gets worked on, and a hurt building
    /// gets mended — but only once it has gone quiet, so a worker never ducks
    /// out of a siege to repair a wall that is still taking hits. The radius is data.
    /// </summary>
    private void LookForWork(int u, int radius)
    {
        if (!_units.Alive[u] || !_units.IsActive(u) || _units.IsMoving(u) || !IsWorker(u)) return;
        // A worker that is fighting is left to the combat system.
        if (_sim.Combat.TargetOf(u) >= 0) return;

        byte owner = _units.Owner[u];
        FixVec2 pos = _units.Position[u];
        Fix64 reach = GameMap.TileSize * radius;
        // The best distance starts at the radius squared, so only buildings within the radius
        // qualify. An equal distance replaces the pick, so on a tie the later building wins.
        Fix64 best = reach * reach;
        int calm = _sim.Settings.TicksPerSecond * IdleHelpCalmSeconds;
        Building target = null;

        for (int i = 0; i < _buildings.Count; i++)
        {
            Building b = _buildings[i];
            if (!b.Alive || b.Owner != owner || b.CapturingPlayer >= 0) continue;    // sites being captured are left alone
            if (b.LastHitTick >= 0 && _sim.Tick - b.LastHitTick < calm) continue;     // wait until the attack ends
            // An unfinished site is always a candidate. A finished one only counts when it is hurt
            // and its repair is affordable.
            if (b.Complete && (b.HitPoints >= Fix64.FromInt(b.Def.Hp) || !CanAffordRepair(b))) continue;
            Fix64 d = DistanceSquaredToRect(pos, b.X, b.Y, b.Size);
            if (d > best) continue;
            best = d;
            target = b;
        }

        if (target == null) return;
        if (target.Complete) AssignRepair(u, target);
        else AssignBuild(u, target);
    }

    /// <summary>Repair only if there is anything to repair WITH: every resource the
    /// building costs must be in stock.</summary>
    private bool CanAffordRepair(Building b)
    {
        Cost c = _sim.BuildingCost(b.Owner, b.Def.Index);
        PlayerState player = _sim.Player(b.Owner);
        for (int i = 0; i < Cost.Count; i++)
            if (c[i] > 0 && player.Stock((ResourceType)i) <= 0) return false;
        return true;
    }

    /// <summary>Squared distance from a point to a building footprint.</summary>
    private static Fix64 DistanceSquaredToRect(FixVec2 p, int x, int y, int size)
    {
        Fix64 minX = GameMap.TileSize * x, maxX = GameMap.TileSize * (x + size);
        Fix64 minZ = GameMap.TileSize * y, maxZ = GameMap.TileSize * (y + size);
        Fix64 dx = p.X < minX ? minX - p.X : p.X > maxX ? p.X - maxX : Fix64.Zero;
        Fix64 dy = p.Z < minZ ? minZ - p.Z : p.Z > maxZ ? p.Z - maxZ : Fix64.Zero;
        return dx * dx + dy * dy;
    }

    /// <summary>The nearest node a fresh camp's drop-off accepts, among the resource
    /// kinds, by distance from the camp center; the lower kind wins exact ties.</summary>
    private int NearestNodeFor(Building camp)
    {
        int radius = _sim.Data.Rules.ResourceSearchRadius;
        int pick = -1;
        Fix64 pickDist = Fix64.MaxValue;
        FixVec2 pos = camp.Center;
        // Kinds 0 to 4 are tried in order. The strict comparison keeps the earlier kind on an
        // exact tie.
        for (int k = 0; k <= 4; k++)
        {
            ResourceKind kind = (ResourceKind)k;
            NodeDef def = _res.DefFor(kind);
            if (def == null || !camp.Def.AcceptsDropOff(def.Resource)) continue;
            int node = _res.FindNearest(kind, pos, radius, -1);
            if (node < 0) continue;
            Fix64 d = FixVec2.DistanceSquared(_res.Center(node), pos);
            if (d < pickDist) { pickDist = d; pick = node; }
        }
        return pick;
    }

    // === behaviour helpers ===================================================

    private void GoHomeOrIdle(int u)
    {
        int carried = _carry[u];
        Clear(u);                              // always forget the dead target
        // With task None and phase ToDropOff, IsIdle stays false until the load is delivered.
        if (carried > 0) HeadForDropOff(u);    // a load already carried is not lost
    }

    private void HeadForDropOff(int u)
    {
        _phase[u] = WorkerPhase.ToDropOff;
        _dropOff[u] = -1;                      // NEAREST matching at arrival, not at load —
        _attempts[u] = 0;                      // a closer drop-off may have been erected since
    }

    /// <summary>Walk the carried load home, then deposit it. Soft-blocked: if there is
    /// no reachable drop-off, the unit waits and retries.</summary>
    private void StepDropOff(int u)
    {
        // A worker that was emptied elsewhere just goes back to its task.
        if (_carry[u] == 0) { Resume(u); return; }      // nothing to deliver
        int dropOff = _dropOff[u];
        // A drop-off that has died, is still unfinished or has changed owner sends the worker to
        // re-pick the nearest one.
        if (dropOff < 0 || !_buildings[dropOff].Alive || !_buildings[dropOff].Complete ||
            _buildings[dropOff].Owner != _units.Owner[u])
        {
            dropOff = _dropOff[u] = NearestDropOff(u);  // re-pick when the first dies or was still building
            _attempts[u] = 0;
            if (dropOff < 0) { Wait(u); return; }
        }

        Building b = _buildings[dropOff];
        var r = ApproachRect(u, b.X, b.Y, b.Size, !b.Def.Blocks);
        if (r == Approach.Failed) { Wait(u); return; }
        if (r == Approach.Walking) return;

        _sim.Player(_units.Owner[u]).Deliver(_carryType[u], _carry[u]);
        _carry[u] = 0;
        // With no task left the worker goes to ToTarget and the idle branch of Step picks it up.
        Resume(u);
    }

    /// <summary>The drop-off a load belongs at. A LAND worker goes to the nearest of its
    /// owner's that takes the load. A naval unit may only unload at a shore drop-off on
    /// the water body it is on, or it could be sent to one it can never reach.</summary>
    private int NearestDropOff(int u)
    {
        // Naval units are limited to shore drop-offs on their own water body. A land search could
        // name a drop-off the unit can never reach.
        if (!_units.IsNaval(u))
            return _buildings.NearestDropOff(_units.Owner[u], _carryType[u], _units.Position[u]);
        int body = _sim.Map.WaterBodyAt(_units.WaterGrid.CellIndexOf(_units.Position[u]));
        return _buildings.NearestShoreDropOff(_units.Owner[u], _carryType[u], _units.Position[u], body);
    }

    /// <summary>
    /// Whether a naval unit may unload at this building: it must be a shore building
    /// touching the water body the unit is on.
    /// </summary>
    internal bool CanUnloadAt(int u, Building b)
    {
        if (!b.Def.Shore) return false;
        return _buildings.Touches(b, _sim.Map.WaterBodyAt(_units.WaterGrid.CellIndexOf(_units.Position[u])));
    }

    private void Wait(int u)
    {
        _phase[u] = WorkerPhase.Waiting;
        _timer[u] = _sim.Settings.TicksPerSecond * 2;    // re-check in two seconds
    }

    private void Resume(int u)
    {
        _phase[u] = WorkerPhase.ToTarget;
        _dropOff[u] = -1;                        // re-evaluate nearest from scratch
        _attempts[u] = 0;
    }

    // === the shared approach ================================================

    private enum Approach
    {
        Walking,    // still heading there
        Arrived,    // inside reach
        Failed      // no path found; counted against the attempt budget
    }

    /// <summary>Approach a rectangle target. With <paramref name="walkOnto"/> the worker
    /// walks to the target's centre; otherwise it walks to a free cell <i>beside</i> the
    /// target, so a blocking building is never the destination. After MaxAttempts
    /// approaches, or with nowhere to stand, the approach fails.</summary>
    private Approach ApproachRect(int u, int x, int y, int size, bool walkOnto)
    {
        if (InReach(u, x, y, size))
        {
            if (_units.IsMoving(u)) _units.Halt(u);
            _attempts[u] = 0;
            return Approach.Arrived;
        }
        // A move still under way costs no attempt.
        if (_units.IsMoving(u)) return Approach.Walking;            // a fresh move is being resolved
        if (_attempts[u] >= MaxAttempts)
        {
            // Once the budget is spent it returns to zero, so the next approach starts with a
            // fresh seven.
            _attempts[u] = 0;   // RESET, or a worker that ever fails is permanently dead for its job
            return Approach.Failed;
        }

        FixVec2 from = _units.Position[u];
        FixVec2 goal;
        if (walkOnto)
        {
            // Worked example: a 3-tile footprint puts the goal 1.5 tiles in from its origin corner
            // on both axes.
            Fix64 c = GameMap.TileSize * size / Fix64.FromInt(2);
            goal = new FixVec2(GameMap.TileSize * x + c, GameMap.TileSize * y + c);
        }
        else if (!_sim.OpenCellBesideFor(u, x, y, size, from, System.Math.Max(0, _attempts[u] - 3), out goal))
        { _attempts[u] = 0; return Approach.Failed; }               // nowhere this unit may stand

        // The first attempts walk with a capped path search; later ones are uncapped.
        int cap = _attempts[u] < 3 ? _units.CapFor(from, goal) : int.MaxValue;
        _units.MoveTo(u, goal, cap);
        _attempts[u]++;
        return Approach.Walking;
    }

    /// <summary>In reach is an exact test: the distance squared from the unit to the
    /// footprint rectangle versus (reach + unit radius) squared. No sqrt anywhere, the
    /// same integers every run.</summary>
    private bool InReach(int u, int x, int y, int size)
    {
        FixVec2 p = _units.Position[u];
        Fix64 minX = GameMap.TileSize * x, maxX = GameMap.TileSize * (x + size);
        Fix64 minZ = GameMap.TileSize * y, maxZ = GameMap.TileSize * (y + size);
        Fix64 dx = p.X < minX ? minX - p.X : p.X > maxX ? p.X - maxX : Fix64.Zero;
        Fix64 dy = p.Z < minZ ? minZ - p.Z : p.Z > maxZ ? p.Z - maxZ : Fix64.Zero;
        // Inside the footprint the distance is zero, so standing on a walkable target always
        // counts as in reach.
        Fix64 r = _reach + _units.RadiusOf(_units.Kind[u]);         // the unit's OWN size leaves room
        return dx * dx + dy * dy <= r * r;
    }

    // === persistence (tick-true) ============================================

    public ulong ComputeHash(int count)
    {
        var h = new StateHasher();
        for (int u = 0; u < count; u++)
        {
            // Idle, zero-carry records are the default state and are skipped; any
            // other record mixes everything that defines it.
            if (_task[u] == WorkerTask.None && _carry[u] == 0 && _phase[u] == WorkerPhase.ToTarget) continue;
            h.Add(u);
            // The fields stay apart because attempts never exceed MaxAttempts (7) and fails never
            // exceed MaxFails (3), so each fits its four bits.
            h.Add((int)_task[u] << 24 | (int)_phase[u] << 16 |
                  (int)_carryType[u] << 8 | _attempts[u] << 4 | _fails[u]);
            h.Add(_target[u]);
            h.Add(_carry[u]);
            h.Add(_progress[u]);
            h.Add(_dropOff[u]);
            h.Add(_timer[u]);
            if (_resumeTask[u] != WorkerTask.None) { h.Add((int)_resumeTask[u]); h.Add(_resumeTarget[u]); }
        }
        return h.Value;
    }

    internal void Save(SnapshotWriter s, int n)
    {
        s.Column("Task", n, i => (int)_task[i]);
        s.Column("Phase", n, i => (int)_phase[i]);
        s.Ints("Target", _target, n);
        s.Column("CarryType", n, i => (int)_carryType[i]);
        s.Ints("Carry", _carry, n);
        s.Fixes("Progress", _progress, n);
        s.Ints("DropOff", _dropOff, n);
        s.Column("Attempts", n, i => _attempts[i]);
        s.Column("Fails", n, i => _fails[i]);
        s.Ints("Timer", _timer, n);
        s.Column("ResumeTask", n, i => (int)_resumeTask[i]);
        s.Ints("ResumeTarget", _resumeTarget, n);
    }

    internal void Load(SnapshotReader r, int n)
    {
        // The columns are read in the order Save writes them, with no names, so the two lists must
        // stay in step. The bounds are inclusive and must grow with the enums.
        r.Column(n, (i, v) => _task[i] = (WorkerTask)Check(v, 5));
        r.Column(n, (i, v) => _phase[i] = (WorkerPhase)Check(v, 3));
        r.Ints(_target, n);
        r.Column(n, (i, v) => _carryType[i] = (ResourceType)Check(v, 5));
        r.Ints(_carry, n);
        r.Fixes(_progress, n);
        r.Ints(_dropOff, n);
        r.Column(n, (i, v) => _attempts[i] = (byte)Check(v, byte.MaxValue));
        r.Column(n, (i, v) => _fails[i] = (byte)Check(v, byte.MaxValue));
        r.Ints(_timer, n);
        r.Column(n, (i, v) => _resumeTask[i] = (WorkerTask)Check(v, 5));
        r.Ints(_resumeTarget, n);
    }

    /// <summary>An enum reads back as a long: bound it before the narrowing cast.</summary>
    private static long Check(long v, int max)
    {
        if (v < 0 || v > max) throw new System.FormatException($"Snapshot worker value {v} out of range 0..{max}");
        return v;
    }
}
