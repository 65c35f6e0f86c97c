/*
 * Names four damage kinds with fixed byte values 0 to 3.
 */
namespace WarOfTimes.Data;

public enum DamageType : byte
{
    Melee = 0,
    Pierce = 1,
    Blast = 2,
    Fire = 3,
}
