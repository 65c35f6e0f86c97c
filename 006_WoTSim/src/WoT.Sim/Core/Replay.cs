using System;
using System.Collections.Generic;
using WarOfTimes.Data;
using WarOfTimes.Sim.Commands;

namespace WarOfTimes.Sim
{
    /// <summary>
    /// <para>
    /// The replay: a match's seed, its configuration and the command stream that
    /// was played into it, with nothing else needed to reproduce it.
    /// </para>
    /// <para>
    /// <b>Format.</b> A magic and the format version, the full
    /// <see cref="MatchSettings"/>, the generated map's hash and the game data's
    /// hash (so a run is refused against different data rather than trusted), the
    /// turn count, a final hash of the simulation, then every turn that had any
    /// commands.
    /// </para>
    /// <para>
    /// Playing back means decoding, generating the same map, applying the same
    /// bundles and checking the hash at the end.
    /// </para>
    /// </summary>
    public sealed class Replay
    {
        public const int FormatVersion = 9;

        /// <summary>
        /// The oldest format this build still plays back.
        /// </summary>
        public const int OldestFormatVersion = 9;

        private const uint Magic = ('W' | ('O' << 8) | ('T' << 16) | ('R' << 24)); // "WOTR"

        public MatchSettings Settings;
        public ulong MapHash;
        /// <summary>
        /// Hash of the game data (see <see cref="GameData.Hash"/>) the match
        /// was recorded against; 0 when none was stored.
        /// <see cref="PlayToEnd"/> refuses a mismatch.
        /// </summary>
        public ulong DataHash;
        public int TurnCount;        // turns 0 .. TurnCount-1
        public ulong FinalHash;      // GameSimulation hash when the match was recorded

        // Turns that actually had commands, in order. An empty turn is not stored
        // — see BundleFor.
        private readonly SortedList<int, TurnBundle> _turns = new SortedList<int, TurnBundle>();

        public Replay(MatchSettings settings, ulong mapHash, ulong dataHash = 0)
        {
            Settings = settings;
            MapHash = mapHash;
            DataHash = dataHash;
        }

        /// <summary>
        /// Start recording for a simulation, taking its settings, map hash and
        /// game data hash.
        /// </summary>
        public static Replay For(GameSimulation sim) => new Replay(sim.Settings, sim.Map.ComputeHash(), sim.Data.Hash);

        public int CommandCount
        {
            get
            {
                int n = 0;
                foreach (TurnBundle bundle in _turns.Values)
                {
                    n += bundle.Commands.Count;
                }
                return n;
            }
        }

        // --- recording ------------------------------------------------------

        /// <summary>Record a turn's bundle. Turns must be recorded in order, from 0.</summary>
        public void Record(TurnBundle bundle)
        {
            if (bundle.Turn != TurnCount)
            {
                throw new InvalidOperationException($"Replay expected turn {TurnCount}, got {bundle.Turn}");
            }
            if (bundle.Commands.Count > 0)
            {
                // An empty bundle is not stored: BundleFor hands back an empty
                // one for that turn.
                _turns[bundle.Turn] = bundle;
            }
            TurnCount++;
        }

        // --- encode / decode ------------------------------------------------

        public byte[] Encode()
        {
            ByteWriter w = new ByteWriter(1024);
            w.UInt64(Magic | ((ulong)FormatVersion << 32));
            Settings.Write(w);
            w.UInt64(MapHash);
            w.UInt64(DataHash);
            w.VarInt(TurnCount);
            w.UInt64(FinalHash);
            w.VarUInt((uint)_turns.Count);
            foreach (TurnBundle bundle in _turns.Values)
            {
                CommandCodec.WriteBundle(w, bundle);
            }
            return w.ToArray();
        }

        public static Replay Decode(byte[] data)
        {
            ByteReader r = new ByteReader(data);
            ulong magic = r.UInt64();
            if ((uint)magic != Magic)
            {
                throw new System.FormatException("Not a War of Times replay");
            }
            ulong version = magic >> 32;
            if (version < OldestFormatVersion || version > FormatVersion)
            {
                throw new System.FormatException(
                    $"Replay format {version} is not supported (this build reads {OldestFormatVersion} to {FormatVersion})");
            }

            MatchSettings settings = MatchSettings.Read(r);
            ulong mapHash = r.UInt64();
            ulong dataHash = r.UInt64();
            Replay replay = new Replay(settings, mapHash, dataHash) { TurnCount = r.Int32Checked(0, int.MaxValue) };
            replay.FinalHash = r.UInt64();
            ulong count = r.VarUInt();
            for (ulong i = 0; i < count; i++)
            {
                TurnBundle bundle = CommandCodec.ReadBundle(r);
                if (bundle.Turn >= replay.TurnCount)
                {
                    throw new System.FormatException("Replay turn beyond its length");
                }
                replay._turns[bundle.Turn] = bundle;
            }
            return replay;
        }

        // --- playback -------------------------------------------------------

        /// <summary>
        /// Replay the whole match into a fresh simulation. Throws
        /// <see cref="InvalidOperationException"/> if the result does not match
        /// the recorded final hash — i.e. the run has diverged from what was
        /// played (usually a simulation or game-data change since the replay
        /// was recorded).
        /// </summary>
        public GameSimulation PlayToEnd(GameData data = null)
        {
            data = data ?? GameData.Default;
            if (DataHash != 0 && data.Hash != DataHash)
            {
                // Inconclusive rather than diverged: the game data has changed
                // since the match was played.
                throw new InvalidOperationException(
                    $"Replay was recorded with different game data ({DataHash:X16}, this build has {data.Hash:X16})");
            }
            GameSimulation sim = new GameSimulation(Settings, data);
            if (sim.Map.ComputeHash() != MapHash)
            {
                // Same inconclusive case as the data hash: the map generator
                // changed since the match was played.
                throw new InvalidOperationException("Replay map differs from this build's map generator");
            }
            for (int t = 0; t < TurnCount; t++)
            {
                sim.RunTurn(BundleFor(t));
            }
            if (FinalHash != 0 && sim.ComputeHash() != FinalHash)
            {
                throw new InvalidOperationException($"Replay diverged: final hash {sim.ComputeHash():X16}, recorded {FinalHash:X16}");
            }
            return sim;
        }

        /// <summary>The bundle recorded for a turn, or an empty one if it had no commands.</summary>
        public TurnBundle BundleFor(int turn) =>
            _turns.TryGetValue(turn, out TurnBundle b) ? b : new TurnBundle(turn);
    }
}
