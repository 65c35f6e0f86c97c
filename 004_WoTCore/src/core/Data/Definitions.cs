using System;
using System.Collections.Generic;
using System.Linq;
using WarOfTimes.Math;

namespace WarOfTimes.Data
{
    /// <summary>One resource bill, one field per resource.</summary>
    public readonly struct Cost : IEquatable<Cost>
    {
        /// <summary>
        /// Matches the six fields and the six arms of the indexer.
        /// </summary>
        public const int Count = 6;
        public readonly int Food, Wood, Stone, Gold, Iron, Coal;
        /// <summary>
        /// Iron and Coal default to zero, so a four-resource bill can leave them out.
        /// </summary>
        public Cost(int food, int wood, int stone, int gold, int iron = 0, int coal = 0)
        { Food = food; Wood = wood; Stone = stone; Gold = gold; Iron = iron; Coal = coal; }

        /// <summary>
        /// The default arm covers Coal and also every unlisted value.
        /// </summary>
        public int this[ResourceType r] => r switch
        {
            ResourceType.Food => Food,
            ResourceType.Wood => Wood,
            ResourceType.Stone => Stone,
            ResourceType.Gold => Gold,
            ResourceType.Iron => Iron,
            _ => Coal,
        };

        /// <summary>Indexed by resource number, so that a loop over the resources reads a bill a line apiece.</summary>
        public int this[int r] => this[(ResourceType)(byte)r];
        public int Total => Food + Wood + Stone + Gold + Iron + Coal;
        /// <summary>
        /// True only when the six fields sum to zero.
        /// </summary>
        public bool IsFree => Total == 0;

        /// <summary>
        /// Scales every field by n, so Times(0) gives a bill whose Total is zero.
        /// </summary>
        public Cost Times(int n) => new Cost(Food * n, Wood * n, Stone * n, Gold * n, Iron * n, Coal * n);
        public Cost Plus(Cost o) => new Cost(Food + o.Food, Wood + o.Wood, Stone + o.Stone, Gold + o.Gold, Iron + o.Iron, Coal + o.Coal);
        /// <summary>
        /// Each resource floors at zero on its own: 50F 10W minus 30F 20W gives 20F 0W, with no
        /// carry between fields.
        /// </summary>
        public Cost MinusClamped(Cost o) => new Cost(System.Math.Max(0, Food - o.Food), System.Math.Max(0, Wood - o.Wood),
            System.Math.Max(0, Stone - o.Stone), System.Math.Max(0, Gold - o.Gold), System.Math.Max(0, Iron - o.Iron), System.Math.Max(0, Coal - o.Coal));
        /// <summary>
        /// Replaces one resource and keeps the other five: (10,20,0,0).With(Wood, 5) gives 10F 5W.
        /// </summary>
        public Cost With(ResourceType r, int amount) => new Cost(
            r == ResourceType.Food ? amount : Food, r == ResourceType.Wood ? amount : Wood,
            r == ResourceType.Stone ? amount : Stone, r == ResourceType.Gold ? amount : Gold,
            r == ResourceType.Iron ? amount : Iron, r == ResourceType.Coal ? amount : Coal);

        public bool Equals(Cost o) => Food == o.Food && Wood == o.Wood && Stone == o.Stone
            && Gold == o.Gold && Iron == o.Iron && Coal == o.Coal;
        public override bool Equals(object obj) => obj is Cost c && Equals(c);
        /// <summary>
        /// A base-31 fold over the six fields in declaration order, wrapping on overflow. Bills
        /// that are Equal always hash alike.
        /// </summary>
        public override int GetHashCode() => (((((Food * 31 + Wood) * 31 + Stone) * 31 + Gold) * 31 + Iron) * 31 + Coal);
        /// <summary>
        /// The first four resources always print and Iron and Coal only when nonzero, so a bill of
        /// 100 food and 50 stone reads "100F 0W 50S 0G".
        /// </summary>
        public override string ToString() => $"{Food}F {Wood}W {Stone}S {Gold}G" + (Iron != 0 ? $" {Iron}I" : "") + (Coal != 0 ? $" {Coal}C" : "");
    }

    /// <summary>One thing a unit can do to another: how much per swing, of what, and how far it reaches.</summary>
    public sealed class AttackDef
    {
        public const int DamageTypeCount = 4;
        public const int ArmourClassCount = 6;

