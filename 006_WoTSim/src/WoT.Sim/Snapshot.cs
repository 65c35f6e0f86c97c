using System;
using System.Collections.Generic;
using WarOfTimes.Math;
using WarOfTimes.Sim.Commands;

namespace WarOfTimes.Sim
{
    /// <summary>
    /// <para>
    /// A full save of a match.
    /// </para>
    /// <para>
    /// <b>Format.</b> A magic and a format version, the game data's hash, the
    /// <see cref="MatchSettings"/>, then a list of named sections, each its own
    /// block of bytes. Nothing may follow the last section.
    /// </para>
    /// </summary>
    public static class Snapshot
    {
        private const uint Magic = 0x53544F57u; // "WOTS"

        /// <summary>Read the envelope of a snapshot without building a simulation.</summary>
        public static Header ReadHeader(byte[] snapshot)
        {
            ByteReader r = new ByteReader(snapshot);
            // One 64-bit read holds both values: the magic in the low 32 bits and the format
            // version in the high 32.
            ulong magic = r.UInt64();
            if ((uint)magic != Magic)
            {
                throw new FormatException("Not a War of Times snapshot");
            }
            int version = (int)(magic >> 32);
            if (version != GameSimulation.SnapshotFormatVersion)
            {
                throw new FormatException($"Snapshot format {version} is not supported (this build reads {GameSimulation.SnapshotFormatVersion})");
            }
            Header header = new Header
            {
                FormatVersion = version,
                DataHash = r.UInt64(),
                Settings = MatchSettings.Read(r),
            };
            ulong count = r.VarUInt();
            // The section count is capped before the loop, so a corrupt count cannot make it run
            // for long.
            if (count > 256)
            {
                throw new FormatException("Too many snapshot sections");
            }
            for (ulong i = 0; i < count; i++)
            {
                header.Sections.Add(new KeyValuePair<string, byte[]>(r.String(), r.Bytes()));
            }
            if (!r.AtEnd)
            {
                throw new FormatException("Snapshot has data after its last section");
            }
            return header;
        }

        /// <summary>A hash per section, so two snapshots can be compared section by section.</summary>
        public static List<KeyValuePair<string, ulong>> SectionHashes(byte[] snapshot)
        {
            List<KeyValuePair<string, ulong>> hashes = new List<KeyValuePair<string, ulong>>();
            foreach (KeyValuePair<string, byte[]> section in ReadHeader(snapshot).Sections)
            {
                hashes.Add(new KeyValuePair<string, ulong>(section.Key, HashBytes(section.Value)));
            }
            return hashes;
        }

        /// <summary>Hash a block of bytes: its length, then its contents as little-endian 64-bit words.</summary>
        public static ulong HashBytes(byte[] data)
        {
            StateHasher h = default(StateHasher);
            h.Add(data.Length);
            int i = 0;
            // Bytes are assembled by hand as little-endian, so the hash does not depend on the
            // machine's byte order.
            for (; i + 8 <= data.Length; i += 8)
            {
                ulong word = 0;
                for (int j = 0; j < 8; j++)
                {
                    word |= (ulong)data[i + j] << (8 * j);
                }
                h.Add(word);
            }
            // The final partial word is zero-padded and always added, even when empty. For 10
            // bytes, one full word is hashed, then a tail holding 2 bytes. Because the length was
            // hashed first, trailing zero bytes still change the hash.
            ulong tail = 0;
            for (int j = 0; i + j < data.Length; j++)
            {
                tail |= (ulong)data[i + j] << (8 * j);
            }
            h.Add(tail);
            return h.Value;
        }

        public sealed class Header
        {
            public int FormatVersion;
            public ulong DataHash;
            public MatchSettings Settings;
            public List<KeyValuePair<string, byte[]>> Sections
                = new List<KeyValuePair<string, byte[]>>();
        }
    }
}
