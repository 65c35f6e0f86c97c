namespace WarOfTimes.Net.Lobby;

using System;
using System.Collections.Generic;
using WarOfTimes.Sim.Commands;
using LiteNetLib;
using LiteNetLib.Utils;

/// <summary>
/// One connection a process holds with a lobby relay: the thing behind a host's registration
/// and behind a join code. Pumped by the game's clock, like a host; Abandon is the process
/// crashing, which is what the lobby's heartbeat exists to notice.
/// </summary>
public sealed class LobbyClient : IDisposable
{
    /// <summary>
    /// The lobby's address, reused as the target of NAT introduce requests.
    /// </summary>
    readonly string _host;
    readonly int _port;
    readonly string _gameVersion;
    readonly NetManager _net;
    NetPeer _server;
    readonly List<byte[]> _outbox = new();
    long _now;
    bool _disposed;

    public enum Status { Connecting, Connected, Disconnected }
    public Status State { get; private set; }
    /// <summary>Why the lobby went away, words the menu can say.</summary>
    public string DisconnectReason { get; private set; }
    /// <summary>What the lobby says it runs, from its server info.</summary>
    public string ServerGameVersion { get; private set; }
    /// <summary>Words about a lobby whose build this one cannot talk to: the connection is left, and this is reported once.</summary>
    public string VersionMismatch { get; private set; }

    public event Action Connected;
    public event Action<string> Disconnected;
    public event Action<string> VersionMismatchFound;

    /// <summary>A hosting process only: set once the lobby has the match on its list.</summary>
    public string Code { get; private set; }
    /// <summary>What takes this match back later (<see cref="AdoptMatch"/>): the code with the secret only the one who registered knows. Null before the code is known.</summary>
    public string HostTicket => Code == null ? null : LobbyProtocol.HostTicket(Code, _secret);
    public event Action<string> Registered;
    public event Action<IReadOnlyList<LobbyMatch>> ListReceived;
    public event Action<LobbyMsg, string> Error;

    const int MaxLastWordsBytes = 900;  // the most the close frame carries

    int _humans = 1;
    bool _open = true;
    public int HeartbeatIntervalMs = 1000;
    long _nextHeartbeat;

    /// <summary>
    /// Take the match off the lobby's list without leaving the lobby.
    /// </summary>
    public void Unregister()
    {
        // Clearing Code stops heartbeats and host punches. _hosting stays set, so relayed frames
        // still reach the host's relay.
        if (!_hosting) return;
        SendToLobby(new byte[] { (byte)LobbyMsg.Unregister });
        Code = null;
    }

    /// <summary>Ask the lobby for the matches this build can join; <paramref name="watchable"/> asks for the ones open to watchers.</summary>
    public void RequestList(int gameProtocol, ulong dataHash, bool watchable = false)
    {
        var writer = new ByteWriter(64);
        writer.Byte((byte)LobbyMsg.List);
        writer.VarInt(gameProtocol);
        writer.UInt64(dataHash);
        writer.Byte((byte)(watchable ? 1 : 0));
        SendToLobby(writer.ToArray());
    }

    // ----- joining by code -----

    /// <summary>Where a join has got to: nothing asked yet, asking, placing itself, relaying, in hand, or refused.</summary>
    public enum JoinPhase { None, Requesting, Punching, OpeningRelay, Connected, Failed }
    /// <summary>
    /// Set on <c>JoinReady</c> when the link is a relayed one rather than a direct connection.
    /// </summary>
    public bool Relayed { get; private set; }
    public JoinPhase Phase { get; private set; }
    public LobbyMatch JoinedMatch { get; private set; }
    public string JoinError { get; private set; }
    public event Action<ITransport, bool> JoinReady;
    public event Action<string> JoinFailed;

    /// <summary>Skip the direct connection and join through the lobby's relay at once.</summary>
    public bool ForceRelay;
    string _joinCode;
    ulong _ticket;
    LiteNetLibTransport _punch;  // the connection under way: direct first, the lobby's bytes if that stalls
    long _punchStart, _nextPunch;
    RelayTransport _clientRelay;

    /// <summary>How long a direct connection gets before this client asks the lobby for its bytes.</summary>
    public int PunchTimeoutMs = 5000;
    /// <summary>One hole costs one request the other side can drop; this steadies the odds.</summary>
    public int PunchIntervalMs = 500;

