/*
 * Encodes one snapshot section into a ByteWriter buffer, with one public method per value shape.
 * When the constructor gets a trace list, every public write also appends a SnapshotEntry whose
 * path joins the section, the current row prefix and the field name. Arrays are stored as a count
 * followed by elements: bool and byte arrays are run-length coded, and integer sets are gap-coded.
 * The trace always keeps the plain element values, so SnapshotDiff can compare them index by
 * index. Callers bracket a row's fields with Row and EndRow, then take the bytes with ToArray.
 */
using System;
using System.Collections.Generic;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim.Commands;

namespace WarOfTimes.Sim
{
    /// <summary>
    /// Writes one section of a snapshot. When given a trace list, it also records every value under a path
    /// of named components, so two snapshots can be lined up and compared item by item.
    /// </summary>
    public sealed class SnapshotWriter
    {
        /// <summary>
        /// Scalars are traced as one-element arrays with IsArray false, so scalars and arrays share
        /// the SnapshotEntry shape.
        /// </summary>
        public void Int(string field, long v) { _w.VarInt(v); if (_trace != null) Trace(field, SnapshotValueKind.Int, false, new[] { v }); }
        /// <summary>
        /// A bool is encoded and traced as the Int 0 or 1, so its kind in the trace is Int.
        /// </summary>
        public void Bool(string field, bool v) => Int(field, v ? 1 : 0);
        public void Fix(string field, Fix64 v) { _w.Fix(v); if (_trace != null) Trace(field, SnapshotValueKind.Fix, false, new[] { v.Raw }); }
        /// <summary>
        /// X goes before Z, which matches the stride of 2 that SnapshotEntry uses to read Vec
        /// values back.
        /// </summary>
        public void Vec(string field, FixVec2 v) { _w.Vec(v); if (_trace != null) Trace(field, SnapshotValueKind.Vec, false, new[] { v.X.Raw, v.Z.Raw }); }
        public void Hash(string field, ulong v) { _w.UInt64(v); if (_trace != null) Trace(field, SnapshotValueKind.Hash, false, new[] { (long)v }); }

        public void Column(string field, int count, Func<int, long> get)
        {
            // The count precedes the elements so a reader knows how many follow; the trace array
            // is only allocated when tracing.
            _w.VarUInt((ulong)count);
            long[] values = _trace != null ? new long[count] : null;
            for (int k = 0; k < count; k += 1)
            {
                long v = get(k);
                _w.VarInt(v);
                if (values != null) values[k] = v;
            }
            if (values != null) Trace(field, SnapshotValueKind.Int, true, values);
        }

        /// <summary>
        /// Only the first count elements are written, so count must not exceed the array length.
        /// </summary>
        public void Ints(string field, int[] a, int count) => Column(field, count, i => a[i]);
        public void Ints(string field, List<int> a) => Column(field, a.Count, i => a[i]);
        public void Fixes(string field, Fix64[] a, int count)
        {
            _w.VarUInt((ulong)count);
            for (int k = 0; k < count; k += 1) _w.Fix(a[k]);
            if (_trace != null)
            {
                long[] values = new long[count];
                for (int k = 0; k < count; k += 1) values[k] = a[k].Raw;
                Trace(field, SnapshotValueKind.Fix, true, values);
            }
        }
        public void Vecs(string field, FixVec2[] a, int count)
        {
            _w.VarUInt((ulong)count);
            for (int k = 0; k < count; k += 1) _w.Vec(a[k]);
            if (_trace != null)
            {
                long[] values = new long[2 * count];
                for (int k = 0; k < count; k += 1)
                {
                    values[2 * k] = a[k].X.Raw;
                    values[2 * k + 1] = a[k].Z.Raw;
                }
                Trace(field, SnapshotValueKind.Vec, true, values);
            }
        }

