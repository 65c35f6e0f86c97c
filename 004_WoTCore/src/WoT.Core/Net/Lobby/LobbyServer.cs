using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using LiteNetLib;
using WarOfTimes.Sim.Commands;

namespace WarOfTimes.Net.Lobby
{
    /// <summary>
    /// The match-making and relay server (<i>not</i> a game host). Clients connect with the
    /// lobby key: a host registers a match (listing + secret), joiners list matches and ask
    /// to join, and the two ends then punch through or open a relay slot. Single-threaded:
    /// <see cref="Update"/> drives NAT-punch polling and the timeouts. Capacity-limited and
    /// fully validated: malformed or spoofed messages are dropped, idle matches expire, relay
    /// slots are fixed per match, and every connection gets a request token bucket.
    /// </summary>
    public sealed class LobbyServer : System.IDisposable
    {
        /// <summary>
        /// Shown when the host left and nobody adopted the match within the grace window —
        /// clients recognise it and are shown the actual situation.
        /// </summary>
        public const string OrphanedReason =
            "the host left; a new host is taking over (try again in a few seconds)";
        private readonly LobbyServerOptions _o;
        private readonly NetManager _net;
        private readonly EventBasedNetListener _listener = new EventBasedNetListener();
        private readonly EventBasedNatPunchListener _nat = new EventBasedNatPunchListener();
        private readonly Dictionary<string, Match> _matches = new Dictionary<string, Match>();
        private readonly List<Match> _order = new List<Match>();
        private readonly Dictionary<string, int> _perAddress = new Dictionary<string, int>();
        // Clients on another lobby protocol: they are told why, then dropped once their
        // mismatch grace runs out.
        private readonly List<Client> _mismatched = new List<Client>();
        private long _now;

        public LobbyServer(LobbyServerOptions options)
        {
            // A null options object runs on defaults.
            _o = options ?? new LobbyServerOptions();
            _net = new NetManager(_listener)
            {
                AutoRecycle = false,
                UpdateTime = 5,
                DisconnectTimeout = 10000,
                NatPunchEnabled = true,
            };
            _net.NatPunchModule.Init(_nat);
            _listener.ConnectionRequestEvent += OnConnectionRequest;
            _listener.PeerConnectedEvent += OnConnected;
            _listener.PeerDisconnectedEvent += (peer, info) =>
            {
                var goneClient = peer.Tag as Client;
                // A closing peer may attach its final messages to the disconnect.
                if (goneClient != null && info.AdditionalData != null && info.AdditionalData.AvailableBytes > 0)
                    LastWords(goneClient, info.AdditionalData.GetRemainingBytes());
                OnDisconnected(peer, info.Reason.ToString());
            };
            _listener.NetworkReceiveEvent += (peer, reader, channel, method) =>
            {
                var data = reader.GetRemainingBytes();
                // AutoRecycle is off, so the reader is returned here by hand. The bytes are copied
                // out first because the reader must not be touched after Recycle.
                reader.Recycle();
                if (!(peer.Tag is Client c)) return;
                try { Handle(c, data, method == DeliveryMethod.Unreliable); }
                catch (System.FormatException e) { Log(c.Address + ": bad message (" + e.Message + ")"); }
            };
            _nat.NatIntroductionRequest += OnIntroductionRequest;
            // Start returns false when the port cannot be bound.
            if (!_net.Start(_o.Port))
                throw new SocketException((int)SocketError.AddressAlreadyInUse);
            Log($"lobby listening on UDP {Port} (lobby protocol {_o.Protocol}" +
                (string.IsNullOrEmpty(_o.GameVersion) ? "" : ", game version " + _o.GameVersion) +
                (_o.Punch ? "" : ", relay only: no NAT punch") + ")");
        }

        public int Port => _net.LocalPort;
        public int MatchCount => _matches.Count;
        public int PeerCount { get; private set; }
        /// <summary>Total payload bytes relayed — for the capacity log line.</summary>
        public long RelayedBytes { get; private set; }
        /// <summary>Relayed messages sent as unreliable datagrams.</summary>
        public long RelayedUnreliable { get; private set; }
        /// <summary>NAT introductions brokered.</summary>
        public int Introductions { get; private set; }
        /// <summary>Connections turned away for a lobby-protocol mismatch.</summary>
        public int VersionMismatches { get; private set; }