    /// <summary>Ask to be let in at a room, by its code; <paramref name="spectator"/> asks to watch rather than to play.</summary>
    public void JoinByCode(string code, int gameProtocol, ulong dataHash, bool spectator = false)
    {
        // A join may start again only after it has failed. Phase never returns to None.
        if (Phase != JoinPhase.None && Phase != JoinPhase.Failed) throw new InvalidOperationException("already joining");
        string normal = JoinCodes.Normalise(code);
        // A bad code fails at once, before anything is sent.
        if (normal == null) { FailJoin("a join code is six letters"); return; }
        _joinCode = normal;
        Phase = JoinPhase.Requesting;
        JoinError = null;
        var writer = new ByteWriter(64);
        writer.Byte((byte)LobbyMsg.Join);
        writer.String(normal);
        writer.VarInt(gameProtocol);
        writer.UInt64(dataHash);
        writer.Byte((byte)(spectator ? 1 : 0));
        SendToLobby(writer.ToArray());
    }

    void OpenRelay()
    {
        Phase = JoinPhase.OpeningRelay;
        var writer = new ByteWriter(64);
        writer.Byte((byte)LobbyMsg.RelayOpen);
        writer.String(_joinCode);
        writer.UInt64(_ticket);
        SendToLobby(writer.ToArray());
    }

    void FailJoin(string reason)
    {
        Phase = JoinPhase.Failed;
        JoinError = reason;
        _punch?.Dispose();
        _punch = null;
        JoinFailed?.Invoke(reason);
    }
    /// <summary>The lobby's protocol, as its server info said; -1 before any.</summary>
    public int ServerProtocol { get; private set; } = -1;

    public LobbyClient(string host, int port = LobbyProtocol.DefaultPort, string gameVersion = null)
    {
        _host = host;
        _port = port;
        // With neither version given, the empty string is reported.
        _gameVersion = gameVersion ?? NetVersion.Game ?? "";
        var listener = new EventBasedNetListener();
        _net = new NetManager(listener)
        {
            AutoRecycle = false,
            UpdateTime = 10,
            DisconnectTimeout = 10_000,
        };
        // Connected once the lobby's first word (its ServerInfo) arrives: LiteNetLib answers the connect before the
        // server can route our frames, and a frame sent at once may be met with PeerNotFound, which drops the link.
        Action<NetPeer> connected = peer =>
        {
            _server = peer;
            State = Status.Connected;
            foreach (var data in _outbox) peer.Send(data, DeliveryMethod.ReliableOrdered);
            _outbox.Clear();
            Connected?.Invoke();
        };
        listener.PeerDisconnectedEvent += (peer, info) => OnLobbyLost(LostReason(info));
        listener.NetworkReceiveEvent += (peer, reader, channel, method) =>
        {
            // The first frame flushes the outbox before Handle sees that frame, so requests queued
            // while connecting go out ahead of any answer to it.
            if (_server == null) connected(peer);
            var data = reader.GetRemainingBytes();
            // AutoRecycle is off, so the reader is returned by hand once its bytes have been
            // copied out.
            reader.Recycle();
            try { Handle(data); }
            catch (FormatException) { }
        };
        _net.Start();
        var key = new NetDataWriter();
        key.Put(LobbyProtocol.ConnectionKey);
        // At most 32 characters of the version go into the connect key.
        key.Put(_gameVersion, 32);
        _net.Connect(host, port, key);
    }
    public bool IgnoreServerInfo;  // a lobby's version report is left unanswered

    /// <summary>Set while this process hosts: the direct connection a joiner's station dials into, and the relayed listen whose slots the lobby's peers become.</summary>
    LiteNetLibTransport _direct;
    RelayTransport _hostRelay;

    /// <summary>Let a match be listed for joining through this lobby: registers it, and returns the transport its joiners arrive on.</summary>
    public ITransport HostMatch(LobbyListing listing, LiteNetLibTransport direct)
    {
        // _hosting is never cleared, so a client hosts, or adopts, at most once.
        if (_hosting) throw new InvalidOperationException("already hosting");
        _hosting = true;
        _direct = direct;
        _hostRelay = new RelayTransport(this, direct, host: true);
        _humans = 1;
        var writer = new ByteWriter(64);
        writer.Byte((byte)LobbyMsg.Register);
        listing.Write(writer);
        SendToLobby(writer.ToArray());
        return _hostRelay;
    }

