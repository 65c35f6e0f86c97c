/*
 * Decodes one named snapshot section from a byte array through a wrapped ByteReader, giving back
 * integers, fixed-point numbers, vectors, hashes, blobs and filled arrays or lists. Each array or
 * list reader except Blob first reads an element count and, when a count is given, rejects any
 * other. Booleans arrive as alternating run lengths, bytes as value-and-run pairs, and integer
 * sets as gap-and-length runs. Every error names the section, and ExpectEnd rejects bytes left
 * over after the last read.
 */
using System;
using System.Collections.Generic;
using WarOfTimes.Math;
using WarOfTimes.Sim.Commands;

namespace WarOfTimes.Sim
{
    /// <summary>
    /// Reads one section of a snapshot in the layout <see cref="SnapshotWriter"/> writes. Counts, ranges and runs
    /// that do not fit fail with a <see cref="FormatException"/>.
    /// </summary>
    public sealed class SnapshotReader
    {
        public long Int() => _r.VarInt();
        public int Int(int min, int max)
        {
            long v = _r.VarInt();
            // The range check comes before the cast, so the cast cannot truncate; Bool relies on
            // it to reject anything but 0 or 1.
            if (v < min || v > max) throw new FormatException($"Snapshot section '{_section}': value {v} out of range {min}..{max}");
            return (int)v;
        }

        public bool Bool() => Int(0, 1) == 1;
        public Fix64 Fix() => _r.Fix();
        public FixVec2 Vec() => _r.Vec();
        public ulong Hash() => _r.UInt64();

        private int Count(int expected)
        {
            ulong count = _r.VarUInt();
            // An expected count of -1 accepts any count; IntList and IntSet use that.
            if (expected >= 0 && (long)count != expected) throw new FormatException($"Snapshot section '{_section}': {count} elements, expected {expected}");
            // This keeps the cast to int from wrapping to a negative count.
            if (count > int.MaxValue) throw new FormatException($"Snapshot section '{_section}': bad element count");
            return (int)count;
        }

        /// <summary>One integer per element, handed to <paramref name="set"/> with its index.</summary>
        public void Column(int count, Action<int, long> set)
        {
            Count(count);
            for (int k = 0; k < count; k += 1) set(k, _r.VarInt());
        }

        public List<int> IntList()
        {
            int count = Count(-1);
            // Capacity is capped so a huge claimed count does not preallocate memory; the list
            // still grows to the full count.
            List<int> list = new List<int>(System.Math.Min(count, 65536));
            for (int k = 0; k < count; k += 1) list.Add((int)_r.VarInt());
            return list;
        }
        public void Ints(int[] a, int count) => Column(count, (i, v) => a[i] = (int)v);
        public void Fixes(Fix64[] a, int count)
        {
            Count(count);
            for (int k = 0; k < count; k += 1) a[k] = _r.Fix();
        }
        public void Vecs(FixVec2[] a, int count)
        {
            Count(count);
            for (int k = 0; k < count; k += 1) a[k] = _r.Vec();
        }

        public void Bools(bool[] a, int count)
        {
            Count(count);
            // Runs alternate starting with false, so a leading zero run lets the array begin with
            // true; count 5 with runs 0,3,2 gives true,true,true,false,false.
            bool value = false;
            int k = 0;
            while (k < count)
            {
                ulong run = _r.VarUInt();
                if (run > (ulong)(count - k)) throw new FormatException($"Snapshot section '{_section}': run past the end");
                for (ulong i = 0; i < run; i += 1) a[k++] = value;
                value = !value;
            }
        }

        public void Bytes(byte[] a, int count)
        {
            Count(count);
            int k = 0;
            while (k < count)
            {
                byte value = _r.Byte();
                ulong run = _r.VarUInt();
                // A run must be non-empty and stay inside the array; count 4 with pairs
                // (7,3),(9,1) gives 7,7,7,9.
                if (run == 0 || run > (ulong)(count - k)) throw new FormatException($"Snapshot section '{_section}': bad run");
                for (ulong i = 0; i < run; i += 1) a[k++] = value;
            }
        }

        public List<int> IntSet(int limit)
        {
            int count = Count(-1);
            List<int> items = new List<int>(System.Math.Min(count, 65536));
            long previousEnd = 0;
            while (items.Count < count)
            {
                // Each start is a gap after the previous run's end, so values ascend without
                // overlap; pairs (2,3),(1,2) give 2,3,4 then 6,7, and limit must be at least 8.
                long start = previousEnd + (long)_r.VarUInt();
                ulong length = _r.VarUInt();
                if (length == 0 || length > (ulong)(count - items.Count) || start + (long)length > limit)
                    throw new FormatException($"Snapshot section '{_section}': bad set run");
                for (ulong k = 0; k < length; k += 1) items.Add((int)(start + (long)k));
                previousEnd = start + (long)length;
            }
            return items;
        }

        public byte[] Blob() => _r.Bytes();

        // -----

        private readonly ByteReader _r;
        private readonly string _section;

        internal SnapshotReader(string section, byte[] data)
        {
            _section = section;
            _r = new ByteReader(data);
        }

        internal void ExpectEnd()
        {
            // Unread bytes mean the section holds more than its reader consumed.
            if (!_r.AtEnd) throw new FormatException($"Snapshot section '{_section}' has data left over");
        }
    }
}