        /// <summary>
        /// Snapshot for the admin dashboard.
        /// </summary>
        public LobbyStats Stats()
        {
            var s = new LobbyStats {Matches = _order.Count, Connections = PeerCount};
            foreach (var m in _order)
            {
                if (m.Open) s.OpenMatches++;
                s.Players += m.HumansJoined;
                s.Spectators += m.Spectators;
            }
            return s;
        }

        /// <summary>For the admin dashboard: is the match <paramref name="code"/> waiting?</summary>
        public bool HasMatch(string code) => code != null && _matches.ContainsKey(code);
        /// <summary>
        /// Is <paramref name="code"/> unowned — its host gone, adopt grace running?
        /// </summary>
        public bool IsOrphaned(string code) => code != null
            && _matches.TryGetValue(code, out var m) && m.OrphanedAtMs >= 0;
        /// <summary>Orphaned matches right now (gone host, no new one yet) — for the dashboard.</summary>
        public int OrphanCount
        {
            get { int n = 0; foreach (var m in _order) if (m.OrphanedAtMs >= 0) n++; return n; }
        }

        // ---- driving ----

        public void Update(long nowMs)
        {
            _now = nowMs;
            _net.PollEvents();
            _net.NatPunchModule.PollEvents();
            // Walks backwards because entries are removed during the loop.
            for (int i = _mismatched.Count - 1; i >= 0; i--)
            {
                if (nowMs >= _mismatched[i].DropAtMs)
                {
                    var c = _mismatched[i];
                    _mismatched.RemoveAt(i);
                    // The disconnect carries the reason again, so it lands even if the
                    // first copy was lost.
                    var nak = ServerInfo(c);
                    c.Peer.Disconnect(nak, 0, nak.Length);
                }
            }
            // Walks backwards because RemoveMatch takes entries out of _order.
            for (int i = _order.Count - 1; i >= 0; i--)
            {
                var m = _order[i];
                if (m.OrphanedAtMs >= 0)
                    // Nobody adopted it in time: the relay is long dead, just record it.
                    { if (nowMs - m.OrphanedAtMs > _o.OrphanGraceMs) RemoveMatch(m, "no new host adopted it"); continue; }
                if (nowMs - m.LastHeartbeatMs > _o.HeartbeatTimeoutMs)
                {
                    // The host is told before the match is removed, while m.Host is still set.
                    Send(m.Host, Error(LobbyMsg.Heartbeat, "the match expired (no heartbeat)"));
                    RemoveMatch(m, "expired");
                    continue;
                }
                if (m.Tickets.Count > 0)
                {
                    List<ulong> expired = null;
                    foreach (var kv in m.Tickets)
                        if (kv.Value.ExpiresMs < nowMs) (expired ??= new List<ulong>()).Add(kv.Key);
                    if (expired != null)
                        foreach (var t in expired) m.Tickets.Remove(t);
                }
            }
        }

        public void Dispose() => _net.Stop(sendDisconnectMessages: true);

        private void Log(string text) => _o.Log?.Invoke(text);

        // ---- connection handshake ----

        private void OnConnectionRequest(ConnectionRequest request)
        {
            string address = request.RemoteEndPoint.Address.ToString();
            _perAddress.TryGetValue(address, out int fromThisAddress);
            if (PeerCount >= _o.MaxPeers || fromThisAddress >= _o.MaxPeersPerAddress)
            {
                request.Reject(Error(0, "the lobby is full, try again later"));
                return;
            }
            int protocol;
            string gameVersion = "";
            try
            {
                // Any malformed handshake, including a throw from the reader, becomes protocol -1.
                // The game version is read only after a valid key and capped at 32 characters.
                protocol = NetVersion.ParseKey(request.Data.GetString(), LobbyProtocol.KeyName);
                if (protocol >= 0 && request.Data.AvailableBytes > 0)
                    gameVersion = request.Data.GetString(32);
            }
            catch (System.Exception) { protocol = -1; }
            if (protocol < 0)
            {
                // Rejected without a reason, as the peer did not present the lobby key.
                request.Reject();
                return;
            }
            var peer = request.Accept();
            // The Tag carries the parsed versions to OnConnected.
            if (peer != null) peer.Tag = new Client { Protocol = protocol, GameVersion = gameVersion ?? "" };
        }

