using System;
using System.Collections.Generic;
using WarOfTimes.Math;
using WarOfTimes.Sim.Commands;

namespace WarOfTimes.Sim
{
    /// <summary>
    /// Trace support for the snapshot format.
    /// <para>
    /// These types exist so a test can answer - per field, not per section hash - what actually
    /// differs between two worlds.
    /// </para>
    /// </summary>
    public enum SnapshotValueKind
    {
        Int,    // varint
        Fix,
        Vec,
        Hash
    }

    /// <summary>
    /// One logical value (or one element of an array value) that would be written to, or read from,
    /// the wire.  The path is <c>section.name#id.field</c>.
    /// </summary>
    public sealed class SnapshotEntry
    {
        public string Path;
        public SnapshotValueKind Kind;
        public bool IsArray;
        public long[] Values;   // raw fixed-point values and bits; a Vec is two consecutive values

        public int Stride { get { return Kind == SnapshotValueKind.Vec ? 2 : 1; } }
        public int Count { get { return Values.Length / Stride; } }

        public bool SameElement(SnapshotEntry other, int k)
        {
            int s = Stride;
            for (int i = 0; i < s; i++) if (Values[k * s + i] != other.Values[k * s + i]) return false;
            return true;
        }

        public string Format(int k)
        {
            switch (Kind)
            {
                case SnapshotValueKind.Fix: return Fix64.FromRaw(Values[k]).ToString();
                case SnapshotValueKind.Vec: return string.Format("({0}, {1})", Fix64.FromRaw(Values[2 * k]), Fix64.FromRaw(Values[2 * k + 1]));
                case SnapshotValueKind.Hash: return ((ulong)Values[k]).ToString("X16");
                default: return Values[k].ToString();
            }
        }
    }

    /// <summary>
    /// Writes a snapshot section through a <see cref="ByteWriter" /> and also records what it writes.
    /// When tracing is on, it records one entry per logical value.
    /// </summary>
    public sealed class SnapshotWriter
    {
        private readonly List<SnapshotEntry> _trace;
        private readonly string _section;
        private readonly ByteWriter _w = new ByteWriter(1024);
        private string _prefix;

        internal SnapshotWriter(string section, List<SnapshotEntry> trace)
        {
            _section = section;
            _trace = trace;
            _prefix = section + ".";
        }

        internal bool Tracing { get { return _trace != null; } }
        internal byte[] ToArray() { return _w.ToArray(); }

        internal void Row(string name, int id)
        {
            if (_trace != null) _prefix = _section + "." + name + "#" + id + ".";
        }

        internal void EndRow()
        {
            if (_trace != null) _prefix = _section + ".";
        }

        private void Trace(string field, SnapshotValueKind kind, bool array, long[] values)
        {
            _trace.Add(new SnapshotEntry { Path = _prefix + field, Kind = kind, IsArray = array, Values = values });
        }

        public void Int(string field, long v)
        {
            _w.VarInt(v);
            if (_trace != null) Trace(field, SnapshotValueKind.Int, false, new long[] { v });
        }

        public void Bool(string field, bool v) { Int(field, v ? 1 : 0); }

        public void Fix(string field, Fix64 v)
        {
            _w.Fix(v);
            if (_trace != null) Trace(field, SnapshotValueKind.Fix, false, new long[] { v.Raw });
        }

        public void Vec(string field, FixVec2 v)
        {
            _w.Vec(v);
            if (_trace != null) Trace(field, SnapshotValueKind.Vec, false, new long[] { v.X.Raw, v.Z.Raw });
        }

        public void Hash(string field, ulong v)
        {
            _w.UInt64(v);
            if (_trace != null) Trace(field, SnapshotValueKind.Hash, false, new long[] { (long)v });
        }

        // ---- len-prefixed columns -------------------------------------------

        public void Column(string field, int count, Func<int, long> get)
        {
            _w.VarUInt((ulong)count);
            long[] values = _trace != null ? new long[count] : null;
            for (int i = 0; i < count; i++)
            {
                long v = get(i);
                _w.VarInt(v);
                if (values != null) values[i] = v;
            }
            if (values != null) Trace(field, SnapshotValueKind.Int, true, values);
        }

