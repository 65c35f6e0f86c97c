using System;
using System.Collections.Generic;
using WarOfTimes.Sim.Commands;

namespace WarOfTimes.Sim.Pathing
{
    /// <summary>
    /// Shares flow fields between the units that head for the same place:
    /// units never own private copies of a field.
    /// </summary>
    public sealed class FlowFieldCache
    {
        private readonly NavGrid _grid;
        private readonly int _capacity;
        // The grid version whose stale fields have already given their arrays back.
        private int _freedVersion;
        private long _useCounter;

        /// <summary>How many fields the cache holds at most by default.</summary>
        public const int DefaultCapacity = 512;

        /// <summary>How many whole grids' worth of cells the cache stores at most by
        /// default.</summary>
        public const int DefaultMapsBudget = 96;

        /// <summary>
        /// Every flow field this cache has built.
        /// </summary>
        public int FieldsBuilt { get; private set; }

        /// <summary>Total cells expanded by every field this cache built, evicted
        /// ones included.</summary>
        public long NodesExpandedTotal { get; private set; }

        public int Count => _fields.Count;

        private readonly Dictionary<int, Entry> _fields = new Dictionary<int, Entry>();
        // The arrays of evicted fields, so the ones built next can draw from them
        // instead of allocating fresh.
        private readonly FlowField.Storage _storage = new FlowField.Storage();

        public FlowFieldCache(NavGrid grid, int capacity = DefaultCapacity,
                              long cellBudget = 0)
        {
            _grid = grid;
            _capacity = capacity;
            CellBudget = cellBudget > 0
                ? cellBudget
                : (long)DefaultMapsBudget * grid.CellCount;
            _freedVersion = grid.Version;
        }

        public long CellBudget { get; set; }

        public long StoredCells
        {
            get
            {
                long cells = 0;
                foreach (Entry e in _fields.Values)
                    cells += Stored(e);
                return cells;
            }
        }

        public long MemoryBytes
        {
            get
            {
                long bytes = _storage.Bytes;
                foreach (Entry e in _fields.Values)
                    bytes += e.Field.Bytes;
                return bytes;
            }
        }

        private long Stored(Entry e) =>
            e.Field.GridVersion == _grid.Version ? e.Field.StoredCells : 0;

        private void MakeRoom()
        {
            for (long stored = StoredCells;
                 _fields.Count > 0 && (_fields.Count >= _capacity
                                        || stored + _grid.CellCount > CellBudget);
                 stored -= EvictOne())
            {
                // evict until a new whole-grid field fits both bounds
            }
        }

        /// <summary>Returns the field already aimed at <paramref name="goalIndex"/>, building
        /// one if no current field has it. Asking again after the grid changed gives a field
        /// built against the new one.</summary>
        public FlowField Get(int goalIndex)
        {
            _useCounter++;
            if (_fields.TryGetValue(goalIndex, out Entry hit)
                && hit.Field.GridVersion == _grid.Version)
            {
                hit.LastUsed = _useCounter;
                return hit.Field;
            }
            if (hit != null)
            {
                _fields.Remove(goalIndex);   // stale: hand its arrays back for
                hit.Field.Release(_storage); // the field built next
            }
            MakeRoom();
            FlowField ff = new FlowField(_grid, goalIndex, int.MaxValue, -1, int.MaxValue,
                                         _storage);
            FieldsBuilt++;
            NodesExpandedTotal += ff.NodesExpanded;
            _fields[goalIndex] = new Entry { Field = ff, LastUsed = _useCounter };
            return ff;
        }

        /// <summary>A field for this goal whose search is left to <see cref="Tick"/>.
        /// A current field whose cap covers the one asked for is reused; otherwise a new
        /// one is built with twice the cap asked for.</summary>
        public FlowField Request(int goalIndex)
            => Request(goalIndex, -1, int.MaxValue);

        public FlowField Request(int goalIndex, int player, int cap)
        {
            _useCounter++;
            int key = Key(goalIndex, player);
            if (_fields.TryGetValue(key, out Entry hit)
                && hit.Field.GridVersion == _grid.Version
                && hit.Field.Cap >= cap)
            {
                hit.LastUsed = _useCounter;
                return hit.Field;
            }
            int large = cap >= int.MaxValue / 2 ? int.MaxValue : cap * 2;
            if (hit != null && hit.Field.GridVersion == _grid.Version
                && hit.Field.Cap > large)
                large = hit.Field.Cap;
            if (hit != null)
            {
                _fields.Remove(key);
                hit.Field.Release(_storage);
            }
            MakeRoom();
            FlowField ff = new FlowField(_grid, goalIndex, 0,
                                         _grid.GateCount > 0 ? player : -1, large,
                                         _storage);
            FieldsBuilt++;
            _fields[key] = new Entry
            {
                Field = ff, LastUsed = _useCounter, Requested = _useCounter
            };
            return ff;
        }

