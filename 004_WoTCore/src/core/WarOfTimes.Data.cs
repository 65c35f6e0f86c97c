using System;
using System.Collections.Generic;
using System.Linq;
using WarOfTimes;
using WarOfTimes.Math;

namespace WarOfTimes.Data
{
    /// <summary>Everything a building does — see data/buildings.json for semantics.</summary>
    public sealed class BuildingDef
    {
        public string Id { get; internal set; }
        public string Name { get; internal set; }
        public int Index { get; internal set; }
        /// <summary>Footprint in tiles.</summary>
        public int Size { get; internal set; }
        public Cost Cost { get; internal set; }
        public Fix64 BuildTime { get; internal set; }
        public int Hp { get; internal set; }
        
        /// <summary>How much this building adds to population capacity.</summary>
        public int Pop { get; internal set; }
        
        /// <summary>Which resources are accepted as gather drop-off, indexed by ResourceType.</summary>
        public IReadOnlyList<bool> DropOff { get; internal set; }

        /// <summary>Any resource may be delivered here.</summary>
        public bool AcceptsAnyDropOff { get; internal set; }
        
        /// <summary>Unit kinds (def Kind values) this building can produce into its queue.</summary>
        public IReadOnlyList<int> Trains { get; internal set; }
        
        public int Territory { get; internal set; }
        
        public int Sight { get; internal set; }
        
        public Fix64 Eye { get; internal set; }

        public bool Blocks { get; internal set; }

        public bool Level { get; internal set; }

        public bool IsWall { get; internal set; }
        
        public int Gate { get; internal set; }
        public bool IsGate { get; internal set; }

        /// <summary>0 = not a farm.</summary>
        public Fix64 FarmRate { get; internal set; }
        /// <summary>
        /// Zero and negative raw values both count as not a farm.
        /// </summary>
        public bool IsFarm => FarmRate.Raw > 0;

        /// <summary>Null = not a mine.</summary>
        public MineDef Mine { get; internal set; }
        public bool IsMine => Mine != null;
        
        /// <summary>Null = unarmed.</summary>
        public AttackDef Attack { get; internal set; }
        
        public int Garrison { get; internal set; }
        
        public bool Shelter { get; internal set; }

        public bool Capturable { get; internal set; }

        public bool Unique { get; internal set; }

        public HillDef Hill { get; internal set; }

        public RoadDef Road { get; internal set; }

        public IncomeDef Income { get; internal set; }

        public RingDef Ring { get; internal set; }

        public int Era { get; internal set; }

        public bool Shore { get; internal set; }

        /// <summary>Whether this building can train the root of the given unit's line.</summary>
        public bool TrainsLineOf(UnitDef unit) {
            // Only the line's root kind is looked up. A building whose Trains lists a later member
            // of the line but not the root returns false.
            return CanTrain(unit.LineRoot);
        }

        /// <summary>
        /// DropOff is indexed by the ResourceType integer value and must have an entry for every
        /// resource passed in.
        /// </summary>
        public bool AcceptsDropOff(ResourceType r) { return DropOff[(int)r]; }

        /// <summary>Whether this building can produce the given unit kind.</summary>
        public bool CanTrain(int unitKind)
        {
            // An empty Trains always yields false. The scan is linear, so duplicates in Trains are
            // harmless.
            foreach (var k in Trains)
                if (k == unitKind) return true;
            return false;
        }
    }

    /// <summary>One civilization — see data/civs.json for semantics.</summary>
    public sealed class CivDef
    {
        public string Id { get; internal set; }
        public string Name { get; internal set; }

        public int Index { get; internal set; }

        public IReadOnlyList<int> UniqueUnits { get; internal set; }     // unit kinds
        public IReadOnlyList<int> UniqueBuildings { get; internal set; } // building indices

        internal bool[] UnitOk;     // by unit kind
        internal bool[] BuildingOk; // by building index

        /// <summary>Whether this civ can make/have the given unit kind.</summary>
        public bool HasUnit(int kind) { return kind >= 0 && kind < UnitOk.Length && UnitOk[kind]; }

        /// <summary>Whether this civ can build the given building.</summary>
        public bool HasBuilding(int index) { return index >= 0 && index < BuildingOk.Length && BuildingOk[index]; }

        internal Cost[] UnitCosts;      // by unit kind
        internal Cost[] BuildingCosts;  // by building index
        internal Fix64[] FarmRates;     // by building index
        internal Fix64[] UnitTrainTimes;   // by unit kind
        internal Fix64[] ResearchSpeeds;   // by tech category
        internal Fix64[] NodeGatherRates; // by resource
        internal Fix64[] NodeUses;        // by resource

        /// <summary>Cost of making one unit of this kind at this civ.</summary>
        public Cost UnitCost(int kind) { return UnitCosts[kind]; }

        public Cost BuildingCost(int index) { return BuildingCosts[index]; }

        /// <summary>Farm rate for this civ at the given building.</summary>
        public Fix64 FarmRate(int index) { return FarmRates[index]; }

        public Fix64 TrainTime(int kind) { return UnitTrainTimes[kind]; }

        /// <summary>
        /// Indexed by the enum's integer value, so ResearchSpeeds must have one slot per
        /// TechCategory value in declaration order.
        /// </summary>
        public Fix64 ResearchSpeed(TechCategory category) { return ResearchSpeeds[(int)category]; }

        /// <summary>[unit kind] → count.</summary>
        public IReadOnlyList<KeyValuePair<int, int>> ExtraStartUnits { get; internal set; }

