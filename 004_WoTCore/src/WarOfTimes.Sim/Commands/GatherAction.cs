namespace WarOfTimes.Sim.Commands
{
    /// <summary>What a Gather command's Arg asks of its workers: Id is a node, or a building to work at.</summary>
    public enum GatherAction : byte
    {
        /// <summary>
        /// The value sits in the command's Arg, so keep each number fixed.
        /// </summary>
        Gather = 0,
        WorkAt = 1,
    }
}
