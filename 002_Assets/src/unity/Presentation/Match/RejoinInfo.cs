using System;
using System.Globalization;
using System.IO;

namespace WarOfTimes.Presentation.Match
{
    /// <summary>The durable record left by a match that someone quit: what is
    /// needed to offer a rejoin. One record in a fixed place, holding the
    /// address, the port, the seat and the lobby code.</summary>
    public sealed class RejoinInfo
    {
        /// <summary>The record's life. Past this, Load finds nothing.</summary>
        public const double MaxAgeHours = 6;

        /// <summary>The host's port.</summary>
        public int Port;
        /// <summary>The player's seat.</summary>
        public int Seat;
        /// <summary>The seat's identity key.</summary>
        public ulong Token;
        /// <summary>The match seed.</summary>
        public ulong Seed;
        public string Address = "";
        public string LobbyCode;

        public string Age
        {
            get
            {
                // For example, 90 seconds shows "1 min ago" and 150 minutes shows "2.5 h ago".
                TimeSpan span = DateTime.UtcNow - SavedUtc;
                return span.TotalMinutes < 60 ? $"{(int)span.TotalMinutes} min ago" : $"{span.TotalHours:0.#} h ago";
            }
        }
        public DateTime SavedUtc = DateTime.UtcNow;

        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var c = CultureInfo.InvariantCulture;
            // The line order must match the indices Load reads. A null LobbyCode is written as an
            // empty line and read back as null.
            File.WriteAllLines(path, new[]
            {
                Address, Port.ToString(c), Seat.ToString(c), Token.ToString(c),
                Seed.ToString(c), SavedUtc.ToString("o", c), LobbyCode ?? ""
            });
        }

        public static RejoinInfo Load(string path)
        {
            // A missing, short or malformed file gives null rather than an exception.
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }
                string[] l = File.ReadAllLines(path);
                var c = CultureInfo.InvariantCulture;
                // RoundtripKind keeps the "o" stamp in UTC, so the age test against UtcNow holds.
                var info = new RejoinInfo
                {
                    Address = l[0],
                    Port = int.Parse(l[1], c),
                    Seat = int.Parse(l[2], c),
                    Token = ulong.Parse(l[3], c),
                    Seed = ulong.Parse(l[4], c),
                    SavedUtc = DateTime.Parse(l[5], c, DateTimeStyles.RoundtripKind),
                    LobbyCode = l.Length > 6 && l[6].Length > 0 ? l[6] : null
                };
                // Records older than MaxAgeHours read as absent, but the file stays on disk.
                return (DateTime.UtcNow - info.SavedUtc).TotalHours <= MaxAgeHours ? info : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static readonly RejoinInfo None = new RejoinInfo();
    }

}
