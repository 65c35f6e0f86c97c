/*
 * Byte-backed enums hold the AI's settings and bookkeeping values: difficulty, mode, personality,
 * build priorities, goals, squad missions, squad states and unit roles. Each member has an
 * explicit value, so reordering the members leaves its stored number unchanged.
 */
namespace WarOfTimes.AI
{
    public enum AIDifficulty : byte
    {
        Easy = 0,
        Normal = 1,
        Hard = 2,
    }

    public enum AIMode : byte
    {
        Full = 0,
        Caretaker = 1,
    }

    public enum AIPersonality : byte
    {
        Balanced = 0,
        Rusher = 1,
        Turtle = 2,
        Expander = 3,
    }

    public enum BuildPriority : byte
    {
        /// <summary>
        /// Numbering starts at 1, so default(BuildPriority), which is 0, matches no named member;
        /// the values run 1 to 6 in declared order.
        /// </summary>
        Expansion = 1,
        Military = 2,
        Farm = 3,
        DropOff = 4,
        House = 5,
        Critical = 6,
    }

    public enum Goal : byte
    {
        GrowEconomy = 0,
        BuildArmy = 1,
        Expand = 2,
        Attack = 3,
        Defend = 4,
        Scout = 5,
        RecaptureCapital = 6,
        RelocateCapital = 7,
    }

    public enum SquadMission : byte
    {
        Defend = 0,
        Attack = 1,
        Recapture = 2,
        Explore = 3,
        Reinforce = 4,
    }

    public enum SquadState : byte
    {
        /// <summary>
        /// Idle is 0, so a default-initialized SquadState reads as Idle.
        /// </summary>
        Idle = 0,
        Gather = 1,
        Move = 2,
        Engage = 3,
        Siege = 4,
        Capture = 5,
        Hold = 6,
        Retreat = 7,
        Regroup = 8,
    }

    public enum UnitRole : byte
    {
        None = 0,
        Worker = 1,
        Army = 2,
        Scout = 3,
        Siege = 4,
        General = 5,
        Navy = 6,
    }
}
