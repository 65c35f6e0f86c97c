using System;

namespace WarOfTimes.Sim.Map {
    /// <summary>
    /// Deterministic map recipe: same settings must produce the same terrain hash on
    /// every platform. All parameters are integral.
    /// </summary>
    public sealed class MapSettings
    {
        /// <summary>Noise and generator seed; same seed and settings reproduce the same battlefield.</summary>
        public ulong Seed = 1UL;
        /// <summary>Battlefield scale (long sides in tiles).</summary>
        public MapSize Size = MapSize.Medium;
        /// <summary>Number of players.</summary>
        public int Players = 4;
        /// <summary>
        /// Whether and where a river crosses the map. <see cref="RiverMode.Random"/>
        /// lets the seed decide; the other modes force (or forbid) it.
        /// </summary>
        public RiverMode River;

        public MapSettings() { }

        public MapSettings(ulong seed, MapSize size, int players, RiverMode river = RiverMode.Random)
        {
            Seed = seed;
            Size = size;
            Players = players;
            River = river;
        }

        /// <summary>Throws if player count, map size or river mode is out of range.</summary>
        public void Validate()
        {
            if (Players < 1 || Players > 8)
                throw new ArgumentOutOfRangeException(nameof(Players), "1 to 8 players");
            if ((int)Size > (int)MapSize.Large)
                throw new ArgumentOutOfRangeException(nameof(Size));
            if ((int)River > 2)
                throw new ArgumentOutOfRangeException(nameof(River));
        }

        public override string ToString() =>
            $"seed {Seed}, {Size}, {Players} players, river {River}";
    }
}
