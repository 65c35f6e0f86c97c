/*
 * LobbyMsg is a one-byte message code, and LobbyStats holds five integer counts.
 */
namespace WarOfTimes.Net.Lobby
{
    public enum LobbyMsg : byte
    {
        /// <summary>
        /// The codes come in two blocks, 1 to 10 and 20 to 27; 0 names no member, so
        /// default(LobbyMsg) matches none.
        /// </summary>
        Register = 1,
        Heartbeat = 2,
        Unregister = 3,
        List = 4,
        Join = 5,
        RelayOpen = 6,
        Relay = 7,
        RelayClose = 8,
        Adopt = 9,
        LastWords = 10,
        Registered = 20,
        MatchList = 21,
        JoinInfo = 22,
        Error = 23,
        RelayOpened = 24,
        RelayClosed = 25,
        Replaced = 26,
        ServerInfo = 27,
    }

    public struct LobbyStats
    {
        public int Matches;
        public int OpenMatches;
        public int Players;
        public int Spectators;
        public int Connections;
    }
}
