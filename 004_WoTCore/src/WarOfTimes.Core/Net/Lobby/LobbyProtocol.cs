/*
 * Defines the lobby's text tokens and tickets, each built from a six-letter join code and a 64-bit
 * secret in hex. It also serialises listings and matches field by field through ByteWriter and
 * ByteReader, and generates random codes and secrets. A token bucket for rate limits and a set of
 * server defaults round it out. Each Read must consume fields in the same order its Write emits
 * them, and LobbyListing.Read rejects out-of-range values with FormatException.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Map;
namespace WarOfTimes.Net.Lobby
{
    using Math = System.Math;

    public static class LobbyProtocol
    {
        public const int Version = 3;
        public const string KeyName = "WarOfTimesLobby";
        public const int DefaultPort = 7780;
        public const int RelayHeader = 2;
        public const int MaxRelaySlots = 7;
        public const int MaxSpectatorSlots = 4;
        /// <summary>
        /// Equals MaxRelaySlots plus MaxSpectatorSlots (7 + 4).
        /// </summary>
        public const int RelaySlots = 11;
        public const int MaxNameLength = 32;
        public const int MaxListed = 100;

        /// <summary>
        /// Changes whenever Version changes; it is currently "WarOfTimesLobby/3".
        /// </summary>
        public static string ConnectionKey => KeyName + "/" + Version;
        /// <summary>
        /// Host and join tokens differ only in the h or j tag. The secret is written as 16
        /// uppercase hex digits, so HostToken("ABCDEF", 255) gives "WoT:h:ABCDEF:00000000000000FF".
        /// </summary>
        public static string HostToken(string code, ulong secret) =>
            "WoT:h:" + code + ":" + secret.ToString("X16");
        public static string JoinToken(string code, ulong ticket) =>
            "WoT:j:" + code + ":" + ticket.ToString("X16");

        public static string HostTicket(string code, ulong secret) =>
            code + ":" + secret.ToString("X16");

        /// <summary>
        /// A ticket must have exactly one colon, and its code is normalised, so "abc-def:ff" parses
        /// to code ABCDEF and secret 255. A bad code or hex part returns false.
        /// </summary>
        public static bool TryParseHostTicket(string ticket, out string code, out ulong secret) {
            code = null; secret = 0;
            if (ticket is null) return false;
            var parts = ticket.Split(':');
            if (parts.Length != 2) return false;
            code = JoinCodes.Normalise(parts[0]);
            return code != null && ulong.TryParse(parts[1],
                NumberStyles.HexNumber, null, out secret);
        }
        /// <summary>
        /// Needs exactly four parts, "WoT" then h or j; host reports which tag was seen.
        /// </summary>
        public static bool TryParseToken(string token, out bool host, out string code, out ulong secret) {
            host = false; code = null; secret = 0;
            if (token is null) return false;
            var parts = token.Split(':');
            if (parts.Length != 4 || parts[0] != "WoT" || (parts[1] != "h" && parts[1] != "j")) return false;
            host = parts[1] == "h";
            code = JoinCodes.Normalise(parts[2]);
            return code != null && ulong.TryParse(parts[3],
                NumberStyles.HexNumber, null, out secret);
        }
        public static ulong RandomUInt64() {
            var b = new byte[8];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            ulong v = BitConverter.ToUInt64(b, 0);
            // Zero is mapped to 1, so a generated value never equals the 0 the parsers leave in
            // secret on failure.
            return v == 0 ? 1ul : v;
        }
    }
    public sealed class LobbyListing
    {
        public string Name = "";
        public MapSize Size; public int Players, HumansWanted, GameProtocol = LockstepSession.ProtocolVersion;
        public ulong DataHash;
        public int MaxSpectators = LobbyProtocol.MaxSpectatorSlots;
        public bool AllowsSpectators => MaxSpectators > 0;
        /// <summary>
        /// The spectator count is clamped to 0..MaxSpectatorSlots before the byte cast.
        /// </summary>
        internal void Write(ByteWriter w) {
            w.String(Name ?? "");
            w.Byte((byte)Size); w.Byte((byte)Players); w.Byte((byte)HumansWanted);
            w.VarInt(GameProtocol); w.UInt64(DataHash);
            w.Byte((byte)Math.Max(0, Math.Min(LobbyProtocol.MaxSpectatorSlots, MaxSpectators)));
        }
        internal static LobbyListing Read(ByteReader r) {
            var l = new LobbyListing {
                Name = r.String(), Size = (MapSize)r.Byte(), Players = r.Byte(),
                HumansWanted = r.Byte(), GameProtocol = r.Int32Checked(0, int.MaxValue),
                DataHash = r.UInt64(), MaxSpectators = r.Byte()
            };
            // An over-long name is cut to MaxNameLength rather than rejected. The other checks
            // throw; for example, Players 8 with HumansWanted 9 fails.
            if (l.Name.Length > LobbyProtocol.MaxNameLength)
                l.Name = l.Name.Substring(0, LobbyProtocol.MaxNameLength);
            if ((byte)l.Size > 2 || l.Players < 1 || l.Players > 8
                || l.HumansWanted < 1 || l.HumansWanted > l.Players || l.MaxSpectators > LobbyProtocol.MaxSpectatorSlots)
                throw new FormatException("bad listing");
            return l;
        }
    }
    public sealed class LobbyMatch
    {
        public string Code;
        public LobbyListing Listing;
        public int HumansJoined;
        public bool Open;
        public int Spectators;
        /// <summary>
        /// With MaxSpectators 4, three spectators still allow one more; a MaxSpectators of 0 never
        /// allows any.
        /// </summary>
        public bool CanSpectate =>
            Listing.AllowsSpectators && Spectators < Listing.MaxSpectators;
        internal void Write(ByteWriter w) {
            w.String(Code); Listing.Write(w);
            w.Byte((byte)HumansJoined); w.Byte((byte)(Open ? 1 : 0)); w.Byte((byte)Spectators);
        }
        internal static LobbyMatch Read(ByteReader r) => new LobbyMatch {
            Code = r.String(), Listing = LobbyListing.Read(r),
            HumansJoined = r.Byte(), Open = r.Byte() != 0, Spectators = r.Byte()
        };
    }
    public static class JoinCodes
    {
        /// <summary>
        /// A 23-letter alphabet that leaves out I, L and O.
        /// </summary>
        public const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ";
        public const int Length = 6;
        public static string New() {
            var b = new byte[Length];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            var c = new char[Length];
            // Each random byte picks a letter by its remainder, e.g. byte 25 gives index 2, which
            // is C.
            for (int i = 0; i < Length; i++) c[i] = Alphabet[b[i] % Alphabet.Length];
            return new string(c);
        }
        /// <summary>
        /// Spaces and hyphens are skipped and letters upper-cased. Any other character, a seventh
        /// letter, or fewer than six letters gives null, so "abc-def" yields ABCDEF while "abc de"
        /// yields null.
        /// </summary>
        public static string Normalise(string typed) {
            if (typed is null) return null;
            var c = new char[Length]; int n = 0;
            foreach (char ch in typed) {
                if (ch == ' ' || ch == '-') continue;
                char up = char.ToUpperInvariant(ch);
                if (Alphabet.IndexOf(up) < 0 || n == Length) return null;
                c[n++] = up;
            }
            return n == Length ? new string(c) : null;
        }
    }
    public sealed class TokenBucket
    {
        private readonly long _capacity, _perSecond;
        private long _tokens, _lastMs;
        private bool _started;
        public TokenBucket(long capacity, long perSecond) {
            _capacity = capacity; _perSecond = perSecond; _tokens = capacity;
        }
        /// <summary>
        /// The bucket starts full, and the first Take only sets the clock. Refill is elapsed ms
        /// times perSecond over 1000, floored, and _lastMs moves only when a token is gained. At 10
        /// per second, 50 ms gains nothing, but 100 ms gains one. With 10 tokens and reserve 4,
        /// taking 7 fails and deducts nothing, while taking 6 leaves 4.
        /// </summary>
        public bool Take(long amount, long nowMs, long reserve = 0) {
            if (!_started) { _started = true; _lastMs = nowMs; }
            long gained = (nowMs - _lastMs) * _perSecond / 1000;
            if (gained > 0) { _tokens = Math.Min(_capacity, _tokens + gained); _lastMs = nowMs; }
            if (_tokens - reserve < amount) return false;
            _tokens -= amount;
            return true;
        }
    }
    /// <summary>
    /// Times are in milliseconds and relay figures in bytes; the defaults give a relay rate of 256
    /// KiB per second with an 8 MiB burst.
    /// </summary>
    public sealed class LobbyServerOptions
    {
        public int Port = LobbyProtocol.DefaultPort;
        public int MaxMatches = 256, MaxPeers = 1024, MaxPeersPerAddress = 16;
        public int HeartbeatTimeoutMs = 30_000, TicketLifetimeMs = 120_000;
        public int RequestsPerSecond = 10, RequestBurst = 40;
        public int RelayBytesPerSecond = 256 * 1024, RelayBurstBytes = 8 * 1024 * 1024;
        public int SpectatorRelayReserveBytes = 4 * 1024 * 1024;
        public int OrphanGraceMs = 60_000;
        public int AdoptSilenceMs = 2_000, AdoptRecentSilenceMs = 15_000;
        public int PunchFreshMs = 15_000;
        public bool Punch = true;
        public string GameVersion = NetVersion.Game;
        public int MismatchGraceMs = 30_000;
        public int Protocol = LobbyProtocol.Version;
        public Action<string> Log;
    }
}