        private void OnConnected(NetPeer peer)
        {
            string address = peer.Address.ToString();
            // Falls back to a fresh Client if the Tag was lost, so the handler can still run.
            var c = peer.Tag as Client ?? new Client();
            c.Peer = peer;
            c.Address = address;
            c.Requests = new TokenBucket(_o.RequestBurst, _o.RequestsPerSecond);
            c.LastMessageMs = _now;
            peer.Tag = c;
            // Counts start only once the connection completes. They are undone in OnDisconnected.
            _perAddress.TryGetValue(address, out int n);
            _perAddress[address] = n + 1;
            PeerCount++;
            if (c.Protocol != _o.Protocol)
            {
                // A newer or older lobby: hear the reason, then the drop.
                c.Mismatch = NetVersion.MismatchText(
                    "this lobby", "lobby protocol", _o.Protocol, _o.GameVersion, c.Protocol, c.GameVersion);
                c.DropAtMs = _now + _o.MismatchGraceMs;
                _mismatched.Add(c);
                VersionMismatches++;
                Log($"{address}: lobby protocol {c.Protocol} client{(c.GameVersion.Length > 0 ? " (" + c.GameVersion + ")" : "")} told the versions differ");
            }
            // Every client gets ServerInfo, and a mismatched one gets it with the compatibility
            // flag at 0 and the reason text.
            Send(c, ServerInfo(c));
        }

        private void OnDisconnected(NetPeer peer, string reason)
        {
            if (!(peer.Tag is Client c)) return;
            // Clearing the Tag makes a second disconnect event return early instead of
            // decrementing the counts again.
            peer.Tag = null;
            PeerCount--;
            _mismatched.Remove(c);
            if (_perAddress.TryGetValue(c.Address, out int n))
            {
                if (n <= 1) _perAddress.Remove(c.Address); else _perAddress[c.Address] = n - 1;
            }
            if (c.Relaying != null)
                CloseRelay(c.Relaying, c.RelaySlot, "the joiner left the lobby");
            if (c.Hosting != null)
            {
                // An open match has not started, so it is dropped outright.
                if (c.Hosting.Open)
                    RemoveMatch(c.Hosting, "host disconnected (" + reason + ")");
                else
                    // A closed match is under way: keep it for a new host to adopt.
                    Orphan(c.Hosting, "host disconnected (" + reason + ")");
            }
        }

        /// <summary>
        /// The leaving peer's final messages: re-deliver the RELAY messages it packed
        /// into its disconnect so queued data actually goes out. Ownership rules are
        /// the live path's (HandleRelay); anything else but a heartbeat is ignored.
        /// </summary>
        private void LastWords(Client c, byte[] data)
        {
            // A version-mismatched peer's final messages are ignored like its live ones.
            if (c.Mismatch != null) return;
            try
            {
                var reader = new ByteReader(data);
                if ((LobbyMsg)reader.Byte() != LobbyMsg.LastWords) return;
                // At most 16 packed messages are accepted; a larger count fails as a bad message.
                int count = reader.Int32Checked(0, 16);
                for (int i = 0; i < count; i++)
                {
                    var m = reader.Bytes();
                    if (m.Length > 0 && (LobbyMsg)m[0] == LobbyMsg.Relay) HandleRelay(c, m);
                    // A final heartbeat still updates the match's state.
                    else if (m.Length > 0 && (LobbyMsg)m[0] == LobbyMsg.Heartbeat) Handle(c, m);
                }
            }
            catch (System.FormatException e)
            {
                Log(c.Address + ": bad last words (" + e.Message + ")");
            }
        }

        /// <summary>
        /// The host is gone but the match isn't: its relay slots are closed, and the match
        /// keeps its code while a new host may adopt it (see OrphanGraceMs).
        /// </summary>
        private void Orphan(Match m, string reason)
        {
            // Slots are closed before Host is cleared, so a still-connected old host (the adopt
            // case) hears which slots went.
            for (int i = 0; i < m.Relay.Length; i++) CloseRelay(m, i, "the host left");
            // Hosting is cleared only if it still points at this match.
            if (m.Host != null && m.Host.Hosting == m) m.Host.Hosting = null;
            m.Host = null;
            m.OrphanedAtMs = _now;
            // Half of long.MinValue keeps `_now - HostPunchAtMs` from overflowing. It stays a huge
            // positive gap, so the host never reads as freshly punched. Full long.MinValue would
            // wrap negative and pass the freshness test.
            m.HostPunchAtMs = long.MinValue / 2;   // nothing may be introduced to a gone host
            // Queued introductions were aimed at the gone host's endpoints.
            m.Pending.Clear();
            Log($"{m.Code}: {reason}; waiting {_o.OrphanGraceMs / 1000} s for a new host");
        }