        public Fix64 Damage { get; internal set; }
        public DamageType Type { get; internal set; }
        public Fix64 Range { get; internal set; }
        public Fix64 MinRange { get; internal set; }
        public Fix64 Cooldown { get; internal set; }
        public Fix64 ProjectileSpeed { get; internal set; }
        /// <summary>The attack can only target buildings.</summary>
        public bool BuildingsOnly { get; internal set; }

        /// <summary>Bonus values per armour class. Empty for ordinary units.</summary>
        public IReadOnlyList<Fix64> Bonus { get; internal set; }
        /// <summary>Radius around the impact that also takes damage.</summary>
        public Fix64 SplashRadius { get; internal set; }
        public Fix64 SplashDamage { get; internal set; }

        /// <summary>
        /// Only a positive raw speed counts as ranged. Zero or below is treated as not ranged.
        /// </summary>
        public bool IsRanged => ProjectileSpeed.Raw > 0;
        /// <summary>
        /// A zero radius turns splash off whatever SplashDamage holds.
        /// </summary>
        public bool HasSplash => SplashRadius.Raw > 0;
        /// <summary>
        /// A zero MinRange means the attack has no inner limit.
        /// </summary>
        public bool HasMinRange => MinRange.Raw > 0;
    }
    /// <summary>One rank of veterancy and what it adds.</summary>
    public sealed class VeterancyRank
    {
        public Fix64 Damage { get; internal set; }
        public Fix64 Attack { get; internal set; }
        public Fix64 Armour { get; internal set; }
    }

    public sealed class GeneralDef
    {
        public int Unit { get; internal set; }
        public Fix64 AuraRadius { get; internal set; }
        public Fix64 AuraAttack { get; internal set; }
        public Fix64 AuraArmour { get; internal set; }
        public Fix64 ReviveCooldown { get; internal set; }
    }

    /// <summary>
    /// The combat rules the simulation reads as data: the damage matrix, high ground,
    /// veterancy, the general, capture, garrison and repair.
    /// </summary>
    public sealed class CombatDef
    {
        // The matrix is (DamageType, ArmourClass): one 4 by 6 grid. Growing either axis
        // is code, not a json file.
        public Fix64 Multiplier(DamageType type, ArmourClass armour) => _multiplier[(int)type * AttackDef.ArmourClassCount + (int)armour];

        readonly Fix64[] _multiplier = new Fix64[AttackDef.DamageTypeCount * AttackDef.ArmourClassCount];
        /// <summary>
        /// Uses the same row layout as Multiplier. A pair never set keeps the default Fix64.
        /// </summary>
        internal void SetMultiplier(int type, int armour, Fix64 v) => _multiplier[type * AttackDef.ArmourClassCount + armour] = v;

        public Fix64 ProjectileHitRadius { get; internal set; }
        public Fix64 HighGroundHeight { get; internal set; }
        public Fix64 HighGroundBonus { get; internal set; }
        public Fix64 HighGroundPenalty { get; internal set; }

        public IReadOnlyList<VeterancyRank> Veterancy { get; internal set; }
        public GeneralDef General { get; internal set; }

        public Fix64 CaptureHpFraction { get; internal set; }
        public Fix64 CaptureTime { get; internal set; }
        public Fix64 CaptureRadius { get; internal set; }
        public Fix64 DefenderRadius { get; internal set; }
        public Cost RelocateCost { get; internal set; }
        public Fix64 GarrisonHeal { get; internal set; }
        public int GarrisonWorkerArrowCap { get; internal set; }

        public Fix64 RepairCostFraction { get; internal set; }
        public Fix64 RepairSpeed { get; internal set; }
        public Fix64 DefensiveRadius { get; internal set; }
        public Fix64 DefensiveLeash { get; internal set; }
        public Fix64 CorpseTime { get; internal set; }
    }

    /// <summary>
    /// A harvestable resource node type.
    /// </summary>
    public sealed class NodeDef
    {
        public string Id { get; internal set; }
        public WarOfTimes.Data.ResourceType Resource { get; internal set; }
        public Fix64 GatherRate { get; internal set; }
        public int Hp { get; internal set; }
    }

    /// <summary>What a worker carries, how fast it builds and how hard it hunts.</summary>
    public sealed class WorkerStats
    {
        public int Carry { get; internal set; }
        public Fix64 BuildRate { get; internal set; }
        public Fix64 HuntDamage { get; internal set; }
    }

    /// <summary>A battle cry: its speed, how long it lasts, its cooldown and its range.</summary>
    public sealed class BattleCryDef
    {
        public Fix64 Speed { get; internal set; }
        public Fix64 Duration { get; internal set; }
        public Fix64 Cooldown { get; internal set; }
        /// <summary>How far the battle cry reaches.</summary>
        public Fix64 Range { get; internal set; }
    }

