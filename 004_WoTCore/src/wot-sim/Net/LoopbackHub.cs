namespace WarOfTimes.Net;

using System.Collections.Generic;

/// <summary>
/// A transport for tests, with a clock under the test's control so latency and delivery
/// ordering can both be exercised deterministically.
/// </summary>
public sealed class LoopbackHub
{
    public const string DefaultAddress = "loopback:host";

    readonly List<Endpoint> _endpoints = new();
    readonly Dictionary<string, Endpoint> _listeners = new();
    readonly List<Endpoint> _pending = new();  // connects waiting for their host to (re)appear
    long _now;
    public long Latency;
    /// <summary>Reliable traffic's own latency on top of <see cref="Latency"/>: a test's model of the queue a real unreliable channel outruns.</summary>
    public long ReliableExtraDelay;

    public ITransport Create() => _endpoints.Count == 0 ? Listen(DefaultAddress) : Connect(DefaultAddress);

    /// <summary>Host a match at an arbitrary address, like a relayed one.</summary>
    public ITransport Listen(string address)
    {
        if (_listeners.TryGetValue(address, out var live) && !live.Closed)
            throw new System.InvalidOperationException(address + " is in use");
        var host = new Endpoint(this, _endpoints.Count, true, address);
        _endpoints.Add(host);
        _listeners[address] = host;
        Resolve();
        return host;
    }

    /// <summary>Join something that is not there yet: the connection lands whenever the host next listens at that address.</summary>
    public ITransport Connect(string address)
    {
        var client = new Endpoint(this, _endpoints.Count, false, "loopback:" + _endpoints.Count) { Target = address };
        _endpoints.Add(client);
        _pending.Add(client);
        Resolve();
        return client;
    }

    /// <summary>The address a transport of this hub answers at.</summary>
    public string AddressOf(ITransport transport) => ((Endpoint)transport).Address;
    public bool IsClosed(ITransport transport) => ((Endpoint)transport).Closed;

    public void Advance(long milliseconds) { _now += milliseconds; Resolve(); }
    public long Now => _now;

    /// <summary>
    /// A connect waiting for its host lands when the host listens at its address, and is
    /// turned away when that host has already closed. Connects to nothing stay open:
    /// clients really do come online before their host does.
    /// </summary>
    void Resolve()
    {
        for (int i = 0; i < _pending.Count; i++)
        {
            var client = _pending[i];
            if (client.Closed) { _pending.RemoveAt(i--); continue; }
            if (!_listeners.TryGetValue(client.Target, out var host)) continue;
            _pending.RemoveAt(i--);
            if (host.Closed) { Deliver(client, new TransportEvent { Type = TransportEventType.Disconnected, Peer = 0 }); continue; }
            client.Host = host;
            host.Clients.Add(client);
            Deliver(host, new TransportEvent { Type = TransportEventType.Connected, Peer = client.Id });
            Deliver(client, new TransportEvent { Type = TransportEventType.Connected, Peer = 0 });
        }
    }
    void Deliver(Endpoint to, TransportEvent ev) =>
        to.Inbox.Add(new Pending { Due = _now + Latency + ReliableExtraDelay, Event = ev });

    /// <summary>Loss, in percent, on the unreliable channel only: a test's model of a link's packet loss.</summary>
    public int UnreliableLossPercent;
    /// <summary>Off: a connection that had no unreliable channel (the old protocol), which the game falls back to.</summary>
    public bool UnreliableEnabled = true;
    ulong _lossState = 0x9E3779B97F4A7C15ul;  // fixed, so a test's losses are reproducible
    long _unreliableSent, _unreliableDelivered;

    public long UnreliableSent => _unreliableSent;
    public long UnreliableDelivered => _unreliableDelivered;

    /// <summary>
    /// Best-effort delivery: the LCG's top bits decide which packets are lost. Returns whether
    /// the channel took it (a lost packet was taken too), so a caller's fallback has something
    /// to test.
    /// </summary>
    bool DeliverUnreliable(Endpoint to, TransportEvent ev)
    {
        if (!UnreliableEnabled) return false;
        _unreliableSent++;
        _lossState = _lossState * 6364136223846793005ul + 1442695040888963407ul;
        if ((int)((_lossState >> 33) % 100) < UnreliableLossPercent) return true;
        _unreliableDelivered++;
        to.Inbox.Add(new Pending { Due = _now + Latency, Event = ev });  // and never later than the reliable queue's
        return true;
    }

    sealed class Endpoint : ITransport, IPeerAddresses, IUnreliableSend
    {
        readonly LoopbackHub _hub;
        public readonly int Id;
        public readonly string Address;
        public string Target;  // what a joined-but-unheard endpoint was asked for
        public Endpoint Host;
        public bool Closed;
        public readonly List<Endpoint> Clients = new();  // host's view
        public readonly List<Pending> Inbox = new();

        public Endpoint(LoopbackHub hub, int id, bool host, string address)
        { _hub = hub; Id = id; IsHost = host; Address = address; }

        public bool IsHost { get; }

        public void Send(int peer, byte[] data)
        {
            if (Closed) return;
            if (!IsHost)
            {
                if (peer != 0) throw new System.InvalidOperationException("Clients can only talk to the host");
                if (Host != null && !Host.Closed) _hub.Deliver(Host, Event(Id, data));
                return;
            }
            if (peer < 0 || peer >= _hub._endpoints.Count) return;
            var to = _hub._endpoints[peer];
            if (!to.Closed && ReferenceEquals(to.Host, this)) _hub.Deliver(to, Event(0, data));
        }

        /// <summary>The same address delivery as <see cref="Send"/>, on the best-effort channel — minus the reliable queue's extra delay, which is the queue a real datagram does not sit in.</summary>
        public bool SendUnreliable(int peer, byte[] data)
        {
            if (Closed) return false;
            if (!IsHost)
                return peer == 0 && Host != null && !Host.Closed && _hub.DeliverUnreliable(Host, Event(Id, data));
            if (peer <= 0 || peer >= _hub._endpoints.Count) return false;
            var to = _hub._endpoints[peer];
            return !to.Closed && ReferenceEquals(to.Host, this) && _hub.DeliverUnreliable(to, Event(0, data));
        }

        static TransportEvent Event(int peer, byte[] data) =>
            new TransportEvent { Type = TransportEventType.Data, Peer = peer, Data = data };

        public void Poll() { }

        public bool TryNextEvent(out TransportEvent e)
        {
            for (int i = 0; i < Inbox.Count; i++)
                if (Inbox[i].Due <= _hub._now)
                {
                    e = Inbox[i].Event;
                    Inbox.RemoveAt(i);
                    return true;
                }
            e = default;
            return false;
        }

        public string AddressOf(int peer)
        {
            if (!IsHost) return Host?.Address;
            return peer > 0 && peer < _hub._endpoints.Count ? _hub._endpoints[peer].Address : null;
        }

        public void Dispose()
        {
            if (Closed) return;
            Closed = true;
            if (IsHost)
            {
                foreach (var c in Clients)
                    if (!c.Closed && ReferenceEquals(c.Host, this))
                        _hub.Deliver(c, new TransportEvent { Type = TransportEventType.Disconnected, Peer = 0 });
            }
            else if (Host != null && !Host.Closed)
                _hub.Deliver(Host, new TransportEvent { Type = TransportEventType.Disconnected, Peer = Id });
        }
    }

    struct Pending { public long Due; public TransportEvent Event; }
}