    /// <summary>Set once the host asks for the match it registered — the way back into the same pool after a crash.</summary>
    ulong _adoptSecret;
    string _adoptCode;   // the code being taken back; cleared once the lobby answers with a registration
    /// <summary>The way a process re-enters its own room: takes a match back by the ticket its registration was answered with (<see cref="HostTicket"/>). Null when the ticket does not parse.</summary>
    public ITransport AdoptMatch(string hostTicket, LiteNetLibTransport direct)
    {
        if (_hosting) throw new InvalidOperationException("already hosting");
        // A ticket that does not parse leaves the hosting state untouched, so the call can be made
        // again.
        if (!LobbyProtocol.TryParseHostTicket(hostTicket, out _adoptCode, out _adoptSecret)) return null;
        _hosting = _adopting = true;
        _direct = direct;
        _hostRelay = new RelayTransport(this, direct, host: true);
        _humans = 1;
        // An adopted match reports itself closed until UpdateMatch says otherwise.
        _open = false;
        SendAdopt();
        return _hostRelay;
    }
    void SendAdopt()
    {
        var writer = new ByteWriter(64);
        writer.Byte((byte)LobbyMsg.Adopt);
        writer.String(_adoptCode);
        writer.UInt64(_adoptSecret);
        SendToLobby(writer.ToArray());
    }
    /// <summary>Wait this long before asking again, when the lobby said to try again.</summary>
    public int AdoptRetryMs = 1000;
    long _nextAdopt = -1;

    /// <summary>
    /// How often hosting asks the lobby to introduce the direct listener under the host's
    /// token, for as long as the match has a code and the lobby is connected.
    /// </summary>
    public int HostPunchIntervalMs = 2000;

    long _nextHostPunch;
    bool _hosting, _adopting;

    /// <summary>
    /// Keep the lobby's view of this match current: how full its seats are, and whether it
    /// would admit another stranger. Cheap, so callers send it on the frames they send anyway.
    /// </summary>
    /// <param name="spectators">Watchers joined, counted apart from the humans; negative keeps the last count.</param>
    public void UpdateMatch(int humansJoined, bool open, int spectators = -1)
    {
        // A negative count keeps the one last reported.
        if (spectators < 0) spectators = _spectators;
        // An unchanged view sends nothing early.
        if (humansJoined == _humans && open == _open && spectators == _spectators) return;
        _humans = humansJoined;
        _open = open;
        _spectators = spectators;
        _nextHeartbeat = _now;  // told at the next update rather than a heartbeat later
    }

    /// <summary>How an adoption stands: not adopting, waiting, won, refused, or lost to a replacement.</summary>
    internal HostClaim Claim
    {
        get
        {
            if (!_adopting) return HostClaim.None;
            // Checked before Code, since a replacement also clears Code.
            if (WasReplaced) return HostClaim.Lost;
            return Code != null ? HostClaim.Won : AdoptError != null ? HostClaim.Refused : HostClaim.Pending;
        }
    }
    /// <summary>True when another registration displaced this one: something else is hosting it now, and nothing here should be.</summary>
    public bool WasReplaced { get; private set; }
    /// <summary>The lobby's answer when an adoption was refused.</summary>
    public string AdoptError { get; private set; }

    int _spectators;

    public void Update(long nowMs)
    {
        _now = nowMs;
        Pump();
        // A handler raised during Pump may have disposed this client.
        if (_disposed) return;
        // -1 means no retry is due. It is cleared before sending, so each "try again" earns one
        // retry.
        if (_nextAdopt >= 0 && nowMs >= _nextAdopt) { _nextAdopt = -1; SendAdopt(); }
        if (_hosting && Code != null && State == Status.Connected)
        {
            if (nowMs >= _nextHeartbeat)
            {
                _nextHeartbeat = nowMs + HeartbeatIntervalMs;
                // Each count is cast to a byte, so it must stay under 256 to arrive intact.
                SendToLobby(new byte[] { (byte)LobbyMsg.Heartbeat, (byte)_humans, (byte)(_open ? 1 : 0), (byte)_spectators });
            }
            if (nowMs >= _nextHostPunch)
            {
                _nextHostPunch = nowMs + HostPunchIntervalMs;
                _direct.SendNatIntroduceRequest(_host, _port, LobbyProtocol.HostToken(Code, _secret));
            }
        }
        if (Phase == JoinPhase.Punching)
        {
            _punch.Poll();
            if (_punch.IsConnected)
            {
                var direct = _punch;
                _punch = null;
                Phase = JoinPhase.Connected;
                Relayed = false;
                JoinReady?.Invoke(direct, false);
            }
            else if (nowMs - _punchStart >= PunchTimeoutMs)
            {
                _punch.Dispose();
                _punch = null;
                OpenRelay();
            }
            else if (nowMs >= _nextPunch)
            {
                _nextPunch = nowMs + PunchIntervalMs;
                _punch.SendNatIntroduceRequest(_host, _port, LobbyProtocol.JoinToken(_joinCode, _ticket));
            }
        }
    }

