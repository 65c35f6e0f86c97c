using System;
using System.Collections.Generic;

namespace WarOfTimes.Net.Lobby
{
    /// <summary>
    /// A Transport that carries one match over the lobby server, for players whose
    /// networks cannot reach each other directly (every CGNAT'd phone on the same
    /// cellular pool, or the Korean-Japanese-German triangle).
    ///
    /// The relay is one more bearer for the same wire: the host hands it the same
    /// bytes it would have given its direct transport, addressed by relay slot so the
    /// lobby knows which connection to forward them to. The peer id carries no
    /// meaning outside one match, and none of it reaches the Simulation.
    ///
    /// On a client there is only ever one remote, the host, and it is reached through
    /// relay slot 0; the lobby already identifies the connection.
    /// </summary>
    public sealed class RelayTransport : ITransport, IPeerAddresses, IDisconnectNotice, IUnreliableSend, IHostReplaced, ISendBacklog
    {
        /// <summary>
        /// On the host, peer ids from this up to this plus the slot count are relayed
        /// slots; any other id is a connection on the direct transport.
        /// </summary>
        public const int RelayPeerBase = 100;

        private readonly LobbyClient _lobby;
        private readonly ITransport _direct;          // null on a client
        private readonly Queue<TransportEvent> _events = new Queue<TransportEvent>();
        /// <summary>
        /// There is one entry per relay slot; a host's relayed peer id is RelayPeerBase plus the
        /// index.
        /// </summary>
        private readonly bool[] _open = new bool[LobbyProtocol.RelaySlots]; // index = relay slot
        private bool _disposed;
        private bool _replaced;   // we gave the connection away, we no longer own it
        private byte[] _notice;

        /// <summary>
        /// True once the connection has been handed over to a new owner, so whoever
        /// dismantles the lobby keeps the transport rather than killing it.
        /// </summary>
        bool IHostReplaced.HostReplaced { get => _replaced; }
        internal void MarkReplaced() => _replaced = true;

        public bool IsHost { get; }

        /// <summary>Links currently relaying, 0..n: for the start screen's note about what the match is riding on.</summary>
        public int RelayedPeers { get { int n = 0; foreach (bool o in _open) if (o) n++; return n; } }

        internal RelayTransport(LobbyClient lobby, ITransport direct, bool host)
        {
            _lobby  = lobby;
            _direct = direct;
            IsHost  = host;
        }

        // ---- ITransport -----------------------------------------------------

        public void Send(int peer, byte[] data)
        {
            if (_disposed) return;
            // A client's only remote is slot 0; anything sent before that slot opens is dropped.
            if (!IsHost) { if (_open[0]) _lobby.SendRelay(0, data); return; }

            // Peer ids are RelayPeerBase + slot, so one comparison says whether
            // this travels over the lobby or over the connection we started on.
            int slot = peer - RelayPeerBase;
            // Data for a closed relay slot is dropped. Any other id goes to the direct transport,
            // and with none it is dropped.
            if (slot >= 0 && slot < _open.Length) { if (_open[slot]) _lobby.SendRelay(slot, data); }
            else _direct?.Send(peer, data);
        }

        public bool SendUnreliable(int peer, byte[] data)
        {
            if (_disposed) return false;
            if (!IsHost) return _open[0] && _lobby.SendRelayUnreliable(0, data);

            int slot = peer - RelayPeerBase;
            if (slot >= 0 && slot < _open.Length)
                return _open[slot] && _lobby.SendRelayUnreliable(slot, data);
            // A direct transport that cannot send unreliably returns false, so the caller sends
            // reliably instead.
            return _direct is IUnreliableSend u && u.SendUnreliable(peer, data);
        }

        public int ReliableBacklog(int peer)
        {
            if (_disposed) return 0;
            int slot = peer - RelayPeerBase;
            // On a client there is exactly one remote, and it is reached over the lobby: its
            // backlog is the whole of what the outbox is still holding.
            if (!IsHost || slot >= 0 && slot < _open.Length) return _lobby.ReliableBacklog;
            return _direct is ISendBacklog b ? b.ReliableBacklog(peer) : 0;
        }

        /// <summary>A direct peer has an address where a relayed peer has none.</summary>
        public string AddressOf(int peer)
        {
            if (!IsHost) return null;
            int slot = peer - RelayPeerBase;
            if (slot >= 0 && slot < _open.Length) return null;
            return _direct is IPeerAddresses a ? a.AddressOf(peer) : null;
        }

        /// <summary>Kept for the relayed peers, to whom the host sends it on Dispose, and handed on to the direct transport.</summary>
        public void SetDisconnectNotice(byte[] data)
        {
            _notice = data;
            // The direct transport keeps its own copy and sends it when it is itself disposed.
            if (_direct is IDisconnectNotice d) d.SetDisconnectNotice(data);
        }

        public void Poll()
        {
            if (_disposed) return;
            _lobby.Pump();
            _direct?.Poll();
        }

        public bool TryNextEvent(out TransportEvent e)
        {
            // Direct events are drained before relayed ones, so within one poll the two bearers
            // are not interleaved by arrival.
            if (_direct != null && _direct.TryNextEvent(out e)) return true;
            if (_events.Count > 0) { e = _events.Dequeue(); return true; }
            e = default;
            return false;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // No Disconnected events are queued here: Closed ignores every slot once _disposed is
            // set.
            for (int i = 0; i < _open.Length; i++)
                if (_open[i])
                {
                    if (_notice != null && IsHost) { _lobby.SendRelay(i, _notice); _lobby.LastWordsRelay(i, _notice); } // what a dropped LiteNetLib link would have said
                    _open[i] = false; _lobby.CloseRelay(i);
                }
            _direct?.Dispose();
        }

        /// <summary>Gives up the transport without closing the relayed links or sending the notice.</summary>
        public void Abandon()
        {
            if (_disposed) return;
            _disposed = true;
            // Only LiteNetLib can stop without saying goodbye; any other direct transport can only
            // be disposed.
            if (_direct is LiteNetLibTransport l) l.Abandon();
            else _direct?.Dispose();
        }

        // ---- Receiving ------------------------------------------------------

        private int PeerOf(int slot) => IsHost ? RelayPeerBase + slot : 0;

        internal void Opened(int slot)
        {
            // A repeated open is ignored, so each opening yields exactly one Connected event.
            if (_disposed || slot >= _open.Length || _open[slot]) return;
            _open[slot] = true;
            _events.Enqueue(new TransportEvent { Type = TransportEventType.Connected, Peer = PeerOf(slot) });
        }

        internal void Closed(int slot)
        {
            if (_disposed || slot >= _open.Length || !_open[slot]) return;
            _open[slot] = false;
            _events.Enqueue(new TransportEvent { Type = TransportEventType.Disconnected, Peer = PeerOf(slot) });
        }

        internal void Received(int slot, byte[] payload)
        {
            // Payloads for a slot that is not open are dropped.
            if (_disposed || slot >= _open.Length || !_open[slot]) return;
            _events.Enqueue(new TransportEvent { Type = TransportEventType.Data, Peer = PeerOf(slot), Data = payload });
        }

        /// <summary>The lobby server itself went away: everything that was riding on it is over.</summary>
        internal void LobbyLost()
        {
            // Closed skips slots that are already shut, so only open links report Disconnected,
            // and a second call does nothing.
            for (int i = 0; i < _open.Length; i++) Closed(i);
        }
    }
}
