/*
 * Holds a snapshot of one AI player's state, plus one record per squad, and flattens it into a
 * single line of text. Other code fills the fields; ToString only reads them. ToString indexes
 * ResourceSplit up to [3] and Gathering up to [4] with no checks, so those arrays must be non-null
 * and long enough. EnemyArmyEstimate and EnemyKilled are read only when Enemy is non-negative.
 */
using System.Collections.Generic;
using System.Text;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Map;

namespace WarOfTimes.AI
{
    /// <summary>One squad's state, as shown by <see cref="AIDebugInfo"/>.</summary>
    public sealed class SquadDebug
    {
        public int Id;
        public SquadMission Mission;
        public SquadState State;
        public int Units;
        public int Value;
        public FixVec2 Centre;
        /// <summary>
        /// A negative Target means the squad has none, and ToString then leaves out both Target and
        /// TargetPoint.
        /// </summary>
        public int Target;
        public FixVec2 TargetPoint;
        public FixVec2 Waypoint;
        public int[] Members;
    }

    /// <summary>A snapshot of what one AI player is doing, for the debug panel and the console.</summary>
    public sealed class AIDebugInfo
    {
        public int Player;
        public int Turn;
        public AIDifficulty Difficulty;
        public AIPersonality Personality;
        public AIMode Mode;
        public Goal Goal;
        public int[] GoalScores;
        /// <summary>
        /// A negative value means no enemy. Otherwise it is used as an index into EnemyArmyEstimate
        /// and EnemyKilled, so it must be within their lengths.
        /// </summary>
        public int Enemy;
        public int Workers;
        public int WorkerTarget;
        public int IdleWorkers;
        public int[] ResourceSplit;
        public int[] Gathering;
        public int NoSource;
        public string Building;
        public string WaitingFor;
        public int[] ArmyMix;
        public int RamsWanted;
        public int ArmyValue;
        public int ThreatValue;
        public FixVec2 ThreatCentre;
        public int ScoutTargetTile;
        public int KnownEnemyBuildings;
        public int[] EnemyArmyEstimate;
        public int[] EnemyKilled;
        public int ArmyLost;
        public string[] Log;
        public long LastWork;
        public int CommandsIssued;
        public int CommandsDropped;
        public readonly List<SquadDebug> Squads = new List<SquadDebug>();

        public override string ToString()
        {
            var sb = new StringBuilder();
            string caretaker = Mode == AIMode.Caretaker ? " (caretaker)" : "";
            // Seats print 1-based, so Player 0 shows as "P1"; Enemy is shifted the same way below.
            sb.Append($"AI P{Player + 1} {Difficulty} {Personality}{caretaker}: goal {Goal}");
            if (Enemy >= 0)
                sb.Append($", enemy P{Enemy + 1}");

            // A zero NoSource count is left out of the text entirely.
            string noSource = NoSource != 0 ? " nosource " + NoSource : "";
            sb.Append($"; workers {Workers}/{WorkerTarget} (idle {IdleWorkers}), " +
                      $"split F{ResourceSplit[0]} W{ResourceSplit[1]} S{ResourceSplit[2]} G{ResourceSplit[3]} " +
                      $"(on F{Gathering[0]} W{Gathering[1]} S{Gathering[2]} G{Gathering[3]} I{Gathering[4]}{noSource})");
            sb.Append($"; army {ArmyValue}, rams wanted {RamsWanted}; threat {ThreatValue}");

            if (Enemy >= 0 && EnemyArmyEstimate != null)
            {
                // If EnemyKilled is null while the estimate exists, the kill count prints as 0 and
                // no exception is thrown.
                int killed = EnemyKilled != null ? EnemyKilled[Enemy] : 0;
                sb.Append($"; enemy army est {EnemyArmyEstimate[Enemy]}, seen killed {killed}, own lost {ArmyLost}");
            }
            if (!string.IsNullOrEmpty(WaitingFor))
                sb.Append("; saving for " + WaitingFor);

            // Each squad becomes its own semicolon-separated part, in list order.
            foreach (SquadDebug s in Squads)
            {
                string target = s.Target >= 0 ? $" -> {s.Target} {s.TargetPoint}" : "";
                sb.Append($"; squad #{s.Id} {s.Mission} {s.State} x{s.Units} at {s.Centre}" + target);
            }
            return sb.ToString();
        }
    }
}