        /// <summary>
        /// Indexed by the ResourceType integer value. A resource outside NodeGatherRates throws.
        /// </summary>
        public Fix64 NodeGatherRate(ResourceType r) { return NodeGatherRates[(int)r]; }
        public Fix64 NodeUse(ResourceType r) { return NodeUses[(int)r]; }
    }

    public sealed class EraDef
    {
        public string Id { get; internal set; }
        public string Name { get; internal set; }
        public int Index { get; internal set; }
        /// <summary>Index into Techs of the research that puts a civ in this age. -1 = none.</summary>
        public int AdvanceTech { get; internal set; } = -1;
    }

    public sealed class TechEffect
    {
        public TechEffectType Type { get; internal set; }

        public ResourceType Resource { get; internal set; }
 
        public IReadOnlyList<int> Units { get; internal set; }
        public Fix64 Value { get; internal set; }
 
        public int Amount { get; internal set; }
    }

    /// <summary>One research project — see data/techs.json for semantics.</summary>
    public sealed class TechDef
    {
        public string Id { get; internal set; }
        public string Name { get; internal set; }
        public int Index { get; internal set; }
        public TechCategory Category { get; internal set; }

        public int Era { get; internal set; }

        public int At { get; internal set; }

        public Cost Cost { get; internal set; }
        public Fix64 Time { get; internal set; } // at research speed 1
        public IReadOnlyList<int> Requires { get; internal set; }
        public bool Advance { get; internal set; }

        public bool PicksCiv { get; internal set; }
        /// <summary>
        /// Only UpgradeTo decides this. UpgradeFrom is not consulted, so a tech with only
        /// UpgradeFrom set reports false.
        /// </summary>
        public bool IsUpgrade => UpgradeTo >= 0;

        public IReadOnlyList<TechEffect> Effects { get; internal set; }
        public int UpgradeFrom { get; internal set; } = -1; // Techs index, -1 = not an upgrade
        public int UpgradeTo { get; internal set; } = -1;
    }

    public sealed class StartDef
    {
        public Cost Resources { get; internal set; }

        public int Building { get; internal set; }

        /// <summary>Faction's own starting units, [unit kind] → count.</summary>
        public IReadOnlyList<KeyValuePair<int, int>> Units { get; internal set; }
    }

    public sealed class RulesDef
    {
        public int MaxPopulation { get; internal set; }
        public int QueueSize { get; internal set; }
        public Fix64 MaxReliefPerTile { get; internal set; }
        public int MaxWallLength { get; internal set; }
        public Fix64 Reach { get; internal set; }
        public int ResourceSearchRadius { get; internal set; }
        public int IdleHelpRadius { get; internal set; }
    }

    /// <summary>All tunable game data, immutable once loaded.</summary>
    public sealed class GameData
    {
        public const int MaxUnitKinds = 64;

        public IReadOnlyList<NodeDef> Nodes { get; internal set; }
        public IReadOnlyList<UnitDef> Units { get; internal set; }
        public IReadOnlyList<BuildingDef> Buildings { get; internal set; }
        public StartDef Start { get; internal set; }
        public RulesDef Rules { get; internal set; }
        public CombatDef Combat { get; internal set; }
        public IReadOnlyList<string> ResourceNames { get; internal set; }
        public IReadOnlyList<CivDef> Civs { get; internal set; }

        public CivDef NoCiv { get; internal set; }

        public IReadOnlyList<EraDef> Eras { get; internal set; }

        public IReadOnlyList<TechDef> Techs { get; internal set; }

        /// <summary>Structural hash of everything loaded.</summary>
        public ulong Hash { get; internal set; }

        /// <summary>Lookups by data id. Throws on unknown ids — ids are authored, a typo should be loud.</summary>
        public UnitDef Unit(string id) { return Find(Units, id, u => u.Id); }
        public BuildingDef Building(string id) { return Find(Buildings, id, b => b.Id); }
        public NodeDef Node(string id) { return Find(Nodes, id, e => e.Id); }
        public CivDef Civ(string id) { return Find(Civs, id, c => c.Id); }
        public TechDef Tech(string id) { return Find(Techs, id, t => t.Id); }
        public EraDef Era(string id) { return Find(Eras, id, e => e.Id); }

        /// <summary>Convenience: the runtime kind of a unit / index of a building.</summary>
        public int UnitKind(string id) { return Unit(id).Kind; }
        /// <summary>
        /// Throws KeyNotFoundException through Find for an unknown id, like UnitKind.
        /// </summary>
        public int BuildingIndex(string id) { return Building(id).Index; }

        private static T Find<T>(IReadOnlyList<T> list, string id, Func<T, string> key) where T : class
        {
            // Linear scan with ordinal string equality. The first entry whose id matches wins, so
            // a duplicated id always resolves to the earlier entry.
            foreach (var item in list) if (key(item) == id) return item;
            // The message carries the requested id, so an authored typo shows up verbatim in the
            // exception.
            throw new KeyNotFoundException("No data entry '" + id + "'");
        }

        private static GameData _default;

        /// <summary>Process-global default, lazily loaded on first use.</summary>
        public static GameData Default
        {
            // A null backing field triggers a load, so assigning null through the setter makes the
            // next read load DataFiles.LoadDefault() again rather than return null.
            get { return _default ?? (_default = DataFiles.LoadDefault()); }
            set { _default = value; }
        }
    }

    public sealed class DataException : Exception
    {
        public readonly IReadOnlyList<string> Errors;
        /// <summary>
        /// Each error goes on its own line with a two-space indent. For example, errors "a" and "b"
        /// give "Game data is invalid:\n  a\n  b".
        /// </summary>
        public DataException(IReadOnlyList<string> errors)
            : base("Game data is invalid:\n  " + string.Join("\n  ", errors))
        { Errors = errors; }
    }
}