        public void Bools(string field, bool[] a, int count)
        {
            _w.VarUInt((ulong)count);
            // Runs alternate starting with false, so a leading true produces a zero-length first
            // run; [T,T,F] writes 3, then runs 0, 2, 1.
            bool value = false;
            int k = 0;
            while (k < count)
            {
                int run = 0;
                while (k < count && a[k] == value) { k += 1; run += 1; }
                _w.VarUInt((ulong)run);
                value = !value;
            }
            if (_trace != null)
            {
                long[] values = new long[count];
                for (int j = 0; j < count; j += 1) values[j] = a[j] ? 1 : 0;
                Trace(field, SnapshotValueKind.Int, true, values);
            }
        }

        public void Bytes(string field, byte[] a, int count)
        {
            _w.VarUInt((ulong)count);
            int k = 0;
            while (k < count)
            {
                // Each run is written as its byte value followed by its length; [5,5,7] writes 3,
                // then 5,2 and 7,1.
                byte value = a[k];
                int run = 0;
                while (k < count && a[k] == value) { k += 1; run += 1; }
                _w.Byte(value);
                _w.VarUInt((ulong)run);
            }
            if (_trace != null)
            {
                long[] values = new long[count];
                for (int j = 0; j < count; j += 1) values[j] = a[j];
                Trace(field, SnapshotValueKind.Int, true, values);
            }
        }

        public void IntSet(string field, List<int> items)
        {
            // Sorting works on a copy, so the order of the caller's list is left unchanged.
            List<int> sorted = new List<int>(items);
            sorted.Sort();
            _w.VarUInt((ulong)sorted.Count);
            int previousEnd = 0;
            int k = 0;
            while (k < sorted.Count)
            {
                int start = sorted[k];
                int length = 1;
                // After sorting, a start below previousEnd is either a repeat within the previous
                // run or, since previousEnd begins at 0, a negative first entry.
                if (start < previousEnd) throw new InvalidOperationException(field + ": duplicate or negative entry");
                while (k + length < sorted.Count && sorted[k + length] == start + length) length += 1;
                // Each run is stored as its gap from the previous run's end, then its length;
                // {3,4,5,9} writes 4, then 3,3 and 3,1.
                _w.VarUInt((ulong)(start - previousEnd));
                _w.VarUInt((ulong)length);
                previousEnd = start + length;
                k += length;
            }
            if (_trace != null)
            {
                long[] values = new long[sorted.Count];
                // The trace holds sorted values, so the same set built in a different order traces
                // equal.
                for (int j = 0; j < values.Length; j += 1) values[j] = sorted[j];
                Trace(field, SnapshotValueKind.Int, true, values);
            }
        }

        public void Blob(string field, byte[] data)
        {
            _w.Bytes(data);
            // A blob is traced only by its hash, as a single Hash scalar, so a diff shows
            // differing hashes and not contents.
            if (_trace != null) Trace(field, SnapshotValueKind.Hash, false, new[] { (long)Snapshot.HashBytes(data) });
        }

        // -----

        private readonly ByteWriter _w = new ByteWriter(1024);
        private readonly List<SnapshotEntry> _trace;
        private readonly string _section;
        private string _prefix;

        internal SnapshotWriter(string section, List<SnapshotEntry> trace)
        {
            _section = section;
            _trace = trace;
            _prefix = section + ".";
        }

        /// <summary>Whether this instance records a trace.</summary>
        internal bool Tracing => _trace != null;
        internal byte[] ToArray() => _w.ToArray();

        /// <summary>Puts the values that follow under <c>section.name#id.</c> until <see cref="EndRow"/>.</summary>
        internal void Row(string name, int id)
        {
            // Row changes only trace paths, never the bytes; the id keeps rows with the same name
            // apart.
            if (_trace != null) _prefix = _section + "." + name + "#" + id + ".";
        }

        internal void EndRow() { if (_trace != null) _prefix = _section + "."; }

        /// <summary>
        /// SnapshotDiff takes everything before the first dot of this path as the section name.
        /// </summary>
        private void Trace(string field, SnapshotValueKind kind, bool array, long[] values)
            => _trace.Add(new SnapshotEntry { Path = _prefix + field, Kind = kind, IsArray = array, Values = values });
    }
}
