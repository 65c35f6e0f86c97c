/*
 * Runs a match in which AI players, or an optional script, choose the commands for each seat.
 * AIMatch owns the simulation, one AIPlayer for each seat that has a profile, and a replay
 * recording when the simulation starts at turn zero. Each turn, Think collects orders from every
 * seat, drops and counts any command that is not well formed or whose player differs from its
 * seat, and orders the bundle. Advance then runs that bundle on the simulation and records it.
 * SeatSettings chooses what fills each seat, and AIDebugInfo and SquadDebug carry diagnostics,
 * which ToString folds into one line.
 */
using System;
using System.Collections.Generic;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Commands;

namespace WarOfTimes.AI
{
    /// <summary>One squad as shown in the diagnostics.</summary>
    public sealed class SquadDebug
    {
        public int Id;
        public SquadMission Mission;
        public SquadState State;
        public int Units;
        public int Value;
        public FixVec2 Centre;
        public int Target;
        public FixVec2 TargetPoint;
        public FixVec2 Waypoint;
        public int[] Members;
    }

    /// <summary>Diagnostics of one AI seat.</summary>
    public sealed class AIDebugInfo
    {
        public int Player, Turn;
        public AIDifficulty Difficulty; public AIPersonality Personality; public AIMode Mode;
        public Goal Goal;
        public int[] GoalScores;
        public int Enemy;
        public int Workers, WorkerTarget, IdleWorkers, NoSource;
        public int[] ResourceSplit, Gathering;
        public string Building;
        public string WaitingFor;      // what the budget is being held back for
        public int[] ArmyMix;
        public int RamsWanted;
        public int ArmyValue, ThreatValue;
        public FixVec2 ThreatCentre;
        public int ScoutTargetTile;
        public int KnownEnemyBuildings;
        public int[] EnemyArmyEstimate;   // what we think they have, by player
        public int[] EnemyKilled;         // of theirs, the part we watched die
        public int ArmyLost;              // of ours
        public readonly List<SquadDebug> Squads = new List<SquadDebug>();
        public string[] Log;
        public long LastWork;
        public int CommandsIssued, CommandsDropped;

        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            // Player is zero-based, so seat 0 prints as P1; the caretaker suffix appears only in
            // that mode.
            sb.Append($"AI P{Player + 1} {Difficulty} {Personality}{(Mode == AIMode.Caretaker ? " (caretaker)" : "")}: goal {Goal}");
            if (Enemy >= 0) sb.Append($", enemy P{Enemy + 1}");
            // ResourceSplit needs at least four entries and Gathering at least five, or indexing
            // throws; the nosource note appears only when NoSource is non-zero.
            sb.Append($"; workers {Workers}/{WorkerTarget} (idle {IdleWorkers}), split " +
                      $"F{ResourceSplit[0]} W{ResourceSplit[1]} S{ResourceSplit[2]} G{ResourceSplit[3]} (on F{Gathering[0]} W{Gathering[1]} S{Gathering[2]} G{Gathering[3]} I{Gathering[4]}{(NoSource!=0?" nosource "+NoSource:"")})");
            sb.Append($"; army {ArmyValue}, rams wanted {RamsWanted}; threat {ThreatValue}");
            // A negative Enemy means no enemy is chosen, and the estimate line is skipped.
            if (Enemy >= 0 && EnemyArmyEstimate != null)
                sb.Append($"; enemy army est {EnemyArmyEstimate[Enemy]}, seen killed {(EnemyKilled!=null?EnemyKilled[Enemy]:0)}, own lost {ArmyLost}");
            if (!string.IsNullOrEmpty(WaitingFor)) sb.Append($"; saving for {WaitingFor}");
            foreach (SquadDebug s in Squads)
                sb.Append($"; squad #{s.Id} {s.Mission} {s.State} x{s.Units} at {s.Centre}" + (s.Target >= 0 ? $" -> {s.Target} {s.TargetPoint}" : ""));
            return sb.ToString();
        }
    }

    /// <summary>What sits in one scoreboard seat.</summary>
    public sealed class SeatSettings
    {
        public AIProfile Profile; public AIMode Mode;
        /// <summary>
        /// This overload always uses the Balanced personality.
        /// </summary>
        public static SeatSettings Ai(AIDifficulty d, AIMode mode = AIMode.Full)
            => new SeatSettings { Profile = AIProfile.For(d, AIPersonality.Balanced), Mode = mode };
        public static SeatSettings Ai(AIDifficulty d, AIPersonality personality, AIMode mode = AIMode.Full)
            => new SeatSettings { Profile = AIProfile.For(d, personality), Mode = mode };
        /// <summary>
        /// Profile stays null here, so AIMatch creates no AIPlayer for the seat and falls back to
        /// Script for its orders.
        /// </summary>
        public static SeatSettings Empty() => new SeatSettings();
    }

    /// <summary>
    /// Runs a whole match: builds the simulation, builds one AI per seat, and drives the turn
    /// loop. A command that is malformed or sent for another seat is counted, not passed on.
    /// </summary>
    public sealed class AIMatch
    {
        public readonly GameSimulation Sim;
        public readonly Replay Recording;
        public readonly AIPlayer[] Ai;
        /// <summary>
        /// Called only for seats with no AIPlayer; returning null means the seat sends nothing this
        /// turn.
        /// </summary>
        public Func<GameSimulation, int, List<Command>> Script;   // optional scripted seat e.g. a human

        public readonly int[] CommandsBySeat;
        public int Malformed { get; private set; }
        public int CommandCount { get; private set; }
        /// <summary>The commands the last turn ran with, all seats.</summary>
        public readonly List<Command> LastCommands = new List<Command>();

        public AIMatch(MatchSettings settings, IReadOnlyList<SeatSettings> seats, GameData data = null)
            : this(new GameSimulation(settings, data ?? GameData.Default), seats) { }

        public AIMatch(GameSimulation sim, IReadOnlyList<SeatSettings> seats)
        {
            Sim = sim;
            // The seat list must match the simulation's player count exactly; a mismatch throws
            // before anything else is built.
            if (seats.Count != sim.Players) throw new ArgumentException("One seat per player");
            // Only a simulation at turn 0 gets a recording; a match resumed mid-way has none, and
            // FinishRecording will throw.
            Recording = sim.Turn == 0 ? Replay.For(sim) : null;
            Ai = new AIPlayer[sim.Players];
            CommandsBySeat = new int[sim.Players];
            for (int i = 0; i < sim.Players; i++)
            {
                SeatSettings s = seats[i];
                // A null seat and a seat with a null profile both leave Ai[i] null.
                if (s?.Profile != null)
                    Ai[i] = new AIPlayer(new PlayerView(sim, i), s.Profile, sim.Settings.Map.Seed, s.Mode);
            }
        }

        public bool IsOver => Sim.Outcome.IsOver;

        /// <summary>Ask every seat what it wants to do *now*, without touching the simulation.</summary>
        public TurnBundle Think()
        {
            var bundle = new TurnBundle(Sim.Turn);
            for (int seat = 0; seat < Sim.Players; seat++)
            {
                IReadOnlyList<Command> orders = Ai[seat] != null ? Ai[seat].Think()
                                              : Script?.Invoke(Sim, seat);
                if (orders == null) continue;
                foreach (Command c in orders)
                {
                    // Normalise runs before the checks, so the seat and codec tests see the
                    // normalised command.
                    c.Normalise();
                    // Rejected commands raise Malformed but are not counted in CommandsBySeat,
                    // which counts only accepted ones.
                    if (c.Player != seat || !CommandCodec.IsWellFormed(c)) { Malformed++; continue; }
                    bundle.Commands.Add(c);
                    CommandsBySeat[seat]++;
                }
            }
            // Ordering happens once all seats have added their commands, so it covers the whole
            // turn.
            bundle.Order();
            return bundle;
        }

        /// <summary>Run a bundle on the simulation and record it.</summary>
        public void Advance(TurnBundle bundle)
        {
            // The list is replaced each turn, so it only ever holds the most recent bundle.
            LastCommands.Clear();
            LastCommands.AddRange(bundle.Commands);
            CommandCount += bundle.Commands.Count;
            Sim.RunTurn(bundle);
            // The bundle is recorded after it has run; with no recording, this step does nothing.
            Recording?.Record(bundle);
        }

        public void RunTurn() => Advance(Think());

        /// <summary>Run until someone has won, or the turn cap is reached. Returns the winner.</summary>
        public int Run(int maxTurns)
        {
            // IsOver is checked before each turn, so a finished match runs no turns. Winner is
            // returned even when the cap stops the loop first.
            for (int t = 0; t < maxTurns && !IsOver; t++) RunTurn();
            return Sim.Outcome.Winner;
        }

        public Replay FinishRecording()
        {
            if (Recording == null) throw new InvalidOperationException("This match started mid-way and has no recording");
            // The hash is taken from the state at the time of the call, and a later call
            // overwrites it.
            Recording.FinalHash = Sim.ComputeHash();
            return Recording;
        }

        /// <summary>
        /// Integer division truncates: with 20 ticks per second, tick 45 gives 2 seconds.
        /// </summary>
        public int Seconds => Sim.Tick / Sim.Settings.TicksPerSecond;
        /// <summary>
        /// Multiplying before dividing keeps precision: 10 seconds at 20 ticks per second and 4
        /// ticks per turn gives 200 / 4 = 50 turns.
        /// </summary>
        public int TurnsFor(int seconds) => seconds * Sim.Settings.TicksPerSecond / Sim.Settings.TicksPerTurn;
    }
}