    /// <summary>
    /// A high, passable outcrop: its height, radius and territory.
    /// </summary>
    public sealed class HillDef
    {
        public Fix64 Height { get; internal set; }
        public int Radius { get; internal set; }
        public int Territory { get; internal set; }
    }

    /// <summary>
    /// A paved road: its radius and speed.
    /// </summary>
    public sealed class RoadDef
    {
        public int Radius { get; internal set; }
        public Fix64 Speed { get; internal set; }
    }

    /// <summary>
    /// A mine. Deposit-style mines extract up to `rate` resource per second total,
    /// shared across the workers currently using it.
    /// </summary>
    public sealed class MineDef
    {
        public bool Deposit { get; internal set; }
        public IReadOnlyList<WarOfTimes.Data.ResourceType> Resources { get; internal set; }
        public Fix64 Rate { get; internal set; }
        public int Workers { get; internal set; }

        public bool Yields(WarOfTimes.Data.ResourceType r)
        {
            // A linear scan over Resources. An empty list yields nothing, and a null list throws
            // on enumeration.
            foreach (WarOfTimes.Data.ResourceType c in Resources) if (c == r) return true;
            return false;
        }
    }

    /// <summary>Something a unit or building produces for free: an amount of one resource every so many seconds.</summary>
    public sealed class IncomeDef
    {
        public ResourceType Resource { get; internal set; }
        public int Amount { get; internal set; }
        public Fix64 Every { get; internal set; }
    }

    public sealed class RingDef
    {
        public int Wall { get; internal set; }
        public int Gap { get; internal set; }
    }

    /// <summary>
    /// A unit or building type. One flat class with a chunk of optional blocks:
    /// "can this unit gather" is just whether `Worker` is non-null.
    /// </summary>
    public sealed class UnitDef
    {
        public string Id { get; internal set; }
        public string Name { get; internal set; }
        /// <summary>Kind id, see UnitKind.</summary>
        public int Kind { get; internal set; }
        public Cost Cost { get; internal set; }
        /// <summary>Seconds to produce.</summary>
        public Fix64 TrainTime { get; internal set; }
        public int Pop { get; internal set; }
        public int Hp { get; internal set; }
        public Fix64 Speed { get; internal set; }
        /// <summary>Collision radius in feet.</summary>
        public Fix64 Radius { get; internal set; }
        /// <summary>Sight radius in feet.</summary>
        public int Sight { get; internal set; }

        /// <summary>Worker stats, non-null for units that can gather/build.</summary>
        public WorkerStats Worker { get; internal set; }
        /// <summary>
        /// Gathering and building hinge on the Worker block alone, not on Kind.
        /// </summary>
        public bool IsWorker => Worker != null;

        public ArmourClass Armour { get; internal set; }

        // ---- Combat (control block "attack"; null for pure gatherers)
        public AttackDef Attack { get; internal set; }

        // ---- Capability flags (Kind optionals)
        public bool CanCapture { get; internal set; }
        public bool CanGarrison { get; internal set; }
        public bool IsGeneral { get; internal set; }
        public bool Unique { get; internal set; }
        public BattleCryDef BattleCry { get; internal set; }
        /// <summary>Water unit.</summary>
        public bool Naval { get; internal set; }
        /// <summary>How much a fishing boat carries. Zero on everything else.</summary>
        public int FishCarry { get; internal set; }
        /// <summary>
        /// Any positive carry makes a fisher. Zero or below does not.
        /// </summary>
        public bool IsFisher => FishCarry > 0;
        /// <summary>Idle income for the owner: null for nearly everything.</summary>
        public IncomeDef Income { get; internal set; }

        /// <summary>
        /// A unit with an attack still does not count as military if it is a worker or its attack
        /// is limited to buildings.
        /// </summary>
        public bool IsMilitary => Attack != null && !Attack.BuildingsOnly && !IsWorker;

        /// <summary>The era this unit belongs to.</summary>
        public int Era { get; internal set; }
        /// <summary>The unit this one upgrades into (-1 on an unlinked row).</summary>
        public int UpgradesTo { get; internal set; } = -1;

        /// <summary>
        /// Starts at -1, like UpgradesTo, until the row sets it.
        /// </summary>
        public int UpgradeTech { get; internal set; } = -1;

        /// <summary>The root of the upgrade line this one belongs to (itself, for a root).</summary>
        public int LineRoot { get; internal set; }
    }
}