        // ---- messages ----

        private void Handle(Client c, byte[] data, bool unreliable = false)
        {
            if (data.Length == 0) return;
            // Note the end of a long silence for Adopt's recent-silence check.
            if (_now - c.LastMessageMs >= _o.AdoptSilenceMs) c.SilenceEndedMs = _now;
            c.LastMessageMs = _now;
            var type = (LobbyMsg)data[0];
            if (type == LobbyMsg.Relay) { HandleRelay(c, data, unreliable); return; }
            // Unreliable non-relay messages are dropped without a reply.
            if (unreliable) return;    // matchmaking is reliable-only
            if (c.Mismatch != null)
            {
                // A version-mismatched peer is being told about it — honouring its
                // requests would half-join it before its disconnect lands.
                switch (type)
                {
                    case LobbyMsg.Relay: case LobbyMsg.LastWords: break;
                    // Even the mismatch reply costs a token, so a flooding mismatched peer gets
                    // few replies.
                    default: if (c.Requests.Take(1, _now)) Send(c, Error(type, c.Mismatch)); break;
                }
                return;
            }
            // One token per request. Relay traffic returned above and is charged to the match's
            // bandwidth instead.
            if (!c.Requests.Take(1, _now))
            {
                Send(c, Error(type, "rate limited: slow down"));
                return;
            }
            var r = new ByteReader(data, 1, data.Length - 1);
            switch (type)
            {
                case LobbyMsg.Register: Register(c, LobbyListing.Read(r)); break;
                case LobbyMsg.Heartbeat:
                {
                    int players = r.Byte();
                    bool open = r.Byte() != 0;
                    int spectators = r.Byte();
                    if (c.Hosting == null) { Send(c, Error(type, "not hosting a match")); break; }
                    c.Hosting.HumansJoined = players;
                    c.Hosting.Open = open;
                    c.Hosting.Spectators = spectators;
                    c.Hosting.LastHeartbeatMs = _now;
                    break;
                }
                case LobbyMsg.Adopt: Adopt(c, r); break;
                case LobbyMsg.Unregister:
                    if (c.Hosting != null) RemoveMatch(c.Hosting, "unregistered by the host");
                    break;
                case LobbyMsg.List: ListMatches(c, r); break;
                case LobbyMsg.Join: IssueTicket(c, r); break;
                case LobbyMsg.RelayOpen: RelayOpen(c, r); break;
                case LobbyMsg.RelayClose:
                {
                    if (c.Relaying != null) CloseRelay(c.Relaying, c.RelaySlot, "closed by the joiner");
                    else
                    {
                        int slot = r.Byte();   // hosts can close individual nodes' slots
                        // The slot is range-checked before indexing Relay; an empty slot is
                        // ignored.
                        if (c.Hosting != null && slot < LobbyProtocol.RelaySlots && c.Hosting.Relay[slot] != null)
                            CloseRelay(c.Hosting, slot, "closed by the host");
                    }
                    break;
                }
                default: Send(c, Error(type, "unknown request")); break;
            }
        }

        private void Register(Client c, LobbyListing listing)
        {
            if (c.Hosting != null) { Send(c, Error(LobbyMsg.Register, "already hosting a match")); return; }
            if (_matches.Count >= _o.MaxMatches) { Send(c, Error(LobbyMsg.Register, "the lobby is full, try again later")); return; }
            string code;
            // Draws again on a collision with a live code.
            do code = JoinCodes.New(); while (_matches.ContainsKey(code));
            var m = new Match
            {
                Code = code,
                Secret = LobbyProtocol.RandomUInt64(),    // revealed only to c (the host)
                Listing = listing,
                Host = c,
                LastHeartbeatMs = _now,
                Bandwidth = new TokenBucket(_o.RelayBurstBytes, _o.RelayBytesPerSecond),
            };
            // _matches and _order always hold the same matches. _order keeps registration order
            // for listing and the Update sweep.
            _matches[code] = m;
            _order.Add(m);
            c.Hosting = m;
            var w = new ByteWriter(64);
            w.Byte((byte)LobbyMsg.Registered);
            w.String(code);
            w.UInt64(m.Secret);
            Send(c, w.ToArray());
            Log($"{code}: registered by {c.Address} \"{listing.Name}\" ({listing.Size}, {listing.HumansWanted}/{listing.Players} humans, protocol {listing.GameProtocol})");
        }

