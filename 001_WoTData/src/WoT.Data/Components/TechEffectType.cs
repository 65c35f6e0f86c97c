namespace WarOfTimes.Data;

/// <summary>
/// Identifies which combat/production stat a technology modifies.
/// </summary>
public enum TechEffectType : byte
{
    /// <summary>Gather rate for a specific resource.</summary>
    Gather = 0,

    /// <summary>Carry capacity modifier.</summary>
    Carry = 1,

    /// <summary>Build speed modifier.</summary>
    Build = 2,

    /// <summary>Attack damage modifier.</summary>
    Attack = 3,

    /// <summary>Armour value modifier.</summary>
    Armour = 4,

    /// <summary>Movement speed modifier.</summary>
    Speed = 5,

    /// <summary>Territory modifier.</summary>
    Territory = 6,

    /// <summary>All building armour.</summary>
    BuildingArmour = 7,

    /// <summary>Research speed modifier.</summary>
    Research = 8,

    /// <summary>Mine rate.</summary>
    Mine = 9,
}
