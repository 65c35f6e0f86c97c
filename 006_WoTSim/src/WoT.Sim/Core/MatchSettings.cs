using WarOfTimes.Sim.Map;
using WarOfTimes.Sim.Vision;
using WarOfTimes.Sim.Commands;

namespace WarOfTimes.Sim
{
    /// <summary>
    /// Everything needed to reproduce a match from nothing: save it with the replay
    /// and a replay is a seed plus the commands that happened.
    /// </summary>
    public sealed class MatchSettings
    {
        public MapSettings Map = new MapSettings();
        public FogMode Fog;
        public StartMode Start;
        public int TicksPerSecond = 10;
        public int TicksPerTurn = 2;
        /// <summary>The starting soldiers in sandbox mode (0 .. 200).</summary>
        public int SandboxSoldiers = 40;
        /// <summary>How long capitals are protected at the start of a match, in seconds (0 .. 3600).</summary>
        public int CapitalGraceSeconds = 120;

        /// <summary>The newest layout this object is written in.</summary>
        public const int Layout = 1;

        /// <summary>
        /// Per-seat AI strength, 0 (easiest) .. <see cref="MaxAiDifficulty"/>;
        /// -1 for a seat that is not an AI. Either empty or one entry per player.
        /// </summary>
        public sbyte[] AiDifficulty = System.Array.Empty<sbyte>();

        public const int MaxAiDifficulty = 15;

        /// <summary>The level of seat <c>seat</c>, or -1 for none.</summary>
        public int AiLevel(int seat) =>
            AiDifficulty == null || seat < 0 || seat >= AiDifficulty.Length ? -1 : AiDifficulty[seat];

        // --- wire and replay form -----------------------------------------

        /// <summary>Write <c>w</c> in the newest layout.</summary>
        public void Write(ByteWriter w) => Write(w, Layout);

        /// <summary>Write with or without the AI levels.</summary>
        public void Write(ByteWriter w, bool aiLevels) =>
            Write(w, aiLevels ? Layout : Layout - 1);

        /// <summary>
        /// Write this, in whatever <c>layout</c> reads it back next time.
        /// </summary>
        public void Write(ByteWriter w, int layout)
        {
            w.VarUInt(Map.Seed);
            w.Byte((byte)Map.Size);
            w.Byte((byte)Map.Players);
            w.Byte((byte)Map.River);
            w.Byte((byte)Fog);
            w.VarUInt((uint)TicksPerSecond);
            w.VarUInt((uint)TicksPerTurn);
            w.VarUInt((uint)SandboxSoldiers);
            w.Byte((byte)Start);
            w.VarUInt((uint)CapitalGraceSeconds);
            // Layouts older than Layout end here, with no AI count or levels. Read must be given
            // the same layout, or it stops short of the AI bytes or reads past the end.
            if (layout < Layout)
            {
                return;
            }
            int n = AiDifficulty?.Length ?? 0;
            w.VarUInt((uint)n);
            for (int i = 0; i < n; i++)
            {
                // Stored plus one so that -1 fits in a byte: -1 is written as 0 and level 15 as
                // 16.
                w.Byte((byte)(AiDifficulty[i] + 1));       // 0 = "not an AI", see Read
            }
        }

        /// <summary>
        /// Reads the newest layout, the same one the single-argument Write produces.
        /// </summary>
        public static MatchSettings Read(ByteReader r) => Read(r, Layout);

        /// <summary>Read with or without the AI levels.</summary>
        public static MatchSettings Read(ByteReader r, bool aiLevels) =>
            Read(r, aiLevels ? Layout : Layout - 1);

        /// <inheritdoc cref="Write(ByteWriter,int)"/>
        public static MatchSettings Read(ByteReader r, int layout)
        {
            // The fields are read in exactly the order Write emits them. The grace value is
            // clamped before the cast so a huge varint cannot wrap negative, and Validate still
            // rejects anything above 3600.
            MatchSettings m = new MatchSettings
            {
                Map = new MapSettings(r.VarUInt(), (MapSize)r.Byte(), r.Byte(), (RiverMode)r.Byte()),
                Fog = (FogMode)r.Byte(),
                TicksPerSecond = (int)r.VarUInt(),
                TicksPerTurn = (int)r.VarUInt(),
                SandboxSoldiers = (int)r.VarUInt(),
                Start = (StartMode)r.Byte(), CapitalGraceSeconds = (int)System.Math.Min(r.VarUInt(), (ulong)int.MaxValue),
            };
            if (layout >= Layout)
            {
                ulong count = r.VarUInt();
                // A count above the player count is rejected before the array is allocated, so a
                // corrupt count cannot force a huge allocation. A nonzero count below the player
                // count is left for Validate to reject.
                if (count > (ulong)m.Map.Players)
                {
                    throw new System.FormatException("AI difficulties must be one per player");
                }
                int n = (int)count;
                m.AiDifficulty = n == 0 ? System.Array.Empty<sbyte>() : new sbyte[n];
                for (int i = 0; i < n; i++)
                {
                    m.AiDifficulty[i] = (sbyte)(r.Byte() - 1); // 0 -> -1 ("not an AI")
                }
            }
            m.Validate();
            return m;
        }

        /// <summary>
        /// Check the fields are in range.
        /// </summary>
        public void Validate()
        {
            Map.Validate();
            // The check runs on the raw byte, so an out-of-range value cast into the enum is
            // caught here. Only 0 to 2 are accepted.
            if ((byte)Fog > 2)
            {
                throw new System.FormatException("Bad fog mode");
            }
            if (TicksPerSecond < 1 || TicksPerSecond > 60)
            {
                throw new System.FormatException("Bad tick rate");
            }
            if (TicksPerTurn < 1 || TicksPerTurn > 10)
            {
                throw new System.FormatException("Bad ticks per turn");
            }
            if (SandboxSoldiers < 0 || SandboxSoldiers > 200)
            {
                throw new System.FormatException("Bad sandbox size");
            }
            if ((byte)Start > 1)
            {
                throw new System.FormatException("Bad start mode");
            }
            if (CapitalGraceSeconds < 0 || CapitalGraceSeconds > 3600)
            {
                throw new System.FormatException("Bad capital grace period");
            }

            // After Validate, AiDifficulty is never null, which ToString relies on.
            AiDifficulty = AiDifficulty ?? System.Array.Empty<sbyte>();
            if (AiDifficulty.Length != 0 && AiDifficulty.Length != Map.Players)
            {
                throw new System.FormatException("AI difficulties must be one per player");
            }
            foreach (sbyte level in AiDifficulty)
            {
                if (level < -1 || level > MaxAiDifficulty)
                {
                    throw new System.FormatException("Bad AI difficulty");
                }
            }
        }

        public override string ToString() =>
            $"{Map}, fog {Fog}, {TicksPerSecond} Hz, {TicksPerTurn} ticks/turn, " +
            (Start == StartMode.Sandbox ? $"sandbox start ({SandboxSoldiers} soldiers)" : "standard start") +
            $", capital grace {CapitalGraceSeconds} s" +
            (AiDifficulty.Length != 0
                ? ", AI levels " + string.Join(" ", System.Array.ConvertAll(
                    AiDifficulty, l => l < 0 ? "-" : l.ToString()))
                : "");
    }
}
