/*
 * Names eight unit categories with explicit values 0 to 7, so reordering members keeps their
 * numbers.
 */
namespace WarOfTimes.Presentation.Match
{
    public enum UnitGroup
    {
        Army = 0,
        Infantry = 1,
        Ranged = 2,
        Cavalry = 3,
        Siege = 4,
        Navy = 5,
        Workers = 6,
        Idle = 7,
    }
}