        /// <summary>
        /// A match gets a new owner. The code names the match and the secret proves the
        /// caller came from its host; the new secret invalidates whatever the old host
        /// still holds. A connected old host is only replaced once it has fallen silent
        /// or was silent recently; it is told, and the match is orphaned first.
        /// </summary>
        private void Adopt(Client c, ByteReader r)
        {
            string code = JoinCodes.Normalise(r.String());
            ulong secret = r.UInt64();
            // An unknown code and a wrong secret get the same reply, so the reply does not tell
            // whether a code exists.
            if (code == null || !_matches.TryGetValue(code, out var m) || m.Secret != secret)
            {
                Send(c, Error(LobbyMsg.Adopt, "no match with that code"));
                return;
            }
            // Checked after the code, so a wrong code still gets the uniform reply.
            if (c.Hosting != null) { Send(c, Error(LobbyMsg.Adopt, "already hosting a match")); return; }
            if (m.Host != null)
            {
                long sinceLast = _now - m.Host.LastMessageMs;
                // An old host that is still talking keeps the match, unless it came back
                // from a silence only lately (within AdoptRecentSilenceMs).
                bool recentlySilent = _now - m.Host.SilenceEndedMs <= _o.AdoptRecentSilenceMs;
                // Refused only while the old host spoke within AdoptSilenceMs and has had no such
                // gap within AdoptRecentSilenceMs. With AdoptSilenceMs 3000, a host last heard
                // 1000 ms ago with no recent gap keeps the match.
                if (sinceLast < _o.AdoptSilenceMs && !recentlySilent)
                { Send(c, Error(LobbyMsg.Adopt, "its host is still connected (try again)")); return; }
                // Tell the old host it was replaced, then orphan the match.
                var w = new ByteWriter(64);
                w.Byte((byte)LobbyMsg.Replaced);
                w.String(code);
                Send(m.Host, w.ToArray());
                // Orphan clears m.Host and the relay slots, so the adopter starts with an empty
                // relay.
                Orphan(m, recentlySilent && sinceLast < _o.AdoptSilenceMs
                    ? "its host was silent for a while"
                    : $"its host fell silent ({sinceLast} ms)");
            }
            m.Host = c;
            c.Hosting = m;
            // A fresh secret, so anything the previous host held stops working for adopts and
            // punches.
            m.Secret = LobbyProtocol.RandomUInt64();
            // -1 ends the orphan state, and the Update sweep treats the match as live again.
            m.OrphanedAtMs = -1;
            // This stops the heartbeat sweep from expiring the match before the new host's first
            // heartbeat.
            m.LastHeartbeatMs = _now;
            var reply = new ByteWriter(64);
            reply.Byte((byte)LobbyMsg.Registered);
            reply.String(code);
            reply.UInt64(m.Secret);
            Send(c, reply.ToArray());
            Log(code + ": adopted by " + c.Address + " (new host)");
        }

        private void ListMatches(Client c, ByteReader r)
        {
            int protocol = r.Int32Checked(0, int.MaxValue);
            ulong hash = r.UInt64();
            bool spectateOnly = r.Byte() != 0;
            var found = new List<Match>();
            foreach (var m in _order)
                if ((m.Open || (spectateOnly && m.Listing.AllowsSpectators && m.OrphanedAtMs < 0))
                    && m.Listing.GameProtocol == protocol && m.Listing.DataHash == hash && found.Count < LobbyProtocol.MaxListed)
                    found.Add(m);
            var w = new ByteWriter(64);
            w.Byte((byte)LobbyMsg.MatchList);
            w.VarUInt((ulong)found.Count);
            foreach (var m in found) Info(m).Write(w);
            Send(c, w.ToArray());
        }

