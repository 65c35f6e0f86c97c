namespace WarOfTimes.Sim
{
    /// <summary>An order for a player's units to move to a cell.</summary>
    public readonly struct MoveCommand
    {
        public readonly byte Player;
        public readonly int[] Units;
        public readonly int TargetCell;

        public MoveCommand(byte player, int[] units, int targetCell)
        {
            Player = player;
            Units = units;
            TargetCell = targetCell;
        }
    }
}
