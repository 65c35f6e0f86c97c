namespace WarOfTimes.Sim.Commands;

/// <summary>
/// All commands a player can issue. The fat <c>Command</c> struct in the simulation
/// layer carries only the fields a given type needs.
/// </summary>
public enum CommandType : byte
{
    /// <summary>Move the selected units to (X,Y).</summary>
    Move = 1,
    /// <summary>Move; engage enemies encountered.</summary>
    AttackMove = 2,
    /// <summary>Halt all current action.</summary>
    Stop = 3,
    /// <summary>Stay in place — won't chase or acquire beyond attack range.</summary>
    HoldPosition = 4,
    /// <summary>Set auto-attack stance.</summary>
    SetStance = 5,
    /// <summary>Change formation for selected units.</summary>
    SetFormation = 6,
    /// <summary>Send workers to harvest a resource node (TargetId).</summary>
    Gather = 7,
    /// <summary>A building order (one or more villagers).</summary>
    Build = 8,
    /// <summary>Extend a stockade wall along (X,Y)→(X2,Y2).</summary>
    BuildWall = 9,
    /// <summary>Send villagers to repair a damaged building (TargetId).</summary>
    Repair = 10,
    /// <summary>Queue a unit at a production building/TC.</summary>
    Train = 11,
    /// <summary>Cancel queued training item.</summary>
    CancelTrain = 12,
    /// <summary>Set a building's rally point.</summary>
    SetRally = 13,
    /// <summary>Self-delete a unit or (refunding nothing) a building.</summary>
    Delete = 14,
    /// <summary>Force-attack a specific entity (TargetId).</summary>
    Attack = 15,
    /// <summary>Send units inside a building (fills garrison).</summary>
    Garrison = 16,
    /// <summary>Eject one unit from a building's garrison.</summary>
    Ungarrison = 17,
    /// <summary>Relocate a Town Center: the Capital's carried capital-pool funds the move (Cost
    /// deducted up-front); on completion the new (under-construction) TC holds those funds in its
    /// own pool and becomes the new Capital.</summary>
    RelocateCapital = 18,
    /// <summary>Revive a general that was lost. Each general may be revived
    /// at most once per battle.</summary>
    ReviveGeneral = 19,
    /// <summary>Start a technology research for the local side. Param = ResearchId. TargetId: the
    /// researching building. Debits the resource cost; on completion
    /// the effects apply permanently.</summary>
    Research = 20,
    /// <summary>Cancel one queued research (refunded); Param = ResearchId.</summary>
    CancelResearch = 21,
    /// <summary>Battle cry issued by a general. Field use: TargetId = the general. No params.</summary>
    BattleCry = 22,
    /// <summary>Place a palisade gate tile. Field use: X,Y = tile. No params.</summary>
    PlaceGate = 23,
}