        /// <summary>The up-to-date field for this goal whose cap covers
        /// <paramref name="cap"/>, or null; never builds.</summary>
        public FlowField Peek(int goalIndex, int player, int cap)
        {
            if (!_fields.TryGetValue(Key(goalIndex, player),
                                     out Entry hit)
                || hit.Field.GridVersion != _grid.Version
                || hit.Field.Cap < cap)
                return null;
            return hit.Field;
        }

        private int Key(int goalIndex, int player) =>
            _grid.GateCount == 0
                ? goalIndex
                : goalIndex + _grid.CellCount * (player + 1);

        /// <summary>
        /// Frees the arrays of fields the grid has moved past, then spends the node
        /// budget on unfinished current fields, the earliest requested first.
        /// </summary>
        public int Tick(int nodeBudget)
        {
            if (_freedVersion != _grid.Version)
            {
                _freedVersion = _grid.Version;
                foreach (Entry e in _fields.Values)
                    if (e.Field.GridVersion != _grid.Version)
                        e.Field.Release(_storage);
            }
            int expanded = 0;
            while (expanded < nodeBudget)
            {
                // The earliest requested unfinished field; ties go to the lower key.
                Entry next = null;
                int key = -1;
                foreach (KeyValuePair<int, Entry> kv in _fields)
                {
                    Entry e = kv.Value;
                    if (e.Field.IsComplete || e.Field.GridVersion != _grid.Version)
                        continue;
                    if (next == null || e.Requested < next.Requested
                        || (e.Requested == next.Requested && kv.Key < key))
                    {
                        next = e;
                        key = kv.Key;
                    }
                }
                if (next == null)
                    break;
                int done = next.Field.Expand(nodeBudget - expanded);
                expanded += done;
                NodesExpandedTotal += done;
            }
            return expanded;
        }

        /// <summary>
        /// Evicts the least recently looked-up field, whether still expanding or
        /// complete, and returns how many current cells it stored. Deterministic, so
        /// every peer evicts the same fields.
        /// </summary>
        private long EvictOne()
        {
            int oldestGoal = -1;
            long oldestUsed = long.MaxValue;
            foreach (KeyValuePair<int, Entry> kv in _fields)
            {
                // Least recently looked up; ties go to the lower key so
                // the choice does not depend on dictionary order.
                long used = kv.Value.LastUsed;
                if (used < oldestUsed || (used == oldestUsed && kv.Key < oldestGoal))
                {
                    oldestUsed = used;
                    oldestGoal = kv.Key;
                }
            }
            Entry evicted = _fields[oldestGoal];
            long storedCells = Stored(evicted);
            evicted.Field.Release(_storage);
            _fields.Remove(oldestGoal);
            return storedCells;
        }

        private sealed class Entry
        {
            public FlowField Field;
            public long LastUsed;
            public long Requested;
        }

        internal void Save(SnapshotWriter s)
        {
            List<int> keys = new List<int>(_fields.Keys);
            keys.Sort();
            s.Int("CellBudget", CellBudget);
            s.Int("UseCounter", _useCounter);
            s.Int("FieldsBuilt", FieldsBuilt);
            s.Int("NodesExpandedTotal", NodesExpandedTotal);
            s.Int("Count", keys.Count);
            foreach (int key in keys)
            {
                Entry e = _fields[key];
                s.Row("field", key);
                s.Int("Key", key);
                s.Int("LastUsed", e.LastUsed);
                s.Int("Requested", e.Requested);
                bool current = e.Field.GridVersion == _grid.Version;
                s.Bool("Current", current);
                s.Int("GridVersion", e.Field.GridVersion);
                if (current)
                    e.Field.Save(s);
            }
            s.EndRow();
        }

        internal void Load(SnapshotReader r)
        {
            _fields.Clear();
            _freedVersion = _grid.Version;
            CellBudget = r.Int();
            if (CellBudget < 1)
                throw new FormatException("Snapshot flow-field cache: bad cell budget");
            _useCounter = r.Int();
            FieldsBuilt = r.Int(0, int.MaxValue);
            NodesExpandedTotal = r.Int();
            int n = r.Int(0, _capacity);
            for (int i = 0; i < n; i++)
            {
                int key = r.Int(0, int.MaxValue);
                Entry e = new Entry
                {
                    LastUsed = r.Int(),
                    Requested = r.Int(),
                };
                bool current = r.Bool();
                int version = r.Int(int.MinValue, int.MaxValue);
                if (current && version != _grid.Version)
                    throw new FormatException(
                        "Snapshot flow field version mismatch");
                e.Field = current
                    ? FlowField.Load(r, _grid, _storage)
                    : FlowField.Stale(_grid, version);
                if (_fields.ContainsKey(key))
                    throw new FormatException("Snapshot flow field listed twice");
                _fields[key] = e;
            }
        }
    }
}