        private void IssueTicket(Client c, ByteReader r)
        {
            string code = JoinCodes.Normalise(r.String());
            int protocol = r.Int32Checked(0, int.MaxValue);
            ulong hash = r.UInt64();
            bool wantSpectate = r.Byte() != 0;
            if (code == null || !_matches.TryGetValue(code, out var m)) { Send(c, Error(LobbyMsg.Join, "no match with that code")); return; }
            // Orphaned matches refuse joins before any version check, with the text clients
            // recognise.
            if (m.OrphanedAtMs >= 0) { Send(c, Error(LobbyMsg.Join, OrphanedReason)); return; }
            if (m.Listing.GameProtocol != protocol)
                { Send(c, Error(LobbyMsg.Join, NetVersion.MismatchText("its host", "game protocol", m.Listing.GameProtocol, "", protocol, c.GameVersion))); return; }
            if (m.Listing.DataHash != hash) { Send(c, Error(LobbyMsg.Join, "different game data")); return; }
            if (m.Host == c) { Send(c, Error(LobbyMsg.Join, "that is your own match")); return; }
            if (wantSpectate && !m.Listing.AllowsSpectators) { Send(c, Error(LobbyMsg.Join, "the match doesn't allow spectators")); return; }
            // The ticket doubles as the joiner's number in the NAT token.
            ulong ticket = LobbyProtocol.RandomUInt64();
            // A ticket is not consumed by use here; it lives until the Update sweep removes it
            // after TicketLifetimeMs.
            m.Tickets[ticket] = new Ticket
            {
                ExpiresMs = _now + _o.TicketLifetimeMs,
                Spectator = wantSpectate,
            };
            // The joiner learns the whole match along with its ticket.
            var w = new ByteWriter(64);
            w.Byte((byte)LobbyMsg.JoinInfo);
            w.UInt64(ticket);
            // 1 tells the joiner that punching is offered; 0 means relay only.
            w.Byte((byte)(_o.Punch ? 1 : 0));
            Info(m).Write(w);
            Send(c, w.ToArray());
            Log($"{code}: {(wantSpectate ? "spectator" : "join")} ticket for {c.Address}");
        }

        /// <summary>
        /// A joiner with a valid ticket takes a free relay slot: 0..6 for players,
        /// 7 and up for spectators.
        /// </summary>
        private void RelayOpen(Client c, ByteReader r)
        {
            string code = JoinCodes.Normalise(r.String());
            ulong ticket = r.UInt64();
            if (code == null || !_matches.TryGetValue(code, out var m) || !m.Tickets.TryGetValue(ticket, out var t))
                { Send(c, Error(LobbyMsg.RelayOpen, "no such match or the join ticket expired")); return; }
            if (m.OrphanedAtMs >= 0) { Send(c, Error(LobbyMsg.RelayOpen, OrphanedReason)); return; }
            if (c.Relaying != null) { Send(c, Error(LobbyMsg.RelayOpen, "already relaying")); return; }
            // Spectators search from MaxRelaySlots to the end of the array. Players search only
            // the first MaxRelaySlots entries, so neither kind can take the other's slots.
            int slot = t.Spectator ? System.Array.IndexOf(m.Relay, null, LobbyProtocol.MaxRelaySlots) : System.Array.IndexOf(m.Relay, null, 0, LobbyProtocol.MaxRelaySlots);
            if (slot < 0)
                { Send(c, Error(LobbyMsg.RelayOpen, t.Spectator ? "the match's relay has no room for more spectators" : "the match's relay is full")); return; }
            m.Relay[slot] = c;
            c.Relaying = m;
            c.RelaySlot = slot;
            // Both ends learn the slot.
            Send(c, Frame(LobbyMsg.RelayOpened, slot));
            // Host is non-null here because orphaned matches were refused above.
            Send(m.Host, Frame(LobbyMsg.RelayOpened, slot));
            Log($"{m.Code}: relay slot {slot} opened for {c.Address}{(t.Spectator ? " (spectator)" : "")}");
        }

