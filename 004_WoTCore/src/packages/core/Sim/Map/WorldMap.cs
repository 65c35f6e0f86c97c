namespace WarOfTimes.Sim.Map;

/// <summary>Map size bucket — drives the player count.</summary>
public enum MapSize : byte
{
    /// <summary>40–48 tiles, 2 players.</summary>
    Small = 0,
    /// <summary>56–64 tiles, 3 players.</summary>
    Medium = 1,
    /// <summary>72–80 tiles, 4 players.</summary>
    Large = 2,
}

/// <summary>
/// How a generated river routes.
/// </summary>
public enum RiverMode : byte
{
    /// <summary>Exactly 1 river one way or the other (default).</summary>
    Random = 0,
    /// <summary>Always exactly 1 river that terminates at the sea.</summary>
    ToSea = 1,
    /// <summary>Always exactly 1 river that connects two landlocked bodies.</summary>
    Inland = 2,
}
