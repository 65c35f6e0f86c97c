/*
 * TargetKind marks a target as none, a unit or a building, in one byte.
 */
namespace WarOfTimes.Sim.Combat
{
    public enum TargetKind : byte
    {
        None = 0,
        Unit = 1,
        Building = 2,
    }
}
