/*
 * Byte-backed enums list armour classes, damage types, resource types, tech categories and tech
 * effect types, and every member has a fixed explicit value.
 */
namespace WarOfTimes.Data
{
    public enum ArmourClass : byte
    {
        Unarmoured = 0,
        Light = 1,
        Heavy = 2,
        Mounted = 3,
        Building = 4,
        Ship = 5,
    }

    public enum DamageType : byte
    {
        Melee = 0,
        Pierce = 1,
        Blast = 2,
        Fire = 3,
    }

    public enum ResourceType : byte
    {
        /// <summary>
        /// The values run 0 to 5 with no gaps, so a ResourceType cast to int can index an array of
        /// six entries.
        /// </summary>
        Food = 0,
        Wood = 1,
        Stone = 2,
        Gold = 3,
        Iron = 4,
        Coal = 5,
    }

    public enum TechCategory : byte
    {
        Economy = 0,
        Military = 1,
        Construction = 2,
        Naval = 3,
        Logistics = 4,
        Civic = 5,
    }

    public enum TechEffectType : byte
    {
        Gather = 0,
        Carry = 1,
        Build = 2,
        Attack = 3,
        Armour = 4,
        Speed = 5,
        Territory = 6,
        BuildingArmour = 7,
        Research = 8,
        Mine = 9,
    }
}