    /// <summary>
    /// Read whatever arrived, without otherwise moving time.
    /// </summary>
    internal void Pump()
    {
        if (!_disposed) _net.PollEvents();
    }

    /// <summary>Normal exit: the lobby is told, and the connection drains before the socket closes.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _punch?.Dispose();
        byte[] words = _server != null ? LastWords() : null;
        if (words != null) _net.DisconnectAll(words, 0, words.Length);  // the close frame carries them
        // true: LiteNetLib sends its disconnect packets before the socket closes.
        _net.Stop(true);
        // OnLobbyLost does nothing if the loss was already reported, so an earlier reason is not
        // overwritten with "closed".
        OnLobbyLost("closed");
        _disposed = true;
    }

    /// <summary>Crash model: the lobby finds out by heartbeat timeout, not by being told.</summary>
    public void Abandon()
    {
        if (_disposed) return;
        // Set first, so SendToLobby and Pump do nothing from here on. OnLobbyLost is never called,
        // so State stays as it was and Disconnected never fires.
        _disposed = true;
        _punch?.Abandon();
        // false: no disconnect packets are sent, which is what leaves the lobby to notice by
        // timeout.
        _net.Stop(false);
    }

    // ----- last words: what the lobby is told as the connection closes -----

    List<byte[]> _lastRelay = new();
    /// <summary>
    /// Relay frames are kept in the order given, for the close frame.
    /// </summary>
    internal void LastWordsRelay(int slot, byte[] payload) => _lastRelay.Add(RelayFrame(slot, payload));

    /// <summary>The last heartbeat and the kept relay frames, as many as fit in the close frame.</summary>
    byte[] LastWords()
    {
        var frames = new List<byte[]>();
        // The heartbeat goes first, so it is always kept when there is anything to say.
        if (_hosting && Code != null) frames.Add(new byte[] { (byte)LobbyMsg.Heartbeat, (byte)_humans, (byte)(_open ? 1 : 0), (byte)_spectators });
        frames.AddRange(_lastRelay);
        if (frames.Count == 0) return null;
        var writer = new ByteWriter(64);
        writer.Byte((byte)LobbyMsg.LastWords);
        int size = 0;
        int kept = 0;
        foreach (var frame in frames)
        {
            // Each frame counts its length plus two against the 900-byte cap. A 4-byte heartbeat
            // counts 6. The first frame that would push the total past 900 stops the loop, so any
            // later frames are dropped even if they would fit.
            if ((size += frame.Length + 2) > MaxLastWordsBytes) break;
            kept++;
        }
        writer.VarInt(kept);
        for (int i = 0; i < kept; i++) writer.Bytes(frames[i]);
        return writer.ToArray();
    }

    /// <summary>The secret the lobby gave with the code: only the host which registered knows it.</summary>
    ulong _secret;

    void SendToLobby(byte[] data)
    {
        if (_disposed) return;
        if (_server != null) _server.Send(data, DeliveryMethod.ReliableOrdered);
        else if (State == Status.Connecting) _outbox.Add(data);  // queued until the connection forms
    }

    // ----- relay: host listens, clients join by code; players play, spectators watch -----

    /// <summary>A host's listen through the lobby: peers are slots, and the host is always peer 0.</summary>
    internal void SendRelay(int slot, byte[] payload)
    {
        SendToLobby(RelayFrame(slot, payload));
    }

    /// <summary>Messages accepted but not yet sent: the host's transport reads it to see what its backpressure has cost, since delivery over the lobby is as late as its reliable queue is deep.</summary>
    internal int ReliableBacklog => _disposed || _server == null ? 0 : _server.GetPacketsCountInReliableQueue(0, true);

    /// <summary>A host's gossip path: small frames only, dropped rather than queued behind a user's own traffic when the relayed link is busy.</summary>
    internal bool SendRelayUnreliable(int slot, byte[] payload)
    {
        if (_disposed || _server == null) return false;
        var frame = RelayFrame(slot, payload);
        int limit = _server.GetMaxSinglePacketSize(DeliveryMethod.Unreliable);
        // The frame is refused rather than split, so it never grows beyond one unreliable packet.
        if (frame.Length > limit) return false;  // too big for one packet: the sender falls back
        _server.Send(frame, DeliveryMethod.Unreliable);
        return true;
    }

    static byte[] RelayFrame(int slot, byte[] payload)
    {
        // The slot is stored in one byte, so only slots 0 to 255 survive it.
        var frame = new byte[payload.Length + 2];
        frame[0] = (byte)LobbyMsg.Relay;
        frame[1] = (byte)slot;
        Buffer.BlockCopy(payload, 0, frame, 2, payload.Length);
        return frame;
    }

    internal void CloseRelay(int slot) => SendToLobby(new byte[] { (byte)LobbyMsg.RelayClose, (byte)slot });

    void Handle(byte[] data)
    {
        if (data.Length == 0) return;
        var message = (LobbyMsg)data[0];
        if (message == LobbyMsg.Relay)
        {
            if (data.Length < 2) return;
            var payload = new byte[data.Length - 2];
            Buffer.BlockCopy(data, 2, payload, 0, payload.Length);
            // Frames are [Relay][slot][payload...]. The host routes by slot.
            if (_hosting) _hostRelay.Received(data[1], payload);
            else _clientRelay?.Received(0, payload);
            return;
        }
        var reader = new ByteReader(data, 1, data.Length - 1);
        switch (message)
        {
            case LobbyMsg.Registered:
                Code = reader.String();
                _secret = reader.UInt64();
                // From here on, errors about Adopt are ignored.
                _adoptCode = null;
                AdoptError = null;
                // The first heartbeat goes one interval after registering, while the punch is sent
                // at once.
                _nextHeartbeat = _now + HeartbeatIntervalMs;
                _nextHostPunch = _now;  // a re-registered match is placed at the first tick, not a punch interval later
                Registered?.Invoke(Code);
                break;
            case LobbyMsg.MatchList:
                {
                    // A frame is proof of nothing: the cap of 100 is checked rather than believed.
                    var count = reader.VarUInt();
                    // The count is checked before it sizes the list, so a hostile count cannot
                    // force a huge allocation. The throw is caught where frames arrive.
                    if (count > LobbyProtocol.MaxListed) throw new FormatException("list too long");
                    var matches = new List<LobbyMatch>((int)count);
                    for (ulong i = 0; i < count; i++) matches.Add(LobbyMatch.Read(reader));
                    ListReceived?.Invoke(matches);
                    break;
                }
            case LobbyMsg.JoinInfo:
                {
                    _ticket = reader.UInt64();
                    var reachable = reader.Byte() != 0;
                    JoinedMatch = LobbyMatch.Read(reader);
                    // The ticket and match are stored even when the answer is late. Only the phase
                    // change is skipped.
                    if (Phase != JoinPhase.Requesting) break;  // a late answer to a join already settled
                    // A host the lobby calls unreachable goes straight to the relay, without a
                    // direct attempt.
                    if (ForceRelay || !reachable) { OpenRelay(); break; }
                    Phase = JoinPhase.Punching;
                    _punch = LiteNetLibTransport.JoinByPunch();
                    // The first introduce request goes out on the next Update.
                    _punchStart = _nextPunch = _now;
                    break;
                }
            case LobbyMsg.RelayOpened:
                {
                    var slot = reader.Byte();
                    if (_hosting)
                    {
                        _hostRelay.Opened(slot);
                    }
                    else if (Phase == JoinPhase.OpeningRelay)
                    {
                        // A joiner's relay has no direct transport, and its one peer is slot 0.
                        _clientRelay = new RelayTransport(this, null, false);
                        _clientRelay.Opened(0);
                        Phase = JoinPhase.Connected;
                        Relayed = true;
                        JoinReady?.Invoke(_clientRelay, true);
                    }
                    break;
                }
            case LobbyMsg.ServerInfo:
                {
                    if (IgnoreServerInfo) break;
                    ServerProtocol = reader.Int32Checked(0, int.MaxValue);
                    ServerGameVersion = reader.String();
                    var compatible = reader.Byte() != 0;
                    string mismatch = reader.String();
                    // A compatible lobby is left alone, and a second mismatch report is ignored.
                    if (compatible || VersionMismatch != null) break;
                    // An empty text from the lobby falls back to words built here.
                    VersionMismatch = mismatch.Length > 0 ? mismatch : NetVersion.MismatchText("this lobby", "lobby protocol", ServerProtocol, ServerGameVersion, LobbyProtocol.Version, _gameVersion);
                    VersionMismatchFound?.Invoke(VersionMismatch);
                    // The disconnect is started before OnLobbyLost marks this client Disconnected,
                    // so the PeerDisconnected event that follows is ignored by that guard and
                    // DisconnectReason keeps the mismatch words.
                    _net.DisconnectAll();
                    OnLobbyLost(VersionMismatch);
                    break;
                }
            case LobbyMsg.RelayClosed:
                {
                    var slot = reader.Byte();
                    if (_hosting) _hostRelay.Closed(slot); else _clientRelay?.Closed(0);
                    break;
                }
            case LobbyMsg.Replaced:
                {
                    if (!_hosting) break;
                    var code = reader.String();
                    // A Replaced naming another code, such as a registration since given up,
                    // changes nothing here.
                    if (code != Code) break;
                    Code = null;
                    WasReplaced = true;
                    _hostRelay?.MarkReplaced();
                    break;
                }
            case LobbyMsg.Error:
                {
                    var about = (LobbyMsg)reader.Byte();
                    var detail = reader.String();
                    // A refused heartbeat means the registration is gone.
                    if (about == LobbyMsg.Heartbeat && _hosting) Code = null;
                    if (about == LobbyMsg.Adopt && _adoptCode != null)
                    {
                        AdoptError = detail;
                        // Only a refusal whose text holds "try again" schedules a retry. Meanwhile
                        // AdoptError is set, so Claim reads Refused until a retry wins.
                        if (detail.Contains("try again")) _nextAdopt = _now + AdoptRetryMs;
                    }
                    // && binds tighter than ||: a Join error fails only a join still requesting,
                    // and a RelayOpen error fails only one opening its relay.
                    if (about == LobbyMsg.Join && Phase == JoinPhase.Requesting || about == LobbyMsg.RelayOpen && Phase == JoinPhase.OpeningRelay)
                        FailJoin(detail);
                    Error?.Invoke(about, detail);
                    break;
                }
        }
    }

    void OnLobbyLost(string reason)
    {
        // Nothing sets State back, so a lost client stays lost and reports the loss once.
        if (State == Status.Disconnected) return;
        State = Status.Disconnected;
        DisconnectReason = reason;
        // With no server and State no longer Connecting, later sends are dropped rather than
        // queued.
        _server = null;
        _hostRelay?.LobbyLost();
        _clientRelay?.LobbyLost();
        if (Phase == JoinPhase.Requesting || Phase == JoinPhase.OpeningRelay)
            FailJoin(reason);  // a wait with nothing left to answer it must not sit open forever
        Disconnected?.Invoke(reason);
    }

    static string LostReason(DisconnectInfo info)
    {
        if (info.Reason == LiteNetLib.DisconnectReason.ConnectionRejected
            && info.AdditionalData != null && info.AdditionalData.AvailableBytes > 0)
        {
            var bytes = info.AdditionalData.GetRemainingBytes();
            try
            {
                // AvailableBytes above zero ensures there is a first byte to check. The reader
                // starts after it.
                var reader = new ByteReader(bytes, 1, bytes.Length - 1);
                if ((LobbyMsg)bytes[0] == LobbyMsg.Error)
                {
                    // Skips the byte naming the message the error is about.
                    reader.Byte();
                    return "the lobby refused the connection: " + reader.String();
                }
            }
            catch (FormatException) { }
        }
        // A rejection that carries no readable reason.
        return info.Reason == LiteNetLib.DisconnectReason.ConnectionRejected
            ? "the lobby refused the connection: it is full, or it runs another version of War of Times (one too old to say which)"
            : "lobby connection lost (" + info.Reason + ")";
    }
}
