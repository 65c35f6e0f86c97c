/*
 * Carries a lockstep session across a host change, either over a direct LiteNetLib connection or
 * through a lobby server. Listen rebuilds the host side on the port remembered from earlier
 * transports. When the host's target holds a parsable lobby ticket, Listen also wraps that
 * transport in a LobbyClient that adopts the match. Connect returns a Join transport that tries
 * the target's direct address first and falls back to joining by lobby code. Update should run
 * every tick: it sets the clock that each Join reads through Now, and it keeps the hosted match's
 * ticket and counts in step with the session.
 */
using System.Collections.Generic;
using WarOfTimes.Sim.Commands;
namespace WarOfTimes.Net.Lobby
{
    public sealed class LobbyMigrationNetwork : IHostMigrationNetwork, IHostProbe, IHostArbiter, System.IDisposable
    {
        private readonly string _lobbyHost;
        private readonly int _lobbyPort;
        public bool SkipDirect, ForceRelay;
        public int DirectTimeoutMs = 3000, JoinRetryMs = 300;
        public LobbyClient HostLobby { get; private set; }
        private readonly List<LobbyClient> _clients = new List<LobbyClient>();
        /// <summary>
        /// _port keeps the first nonzero port seen in an earlier transport and is reused for every
        /// later migration; _now is only ever set by Update.
        /// </summary>
        private int _port; private long _now;
        private Join _join, _probeJoin;
        public LobbyMigrationNetwork(string lobbyHost, int lobbyPort = LobbyProtocol.DefaultPort) {
            _lobbyHost = lobbyHost; _lobbyPort = lobbyPort;
        }
        internal long Now => _now;

        /// <summary>
        /// The previous transport is disposed before the direct host opens on the remembered port.
        /// Any earlier host lobby is dropped, and without a valid ticket only the direct transport
        /// is returned.
        /// </summary>
        public ITransport Listen(ITransport previous, MigrationTarget self) {
            Remember(previous);
            previous.Dispose();
            var direct = DirectMigrationNetwork.HostOnPort(_port);
            HostLobby?.Dispose();
            HostLobby = null;
            if (!LobbyProtocol.TryParseHostTicket(self.LobbyTicket, out _, out _)) return direct;
            HostLobby = new LobbyClient(_lobbyHost, _lobbyPort, null);
            return HostLobby.AdoptMatch(self.LobbyTicket, direct);
        }
        public ITransport Connect(ITransport previous, MigrationTarget newHost) {
            Remember(previous);
            previous.Dispose();
            return _join = new Join(this, newHost);
        }
        public void Dispose() {
            HostLobby?.Dispose(); _join?.Dispose(); _probeJoin?.Dispose();
        }
        public void Abandon() {
            HostLobby?.Abandon(); _join?.Abandon(); _probeJoin?.Abandon();
        }
        public void Update(LockstepSession session, long nowMs) {
            _now = nowMs;
            if (HostLobby == null) return;
            // A session that is no longer host stops advertising: its lobby client is disposed,
            // and later calls return early.
            if (!session.IsHost) { HostLobby.Dispose(); HostLobby = null; return; }
            HostLobby.Update(nowMs);
            // The ticket is copied only once the lobby has issued one, so the session's existing
            // ticket is never overwritten with null.
            if (HostLobby.HostTicket != null) session.LobbyTicket = HostLobby.HostTicket;
            HostLobby.UpdateMatch(session.ConnectedHumans, false, session.Spectators);
        }
        public ITransport Probe(MigrationTarget target) {
            // If the adopted lobby match failed or was replaced, a target with a lobby ticket is
            // reached only through the lobby. Otherwise a direct probe is used, or none when
            // SkipDirect is set.
            if (HostLobby != null && (HostLobby.AdoptError != null || HostLobby.WasReplaced)
                && LobbyProtocol.TryParseHostTicket(target.LobbyTicket, out _, out _))
                return _probeJoin = new Join(this, target, lobbyOnly: true);
            return SkipDirect ? null : DirectMigrationNetwork.ProbeDirect(target);
        }
        public bool Arbitrates(MigrationTarget target) =>
            LobbyProtocol.TryParseHostTicket(target.LobbyTicket, out _, out _);
        public HostClaim Claim => HostLobby?.Claim ?? HostClaim.None;
        /// <summary>
        /// Keeps the first nonzero port: a LiteNetLib transport supplies its own Port, and a Join
        /// supplies its DirectPort, which stays 0 when it went straight to the lobby.
        /// </summary>
        private void Remember(ITransport previous) {
            if (_port == 0 && previous is LiteNetLibTransport lt) _port = lt.Port;
            if (previous is Join j) _port = _port == 0 ? j.DirectPort : _port;
        }
        internal LobbyClient NewClient() =>
            new LobbyClient(_lobbyHost, _lobbyPort, null) { ForceRelay = ForceRelay };

