/*
 * Names six technology categories with fixed byte values 0 to 5.
 */
namespace WarOfTimes.Data;

public enum TechCategory : byte
{
    Economy = 0,
    Military = 1,
    Construction = 2,
    Naval = 3,
    Logistics = 4,
    Civic = 5,
}
