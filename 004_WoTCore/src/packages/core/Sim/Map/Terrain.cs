/*
 * Byte-backed enums separating a cell's ground type from its kind of water body.
 */
namespace WarOfTimes.Sim.Map;

public enum TerrainKind : byte
{
    Grass = 0,
    Sand = 1,
    Rock = 2,
    Cliff = 3,
    Ford = 4,
    Water = 5,
}

public enum WaterKind : byte
{
    None = 0,
    River = 1,
    Lake = 2,
    Sea = 3,
}
