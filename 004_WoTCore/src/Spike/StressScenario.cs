using System;
using System.Collections.Generic;
using WarOfTimes.Math;
using WarOfTimes.Sim.Map;
using WarOfTimes.Sim.Pathing;

namespace WarOfTimes.Sim.Spike
{
    public sealed class StressSettings
    {
        public int MapCells = 256;          // the whole map is MapCells x MapCells
        public int Players = 8;
        public int UnitsPerPlayer = 200;    // 8 x 200 = 1600 total
        public int TicksPerSecond = 10;     // the normal speed, and how the tests read the rates
        public ulong Seed = 1;

        /// <summary>Every player re-issues orders at about this interval, by cycling players' turns.</summary>
        public int OrderIntervalSeconds = 10;

        /// <summary>Obstacles scattered around the map, so routes are not straight lines.</summary>
        public int ObstacleCount = -1;      // -1 = derived from the map area

        public int TotalUnits => Players * UnitsPerPlayer;
    }

    /// <summary>
    /// Builds the stress world: obstacles, then the armies on a ring, then a schedule of move orders so
    /// the whole thing is continuously busy and never all at once.
    /// </summary>
    public sealed class StressScenario
    {
        public readonly StressSettings Settings;
        public readonly UnitWorld World;
        public readonly WarOfTimes.Math.FixVec2[] StartPositions;
        private readonly List<int>[] _armies;
        private Pcg32 _orders;
        public System.Collections.Generic.IReadOnlyList<MoveCommand> LastCommands => _commands;
        private readonly List<MoveCommand> _commands = new List<MoveCommand>();

        public StressScenario(StressSettings settings)
        {
            Settings = settings;
            var grid = new NavGrid(settings.MapCells, settings.MapCells, Fix64.FromInt(2));
            World = new UnitWorld(grid, settings.TotalUnits, settings.TicksPerSecond);

            StartPositions = new WarOfTimes.Math.FixVec2[settings.Players];
            _armies = new List<int>[settings.Players];

            var rng = new Pcg32(settings.Seed, 1);
            _orders = new Pcg32(settings.Seed, 2);

            // Start positions on a ring inside the map, so the armies begin spread out.
            var mid = new WarOfTimes.Math.FixVec2(grid.WorldWidth / 2, grid.WorldHeight / 2);
            var ringRadius = grid.WorldWidth * Fix64.Parse("0.38");
            for (int p = 0; p < settings.Players; p++)
            {
                var angle = Fix64.TwoPi * p / settings.Players;
                StartPositions[p] = mid + new WarOfTimes.Math.FixVec2(Fix64.Cos(angle), Fix64.Sin(angle)) * ringRadius;
            }

            BuildObstacles(grid, ref rng);
            SpawnArmies(grid);
        }

        void BuildObstacles(NavGrid grid, ref Pcg32 rng)
        {
            // Small blocks of a few cells, scattered, but never on a start position or right beside one.
            int count = Settings.ObstacleCount >= 0 ? Settings.ObstacleCount : (grid.CellCount / 450);
            int keepOut = 16;
            for (int i = 0; i < count; i++)
            {
                int w = rng.Range(2, 13), h = rng.Range(2, 13);
                int x = rng.Range(0, grid.Width - w), z = rng.Range(0, grid.Height - h);
                bool nearStart = false;
                foreach (var start in StartPositions)
                {
                    grid.CellOf(start, out int sx, out int sz);
                    if (x + w > sx - keepOut && x < sx + keepOut && z + h > sz - keepOut && z < sz + keepOut)
                        nearStart = true;
                }
                if (!nearStart) grid.SetRect(x, z, w, h, blocked: true);
            }
        }

        void SpawnArmies(NavGrid grid)
        {
            // Each army is a block of units fifteen across around its start position.
            var spacing = Fix64.Parse("1.4");
            int perRow = 15;
            for (int p = 0; p < Settings.Players; p++)
            {
                var list = new List<int>(Settings.UnitsPerPlayer);
                for (int i = 0; i < Settings.UnitsPerPlayer; i++)
                {
                    int row = i / perRow, col = i % perRow;
                    var offset = new WarOfTimes.Math.FixVec2(spacing * (col - perRow / 2), spacing * (row - 6));
                    byte kind = (byte)(i % 10 < 6 ? 0 : i % 10 < 9 ? 1 : 2);   // six in ten kind 0, three kind 1, one kind 2
                    list.Add(World.Spawn((byte)p, kind, StartPositions[p] + offset));
                }
                _armies[p] = list;
            }
        }

        /// <summary>
        /// Advance one tick: issue whatever orders fall due using this tick's clock, then advance the
        /// world. The commands are not retained; read LastCommands before the next Step if they matter.
        /// </summary>
        public void Step()
        {
            _commands.Clear();
            int orderInterval = Settings.OrderIntervalSeconds * Settings.TicksPerSecond;
            // Stagger the players so orders are not all issued on the same tick: a burst of 1600 path
            // requests in one tick would hide the steady-state cost this spike exists to measure.
            int stagger = System.Math.Max(1, orderInterval / Settings.Players);
            for (int p = 0; p < Settings.Players; p++)
            {
                if ((World.Tick + p * stagger) % orderInterval == 0)
                {
                    _commands.Add(MakeOrder((byte)p));
                }
            }
            World.Step(_commands);
        }

        MoveCommand MakeOrder(byte player)
        {
            var grid = World.Grid;
            var army = _armies[player];

            // Sometimes the whole army reorders; sometimes just half of it, the way a player drags a
            // selection.
            int[] units;
            if (_orders.NextInt(100) < 60)
            {
                units = army.ToArray();
            }
            else
            {
                var sub = new List<int>();
                int offset = _orders.NextInt(2);   // start at the first or second unit, take every other one
                for (int i = offset; i < army.Count; i += 2) sub.Add(army[i]);
                units = sub.ToArray();
            }

            // Send them toward the middle third of the map (where the armies meet) or anywhere on the map,
            // so paths cross other players' paths.
            int x, z;
            do
            {
                if (_orders.Chance(50))
                {
                    x = _orders.Range(grid.Width / 3, grid.Width * 2 / 3);
                    z = _orders.Range(grid.Height / 3, grid.Height * 2 / 3);
                }
                else
                {
                    x = _orders.Range(4, grid.Width - 4);
                    z = _orders.Range(4, grid.Height - 4);
                }
            } while (grid.IsBlocked(x, z));
            int goalIndex = grid.Index(x, z);
            return new MoveCommand(player, units, goalIndex);
        }
    }
}
