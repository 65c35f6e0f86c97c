using WarOfTimes.Data;
using WarOfTimes.Sim.Buildings;
using WarOfTimes.Sim.Map;
using WarOfTimes.Math;
using WarOfTimes.Sim.Pathing;
using WarOfTimes.Sim.Vision;

namespace WarOfTimes.Sim.Economy;

/// <summary>
/// Harvestable nodes - deposits, trees, berry bushes, animals - as stock that
/// people come and take. Mutable where <see cref="GameMap.Resources"/> is pristine.
///
/// <para>
/// An animal is a node with a <see cref="NodeDef.Hp"/>: it is hunted down first,
/// then its carcass keeps its meat until a worker takes it.
/// </para>
/// </summary>
public sealed class ResourceWorld
{
    private const int ResourceKindCount = 7;

    private readonly GameMap _map;
    private readonly NavGrid _grid;
    private readonly Visibility _vision;
    private readonly NodeDef?[] _defByKind;   // indexed by ResourceKind

    private readonly int[] _amount;           // remaining stock per node index
    private readonly Fix64[] _animalHp;       // for animal nodes; unused otherwise
    private readonly int[] _animalAt;         // tile index -> node index, -1 if none
    private readonly int[] _depositAt;        // tile index -> node index, -1 if none

    internal BuildingWorld? Buildings;        // for the covered-by-a-building rule
    internal SimEventFeed? Events;

    /// <summary>Bumped on every depletion and every animal kill, so AI node scans can key
    /// their caches off something that actually changes.</summary>
    public int Version { get; private set; }
    public int DepletedCount { get; private set; }

    public int Count => _amount.Length;

    public ResourceWorld(GameMap map, NavGrid grid, Visibility vision, GameData data)
    {
        _map = map;
        _grid = grid;
        _vision = vision;

        _defByKind = new NodeDef?[ResourceKindCount];
        _defByKind[(int)ResourceKind.Tree] = data.Node("tree");
        _defByKind[(int)ResourceKind.Gold] = data.Node("gold");
        _defByKind[(int)ResourceKind.Stone] = data.Node("stone");
        _defByKind[(int)ResourceKind.Berries] = data.Node("berries");
        _defByKind[(int)ResourceKind.Deer] = data.Node("deer");
        foreach (NodeDef def in data.Nodes)
            if (def.Id == "fish") _defByKind[(int)ResourceKind.Fish] = def;
        _defByKind[(int)ResourceKind.Coal] = data.Node("coal");

        int n = map.Resources.Count;
        _amount = new int[n];
        _animalHp = new Fix64[n];
        _animalAt = new int[map.TileCount];
        _depositAt = new int[map.TileCount];
        for (int i = 0; i < _animalAt.Length; i++) { _animalAt[i] = -1; _depositAt[i] = -1; }

        for (int i = 0; i < n; i++)
        {
            ResourceNode node = map.Resources[i];
            _amount[i] = node.Amount;
            // Deposits index by tile so the mine's rubble state can be read without
            // scanning every node.
            if (IsDepositKind(node.Kind))
                for (int y = node.Y; y < node.Y + node.Size; y++)
                    for (int x = node.X; x < node.X + node.Size; x++)
                        _depositAt[map.Index(x, y)] = i;

            NodeDef? def = _defByKind[(int)node.Kind];
            if (def is not null && def.Hp > 0)
            {
                _animalHp[i] = Fix64.FromInt(def.Hp);
                _animalAt[map.Index(node.X, node.Y)] = i;
            }
        }
    }

    public ResourceKind Kind(int node) => _map.Resources[node].Kind;
    public int Amount(int node) => _amount[node];
    public NodeDef? Def(int node) => _defByKind[(int)_map.Resources[node].Kind];

    /// <summary>
    /// The definition bound to a node KIND, whether or not a node of it exists.
    /// </summary>
    public NodeDef? DefFor(ResourceKind kind) => _defByKind[(int)kind];
    public bool IsDepleted(int node) => _amount[node] <= 0;

    /// <summary>Is this node an animal, i.e. does its definition have hit points?</summary>
    public bool IsAnimal(int node) => Def(node) is { Hp: > 0 };
    public bool IsAlive(int node) => IsAnimal(node) && _animalHp[node].Raw > 0;
    public bool IsCarcass(int node) => IsAnimal(node) && _animalHp[node].Raw <= 0 && _amount[node] > 0;

    /// <summary>A node somebody can go and take from: stands, covered by nothing.</summary>
    public bool IsGatherable(int node) =>
        (uint)node < Count && Def(node) is not null && _amount[node] > 0 && !IsCovered(node);

    /// <summary>
    /// Gold, stone and coal - the kinds that are MINED at a footprint and leave rubble.
    /// Tree and berries are none of that.
    /// </summary>
    public static bool IsDepositKind(ResourceKind kind) => kind is ResourceKind.Gold or ResourceKind.Stone or ResourceKind.Coal;

    /// <summary>Is this node a deposit of any kind, worked-down ones included?</summary>
    public bool IsDeposit(int node) => (uint)node < Count && IsDepositKind(_map.Resources[node].Kind);

    /// <summary>
    /// A deposit worked down to nothing: it stays at its tile as rubble.
    /// </summary>
    public bool IsRubble(int node) => IsDeposit(node) && _amount[node] <= 0;

    /// <summary>The deposit occupant at a tile, or -1. A worked-down mine STAYS at its
    /// tile as rubble, so the tile keeps the occupant.</summary>
    public int DepositAt(int x, int y) => _map.InBounds(x, y) ? _depositAt[_map.Index(x, y)] : -1;

