using System;
using System.Collections.Generic;
using WarOfTimes.Data;
using WarOfTimes.Sim.Commands;

namespace WarOfTimes.Sim
{
    /// <summary>
    /// A match recorded as what it was: its settings, the hash of the map generated from `Map`,
    /// and every turn that carried a command. Playing it back means rebuilding that map and
    /// running it again, which is the whole point of a lockstep design: the moves are a few
    /// bytes and the game recomputes them. A hash mismatch means the world differs.
    /// </summary>
    public sealed class Replay
    {
        /// <summary>
        /// Tag layout: version in the high 32 bits, magic in the low 32. Decode checks the magic
        /// first, so a file of another kind fails as "not a replay" before any version message.
        /// </summary>
        const uint Magic = 0x52544F57; // "WOTR"
        public const int FormatVersion = 9;
        public const int OldestFormatVersion = 9;

        public MatchSettings Settings;
        public ulong MapHash;
        /// <summary>0 when unknown: such a replay is played with whatever data the build is carrying.</summary>
        public ulong DataHash;
        /// <summary>Turns recorded. A turn with no commands is not stored, but playback
        /// must still advance through it.</summary>
        public int TurnCount;
        public ulong FinalHash;

        // Only the turns that carried commands are stored.
        readonly SortedList<int, TurnBundle> _turns = new SortedList<int, TurnBundle>();

        public Replay(MatchSettings settings, ulong mapHash, ulong dataHash = 0)
        {
            Settings = settings;
            MapHash = mapHash;
            DataHash = dataHash;
        }

        /// <summary>Starts a recording from a fresh match, which also provides its map and data hashes.</summary>
        public static Replay For(GameSimulation sim) => new Replay(sim.Settings, sim.Map.ComputeHash(), sim.Data.Hash);

        public int CommandCount
        {
            get { int n = 0; foreach (var t in _turns.Values) n += t.Commands.Count; return n; }
        }

        public void Record(TurnBundle bundle)
        {
            // Turns must be recorded in order with none skipped, because TurnCount is what
            // playback loops to. A bundle for turn 5 while 4 is expected throws.
            if (bundle.Turn != TurnCount)
                throw new InvalidOperationException($"Replay expected turn {TurnCount}, got {bundle.Turn}");
            if (bundle.Commands.Count > 0)
                _turns[bundle.Turn] = bundle; // an empty bundle means the same as an absent one, so save the space
            TurnCount++;
        }

        /// <summary>
        /// A turn that was never stored gets a fresh empty bundle numbered for that turn, so
        /// RunTurn still sees the right turn.
        /// </summary>
        public TurnBundle BundleFor(int turn) => _turns.TryGetValue(turn, out var b) ? b : new TurnBundle(turn);

        public byte[] Encode()
        {
            var w = new ByteWriter(1024);
            w.UInt64(((ulong)FormatVersion << 32) | Magic);
            Settings.Write(w);
            w.UInt64(MapHash);
            w.UInt64(DataHash);
            w.VarInt(TurnCount);
            w.UInt64(FinalHash);
            w.VarUInt((ulong)_turns.Count);
            // SortedList enumerates by ascending key, so bundles are written in turn order. The
            // count written first is the number of stored turns, not TurnCount.
            foreach (var kv in _turns) CommandCodec.WriteBundle(w, kv.Value);
            return w.ToArray();
        }

        public static Replay Decode(byte[] data)
        {
            var r = new ByteReader(data);
            ulong tag = r.UInt64();
            if ((uint)tag != Magic) throw new FormatException("Not a War of Times replay");
            ulong version = tag >> 32;
            if (version < OldestFormatVersion || version > FormatVersion)
                throw new FormatException($"Replay format {version} is not supported (this build reads {OldestFormatVersion} to {FormatVersion})");

            // C# evaluates these arguments left to right, so the reads come in the order Encode
            // wrote them: settings, map hash, data hash, then TurnCount in the initializer.
            var rep = new Replay(MatchSettings.Read(r), r.UInt64(), r.UInt64())
            {
                TurnCount = r.Int32Checked(0, int.MaxValue),
            };
            rep.FinalHash = r.UInt64();
            ulong n = r.VarUInt();
            for (ulong i = 0; i < n; i++)
            {
                var bundle = CommandCodec.ReadBundle(r);
                // A bundle past the recorded length is rejected. A repeated turn replaces the
                // earlier one through the indexer.
                if (bundle.Turn >= rep.TurnCount) throw new FormatException("Replay turn beyond its length");
                rep._turns[bundle.Turn] = bundle;
            }
            return rep;
        }

        /// <summary>Plays the match back from scratch and returns the final state.</summary>
        public GameSimulation PlayToEnd(GameData data = null)
        {
            data ??= GameData.Default;
            // A DataHash of 0 skips this check entirely.
            if (DataHash != 0 && data.Hash != DataHash)
                throw new InvalidOperationException(
                    $"Replay was recorded with different game data ({DataHash:X16}, this build has {data.Hash:X16})");
            var sim = new GameSimulation(Settings, data);
            if (sim.Map.ComputeHash() != MapHash)
                throw new InvalidOperationException("Replay map differs from this build's map generator");
            // Every turn is run, including the empty ones that were never stored.
            for (int t = 0; t < TurnCount; t++)
                sim.RunTurn(BundleFor(t));
            // A FinalHash of 0 means none was recorded, so there is nothing to compare.
            if (FinalHash != 0 && sim.ComputeHash() != FinalHash)
                throw new InvalidOperationException(
                    $"Replay diverged: final hash {sim.ComputeHash():X16}, recorded {FinalHash:X16}");
            return sim;
        }
    }
}