        public void Ints(string field, int[] a, int count) { Column(field, count, i => a[i]); }
        public void Ints(string field, List<int> a) { Column(field, a.Count, i => a[i]); }

        public void Fixes(string field, Fix64[] a, int count)
        {
            _w.VarUInt((ulong)count);
            for (int i = 0; i < count; i++) _w.Fix(a[i]);
            if (_trace != null)
            {
                long[] v = new long[count];
                for (int i = 0; i < count; i++) v[i] = a[i].Raw;
                Trace(field, SnapshotValueKind.Fix, true, v);
            }
        }

        public void Vecs(string field, FixVec2[] a, int count)
        {
            _w.VarUInt((ulong)count);
            for (int i = 0; i < count; i++) _w.Vec(a[i]);
            if (_trace != null)
            {
                long[] v = new long[2 * count];
                for (int i = 0; i < count; i++) { v[2 * i] = a[i].X.Raw; v[2 * i + 1] = a[i].Z.Raw; }
                Trace(field, SnapshotValueKind.Vec, true, v);
            }
        }

        // ---- runs - the encoding the format normally uses ----
        // A sparse bool/byte column is almost all one value, so it costs a couple of bytes however long
        // it is.  The reader rebuilds exactly the column; the trace is recorded per ELEMENT, so a
        // corrupted run shows up as the elements it claimed, not as a mangled run.

        public void Bools(string field, bool[] a, int count)
        {
            _w.VarUInt((ulong)count);
            bool current = false;
            int i = 0;
            while (i < count)
            {
                int n = 0;
                while (i < count && a[i] == current) { i++; n++; }
                _w.VarUInt((ulong)n);
                current = !current;
            }
            if (_trace != null)
            {
                long[] v = new long[count];
                for (int j = 0; j < count; j++) v[j] = a[j] ? 1 : 0;
                Trace(field, SnapshotValueKind.Int, true, v);
            }
        }

        public void Bytes(string field, byte[] a, int count)
        {
            _w.VarUInt((ulong)count);
            int i = 0;
            while (i < count)
            {
                byte value = a[i];
                int n = 0;
                while (i < count && a[i] == value) { i++; n++; }
                _w.Byte(value);
                _w.VarUInt((ulong)n);
            }
            if (_trace != null)
            {
                long[] v = new long[count];
                for (int j = 0; j < count; j++) v[j] = a[j];
                Trace(field, SnapshotValueKind.Int, true, v);
            }
        }

        /// <summary>
        /// A set of integers, sorted ascending and written as (gap, run) pairs.  The gaps are deltas
        /// from the end of the previous run, so a contiguous set costs two numbers however large it is.
        /// Order is canonical, so the world hash cannot depend on insertion order.
        /// </summary>
        public void IntSet(string field, List<int> items)
        {
            List<int> sorted = new List<int>(items);
            sorted.Sort();

            _w.VarUInt((ulong)sorted.Count);
            int previous = 0;
            int i = 0;
            while (i < sorted.Count)
            {
                int start = sorted[i];
                int len = 1;
                if (start < previous)
                    throw new InvalidOperationException(field + ": duplicate or negative entry");
                while (i + len < sorted.Count && sorted[i + len] == start + len) len++;

                _w.VarUInt((ulong)(start - previous));
                _w.VarUInt((ulong)len);
                previous = start + len;
                i += len;
            }

            if (_trace != null)
            {
                long[] v = new long[sorted.Count];
                for (int j = 0; j < v.Length; j++) v[j] = sorted[j];
                Trace(field, SnapshotValueKind.Int, true, v);
            }
        }

        public void Blob(string field, byte[] data)
        {
            _w.Bytes(data);
            if (_trace != null) Trace(field, SnapshotValueKind.Hash, false, new long[] { (long)Snapshot.HashBytes(data) });
        }
    }

