using System.Collections.Generic;

namespace WarOfTimes.Sim.Map;

/// <summary>
/// Pristine terrain, cached keyed on the MAP SETTINGS rather than the GameSimulation:
/// seed + size + player count + river mode are the map's identity.
///
/// <para>
/// Two entries are kept, most recently used first: the current map plus one
/// history slot for the previous one.
/// </para>
/// </summary>
public static class GeneratedMaps
{
    /// <summary>The current pair plus one history slot for the previous map.</summary>
    public const int Capacity = 2;

    private static readonly List<Entry> _entries = new();
    private static readonly object _lock = new();

    public static int Hits { get; private set; }
    public static int Misses { get; private set; }

    /// <summary>
    /// Build the map and warm the cache for these settings, so the FIRST
    /// new GameSimulation for them is a deep copy instead of a regeneration. A hit
    /// returns the cached entry without rebuilding.
    /// </summary>
    public static void Warm(MapSettings settings) => Find(settings);

    /// <summary>
    /// Whether these settings would hit. Does not touch the cache order or the
    /// Hits/Misses counters.
    /// </summary>
    public static bool Contains(MapSettings settings)
    {
        // Scans in place without moving entries, so a probe does not change which entry is evicted
        // next.
        lock (_lock)
        {
            foreach (Entry e in _entries)
                if (e.Matches(settings)) return true;
            return false;
        }
    }

    /// <summary>
    /// Drop every cached entry and reset the counters.
    /// </summary>
    public static void Clear()
    {
        lock (_lock)
        {
            _entries.Clear();
            Hits = Misses = 0;
        }
    }

    /// <summary>
    /// A copy of the pristine map for these settings. The cached instance itself
    /// is never handed out.
    /// </summary>
    public static GameMap Get(MapSettings settings) => Find(settings).Pristine.Clone();

    internal static Entry Find(MapSettings settings)
    {
        if (settings is null) throw new System.ArgumentNullException(nameof(settings));
        // Validation happens before the lock, so invalid settings never count as a miss.
        settings.Validate();

        lock (_lock)
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                Entry e = _entries[i];
                if (!e.Matches(settings)) continue;

                // Move to front: the current map stays resident while a re-roll's
                // history entry takes the eviction.
                _entries.RemoveAt(i);
                _entries.Insert(0, e);
                Hits++;
                return e;
            }
            Misses++;
        }

        // Generation runs outside the lock, so lookups for other settings are not held up while a
        // map is built.
        GameMap map = MapGenerator.Generate(settings);
        var made = new Entry
        {
            Seed = settings.Seed,
            Size = settings.Size,
            Players = settings.Players,
            River = settings.River,
            Pristine = map,
            Hash = map.ComputeHash()
        };
        lock (_lock)
        {
            _entries.Insert(0, made);
            while (_entries.Count > Capacity) _entries.RemoveAt(_entries.Count - 1);
        }
        return made;
    }

    internal sealed class Entry
    {
        public ulong Seed;
        public MapSize Size;
        public int Players;
        public RiverMode River;
        public GameMap Pristine = null!;
        public ulong Hash;

        /// <summary>
        /// Only these four settings form the map's identity. Pristine and Hash are derived from
        /// them and are not compared.
        /// </summary>
        public bool Matches(MapSettings s) =>
            s.Seed == Seed && s.Size == Size && s.Players == Players && s.River == River;
    }
}
