using WarOfTimes.Math;

namespace WarOfTimes.Sim
{
    /// <summary>Command: move a set of units to a cell.</summary>
    public readonly struct MoveCommand
    {
        public readonly byte Player;
        /// <summary>
        /// The array is stored as given, not copied, so later changes to it show through this
        /// command.
        /// </summary>
        public readonly int[] Units;
        /// <summary>Cell index the whole group heads for.</summary>
        public readonly int TargetCell;

        public MoveCommand(byte player, int[] units, int targetCell)
        {
            Player = player;
            Units = units;
            TargetCell = targetCell;
        }
    }
}
