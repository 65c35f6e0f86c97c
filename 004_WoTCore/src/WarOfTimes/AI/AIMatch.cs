using System;
using System.Collections.Generic;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim.Commands;

namespace WarOfTimes.AI
{
    /// <summary>
    /// What runs one seat: an A.I. profile and mode, or nothing.
    /// </summary>
    public sealed class SeatSettings
    {
        /// <summary>Null = a seat the A.I. never commands.</summary>
        public AIProfile Profile;
        public AIMode Mode;

        public static SeatSettings Ai(AIDifficulty d, AIMode mode = AIMode.Full)
        {
            return new SeatSettings { Profile = AIProfile.For(d, AIPersonality.Balanced), Mode = mode };
        }
        public static SeatSettings Ai(AIDifficulty d, AIPersonality personality, AIMode mode = AIMode.Full)
        {
            return new SeatSettings { Profile = AIProfile.For(d, personality), Mode = mode };
        }
        public static SeatSettings Empty() { return new SeatSettings(); }
    }

    /// <summary>
    /// Runs a whole match as a lockstep loop: the A.I. seats plan, their commands join
    /// each turn's bundle with the scripted seats', the simulation runs the turn, and the
    /// bundle is recorded.
    /// </summary>
    public sealed class AIMatch
    {
        public readonly WarOfTimes.Sim.GameSimulation Sim;
        public readonly WarOfTimes.Sim.Replay Recording;
        public readonly AIPlayer[] Ai;

        /// <summary>Scripted commands for non-A.I. seats.</summary>
        public Func<WarOfTimes.Sim.GameSimulation, int, List<Command>> Script;

        /// <summary>
        /// This counts dropped commands across all turns and seats.
        /// </summary>
        public int Malformed { get; private set; }
        public int CommandCount { get; private set; }
        /// <summary>
        /// These counts are added in Think. CommandCount is added in Advance, so a bundle that is
        /// thought but never advanced makes the two disagree.
        /// </summary>
        public readonly int[] CommandsBySeat;
        public readonly List<Command> LastCommands = new List<Command>();

        public AIMatch(WarOfTimes.Sim.MatchSettings settings, IReadOnlyList<SeatSettings> seats,
                       GameData data = null)
            : this(new WarOfTimes.Sim.GameSimulation(settings, data ?? GameData.Default), seats) { }

        public AIMatch(WarOfTimes.Sim.GameSimulation sim, IReadOnlyList<SeatSettings> seats)
        {
            Sim = sim;
            // Every player needs an entry, including seats nobody commands.
            if (seats.Count != sim.Players) throw new ArgumentException("One seat per player");

            // A match with a running clock can't be recorded from its start any more.
            Recording = sim.Turn == 0 ? WarOfTimes.Sim.Replay.For(sim) : null;
            Ai = new AIPlayer[sim.Players];
            CommandsBySeat = new int[sim.Players];
            for (int seat = 0; seat < sim.Players; seat++)
            {
                SeatSettings s = seats[seat];
                // A null seat or a null profile both leave Ai[seat] null, which hands the seat to
                // Script.
                if (s != null && s.Profile != null)
                    Ai[seat] = new AIPlayer(new PlayerView(sim, seat), s.Profile,
                                            sim.Settings.Map.Seed, s.Mode);
            }
        }

        public bool IsOver { get { return Sim.Outcome.IsOver; } }

        /// <summary>Gathers this turn's commands from every AI and script, in seat order,
        /// dropping malformed ones.</summary>
        public TurnBundle Think()
        {
            var bundle = new TurnBundle(Sim.Turn);
            for (int seat = 0; seat < Sim.Players; seat++)
            {
                // An A.I. seat is never offered to Script. A null list from either source adds
                // nothing for that seat this turn.
                List<Command> issued = Ai[seat] != null ? Ai[seat].Think() : Script?.Invoke(Sim, seat);
                if (issued == null) continue;
                foreach (Command c in issued)
                {
                    c.Normalise();
                    // Normalise runs before the check, so the check sees the normalised command. A
                    // command naming another player is counted as malformed and dropped, so no
                    // seat can command for someone else.
                    if (c.Player != seat || !CommandCodec.IsWellFormed(c)) { Malformed++; continue; }
                    bundle.Commands.Add(c);
                    CommandsBySeat[seat]++;
                }
            }
            bundle.Order();
            return bundle;
        }

        /// <summary>Advances the game with thinking already done, recording and counting
        /// the bundle.</summary>
        public void Advance(TurnBundle bundle)
        {
            // Only the most recently advanced bundle is kept.
            LastCommands.Clear();
            LastCommands.AddRange(bundle.Commands);
            CommandCount += bundle.Commands.Count;
            Sim.RunTurn(bundle);
            Recording?.Record(bundle);
        }

        /// <summary>Thinks, then advances the game by one turn from the same bundle.</summary>
        public void RunTurn() { Advance(Think()); }

        /// <summary>Runs turns until someone wins or maxTurns pass. Returns the outcome's winner.</summary>
        public int Run(int maxTurns)
        {
            // This stops early once the game is over. If the limit is reached first, it returns
            // whatever the outcome holds.
            for (int i = 0; i < maxTurns && !IsOver; i++) RunTurn();
            return Sim.Outcome.Winner;
        }

        public WarOfTimes.Sim.Replay FinishRecording()
        {
            if (Recording == null) throw new InvalidOperationException(
                "This match started mid-way and has no recording");
            // The hash is taken from the simulation as it stands when this is called.
            Recording.FinalHash = Sim.ComputeHash();
            return Recording;
        }

        /// <summary>
        /// Integer division rounds down: 45 ticks at 20 per second gives 2.
        /// </summary>
        public int Seconds { get { return Sim.Tick / Sim.Settings.TicksPerSecond; } }
        /// <summary>
        /// Multiplying before dividing keeps precision: 10 s × 20 ticks ÷ 4 ticks per turn gives 50
        /// turns, with any remainder dropped.
        /// </summary>
        public int TurnsFor(int seconds) { return seconds * Sim.Settings.TicksPerSecond / Sim.Settings.TicksPerTurn; }
    }
}
