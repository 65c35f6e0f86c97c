namespace WarOfTimes.Sim.Vision;

/// <summary>
/// Per-cell visibility state for the local side.
/// </summary>
public enum FogMode : byte
{
    /// <summary>Explored + live visibility (default).</summary>
    Classic = 0,
    /// <summary>Once seen, always seen.</summary>
    Explored = 1,
    /// <summary>Disabled entirely.</summary>
    None = 2,
}
