namespace WarOfTimes.Sim.Map;

/// <summary>The kind of harvestable resource a node yields.</summary>
public enum ResourceKind : byte
{
    Tree = 0,
    Gold = 1,
    Stone = 2,
    Berries = 3,
    Deer = 4,
    Fish = 5,
    Coal = 6,
}
