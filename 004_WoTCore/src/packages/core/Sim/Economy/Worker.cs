namespace WarOfTimes.Sim.Economy;

/// <summary>The villager's assigned job.</summary>
public enum WorkerTask : byte
{
    None = 0,
    Gather = 1,
    Farm = 2,
    Build = 3,
    Repair = 4,
    /// <summary>Deep-mine a gold/stone pile.</summary>
    Mine = 5,
}

/// <summary>The villager's internal phase between ticks.</summary>
public enum WorkerPhase : byte
{
    /// <summary>Walking toward the task target (resource / construction / drop-off).</summary>
    ToTarget = 0,
    /// <summary>At the task site, performing the work action.</summary>
    Working = 1,
    /// <summary>Carrying a resource back to a drop-off building.</summary>
    ToDropOff = 2,
    /// <summary>Idle / nothing reachable; will retry next tick.</summary>
    Waiting = 3,
}
