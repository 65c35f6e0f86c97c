using System;
using WarOfTimes.Math;

namespace WarOfTimes.Sim.Combat
{
    /// <summary>
    /// One player's share of the match, for the report screen.
    /// </summary>
    public sealed class PlayerResult
    {
        public int Player;
        public bool Defeated;
        public int DefeatedTurn;
        public int DefeatedBy;
        public int UnitsKilled;
        public int UnitsLost;
        public int BuildingsDestroyed;
        public int BuildingsLost;
        public int BuildingsCaptured;
        public int ResourcesGathered;
    }

    /// <summary>The whole match, in one value, for the screen that comes after it.</summary>
    public sealed class MatchResult
    {
        /// <summary>-1 for a draw.</summary>
        public int Winner;
        public int EndTurn;
        public PlayerResult[] Players;
    }

    /// <summary>
    /// Who is still in it, who won, and when.
    ///
    /// A player whose capital is held by someone else is defeated once the grace period runs
    /// out; a player with nothing left of their own, anywhere, is defeated at once.
    /// </summary>
    public sealed class MatchOutcome
    {
        private readonly GameSimulation _sim;
        private readonly bool[] _hasAnything;

        public bool IsOver => EndTurn >= 0;

        /// <summary>-1 while the match is running; after that, whoever is left standing, or -1 for no one.</summary>
        public int Winner { get; private set; } = -1;

        /// <summary>The tick on which the match ended, -1 while it has not.</summary>
        public int EndTurn { get; private set; } = -1;

        internal MatchOutcome(GameSimulation sim)
        {
            _sim = sim;
            _hasAnything = new bool[sim.Players];
        }

        public bool IsDefeated(int player) => _sim.Player(player).Defeated;

        /// <summary>Everything the report screen shows, gathered now rather than assembled from the parts on the way in.</summary>
        public MatchResult Result()
        {
            // Called mid-match, this reports Winner and EndTurn as -1.
            var r = new MatchResult { Winner = Winner, EndTurn = EndTurn, Players = new PlayerResult[_sim.Players] };
            for (int i = 0; i < _sim.Players; i++)
            {
                var p = _sim.Player(i);
                r.Players[i] = new PlayerResult
                {
                    Player = i,
                    Defeated = p.Defeated, DefeatedTurn = p.DefeatedTurn, DefeatedBy = p.DefeatedBy,
                    UnitsKilled = p.UnitsKilled, UnitsLost = p.UnitsLost,
                    BuildingsDestroyed = p.BuildingsDestroyed, BuildingsLost = p.BuildingsLost,
                    BuildingsCaptured = p.BuildingsCaptured, ResourcesGathered = p.GatheredTotal,
                };
            }
            return r;
        }

        /// <summary>Seconds until the player is defeated for losing the capital; zero while no countdown is running.</summary>
        public Fix64 GraceSecondsLeft(int player)
        {
            int ticksLeft = _sim.Player(player).GraceTicksLeft;
            // For example, 150 ticks at 30 ticks/s is 5 seconds.
            return ticksLeft >= 0 ? Fix64.Ratio(ticksLeft, _sim.Settings.TicksPerSecond) : Fix64.Zero;
        }

        internal void Step()
        {
            int players = _sim.Players;
            CountHoldings();

            for (int i = 0; i < players; i++)
            {
                var p = _sim.Player(i);
                if (p.Defeated) continue;

                // The capital in someone else's hand starts a countdown; when it runs out the
                // player is defeated by whoever holds it.
                var capital = _sim.CapitalOf(i);
                // A destroyed capital falls through to the reset below, so only a capital that is
                // standing and held by someone else runs the countdown.
                if (capital != null && capital.Alive && capital.Owner != i)
                {
                    // A value of -1 means no countdown. The first tick loads the full grace
                    // without counting down, for example 60 s at 20 ticks/s gives 1200 ticks. With
                    // a grace of zero, defeat comes on that same tick.
                    if (p.GraceTicksLeft < 0)                           // first tick underneath
                        p.GraceTicksLeft = _sim.Settings.CapitalGraceSeconds * _sim.Settings.TicksPerSecond;
                    else if (p.GraceTicksLeft > 0)
                        p.GraceTicksLeft--;
                    // The continue skips the holdings check below, so the defeat is credited to
                    // the capital's holder rather than to -1.
                    if (p.GraceTicksLeft == 0) { _sim.Defeat((byte)i, capital.Owner); continue; }
                }
                else
                {
                    // Taking the capital back restores the full grace for any later loss.
                    p.GraceTicksLeft = -1;
                }

                if (!_hasAnything[i]) _sim.Defeat((byte)i, -1);
            }

            // Once the match is over, Winner and EndTurn no longer change. A match of one player
            // never ends by this count.
            if (IsOver || players < 2) return;

            int sole = -1, standing = 0;
            for (int i = 0; i < players; i++)
                if (!_sim.Player(i).Defeated) { sole = i; standing++; }

            // If everyone is defeated on the same tick, the match still ends.
            if (standing == 1) { Winner = sole; EndTurn = _sim.Turn; }
            else if (standing == 0) EndTurn = _sim.Turn;
            // standing == 0 is a draw: Winner stays -1.
        }

        private void CountHoldings()
        {
            // Flags from the previous tick must not carry over.
            Array.Clear(_hasAnything, 0, _hasAnything.Length);

            // Every living unit and every standing building counts.
            var units = _sim.Units;
            for (int u = 0; u < units.Count; u++)
                if (units.Alive[u]) _hasAnything[units.Owner[u]] = true;

            var bld = _sim.Buildings;
            for (int b = 0; b < bld.Count; b++)
                if (bld[b].Alive) _hasAnything[bld[b].Owner] = true;
        }

        public ulong ComputeHash()
        {
            // Only the result goes into the hash; each player's defeat state lives with that
            // player.
            StateHasher h = default;
            h.Add(Winner);
            h.Add(EndTurn);
            return h.Value;
        }

        internal void Save(SnapshotWriter s)
        {
            s.Int("Winner", Winner);
            s.Int("EndTurn", EndTurn);
        }

        internal void Load(SnapshotReader r)
        {
            // These ranges match what Step can produce, and the fields are read in the order Save
            // writes them.
            Winner = r.Int(-1, _sim.Players - 1);
            EndTurn = r.Int(-1, int.MaxValue);
        }
    }
}
