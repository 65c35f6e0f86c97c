using System.Collections.Generic;

namespace WarOfTimes.Sim.Commands
{
    /// <summary>
    /// Every command issued for one turn: the unit of network traffic (§4.11).
    /// Commands are applied in player order, so the result does not depend on who
    /// arrived first (§4.12).
    /// </summary>
    public sealed class TurnBundle
    {
        public int Turn;
        public readonly List<Command> Commands = new List<Command>();

        public TurnBundle(int turn) { Turn = turn; }

        /// <summary>Put the commands in player order (the simulation applies them so).</summary>
        public void Order()
        {
            var ordered = new List<Command>(Commands.Count);
            // Players 0 to 255 are scanned, and the loop stops once every command is placed.
            // Commands from one player keep their original relative order.
            for (int p = 0; p < 256 && ordered.Count < Commands.Count; p++)
                foreach (var c in Commands)
                    if (c.Player == p) ordered.Add(c);
            Commands.Clear();
            Commands.AddRange(ordered);
        }
    }
}
