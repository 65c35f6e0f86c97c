using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace WarOfTimes.Net {
  /// <summary>
  /// Who is in the game and where they can be reached. Connected marks who is still there
  /// for candidate selection; JoinOrder is what that selection is ranked by.
  /// </summary>
  public sealed class PeerInfo {
    public int Seat;
    public int JoinOrder;             // arrival order among connections; lower = older
    public bool Connected;
    public string Address;              // reachable ip:port the host observed; null = unknown
    public ulong TokenHash;             // HostMigration.TokenHash of the token, never the token
    public override string ToString() => $"P{Seat + 1} #{JoinOrder} {(Connected ? "connected" : "dropped")} {Address ?? "(no address)"}";
  }

  /// <summary>
  /// Who gets the next host, and where to find them.
  /// </summary>
  public sealed class MigrationTarget {
    public int Seat;
    public string Address;
    public string LobbyTicket;
    public ulong DataHash;
    public bool Spectator;
  }

  public sealed class LoopbackMigrationNetwork : IHostMigrationNetwork, IHostProbe {
    private readonly LoopbackHub _hub;
    public LoopbackMigrationNetwork(LoopbackHub hub) { _hub = hub; }
    public ITransport Listen(ITransport previous, MigrationTarget self) {
      // The fallback address is taken while previous is still open, so the new host listens where
      // the old transport was reachable.
      var address = self.Address ?? _hub.AddressOf(previous);
      previous.Dispose();
      return _hub.Listen(address);
    }
    public ITransport Connect(ITransport previous, MigrationTarget newHost) {
      previous.Dispose();
      return _hub.Connect(newHost.Address ?? "loopback:none");
    }
    public void Update(LockstepSession session, long nowMs) { }
    public ITransport Probe(MigrationTarget target)
      => target.Address != null ? _hub.Connect(target.Address) : null;
  }

  /// <summary>
  /// Loopback migration where a shared <see cref="LoopbackListing"/> decides which nominee
  /// hosts: a request is granted when there is no live holder, and a later request replaces
  /// the holder only once the holder has been silent for the listing's adoption time.
  /// </summary>
  public sealed class ArbitratedLoopbackNetwork : IHostMigrationNetwork, IHostProbe, IHostArbiter {
    private readonly LoopbackHub _hub;
    private readonly LoopbackListing _listing;
    private ITransport _listening;
    private long _now;
    public ArbitratedLoopbackNetwork(LoopbackHub hub, LoopbackListing listing) { _hub = hub; _listing = listing; }
    public void Register(ITransport hostTransport, long nowMs) {
      _listening = hostTransport;
      _listing.Take(this, nowMs);
    }
    public ITransport Listen(ITransport previous, MigrationTarget self) {
      var address = self.Address ?? _hub.AddressOf(previous);
      previous.Dispose();
      // The old entry is cleared before requesting. The seat itself is granted later, when the
      // claim is read.
      _listing.Drop(this);
      _listening = _hub.Listen(address);
      _listing.Request(this);
      return _listening;
    }
    public ITransport Connect(ITransport previous, MigrationTarget newHost) {
      previous.Dispose();
      _listing.Drop(this);       // a client connecting withdraws from the listing
      _listening = null;
      // An adopted holder's address wins over the target's, so clients follow whoever actually
      // took the seat.
      return _hub.Connect(_listing.AdopterAddress ?? newHost.Address ?? "loopback:none");
    }
    public void Update(LockstepSession session, long nowMs) {
      _now = nowMs;
      // A non-host withdraws on every update. Only the holder's updates refresh the silence clock.
      if (!session.IsHost) { _listing.Drop(this); _listening = null; return; }
      _listing.Heard(this, nowMs);
    }
    public ITransport Probe(MigrationTarget target) {
      var claim = Claim;
      // A nominee that was refused or replaced probes the current holder rather than its own
      // target.
      if (claim == HostClaim.Refused || claim == HostClaim.Lost) {
        var holder = _listing.HolderAddress;
        if (holder != null) return _hub.Connect(holder);
      }
      return target.Address != null ? _hub.Connect(target.Address) : null;
    }
    public bool Arbitrates(MigrationTarget target) => true;
    /// <summary>
    /// Uses the time of the last Update, which is 0 before any Update has run.
    /// </summary>
    public HostClaim Claim => _listing.ClaimOf(this, _now);
    /// <summary>The hub address this nominee listens at, or null.</summary>
    internal string Address => _listening != null ? _hub.AddressOf(_listening) : null;
    /// <summary>Whether this nominee has no listen transport or it has closed, so the listing
    /// should not count it as a live holder.</summary>
    internal bool Closed => _listening == null || _hub.IsClosed(_listening);
  }

  /// <summary>
  /// The shared half: at most one holder, the nominee granted the host's place. A requester
  /// facing a holder that is still heard from is refused; once the holder has been silent for
  /// <see cref="AdoptSilenceMs"/> the requester replaces it and the replacement is counted.
  /// </summary>
  public sealed class LoopbackListing {
    /// <summary>After this much silence from the holder the request stops being refused.</summary>
    public int AdoptSilenceMs = 2000;
    private ArbitratedLoopbackNetwork _holder;
    private long _heardAt;
    private bool _adopted;
    private readonly HashSet<ArbitratedLoopbackNetwork> _requests = new HashSet<ArbitratedLoopbackNetwork>();
    // Holders that were replaced by an adopter; they read as having lost until they request again.
    private readonly HashSet<ArbitratedLoopbackNetwork> _replaced = new HashSet<ArbitratedLoopbackNetwork>();
    public int Replacements { get; private set; }
    internal string HolderAddress
      => _holder != null && !_holder.Closed ? _holder.Address : null;
    internal string AdopterAddress => _adopted ? HolderAddress : null;
    internal void Take(ArbitratedLoopbackNetwork net, long nowMs) {
      // Only a taker that came through Request counts as adopted. Register takes directly, so the
      // registering host never exposes an AdopterAddress.
      _adopted = _requests.Contains(net);
      _holder = net;
      _heardAt = nowMs;
      _requests.Remove(net);
      _replaced.Remove(net);
    }
    internal void Request(ArbitratedLoopbackNetwork net) {
      _replaced.Remove(net);   // a replaced nominee may request again
      _requests.Add(net);
    }
    /// <summary>A nominee withdrawing resigns only its own request or holder seat,
    /// never another nominee's.</summary>
    internal void Drop(ArbitratedLoopbackNetwork net) {
      _requests.Remove(net);
      _replaced.Remove(net);
      if (ReferenceEquals(_holder, net)) _holder = null;
    }
    internal void Heard(ArbitratedLoopbackNetwork net, long nowMs) {
      if (ReferenceEquals(_holder, net)) _heardAt = nowMs;
    }
    /// <summary>
    /// Reading a claim can change the holder, so Claim is not a pure query.
    /// </summary>
    internal HostClaim ClaimOf(ArbitratedLoopbackNetwork net, long nowMs) {
      if (ReferenceEquals(_holder, net)) return HostClaim.Won;
      if (_replaced.Contains(net)) return HostClaim.Lost;
      if (!_requests.Contains(net)) return HostClaim.None;
      // The requester takes the seat when there is no holder, the holder has closed, or it has
      // been silent long enough. With _heardAt 1000 and AdoptSilenceMs 2000, nowMs 2999 is refused
      // and nowMs 3000 wins.
      if (_holder == null || _holder.Closed || nowMs - _heardAt >= AdoptSilenceMs) {
        // Only a live holder is counted and marked replaced, so it reads Lost rather than None. A
        // closed holder is displaced silently.
        if (_holder != null && !_holder.Closed) { _replaced.Add(_holder); Replacements++; }   // a live holder was replaced, count it
        Take(net, nowMs);
        return HostClaim.Won;
      }
      return HostClaim.Refused;
    }
  }

  public sealed class DirectMigrationNetwork : IHostMigrationNetwork, IHostProbe {
    private int _port;
    public ITransport Listen(ITransport previous, MigrationTarget self) {
      Remember(previous);
      previous.Dispose();
      return HostOnPort(_port);
    }
    public ITransport Connect(ITransport previous, MigrationTarget newHost) {
      Remember(previous);
      previous.Dispose();
      return HostMigration.TrySplitAddress(newHost.Address, out var address, out var port)
        ? LiteNetLibTransport.Join(address, port, _port)
        : new DeadTransport();   // the caller reads an immediate disconnect; a crash helps nobody
    }
    private void Remember(ITransport previous) {
      // Only the first LiteNetLib port is kept. Later hosting and joining reuse it as the local
      // port, and 0 means none was seen.
      if (_port == 0 && previous is LiteNetLibTransport lnl) _port = lnl.Port;
    }
    public void Update(LockstepSession session, long nowMs) { }
    public ITransport Probe(MigrationTarget target) => ProbeDirect(target);
    internal static ITransport ProbeDirect(MigrationTarget target) {
      if (!HostMigration.TrySplitAddress(target.Address, out var address, out var port)) return null;
      // A socket failure is reported as null, the same as an unparseable address.
      try {
        return LiteNetLibTransport.Join(address, port);
      } catch (SocketException) {
        return null;
      }
    }
    /// <summary>Hosts on the given port when it is free, otherwise on any port.</summary>
    internal static LiteNetLibTransport HostOnPort(int port) {
      if (port > 0) {
        try {
          return LiteNetLibTransport.Host(port);
        } catch (SocketException) {
          // fall through to any free port
        }
      }
      return LiteNetLibTransport.Host(0);
    }
  }

  /// <summary>A transport that reports a single disconnect and nothing else.</summary>
  public sealed class DeadTransport : ITransport {
    private bool _told;
    public bool IsHost => false;
    public void Send(int peer, byte[] data) { }
    public void Poll() { }
    public bool TryNextEvent(out TransportEvent e) {
      e = new TransportEvent { Type = TransportEventType.Disconnected, Peer = 0 };
      // Returns true exactly once, on the first call, and sets the flag. Later calls return false,
      // though the event is still filled in.
      return !_told && (_told = true);
    }
    public void Dispose() { }
  }

  public static class HostMigration {
    /// <summary>
    /// SHA-256 of the token's 8 bytes, as the first eight bytes of the digest read as a
    /// 64-bit number.
    /// </summary>
    public static ulong TokenHash(ulong token) {
      var bytes = BitConverter.GetBytes(token);
      byte[] digest;
      using (var sha = SHA256.Create()) digest = sha.ComputeHash(bytes);
      // Both the token bytes and the digest prefix use the platform's byte order.
      return BitConverter.ToUInt64(digest, 0);
    }
    /// <summary>An "ip:port" migration address. IPv6 literals are bracketed, "[::1]:44321".</summary>
    public static bool TrySplitAddress(string address, out string host, out int port) {
      host = null; port = 0;
      if (string.IsNullOrEmpty(address)) return false;
      // The last colon is split on, so bracketed IPv6 keeps its inner colons. "[::1]:44321" gives
      // host "::1" and port 44321. A leading colon or port 0 is rejected.
      var colon = address.LastIndexOf(':');
      if (colon <= 0 || !int.TryParse(address.Substring(colon + 1), out port) || port <= 0 || port > 65535)
        return false;
      host = address.Substring(0, colon);
      if (host.StartsWith("[") && host.EndsWith("]")) host = host.Substring(1, host.Length - 2);
      // "[]:80" leaves an empty host and fails.
      return host.Length > 0;
    }
    /// <summary>
    /// Everyone still connected except the given seat, oldest connection first, then by seat.
    /// </summary>
    internal static List<PeerInfo> Candidates(IReadOnlyList<PeerInfo> peers, int exceptSeat) {
      var list = new List<PeerInfo>();
      if (peers == null) return list;
      foreach (var p in peers) if (p.Connected && p.Seat != exceptSeat) list.Add(p);
      // Seat breaks JoinOrder ties, so every peer ranks the same list in the same order. JoinOrder
      // 2 at seats 3 and 1 puts seat 1 first.
      list.Sort((a, b) => a.JoinOrder != b.JoinOrder ? a.JoinOrder.CompareTo(b.JoinOrder) : a.Seat.CompareTo(b.Seat));
      return list;
    }
  }
}
