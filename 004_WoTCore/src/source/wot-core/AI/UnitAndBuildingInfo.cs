/*
 * Holds the value snapshots the AI reads of single units and buildings: plain fields plus a few
 * derived checks. The naval code, for one, reads a unit's kind, task and idleness from them, and a
 * building's footprint, queue and completion.
 */
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Economy;

namespace WarOfTimes.AI
{
    /// <summary>What the AI sees of one unit.</summary>
    public struct UnitInfo
    {
        public int Id;
        public int Generation;
        public byte Owner;
        public int Kind;
        public FixVec2 Position;
        public Fix64 Hp;
        public int MaxHp;
        public int GarrisonedIn;
        public bool Moving;
        public bool Idle;
        public WorkerTask Task;
        public int TaskTarget;
        public int Carry;
        public int CombatTarget;
        public Stance Stance;
        public bool HeadingIntoGarrison;
        public int CryTarget;
        public Fix64 CryGap;

        public Fix64 HpFraction
        {
            get
            {
                // With MaxHp zero or less this gives zero instead of dividing; otherwise the ratio
                // is clamped, so Hp 30 of 40 gives 0.75 and Hp 50 of 40 gives 1.
                if (MaxHp <= 0) return Fix64.Zero;
                return Fix64.Clamp(Hp / MaxHp, Fix64.Zero, Fix64.One);
            }
        }
    }

    /// <summary>What the AI sees of one building.</summary>
    public struct BuildingInfo
    {
        public int Id;
        public BuildingDef Def;
        public byte Owner;
        public int X;
        public int Y;
        public FixVec2 Center;
        public bool Complete;
        public Fix64 HitPoints;
        public Fix64 HpFraction;
        public int CapitalOf;
        public Fix64 CaptureProgress;
        public int CapturingPlayer;
        public bool Capturable;
        public int GarrisonCount;
        public int QueueCount;
        public int Farmer;
        public bool TrainingBlockedByHousing;
        public bool HasRally;
        public int Research;
        public int Mine;
        public int Deposit;
        public int Miners;

        public bool IsCapital => CapitalOf >= 0;

        public bool IsMine => Mine >= 0;

        /// <summary>A mine takes only its own resource; other buildings go by their definition.</summary>
        public bool Accepts(ResourceType r)
        {
            // Mine at zero or above makes this a mine, which takes only the resource whose integer
            // value equals Mine; any other building asks its definition.
            if (Mine < 0) return Def.AcceptsDropOff(r);
            return (int)r == Mine;
        }
    }
}
