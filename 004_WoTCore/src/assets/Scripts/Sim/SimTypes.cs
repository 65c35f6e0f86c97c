/*
 * Simulation-wide enums cover attack kinds, research outcomes, simulation event types, snapshot
 * value kinds and start modes, and CoreInfo holds the core version string as a constant.
 */
namespace WarOfTimes.Sim
{
    public enum AttackKind : byte
    {
        Melee = 0,
        Ranged = 1,
        Blast = 2,
    }

    public static class CoreInfo
    {
        public const string Version = "0.0.1";
    }

    public enum ResearchResult : byte
    {
        /// <summary>
        /// Ok is 0, so an unassigned ResearchResult reads as success, and every failure has a
        /// nonzero code.
        /// </summary>
        Ok = 0,
        UnknownTech = 1,
        WrongBuilding = 2,
        AlreadyResearched = 3,
        InProgress = 4,
        NeedsEra = 5,
        NeedsTech = 6,
        Busy = 7,
        CannotAfford = 8,
        NotThisCiv = 9,
        BadCiv = 10,
    }

    public enum SimEventType : byte
    {
        /// <summary>
        /// The members run 0 to 13 without gaps.
        /// </summary>
        AttackLanded = 0,
        UnitDied = 1,
        BuildingPlaced = 2,
        BuildingFinished = 3,
        BuildingDestroyed = 4,
        UnitTrained = 5,
        CapitalCaptured = 6,
        CapitalLost = 7,
        ResourceDepleted = 8,
        GarrisonEntered = 9,
        GarrisonLeft = 10,
        BattleCry = 11,
        ResearchFinished = 12,
        EraAdvanced = 13,
    }

    public enum SnapshotValueKind : byte
    {
        Int = 0,
        Fix = 1,
        Vec = 2,
        Hash = 3,
    }

    public enum StartMode : byte
    {
        Standard = 0,
        Sandbox = 1,
    }
}
