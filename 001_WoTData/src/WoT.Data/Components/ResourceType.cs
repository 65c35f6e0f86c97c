/*
 * Names six resource kinds with fixed byte values 0 to 5.
 */
namespace WarOfTimes.Data;

public enum ResourceType : byte
{
    Food = 0,
    Wood = 1,
    Stone = 2,
    Gold = 3,
    Iron = 4,
    Coal = 5,
}
