/*
 * Plain value structs hold an AI build request and the AI's recorded view of buildings and units,
 * with positions and health fractions stored as Fix64 and FixVec2 from WarOfTimes.Math.
 */
using WarOfTimes.Math;

namespace WarOfTimes.AI
{
    public struct BuildRequest
    {
        public int DefIndex;
        public FixVec2 Near;
        public BuildPriority Priority;
        public int Builders;
        public int AtX;
        public int AtY;
    }

    /// <summary>
    /// Because this is a struct, a KnownBuilding read out of a collection is a copy, and changing
    /// its fields leaves the stored entry unchanged until the copy is written back.
    /// </summary>
    public struct KnownBuilding
    {
        public int Id;
        public int DefIndex;
        public byte Owner;
        public int X;
        public int Y;
        public int Size;
        public FixVec2 Center;
        public bool IsCapital;
        public int CapitalOf;
        public bool Capturable;
        public bool HasAttack;
        public Fix64 HpFraction;
        public int LastSeenTurn;
    }

    public struct KnownUnit
    {
        public int Id;
        public int Generation;
        public byte Owner;
        public int Kind;
        public FixVec2 Position;
        public Fix64 HpFraction;
        public int LastSeenTurn;
        public bool OutOfSight;
        public bool DeepInSight;
    }
}
