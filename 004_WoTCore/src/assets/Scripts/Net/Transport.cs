/*
 * These interfaces define a transport that addresses peers by integer index, plus separate
 * optional capabilities for unreliable sends, backlog queries, peer addresses, host probing, host
 * arbitration and migration. The capability interfaces do not extend ITransport, so an
 * implementation may offer any subset of them. Events leave the transport through TryNextEvent as
 * TransportEvent values tagged Connected, Disconnected or Data.
 */
using System;

namespace WarOfTimes.Net
{
    public enum HostClaim
    {
        None = 0,
        Pending = 1,
        Won = 2,
        Refused = 3,
        Lost = 4,
    }

    public interface IDisconnectNotice
    {
        void SetDisconnectNotice(byte[] data);
    }

    public interface IHostArbiter
    {
        bool Arbitrates(MigrationTarget target);
        HostClaim Claim { get; }
    }

    public interface IHostMigrationNetwork
    {
        ITransport Listen(ITransport previous, MigrationTarget self);
        ITransport Connect(ITransport previous, MigrationTarget newHost);
        void Update(LockstepSession session, long nowMs);
    }

    public interface IHostProbe
    {
        ITransport Probe(MigrationTarget target);
    }

    /// <summary>
    /// Because it is declared internal, this interface is visible only inside its own assembly.
    /// </summary>
    internal interface IHostReplaced
    {
        bool HostReplaced { get; }
    }

    public interface IPeerAddresses
    {
        string AddressOf(int peer);
    }

    public interface ISendBacklog
    {
        int ReliableBacklog(int peer);
    }

    /// <summary>
    /// Extending IDisposable lets a transport be released with a using statement or an explicit
    /// Dispose call.
    /// </summary>
    public interface ITransport : IDisposable
    {
        bool IsHost { get; }
        void Send(int peer, byte[] data);
        void Poll();
        bool TryNextEvent(out TransportEvent e);
    }

    public interface IUnreliableSend
    {
        bool SendUnreliable(int peer, byte[] data);
    }

    public static class TransportConstants
    {
        public const int HostPeer = 0;
    }

    public struct TransportEvent
    {
        public TransportEventType Type;
        public int Peer;
        public byte[] Data;
    }

    public enum TransportEventType : byte
    {
        Connected = 0,
        Disconnected = 1,
        Data = 2,
    }
}
