/*
 * PlacementResult names each outcome of a building placement check, and RallyKind names a kind of
 * rally target.
 */
namespace WarOfTimes.Sim.Buildings
{
    public enum PlacementResult : byte
    {
        /// <summary>
        /// Ok is 0, so a default PlacementResult reads as success.
        /// </summary>
        Ok = 0,
        UnknownBuilding = 1,
        OutOfBounds = 2,
        NotOwnTerritory = 3,
        Water = 4,
        Cliff = 5,
        TooSteep = 6,
        BuildingInTheWay = 7,
        ResourceInTheWay = 8,
        CannotAfford = 9,
        NotThisCiv = 10,
        NeedsEra = 11,
        NeedsShore = 12,
        NeedsDeposit = 13,
        Rubble = 14,
    }

    public enum RallyKind : byte
    {
        None = 0,
        Point = 1,
        Node = 2,
    }
}
