using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using LiteNetLib;
using LiteNetLib.Layers;
using LiteNetLib.Utils;

namespace WarOfTimes.Net {
  /// <summary>
  /// LiteNetLib (UDP + reliable ordered channel) implementation of <see cref="ITransport"/>.
  /// Requires a PollEvents call each frame, which Poll does.
  /// </summary>
  public sealed class LiteNetLibTransport : ITransport, IPeerAddresses, IDisconnectNotice,
    IUnreliableSend, ISendBacklog {
    private const int MaxClients = 11;      // seats 2..12
    private const string KeyName = "WarOfTimes";
    private static string Key => KeyName + "/" + LockstepSession.ProtocolVersion;

    /// <summary>Our half of the handshake: the protocol, then our build id — which
    /// the host reports back when it refuses us for differing from theirs.</summary>
    private static NetDataWriter ConnectData(int protocol = LockstepSession.ProtocolVersion) {
      var w = new NetDataWriter();
      w.Put(KeyName + "/" + protocol);
      // The build id is capped at 32 characters, the same limit the host reads it with; a null id
      // is sent as empty.
      w.Put(NetVersion.Game ?? "", 32);
      return w;
    }

    private readonly NetManager _net;
    private readonly EventBasedNetListener _listener = new EventBasedNetListener();
    private readonly EventBasedNatPunchListener _nat = new EventBasedNatPunchListener();
    private readonly Queue<TransportEvent> _events = new Queue<TransportEvent>();
    private readonly Dictionary<int, NetPeer> _peers = new Dictionary<int, NetPeer>();
    private bool _awaitingPunch;
    private bool _heard, _redialled;   // a joiner's first word from the host; its one redial after a PeerNotFound
    private NetPeer _server;
    private bool _disposed;
    private byte[] _notice;

    public bool IsHost { get; }
    public int Port { get; private set; }
    public bool IsConnected => !IsHost && _server != null;
    public System.Net.IPEndPoint PunchedEndPoint { get; private set; }

    private LiteNetLibTransport(bool host) {
      IsHost = host;
      // AutoRecycle is off because the receive handler copies the bytes out and recycles the
      // reader itself.
      _net = new NetManager(_listener) { AutoRecycle = false, DisconnectTimeout = 8000, UpdateTime = 5, NatPunchEnabled = true };
      _net.NatPunchModule.Init(_nat);
      _nat.NatIntroductionSuccess += (target, type, token) => {
        // Only the first introduction is acted on, so one punch dials the host once. A host never
        // sets the flag and so ignores introductions.
        if (!_awaitingPunch) return;
        _awaitingPunch = false;
        PunchedEndPoint = target;
        _net.Connect(target, ConnectData());
      };

      _listener.ConnectionRequestEvent += OnConnectionRequest;
      _listener.PeerConnectedEvent += peer => {
        // A host numbers its seats as peer Id + 1, so seat 0 always means the host; a client's one
        // connection is seat 0.
        int seat = IsHost ? peer.Id + 1 : 0;
        if (IsHost) _peers[seat] = peer; else _server = peer;
        _events.Enqueue(new TransportEvent { Type = TransportEventType.Connected, Peer = seat });
      };
      _listener.PeerDisconnectedEvent += (peer, info) => {
        // The host answers a connect before it can route our frames: a PeerNotFound before its first word is
        // that race (it meets about one fresh host in twelve), not a host gone; dial once more.
        if (!IsHost && !_heard && !_redialled && info.Reason == DisconnectReason.PeerNotFound) { _redialled = true; _net.Connect(peer, ConnectData()); return; }
        int seat = IsHost ? peer.Id + 1 : 0;
        if (IsHost) _peers.Remove(seat); else _server = null;
        // A departing peer's last bytes often arrive folded into the disconnect — the host's
        // farewell message is exactly that. Surface them as a Data event BEFORE the
        // Disconnected one, so the lockstep core sees the frame in the same order on every
        // machine, whatever this transport happens to deliver.
        if (info.AdditionalData != null && info.AdditionalData.AvailableBytes > 0)
          _events.Enqueue(new TransportEvent { Type = TransportEventType.Data, Peer = seat, Data = info.AdditionalData.GetRemainingBytes() });
        _events.Enqueue(new TransportEvent { Type = TransportEventType.Disconnected, Peer = seat });
      };
      _listener.NetworkReceiveEvent += (peer, reader, channel, method) => {
        // Any data at all counts as the host's first word and closes the one-redial window.
        _heard = true;
        var data = reader.GetRemainingBytes();
        // The bytes are copied out first, because the reader goes back to the pool here.
        reader.Recycle();
        _events.Enqueue(new TransportEvent { Type = TransportEventType.Data, Peer = IsHost ? peer.Id + 1 : 0, Data = data });
      };
    }

    private void OnConnectionRequest(ConnectionRequest request) {
      // A client never accepts incoming connections.
      if (!IsHost) { request.Reject(); return; }
      int protocol;
      string build = "";
      try {
        // A key that does not parse, or any failed read, becomes protocol -1 and is refused
        // without a reason.
        protocol = NetVersion.ParseKey(request.Data.GetString(), KeyName);
        // A joiner may send no build id; it is then reported as empty.
        if (protocol >= 0 && request.Data.AvailableBytes > 0) build = request.Data.GetString(32);
      } catch (Exception) { protocol = -1; }
      if (protocol < 0) { request.Reject(); return; }
      // A different protocol is refused with a reason naming both build ids, so whoever is
      // behind knows what to update.
      if (protocol != LockstepSession.ProtocolVersion) {
        request.Reject(LockstepSession.RejectedMessage(LockstepSession.VersionRefusal((ulong)protocol, build)));
        return;
      }
      // A full host refuses without a reason. The count covers only connected peers, because seats
      // are added on connect.
      if (_peers.Count < MaxClients) request.Accept(); else request.Reject();
    }

    public static LiteNetLibTransport Host(int port) {
      var t = new LiteNetLibTransport(true);
      // A failed Start is reported as the port being in use.
      if (!t._net.Start(port)) throw new SocketException((int)SocketError.AddressAlreadyInUse);
      t.Port = t._net.LocalPort;
      return t;
    }

    /// <summary>Direct connect. localPort, when given, is tried as the socket's local port first,
    /// falling back to any free port.</summary>
    public static LiteNetLibTransport Join(string address, int port, int localPort = 0, int protocol = LockstepSession.ProtocolVersion) {
      var t = new LiteNetLibTransport(false);
      // With no local port given, or when it cannot be bound, any free port is used.
      bool started = localPort > 0 && t._net.Start(localPort);
      if (!started && !t._net.Start()) throw new SocketException(-1);
      t.Port = t._net.LocalPort;
      t._net.Connect(address, port, ConnectData(protocol));
      return t;
    }

    /// <summary>Lobby connect. Opens a socket and waits for the lobby's NAT introduction to connect.</summary>
    public static LiteNetLibTransport JoinByPunch() {
      var t = new LiteNetLibTransport(false) { _awaitingPunch = true };
      if (!t._net.Start()) throw new SocketException(-1);
      t.Port = t._net.LocalPort;
      return t;
    }

    public void SendNatIntroduceRequest(string lobbyHost, int lobbyPort, string token) {
      if (!_disposed) _net.NatPunchModule.SendNatIntroduceRequest(lobbyHost, lobbyPort, token);
    }

    public void Send(int peer, byte[] data) {
      if (_disposed) return;
      if (!IsHost) {
        if (peer != 0) throw new InvalidOperationException("Clients can only talk to the host");
        // Until the host has answered, there is no server peer and sends are dropped.
        _server?.Send(data, DeliveryMethod.ReliableOrdered);
        return;
      }
      // Data for a seat that is not connected is dropped silently.
      if (_peers.TryGetValue(peer, out var p)) p.Send(data, DeliveryMethod.ReliableOrdered);
    }

    // Sends without delivery guarantees. Returns false when there is no such peer or the data
    // does not fit a single packet, so the caller can send it reliably instead.
    public bool SendUnreliable(int peer, byte[] data) {
      if (_disposed) return false;
      NetPeer p = IsHost
        ? (_peers.TryGetValue(peer, out var found) ? found : null)
        : (peer == 0 ? _server : null);
      // Data that is too large for a single unreliable packet returns false, so the caller can
      // fall back to the reliable path.
      if (p == null || data.Length > p.GetMaxSinglePacketSize(DeliveryMethod.Unreliable)) return false;
      p.Send(data, DeliveryMethod.Unreliable);
      return true;
    }

    /// <summary>How many packets are waiting on this peer's reliable queue.</summary>
    public int ReliableBacklog(int peer) {
      if (_disposed) return 0;
      NetPeer p = IsHost
        ? (_peers.TryGetValue(peer, out var found) ? found : null)
        : _server;
      // This reads channel 0's ordered queue, which is where Send puts its ReliableOrdered data.
      return p?.GetPacketsCountInReliableQueue(0, ordered: true) ?? 0;
    }

    /// <summary>Stops at once, without sending disconnect messages or the departure notice.</summary>
    public void Abandon() {
      if (_disposed) return;
      _disposed = true;
      // No disconnect messages are sent, so the other side finds out only when the 8000 ms timeout
      // runs out.
      _net.Stop(false);
    }
    public void Dispose() {
      if (_disposed) return;
      _disposed = true;
      // The notice has to ride on the disconnect itself, so it goes out before Stop. Stop would
      // otherwise disconnect everyone without it.
      if (_notice != null) _net.DisconnectAll(_notice, 0, _notice.Length);
      _net.Stop(/*sendDisconnectMessages*/ true);
    }

    /// <summary>
    /// Bytes sent along with the disconnect when this transport is disposed; the other side
    /// receives them as the disconnect's AdditionalData.
    /// </summary>
    public void SetDisconnectNotice(byte[] data) => _notice = data;
    /// <summary>
    /// The remote endpoint of the given connection, as "ipv4:port" — what
    /// host migration records for each peer from the host's side.
    /// IPv4-mapped v6 arrivals are un-mapped; a true v6 peer is bracketed.
    /// </summary>
    public string AddressOf(int peer) {
      NetPeer p = IsHost
        ? (_peers.TryGetValue(peer, out var found) ? found : null)
        : _server;
      if (p == null) return null;
      // A mapped address is written in its plain IPv4 form, and a true IPv6 address is bracketed,
      // so the port after the last colon stays unambiguous.
      var ip = p.Address.IsIPv4MappedToIPv6 ? p.Address.MapToIPv4() : p.Address;
      var bare = ip.ToString();
      if (p.Address.AddressFamily == AddressFamily.InterNetworkV6 && !p.Address.IsIPv4MappedToIPv6) bare = "[" + bare + "]";
      return bare + ":" + p.Port;
    }

    public void Poll() {
      if (_disposed) return;
      _net.PollEvents();
      // Run NAT punch events
      _net.NatPunchModule.PollEvents();
    }

    public bool TryNextEvent(out TransportEvent e) {
      // Events queued before a Dispose can still be drained afterwards.
      if (_events.Count > 0) { e = _events.Dequeue(); return true; }
      e = default;
      return false;
    }
  }

  /// <summary>Thin factory kept so callers name the transport rather than the library.</summary>
  public static class NetTransports {
    public static ITransport Host(int port) => LiteNetLibTransport.Host(port);
    /// <summary>
    /// This uses the current protocol and lets the socket take any free local port.
    /// </summary>
    public static ITransport Join(string address, int port) => LiteNetLibTransport.Join(address, port);
  }
}