    /// <summary>
    /// A <see cref="ByteReader" /> whose errors name the section they came from.
    /// </summary>
    public sealed class SnapshotReader
    {
        private readonly ByteReader _r;
        private readonly string _section;

        internal SnapshotReader(string section, byte[] data)
        {
            _section = section;
            _r = new ByteReader(data);
        }

        internal void ExpectEnd()
        {
            if (!_r.AtEnd) throw new FormatException("Snapshot section '" + _section + "' has data left over");
        }

        public long Int() { return _r.VarInt(); }

        public int Int(int min, int max)
        {
            long v = _r.VarInt();
            if (v < min || v > max)
                throw new FormatException("Snapshot section '" + _section + "': value " + v + " out of range " + min + ".." + max);
            return (int)v;
        }

        public bool Bool() { return Int(0, 1) == 1; }

        public Fix64 Fix() { return _r.Fix(); }
        public FixVec2 Vec() { return _r.Vec(); }
        public ulong Hash() { return _r.UInt64(); }

        // ---- columns ----

        /// <summary>
        /// Reads a column's element count, which must match the arrays it fills.  Trusting the stored
        /// count would let a corrupt snapshot overrun them by however much it claimed.
        /// </summary>
        private int Count(int expected)
        {
            ulong n = _r.VarUInt();
            if (expected >= 0 && (long)n != expected)
                throw new FormatException("Snapshot section '" + _section + "': " + n + " elements, expected " + expected);
            if (n > int.MaxValue) throw new FormatException("Snapshot section '" + _section + "': bad element count");
            return (int)n;
        }

        public void Column(int count, Action<int, long> set)
        {
            Count(count);
            for (int i = 0; i < count; i++) set(i, _r.VarInt());
        }

        public List<int> IntList()
        {
            int n = Count(-1);
            List<int> list = new List<int>(System.Math.Min(n, 1 << 16));
            for (int i = 0; i < n; i++) list.Add((int)_r.VarInt());
            return list;
        }

        public void Ints(int[] a, int count) { Column(count, (i, v) => a[i] = (int)v); }

        public void Fixes(Fix64[] a, int count)
        {
            Count(count);
            for (int i = 0; i < count; i++) a[i] = _r.Fix();
        }

        public void Vecs(FixVec2[] a, int count)
        {
            Count(count);
            for (int i = 0; i < count; i++) a[i] = _r.Vec();
        }

        // A run longer than what is left is a corrupt count: it would be written with `a[i] = value`
        // in a loop, so an unchecked run is an array-index exception on a garbage snapshot.
        // A byte run must also advance the index; a bool run may be empty, since the first run
        // (of false values) is written even when the column starts with true.

        public void Bools(bool[] a, int count)
        {
            Count(count);
            bool current = false;
            int i = 0;
            while (i < count)
            {
                ulong n = _r.VarUInt();
                if (n > (ulong)(count - i))
                    throw new FormatException("Snapshot section '" + _section + "': run past the end");
                for (ulong k = 0; k < n; k++) a[i++] = current;
                current = !current;
            }
        }

        public void Bytes(byte[] a, int count)
        {
            Count(count);
            int i = 0;
            while (i < count)
            {
                byte value = _r.Byte();
                ulong n = _r.VarUInt();
                if (n == 0 || n > (ulong)(count - i))
                    throw new FormatException("Snapshot section '" + _section + "': bad run");
                for (ulong k = 0; k < n; k++) a[i++] = value;
            }
        }

        public List<int> IntSet(int limit)
        {
            int n = Count(-1);
            List<int> list = new List<int>(System.Math.Min(n, 1 << 16));
            long previous = 0;
            while (list.Count < n)
            {
                long start = previous + (long)_r.VarUInt();
                ulong len = _r.VarUInt();
                if (len == 0 || len > (ulong)(n - list.Count) || start + (long)len > limit)
                    throw new FormatException("Snapshot section '" + _section + "': bad set run");
                for (ulong k = 0; k < len; k++) list.Add((int)(start + (long)k));
                previous = start + (long)len;
            }
            return list;
        }

        public byte[] Blob() { return _r.Bytes(); }
    }
}