    /// <summary>The RUBBLE deposit at a tile, or -1. A LIVE mine is the same node at the
    /// same tile with stock left - <see cref="DepositAt"/> returns either.</summary>
    public int RubbleAt(int x, int y)
    {
        int node = DepositAt(x, y);
        return node >= 0 && _amount[node] <= 0 ? node : -1;
    }

    /// <summary>A building standing on a resource tile hides it from every walker.</summary>
    public bool IsCovered(int node)
    {
        if (Buildings is null) return false;
        ResourceNode n = _map.Resources[node];
        return Buildings.At(n.X, n.Y) >= 0;
    }

    public ResourceType DepositResource(int node) => _defByKind[(int)_map.Resources[node].Kind]!.Resource;

    public void Footprint(int node, out int x, out int y, out int size)
    {
        ResourceNode n = _map.Resources[node];
        x = n.X; y = n.Y; size = n.Size;
    }

    /// <summary>The node's world-space centre.</summary>
    public FixVec2 Center(int node)
    {
        ResourceNode n = _map.Resources[node];
        Fix64 half = GameMap.TileSize * n.Size / 2;
        return new FixVec2(GameMap.TileSize * n.X + half, GameMap.TileSize * n.Y + half);
    }

    /// <summary>Take up to <paramref name="max"/> from the node; returns what was taken.</summary>
    internal int Take(int node, int max)
    {
        int taken = System.Math.Min(max, _amount[node]);
        if (taken <= 0) return 0;
        _amount[node] -= taken;
        if (_amount[node] == 0) Deplete(node);
        return taken;
    }

    /// <summary>Damage a live animal; returns true if this blow killed it.</summary>
    internal bool Damage(int node, Fix64 damage)
    {
        if (!IsAlive(node)) return false;
        _animalHp[node] -= damage;
        if (_animalHp[node].Raw > 0) return false;
        _animalHp[node] = Fix64.Zero;
        Version++;
        return true;
    }

    private void Deplete(int node)
    {
        Version++;
        DepletedCount++;
        ResourceNode n = _map.Resources[node];
        if (Events is not null)
        {
            SimEvent e = Events.New(SimEventType.ResourceDepleted);
            e.Node = node;
            e.ResourceKind = n.Kind;
            e.Position = Center(node);
            Events.Add(in e);
        }
        // Only a BLOCKING node was keeping tiles off the nav grid and out of
        // line of sight; a deer stepped over anyway, a depleted berry bush is
        // of course passable.
        if (!n.BlocksMovement) return;
        for (int y = n.Y; y < n.Y + n.Size; y++)
            for (int x = n.X; x < n.X + n.Size; x++)
            {
                int idx = _map.Index(x, y);
                if (_map.Occupant[idx] != node) continue;
                _map.Occupant[idx] = -1;
                if (GameMap.IsWalkableTerrain(_map.Terrain[idx])
                    && (Buildings is null || Buildings.At(idx) < 0))
                    _grid.SetBlocked(x, y, false);
                // A fallen tile no longer blocks sight either. Without this a
                // chopped forest went on hiding everything behind it.
                _vision.RefreshOccluder(idx);
            }
        _vision.RefreshSourcesNear(_map.Index(n.X, n.Y));
    }

    /// <summary>Whether an animal, standing or dead, with stock left is on this tile.</summary>
    public bool AnimalOn(int x, int y) => _animalAt[_map.Index(x, y)] is var a && a >= 0 && _amount[a] > 0;

    /// <summary>
    /// Nearest gatherable node of a kind to <paramref name="from"/>, within a radius.
    /// </summary>
    public int FindNearest(ResourceKind kind, FixVec2 from, int radiusTiles, int exclude = -1)
    {
        Fix64 radius = GameMap.TileSize * radiusTiles;
        Fix64 r2 = radius * radius;
        Fix64 best = Fix64.MaxValue;
        int bestNode = -1;
        var nodes = _map.Resources;
        for (int i = 0; i < nodes.Count; i++)
        {
            if (i == exclude || nodes[i].Kind != kind || !IsGatherable(i)) continue;
            Fix64 d = FixVec2.DistanceSquared(Center(i), from);
            if (d > r2 || d >= best) continue;
            best = d; bestNode = i;
        }
        return bestNode;
    }

    public ulong ComputeHash()
    {
        var h = new StateHasher();
        h.Add(Version);
        for (int i = 0; i < _amount.Length; i++) h.Add(_amount[i]);
        for (int i = 0; i < _animalHp.Length; i++) if (_animalHp[i].Raw != 0) { h.Add(i); h.Add(_animalHp[i]); }
        return h.Value;
    }

    // ---- Snapshot --------------------------------------------------------

    internal void Save(SnapshotWriter s)
    {
        s.Int("Version", Version);
        s.Int("DepletedCount", DepletedCount);
        s.Ints("Amount", _amount, _amount.Length);
        // _animalAt/_depositAt are pure functions of the map: rebuilt, not saved.
        s.Fixes("AnimalHp", _animalHp, _animalHp.Length);   // counted by node count, nodes saved by the map
    }

    internal void Load(SnapshotReader r)
    {
        Version = r.Int(int.MinValue, int.MaxValue);
        DepletedCount = r.Int(0, int.MaxValue);
        r.Ints(_amount, _amount.Length);                    // amounts restored in place
        r.Fixes(_animalHp, _animalHp.Length);
    }
}
