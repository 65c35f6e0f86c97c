/*
 * Two byte-backed enums, Formation and Stance, each with fixed values from 0 to 3.
 */
namespace WarOfTimes.Sim.Commands;

public enum Formation : byte
{
    Loose = 0,
    Line = 1,
    Column = 2,
    Box = 3,
}

public enum Stance : byte
{
    Aggressive = 0,
    Defensive = 1,
    HoldGround = 2,
    Passive = 3,
}