        /// <summary>
        /// A client transport that holds back events until one path connects; until then Send drops
        /// data and TryNextEvent returns only queued events, such as the fallback Disconnected.
        /// </summary>
        private sealed class Join : ITransport, IUnreliableSend
        {
            private readonly LobbyMigrationNetwork _net;
            private readonly MigrationTarget _target;
            private readonly Queue<TransportEvent> _events = new Queue<TransportEvent>();
            private LiteNetLibTransport _direct;
            private LobbyClient _lobby;
            private ITransport _inner;
            private string _code;
            private long _retryAt = -1, _directStart;
            private bool _disposed;
            public int DirectPort { get; }
            public Join(LobbyMigrationNetwork net, MigrationTarget target, bool lobbyOnly = false) {
                _net = net; _target = target;
                // Direct is tried first unless it is disabled, the Join is lobby-only, or the
                // address does not split into ip and port. For example, with DirectTimeoutMs 3000
                // and a start at Now 10000, Poll falls back to the lobby at Now 13000.
                if (!net.SkipDirect && !lobbyOnly
                    && HostMigration.TrySplitAddress(target.Address, out string ip, out int port)) {
                    _direct = LiteNetLibTransport.Join(ip, port, net._port, LockstepSession.ProtocolVersion);
                    DirectPort = _direct.Port;
                    _directStart = net.Now;
                } else {
                    StartLobby();
                }
            }
            public bool IsHost => false;
            private void StartLobby() {
                // A ticket that does not parse ends this Join with a Disconnected event.
                if (!LobbyProtocol.TryParseHostTicket(_target.LobbyTicket, out _code, out _)) {
                    _events.Enqueue(new TransportEvent { Type = TransportEventType.Disconnected }); return;
                }
                _lobby = _net.NewClient();
                // Only the first ready transport is adopted. A failure schedules a retry
                // JoinRetryMs after the current clock, and Poll carries it out.
                _lobby.JoinReady += (t, _) => { if (_inner == null) _inner = t; };
                _lobby.JoinFailed += _ => _retryAt = _net.Now + _net.JoinRetryMs;
                _lobby.JoinByCode(_code, LockstepSession.ProtocolVersion, _target.DataHash, _target.Spectator);
            }
            public void Poll() {
                if (_disposed) return;
                if (_inner != null) { _lobby?.Update(_net.Now); _inner.Poll(); return; }
                if (_direct != null) {
                    _direct.Poll();
                    bool lost = false;
                    while (_direct.TryNextEvent(out var e)) {
                        if (e.Type == TransportEventType.Connected) {
                            // Returning mid-drain loses nothing: the direct transport becomes
                            // _inner, so its remaining events are read after the queued Connected.
                            _events.Enqueue(e); _inner = _direct; _direct = null; return;
                        }
                        if (e.Type == TransportEventType.Disconnected) lost = true;
                    }
                    // The timeout runs on the clock from Update, so it only advances while Update
                    // is being called.
                    if (lost || _net.Now - _directStart >= _net.DirectTimeoutMs) {
                        _direct.Dispose(); _direct = null; StartLobby();
                    }
                    return;
                }
                if (_lobby == null) return;
                _lobby.Update(_net.Now);
                // A _retryAt of -1 means no retry is pending; it is cleared before rejoining, so
                // each failure causes exactly one retry.
                if (_retryAt >= 0 && _net.Now >= _retryAt && _inner == null) {
                    _retryAt = -1;
                    _lobby.JoinByCode(_code, LockstepSession.ProtocolVersion, _target.DataHash, _target.Spectator);
                }
            }
            public bool TryNextEvent(out TransportEvent e) {
                if (_events.Count > 0) { e = _events.Dequeue(); return true; }
                if (_inner != null) return _inner.TryNextEvent(out e);
                e = default; return false;
            }
            public void Send(int peer, byte[] data) => _inner?.Send(peer, data);
            public bool SendUnreliable(int peer, byte[] data) =>
                _inner is IUnreliableSend u && u.SendUnreliable(peer, data);
            public void Abandon() {
                // Abandon and Dispose share _disposed, so whichever runs first is the only one
                // that acts.
                if (_disposed) return; _disposed = true;
                _direct?.Abandon();
                (_inner as LiteNetLibTransport)?.Abandon();
                _lobby?.Abandon();
            }
            public void Dispose() {
                if (_disposed) return; _disposed = true;
                _direct?.Dispose(); _inner?.Dispose(); _lobby?.Dispose();
            }
        }
    }
}
