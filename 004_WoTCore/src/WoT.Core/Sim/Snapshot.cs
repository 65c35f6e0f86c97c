using System;
using System.Collections.Generic;
using WarOfTimes.Sim.Commands;

namespace WarOfTimes.Sim
{
    /// <summary>
    /// A saved game's header: its format version, the data it was written against, the match
    /// settings, and named sections of bytes, which a loader takes by name rather than by their
    /// position in the file.
    /// </summary>
    public static class Snapshot
    {
        const uint Magic = 0x53544F57; // "WOTS"

        public sealed class Header
        {
            public int FormatVersion;
            public ulong DataHash;
            public MatchSettings Settings;
            /// <summary>Each section's name and bytes, in the order they were written.</summary>
            public List<KeyValuePair<string, byte[]>> Sections = new List<KeyValuePair<string, byte[]>>();
        }

        /// <returns>The format version, the data the save was written against, and the match to build.</returns>
        public static Header ReadHeader(byte[] snapshot)
        {
            var r = new ByteReader(snapshot);
            ulong tag = r.UInt64();
            if ((uint)tag != Magic) throw new FormatException("Not a War of Times snapshot");
            // Version sits in the high 32 bits. It must match exactly, unlike replays, which
            // accept a range.
            int v = (int)(tag >> 32);
            if (v != GameSimulation.SnapshotFormatVersion) throw new FormatException(
                $"Snapshot format {v} is not supported (this build reads {GameSimulation.SnapshotFormatVersion})");
            var h = new Header { FormatVersion = v, DataHash = r.UInt64(), Settings = MatchSettings.Read(r) };
            ulong s = r.VarUInt();
            // Bounds the count before any section is read, so a damaged count cannot drive a long
            // loop.
            if (s > 256) throw new FormatException("Too many snapshot sections");
            // Each section is a name followed by its bytes, read in that order.
            for (ulong i = 0; i < s; i++) h.Sections.Add(new KeyValuePair<string, byte[]>(r.String(), r.Bytes()));
            // Trailing bytes are rejected rather than ignored.
            if (!r.AtEnd) throw new FormatException("Snapshot has data after its last section");
            return h;
        }

        /// <summary>Each section's name and the hash of its bytes, in file order.</summary>
        public static List<KeyValuePair<string, ulong>> SectionHashes(byte[] snapshot)
        {
            var sections = new List<KeyValuePair<string, ulong>>();
            foreach (var s in ReadHeader(snapshot).Sections)
                sections.Add(new KeyValuePair<string, ulong>(s.Key, HashBytes(s.Value)));
            return sections;
        }

        /// <summary>Hashes raw bytes with StateHasher: the length first, then the bytes in
        /// little-endian 8 byte groups, then the tail.</summary>
        public static ulong HashBytes(byte[] data)
        {
            var h = new Math.StateHasher();
            // Length goes first because the zero-filled tail alone cannot tell {1} from {1, 0}.
            // Both give a tail of 1, but their lengths differ.
            h.Add(data.Length);
            int i = 0;
            for (; i + 8 <= data.Length; i += 8)
            {
                ulong g = 0;
                // Little-endian: the byte at i goes in the lowest 8 bits.
                for (int k = 0; k < 8; k++) g |= (ulong)data[i + k] << (8 * k);
                h.Add(g);
            }
            ulong tail = 0;
            // Up to 7 leftover bytes, with the unused high bytes zero. The tail is always added,
            // even when it is 0, as for empty input.
            for (int k = 0; i + k < data.Length; k++) tail |= (ulong)data[i + k] << (8 * k);
            h.Add(tail);
            return h.Value;
        }
    }
}