        /// <summary>
        /// A relayed message: prefix [type][slot]. From a joiner the slot is implied (it's
        /// the joiner's only slot); from the host the slot selects which joiner. The slot
        /// byte is rewritten for the recipient: the host sees the sender's slot, a joiner
        /// sees 0. Every message is charged to the match's bandwidth bucket; running out
        /// closes the slot. Unreliable messages too big for one datagram are dropped.
        /// </summary>
        private void HandleRelay(Client c, byte[] data, bool unreliable = false)
        {
            // A relay message needs at least the type byte and the slot byte.
            if (data.Length < 2) return;
            Match m;
            int slot;
            Client recipient;
            if (c.Relaying != null)            // from a joiner: slot is implied
            {
                m = c.Relaying;
                slot = c.RelaySlot;
                recipient = m.Host;
            }
            else if (c.Hosting != null)       // from the host: slot picks the joiner
            {
                m = c.Hosting;
                slot = data[1];
                // A slot outside the array or with no joiner is dropped silently.
                if (slot >= LobbyProtocol.RelaySlots || (recipient = m.Relay[slot]) == null) return;
            }
            else return;
            bool priority = IsSpectatorSlot(slot);
            // The whole message, prefix included, is charged to the match's shared bucket.
            if (!m.Bandwidth.Take(data.Length, _now, priority ? _o.SpectatorRelayReserveBytes : 0))
                { CloseRelay(m, slot, priority ? "relay bandwidth cap reached (spectators)" : "relay bandwidth cap reached"); return; }
            // The slot byte is rewritten in place. Example: the host sends [Relay][3] and the
            // joiner in slot 3 receives [Relay][0]; that joiner's reply reaches the host as
            // [Relay][3].
            data[1] = (byte)(recipient == m.Host ? slot : 0);
            // An oversized unreliable message is dropped after the charge and is not counted in
            // RelayedBytes.
            if (unreliable && data.Length > recipient.Peer.GetMaxSinglePacketSize(DeliveryMethod.Unreliable))
                return;
            RelayedBytes += data.Length;
            if (unreliable) RelayedUnreliable++;
            recipient.Peer.Send(data, unreliable ? DeliveryMethod.Unreliable : DeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Relay slots 7 and up carry spectators.
        /// </summary>
        private static bool IsSpectatorSlot(int slot) => slot >= LobbyProtocol.MaxRelaySlots;

        private void CloseRelay(Match m, int slot, string reason)
        {
            // Guards RelaySlot's -1 "no slot" value and out-of-range host bytes.
            if (slot < 0 || slot >= LobbyProtocol.RelaySlots) return;
            var c = m.Relay[slot];
            if (c == null) return;
            // Both sides of the link are cleared before anyone is told.
            m.Relay[slot] = null;
            c.Relaying = null;
            c.RelaySlot = -1;
            // The joiner sees its slot as 0, matching the relay's slot rewrite, while the host
            // sees the real slot.
            Send(c, Closed(0, reason));
            // Host is null while the match is orphaned.
            if (m.Host != null) Send(m.Host, Closed(slot, reason));
            Log($"{m.Code}: relay slot {slot} closed: {reason}");
        }

        private void RemoveMatch(Match m, string reason)
        {
            // Slots are closed while Host is still set, so the host is told about each one before
            // the match leaves both collections.
            for (int i = 0; i < m.Relay.Length; i++) CloseRelay(m, i, "the match is gone: " + reason);
            _matches.Remove(m.Code);
            _order.Remove(m);
            if (m.Host != null && m.Host.Hosting == m) m.Host.Hosting = null;
            Log(m.Code + ": removed (" + reason + ")");
        }

        // ---- NAT introductions ----

        /// <summary>
        /// Both sides of a pair reach here around the same time; whichever side is not the
        /// host is held briefly and released the moment the host's side has punched. If the
        /// host never shows — or its last punch is stale — nothing is forwarded and the
        /// lobby's relay assignment stands.
        /// </summary>
        private void OnIntroductionRequest(IPEndPoint local, IPEndPoint remote, string token)
        {
            // Malformed tokens are ignored without reply.
            if (!LobbyProtocol.TryParseToken(token, out bool hostSide, out string code, out ulong secret)) return;
            if (!_matches.TryGetValue(code, out var m)) return;
            if (hostSide)
            {
                // Only the current secret counts. After an adopt, the old host's secret no longer
                // matches and its punches are ignored.
                if (secret != m.Secret || m.Host == null) return;
                m.HostLocal = local;
                m.HostRemote = remote;
                m.HostPunchAtMs = _now;
                foreach (var p in m.Pending)
                    if (_now - p.AtMs < _o.PunchFreshMs) Introduce(m, p.Local, p.Remote, p.Token);
                m.Pending.Clear();
                return;
            }
            // On the joiner side the token's number is a ticket of this match, not the match
            // secret.
            if (!m.Tickets.ContainsKey(secret)) return;  // not issued for this match
            // An unpunched host holds MinValue/2, so the joiner is queued rather than introduced.
            if (_now - m.HostPunchAtMs < _o.PunchFreshMs)
                Introduce(m, local, remote, token);
            else if (m.Pending.Count < 16)
                m.Pending.Add(new PendingIntro { Local = local, Remote = remote, Token = token, AtMs = _now });
        }

        private void Introduce(Match m, IPEndPoint joinerLocal, IPEndPoint joinerRemote, string token)
        {
            Introductions++;
            _net.NatPunchModule.NatIntroduce(m.HostLocal, m.HostRemote, joinerLocal, joinerRemote, token);
        }

        // ---- wire helpers ----

        private static LobbyMatch Info(Match m) => new LobbyMatch
        {
            Code = m.Code, Listing = m.Listing, HumansJoined = m.HumansJoined, Open = m.Open, Spectators = m.Spectators,
        };

        private byte[] ServerInfo(Client c)
        {
            var w = new ByteWriter(64);
            w.Byte((byte)LobbyMsg.ServerInfo);
            w.VarInt(_o.Protocol);
            w.String(_o.GameVersion ?? "");
            // 1 means the client's protocol matches; 0 means the text that follows explains the
            // mismatch.
            w.Byte((byte)(c.Mismatch == null ? 1 : 0));
            w.String(c.Mismatch ?? "");
            return w.ToArray();
        }
        /// <summary>
        /// A null client, such as an orphaned match's host, is skipped.
        /// </summary>
        private static void Send(Client c, byte[] data) { if (c != null) c.Peer.Send(data, DeliveryMethod.ReliableOrdered); }
        /// <summary>
        /// Slot is below RelaySlots at every call, so the byte cast keeps it intact.
        /// </summary>
        private static byte[] Frame(LobbyMsg type, int slot) => new[] { (byte)type, (byte)slot };
        private static byte[] Closed(int slot, string reason)
        {
            var w = new ByteWriter(64);
            w.Byte((byte)LobbyMsg.RelayClosed);
            w.Byte((byte)slot);
            w.String(reason);
            return w.ToArray();
        }
        private static byte[] Error(LobbyMsg request, string reason)
        {
            var w = new ByteWriter(64);
            w.Byte((byte)LobbyMsg.Error);
            w.Byte((byte)request);
            w.String(reason);
            return w.ToArray();
        }

        private sealed class Client
        {
            public NetPeer Peer;
            public string Address;
            public TokenBucket Requests;
            public Match Hosting;
            public Match Relaying;
            public long LastMessageMs;
            public int Protocol;
            public string Mismatch;       // version dispute reply (null until checked)
            public long DropAtMs;
            public int RelaySlot = -1;
            public long SilenceEndedMs = long.MinValue / 2; // end of the last >AdoptSilenceMs gap
            public string GameVersion = "";
        }

        private sealed class Match
        {
            public string Code;
            public ulong Secret;
            public LobbyListing Listing;
            public Client Host;
            public int Spectators;
            public long LastHeartbeatMs;
            public readonly Dictionary<ulong, Ticket> Tickets = new Dictionary<ulong, Ticket>();
            // Indexed by relay slot: 0..6 players, 7..10 spectators.
            public readonly Client[] Relay = new Client[LobbyProtocol.RelaySlots];
            public TokenBucket Bandwidth;
            public int HumansJoined = 1;  // the host itself
            public bool Open = true;
            public IPEndPoint HostLocal, HostRemote;
            public readonly List<PendingIntro> Pending = new List<PendingIntro>();
            // Host not confirmed punched yet: must read as far-past-stale so a new
            // joiner's introduction gets queued, not introduced to a socket nothing sends on.
            public long HostPunchAtMs = long.MinValue / 2;
            public long OrphanedAtMs = -1;     // >= 0: the host left; awaiting adopt or expiry
        }

        private struct Ticket
        {
            public long ExpiresMs;
            public bool Spectator;
        }

        private struct PendingIntro
        {
            public IPEndPoint Local, Remote;
            public string Token;
            public long AtMs;
        }
    }
}
