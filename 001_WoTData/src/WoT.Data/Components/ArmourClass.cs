namespace WarOfTimes.Data;

/// <summary>
/// Armour classes determine damage reduction when attacked.
/// Each unit type has one armour class; each weapon type has attack bonuses vs each class.
/// </summary>
public enum ArmourClass : byte
{
    /// <summary>No armour. Villagers.</summary>
    Unarmoured = 0,

    /// <summary>Basic infantry, archers.</summary>
    Light = 1,

    /// <summary>Champions, knights, most elite units.</summary>
    Heavy = 2,

    /// <summary>Cavalry and siege engines.</summary>
    Mounted = 3,

    /// <summary>All structures.</summary>
    Building = 4,

    /// <summary>Naval units.</summary>
    Ship = 5,
}
