using System;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Map;
using WarOfTimes.Sim.Vision;

namespace WarOfTimes.Sim
{
    /// <summary>
    /// Everything that defines a match besides the players and their commands. It goes in the
    /// header of a replay, so that playing a replay needs nothing but the file.
    /// </summary>
    public sealed class MatchSettings
    {
        public MapSettings Map = new MapSettings();
        public FogMode Fog;

        /// <summary>
        /// Ticks per second, 1-60, and ticks per turn, 1-10. At 10 Hz with 2 ticks per turn (the
        /// default) a turn is 0.2 seconds.
        /// </summary>
        public int TicksPerSecond = 10;
        public int TicksPerTurn   = 2;

        /// <summary>Soldiers per player when Start is Sandbox.</summary>
        public int SandboxSoldiers = 40;

        /// <summary>
        /// Seconds of grace for a player's capital, 0-3600. 0 turns it off.
        /// </summary>
        public int CapitalGraceSeconds = 120;

        public StartMode Start;

        /// <summary>
        /// The AI level of each seat, -1 to MaxAiDifficulty. Either empty or one per player.
        /// </summary>
        public const int MaxAiDifficulty = 15;

        public sbyte[] AiDifficulty = Array.Empty<sbyte>();

        /// <summary>The level of one seat, or -1 where the list has none for it.</summary>
        public int AiLevel(int seat) => AiDifficulty != null && seat >= 0 && seat < AiDifficulty.Length ? AiDifficulty[seat] : -1;

        /// <summary>The newest layout: 1 adds the AI difficulties, each written as its level plus one.</summary>
        public const int Layout = 1;

        public void Write(ByteWriter w) => Write(w, Layout);
        /// <summary>Old layout, no difficulties, for the replays made before they were carried.</summary>
        public void Write(ByteWriter w, bool aiLevels) => Write(w, aiLevels ? 1 : 0);
        /// <summary>0 without the AI difficulties, 1 with them.</summary>
        public void Write(ByteWriter w, int layout)
        {
            w.VarUInt(Map.Seed);
            w.Byte((byte)Map.Size);
            w.Byte((byte)Map.Players);
            w.Byte((byte)Map.River);
            w.Byte((byte)Fog);
            w.VarUInt((ulong)TicksPerSecond);
            w.VarUInt((ulong)TicksPerTurn);
            w.VarUInt((ulong)SandboxSoldiers);
            w.Byte((byte)Start);
            w.VarUInt((ulong)CapitalGraceSeconds);
            if (layout < 1) return;
            int n = AiDifficulty?.Length ?? 0;
            w.VarUInt((ulong)n);
            for (int i = 0; i < n; i++) w.Byte((byte)(AiDifficulty[i] + 1));
        }

        public static MatchSettings Read(ByteReader r) => Read(r, Layout);
        /// <summary>Old layout, no difficulties, when aiLevels is false.</summary>
        public static MatchSettings Read(ByteReader r, bool aiLevels) => Read(r, aiLevels ? 1 : 0);
        public static MatchSettings Read(ByteReader r, int layout)
        {
            var s = new MatchSettings
            {
                Map = new MapSettings(r.VarUInt(), (MapSize)r.Byte(), r.Byte(), (RiverMode)r.Byte()),
                Fog = (FogMode)r.Byte(),
                TicksPerSecond = (int)r.VarUInt(),
                TicksPerTurn = (int)r.VarUInt(),
                SandboxSoldiers = (int)r.VarUInt(),
                Start = (StartMode)r.Byte(),
                CapitalGraceSeconds = (int)System.Math.Min(r.VarUInt(), int.MaxValue),
            };
            if (layout >= 1)
            {
                ulong k = r.VarUInt();
                if (k > (ulong)s.Map.Players) throw new FormatException("AI difficulties must be one per player");
                int n = (int)k;
                s.AiDifficulty = n == 0 ? Array.Empty<sbyte>() : new sbyte[n];
                for (int i = 0; i < n; i++) s.AiDifficulty[i] = (sbyte)(r.Byte() - 1);
            }
            s.Validate();
            return s;
        }

        public void Validate()
        {
            Map.Validate();
            if ((byte)Fog > 2) throw new FormatException("Bad fog mode");
            if (TicksPerSecond < 1 || TicksPerSecond > 60) throw new FormatException("Bad tick rate");
            if (TicksPerTurn  < 1  || TicksPerTurn  > 10)  throw new FormatException("Bad ticks per turn");
            if (SandboxSoldiers < 0 || SandboxSoldiers > 200) throw new FormatException("Bad sandbox size");
            if ((byte)Start > 1) throw new FormatException("Bad start mode");
            if (CapitalGraceSeconds < 0 || CapitalGraceSeconds > 3600) throw new FormatException("Bad capital grace period");
            AiDifficulty ??= Array.Empty<sbyte>();
            if (AiDifficulty.Length != 0 && AiDifficulty.Length != Map.Players) throw new FormatException("AI difficulties must be one per player");
            foreach (sbyte d in AiDifficulty) if (d < -1 || d > MaxAiDifficulty) throw new FormatException("Bad AI difficulty");
        }

        public override string ToString() =>
            $"{Map}, fog {Fog}, {TicksPerSecond} Hz, {TicksPerTurn} ticks/turn, " +
            (Start == StartMode.Sandbox ? $"sandbox start ({SandboxSoldiers} soldiers)" : "standard start") +
            $", capital grace {CapitalGraceSeconds} s" +
            (AiDifficulty.Length == 0 ? "" : ", AI levels " + string.Join(" ", Array.ConvertAll(AiDifficulty, l => l < 0 ? "-" : l.ToString())));
    }
}
