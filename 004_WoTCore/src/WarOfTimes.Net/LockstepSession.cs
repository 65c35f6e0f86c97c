/*
 * Runs one peer of a lockstep match as host, player, rejoiner or spectator. Players send their
 * commands InputDelay turns ahead. The host confirms each turn in order once every owed input is
 * in and broadcasts the bundle; clients confirm from those messages, and the caller pulls bundles
 * with TryTakeTurn and reports hashes with ReportHash. Update, called every frame, hands transport
 * events to HandleOnHost or HandleOnClient and drives pings, redundant copies, snapshot streaming
 * and silence checks. A hash mismatch triggers a resync from the host's snapshot, and a lost host
 * triggers migration to the next candidate, which pools known turns and resumes once enough
 * players arrive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Data;

namespace WarOfTimes.Net {
    using Math = System.Math;

    /// <summary>
    /// Lockstep coordination over an <see cref="ITransport"/>. The host owns the run;
    /// each peer simulates only once it holds every player's input for the turn, so
    /// identical inputs give identical results on every machine.
    ///
    /// Inputs are scheduled <see cref="InputDelay"/> turns ahead, which spends
    /// network latency on being ready instead of waiting for it. The caller pumps
    /// the session with <see cref="Update"/> once per frame and takes turns with
    /// <see cref="TryTakeTurn"/>. Nothing here blocks — a peer not holding the next
    /// turn is visibly stalled (<see cref="Waiting"/>), never frozen without explanation.
    /// </summary>
    public sealed class LockstepSession {
        /// <summary>
        /// Sent first in Hello, Rejoin, Spectate and MigrateHello and compared for exact equality.
        /// On a mismatch the host answers with VersionRefusal text and reads nothing further,
        /// because the later fields of another version need not follow this layout.
        /// </summary>
        public const int ProtocolVersion = 24;

        /// <summary>How many spectators one host will accept at a time.</summary>
        public const int SpectatorSlots = 4;
        /// <summary>
        /// A refusal reason starting with this marks a migration that cannot succeed. A client the
        /// new host already accepted fails outright on such a Rejected message instead of trying
        /// the next candidate, and a refused spectator keeps the reason unchanged as its EndReason.
        /// </summary>
        public const string MigrationFailedPrefix = "host migration failed: ";
        /// <summary>
        /// Speed bounds that ClampSpeed applies to every requested or received speed. The floor
        /// also keeps IntervalAt from dividing by zero. For example, a request for 5 becomes 10 and
        /// one for 5000 becomes 3200.
        /// </summary>
        public const int MinSpeedPercent = 10;
        public const int MaxSpeedPercent = 3200;
        const int MaxFutureTurns = 64;       // drop inputs this far ahead (bad or malicious peer)
        /// <summary>
        /// The host pings every connected player and spectator this often. When copies are wanted,
        /// the same ping bytes go out once more on the unreliable channel halfway through the
        /// interval, at 250 ms.
        /// </summary>
        const int PingIntervalMs = 500;
        const int SelfHitchMs = 500;         // a gap in our own updates longer than this was ours
        /// <summary>
        /// Probe pacing used by CheckReplaced: a new probe starts at most every ProbeRetryMs, and a
        /// probe that has received no data within ProbeTimeoutMs is closed. A deserted host also
        /// stands down once ProbeTimeoutMs has passed since the desertion.
        /// </summary>
        const int ProbeRetryMs = 1000;       // before dialling a probed player again
        const int ProbeTimeoutMs = 3000;     // per try
        /// <summary>
        /// A disconnect within this window after a host stall of our own, leaving only the host
        /// connected, marks the copy as deserted; CheckReplaced then stands it down.
        /// </summary>
        const int DesertedWindowMs = 10000;
        const int DelayMarginMs = 60;        // slack over measured RTT before raising InputDelay
        const int LossMemoryMs = 10000;      // a lost copy counts against the link for this long
        /// <summary>
        /// LossyLink counts, per peer, how often an input copy arrived before the reliable message
        /// in the last LossMemoryMs. At this count the link is lossy, and the Pong handler adds one
        /// turn interval to the delay calculation.
        /// </summary>
        const int LossyCopyWins = 15;        // this many lost copies recently = a lossy link
        const int MaxDelayTurns = 8;         // InputDelay's ceiling
        /// <summary>
        /// Hash bookkeeping window. StoreHash discards the entry this many turns back, spectators
        /// prune _hostHashes below it, and KeepOwnHash keeps at least this many of its own hashes.
        /// </summary>
        const int HashHistory = 256;         // hashes kept per peer for checking
        /// <summary>
        /// Clients keep this many confirmed turns in _history. Each Confirm drops the entry exactly
        /// this far back, which works because clients confirm consecutive turns.
        /// </summary>
        const int BundleHistory = 256;       // confirmed turns kept for host migration
        /// <summary>
        /// MigrateHello carries only confirmed turns newer than LatestConfirmedTurn minus this.
        /// That bounds the message size while the new host can still fill gaps for peers that are a
        /// little behind.
        /// </summary>
        public const int HelloHistory = 32;
        /// <summary>
        /// Per-turn command cap. TakeQueued sends at most this many per turn and leaves the rest
        /// queued for the next turn; ReadInput and HandleMigrateHello reject larger counts before
        /// allocating.
        /// </summary>
        public const int MaxCommandsPerTurn = 512;
        /// <summary>
        /// Also caps how many entries the host accepts in one InputCopies message, how many a
        /// client reads from one TurnCopies message, and the batch size in SendSpectatorTurns.
        /// </summary>
        const int MaxCopyTurns = 8;          // turns carried per copy
        /// <summary>
        /// Byte budget for one unreliable copy message, counting each embedded message plus two
        /// bytes for its length prefix. SendInputCopies and SendTurnCopies stop adding messages
        /// once the next one would go over it.
        /// </summary>
        const int MaxCopyBytes = 480;

        /// <summary>
        /// Not readonly: migration swaps it for the link returned by MigrationNetwork.Connect or
        /// Listen, or for a probe link in StandDown. On a client every message is sent to peer 0,
        /// the host.
        /// </summary>
        ITransport _transport;

        /// <summary>
        /// Where checksum dumps go. Set this and every dump is written as files, so one run can be compared against another offline.
        /// </summary>
        public string DumpDirectory;

        /// <summary>
        /// A spectator's delay in turns, taken from the host's SpectateWelcome. On a spectator,
        /// SpectatorDelayTurns returns this instead of computing a value.
        /// </summary>
        int _spectatorDelay;
        /// <summary>
        /// The last count passed to SpectatorsChanged, so ReportSpectators raises the event only
        /// when the count really changes.
        /// </summary>
        int _reportedSpectators;
        /// <summary>
        /// Set when a spectator's hash disagrees with the host's. The next Update calls
        /// ResyncAsSpectator; until then TryTakeTurn and ReportHash stop using the current copy.
        /// </summary>
        bool _resyncWanted;
        /// <summary>
        /// True from asking for a fresh spectator snapshot until RestoreRejoin loads it, so that
        /// this restore is counted in Recoveries.
        /// </summary>
        bool _resyncing;
        /// <summary>
        /// The most host hashes sent in one SpectatorHashes message, and the most a spectator reads
        /// from one.
        /// </summary>
        const int MaxSpectatorHashes = 64;
        const int PacedChunkBytes = 8192;   // snapshot chunk size on a paced link
        const int PacedBacklogPackets = 8;  // go on once this much of the backlog is clear
        const int PacedFloorMs = 100;       // and no faster than this
        /// <summary>
        /// Minimum gaps, per spectator, between releases of turns and between hash batches, so each
        /// spectator's stream goes out in batches rather than one message per confirmed turn.
        /// </summary>
        const int SpectatorReleaseMs = 100;
        const int SpectatorHashMs = 500;

        /// <summary>
        /// Optional. When it is null there is no migration: a client whose host disconnects ends
        /// the session, host silence is never acted on, and CheckReplaced does nothing but drop
        /// probes.
        /// </summary>
        public IHostMigrationNetwork MigrationNetwork;
        string _lobbyTicket;
        /// <summary>
        /// Host: the next turn to be confirmed. Every lower turn has already been confirmed and
        /// broadcast, and inputs for lower turns are dropped as late.
        /// </summary>
        int _nextConfirm;
        /// <summary>
        /// The first turn this peer has not yet sent input for. FlushLocalInput fills every turn
        /// from here up to the delay target, so no turn is skipped or sent twice.
        /// </summary>
        int _nextInputTurn;
        /// <summary>
        /// Turns below this need no input. ConfirmCompleteTurns confirms them as empty bundles as
        /// soon as the match starts, since nobody could have sent input for them.
        /// </summary>
        int _startDelay;
        /// <summary>
        /// Host: how many humans, the host included, must be present before StartMatch runs.
        /// </summary>
        readonly int _humans;
        /// <summary>
        /// Host: grows with each join and each hand-back, so JoinOrder values stay distinct and
        /// increasing. BecomeHost restarts it from the highest JoinOrder in the roster.
        /// </summary>
        int _joinCounter;
        /// <summary>
        /// The last ping message, kept so Update can repeat it unreliably once, halfway to the next
        /// ping; _pingRepeated records that the repeat went out.
        /// </summary>
        byte[] _pingCopy;
        bool _pingRepeated;
        /// <summary>
        /// Host: StoreHash ignores hashes for turns below this. A recovery sets it to the recovery
        /// turn, and a migration resume to the turn after the newest pooled one, so hashes from the
        /// state being replaced can't start another desync.
        /// </summary>
        int _hashFloor;
        /// <summary>
        /// The time passed to the latest Update. Methods that take no time parameter use it, such
        /// as the pacing checks and SendHolding.
        /// </summary>
        long _now;

        /// <summary>
        /// The roster of human seats. On a client it is the latest Peers message from the host;
        /// after StandDown it is the roster this copy had. Migration builds its candidate line from
        /// it.
        /// </summary>
        List<PeerInfo> _peers;
        List<PeerInfo> _candidates;   // migration order, best first
        /// <summary>
        /// Position in _candidates of the seat being tried now. StartCandidate skips seats a
        /// rejoining copy can't host, and a candidate that fails or refuses moves it on by one.
        /// </summary>
        int _candidateIndex;
        /// <summary>
        /// Seat of the host being replaced. It is left out of the expected arrivals, and it counts
        /// toward the majority if it comes back as a rejoiner.
        /// </summary>
        int _oldHostSeat;
        /// <summary>
        /// Humans connected in the roster when the host was lost, the old host included. BecomeHost
        /// derives the majority from this count.
        /// </summary>
        int _lastConnectedHumans;
        /// <summary>
        /// When the current candidate was first tried; Update compares the time since then with
        /// CandidateTimeoutMs.
        /// </summary>
        long _candidateStart;
        /// <summary>
        /// When this copy took over as host. MigrationWaitMs, MigrationClaimWaitMs and the deadline
        /// for probing the claim holder all count from it.
        /// </summary>
        long _migrationStart;
        /// <summary>
        /// Time of the latest MigrateHello accepted. TryResume waits MigrationGraceMs after it
        /// before going on without the missing players.
        /// </summary>
        long _lastArrivalAt;
        /// <summary>
        /// Deadline of a majority hold, or 0 when not holding. On a client it comes from the new
        /// host's MigrateHolding message.
        /// </summary>
        long _holdUntil;
        /// <summary>
        /// Set when the current candidate answered with MigrateWelcome. After that, a disconnect
        /// means the candidate left rather than not being reachable yet, and a Rejected message is
        /// final only when it carries the migration-failed prefix.
        /// </summary>
        bool _acked;
        /// <summary>
        /// Whether the link to the current candidate has connected. An unconnected candidate that
        /// the lobby arbitrates for gets the shorter quit timeout.
        /// </summary>
        bool _candidateConnected;
        /// <summary>
        /// Set by the old host's HostLeaving notice; OnHostDisconnected moves it into _announced.
        /// </summary>
        bool _hostLeaving;
        /// <summary>
        /// Whether the lost host said it was leaving. In that case candidates get the full connect
        /// timeout, a new host needs only itself to resume, and WatchSkippedCandidates is allowed
        /// to run.
        /// </summary>
        bool _announced;
        /// <summary>
        /// Set when this copy has no valid game to carry into the migration: a rejoiner, a
        /// spectator, a late arrival or a stood-down host. It then asks the new host for a rejoin
        /// instead of sending a MigrateHello, and it can't become the new host itself.
        /// </summary>
        bool _migrateAsRejoin;
        /// <summary>
        /// Claim bookkeeping while this copy is the new host. _claimNoted keeps the lobby wait from
        /// being logged every frame, and _claimProbed makes the search for the claim holder start
        /// only once.
        /// </summary>
        bool _claimNoted;
        bool _claimProbed;
        /// <summary>
        /// Whether the current probe was started while the lobby claim was refused or lost. Such a
        /// probe is closed as soon as the claim is won.
        /// </summary>
        bool _probeByCode;
        /// <summary>
        /// Game data saved by ForgetGame, so RestoreRejoin can still build a simulation after the
        /// attached one was dropped.
        /// </summary>
        GameData _simData;
        /// <summary>
        /// New host only: every confirmed turn known to this copy or to any arrival, keyed by turn,
        /// where the first version of a turn wins. TryResume fills gaps from it and then releases
        /// it.
        /// </summary>
        Dictionary<int, KnownTurn> _pool;
        int _required;          // humans that must be here to go on
        int _holdSent = -1;     // MajorityHere last announced to the others
        long _lastHostWord;      // when anything last came from the host
        bool _quietNoted;        // already logged that the host is missing
        /// <summary>
        /// The next time a probe may start and the time the running probe is given up; -1 before
        /// any probe.
        /// </summary>
        long _probeNextAt = -1, _probeGiveUpAt = -1;
        /// <summary>
        /// Set when everyone left shortly after a stall of our own. CheckReplaced then probes
        /// briefly and stands down unless somebody comes back; _desertedAt is when that happened
        /// and _lastStillFrom is when the stall began.
        /// </summary>
        long _desertedAt = -1;
        long _lastStillFrom;
        bool _deserted;
        bool _standingDown;     // replaced as the host, vs a migration
        /// <summary>
        /// Makes the probing of absent players start only once per majority hold.
        /// </summary>
        bool _holdProbed;
        /// <summary>
        /// While a candidate has accepted us, the roster that candidate sent. If the candidate then
        /// disconnects, this copy follows that roster instead of moving to the next candidate in
        /// its own line.
        /// </summary>
        List<PeerInfo> _followPeers;
        /// <summary>
        /// Round-robin position through _probeSeats. _probe is the open probing link and _probing
        /// is the seat it targets.
        /// </summary>
        int _probeIndex;
        ITransport _probe;
        PeerInfo _probing;

        // Recovery: the host's full state goes to every peer; their sims restore it.
        bool _recovering;
        /// <summary>
        /// Goes up by one per recovery on the host and is echoed in Desync, chunks, Restored and
        /// Recovered, so messages from an earlier recovery are ignored. Id 0 in a Desync message
        /// means no recovery.
        /// </summary>
        int _recoveryId;
        bool _snapshotSent;            // host: chunks out already
        ulong _awaitingAcks;           // host: human players who haven't confirmed restoring
        DesyncDump _hostDump;          // host's view, completed with the sections peers reported
        List<KeyValuePair<string, ulong>> _hostSections;
        /// <summary>
        /// Snapshot download buffer, one slot per chunk, plus the uncompressed length and hash the
        /// chunks were sent with. Desync recovery and rejoin or spectator snapshots share it.
        /// </summary>
        byte[][] _chunks;
        int _rawLength;
        ulong _rawHash;
        /// <summary>
        /// Turn of the rejoin snapshot being downloaded. Every chunk must carry it, and the
        /// restored simulation must be at it.
        /// </summary>
        int _rejoinSnapshotTurn;
        /// <summary>
        /// Host: commands for seats nobody plays, one list per seat, created on the first
        /// SubmitFor. FlushLocalInput feeds them in on the same turn as the host's own input.
        /// </summary>
        List<Command>[] _seatQueues;
        /// <summary>
        /// Makes the CaughtUp message go to the host only once per rejoin.
        /// </summary>
        bool _caughtUpSent;
        /// <summary>
        /// First turn of the last restored snapshot. A spectator accepts a turn copy at it as its
        /// first turn and ignores host hashes for earlier turns.
        /// </summary>
        int _watchFrom;

        /// <summary>True for the peer that hosts.</summary>
        public bool IsHost { get; private set; }
        /// <summary>
        /// Moves from Connecting through WaitingForPlayers to Running, and finally to Ended.
        /// Migrating is entered when the host is lost or replaced. Rejoiners and spectators go back
        /// to WaitingForPlayers while a snapshot downloads.
        /// </summary>
        public SessionState State { get; private set; }
        /// <summary>The match parameters. Valid once the host's welcome arrives (or on the host immediately).</summary>
        public MatchSettings Settings { get; private set; }
        /// <summary>
        /// Identifies the game data. The host refuses joins, rejoins, spectators and migrations
        /// whose value differs.
        /// </summary>
        public ulong DataHash { get; private set; }
        /// <summary>Why State is Ended, if it isn't by local choice (the host dropped out entirely, etc.).</summary>
        public string EndReason { get; private set; }
        /// <summary>Turn length in milliseconds at normal speed, from the match's tick rate.</summary>
        public int TurnMilliseconds => Settings != null ? 1000 * Settings.TicksPerTurn / Settings.TicksPerSecond : 200;
        /// <summary>How long one turn takes right now: TurnMilliseconds scaled by SpeedPercent.</summary>
        public int TurnIntervalMs { get { return IntervalAt(SpeedPercent); } }
        /// <summary>
        /// Set on the host by SetPaused and on clients by Pause messages. Confirmation stops, but
        /// turns already confirmed can still be taken.
        /// </summary>
        public bool IsPaused { get; private set; }
        /// <summary>Why this peer is not advancing right now (player-facing).</summary>
        public WaitReason Waiting { get; private set; }

        /// <summary>
        /// Raised with the mismatching turn on every desync seen: on the host from hash comparison,
        /// on clients from the host's Desync message, and on spectators from their own check.
        /// </summary>
        public event Action<int> DesyncDetected;
        /// <summary>A turn was confirmed.</summary>
        public event Action<TurnBundle> TurnConfirmed;
        /// <summary>This peer now runs the simulation from the host's snapshot (after a desync).</summary>
        public event Action<GameSimulation> SnapshotRestored;
        /// <summary>The desync dump; on the host complete with the sections peers reported back, delivered after the recovery.</summary>
        public event Action<DesyncDump> DesyncDumped;

        /// <summary>Total turns compared, and how many disagreed. A desync means the determinism contract broke somewhere.</summary>
        public int HashesCompared { get; private set; }
        /// <summary>
        /// On clients this counts every Desync message. On the host, when recovery isn't possible,
        /// only the first mismatch is counted.
        /// </summary>
        public int Desyncs { get; private set; }
        /// <summary>How many desyncs were fixed by resynchronising rather than stopping.</summary>
        public int Recoveries { get; private set; }
        public bool IsRecovering => _recovering;
        public int RecoveryTurn => _recovering ? _recoverTurn : -1;
        /// <summary>
        /// Progress of the current snapshot download, reset whenever a new download starts.
        /// SnapshotBytesSent is the host's running total of chunk bytes, counted once per
        /// recipient.
        /// </summary>
        public int SnapshotChunksReceived { get; private set; }
        public long SnapshotBytesSent { get; private set; }
        public int SnapshotChunksTotal { get; private set; }

        /// <summary>What exactly differed, for the record and for a headless investigation.</summary>
        public IReadOnlyList<string> DesyncSections { get { return _desyncSections; } }

        /// <summary>The running match (host: attached directly; rejoiners: from the host's snapshot).</summary>
        public GameSimulation Simulation { get; private set; }
        /// <summary>Handed to a player at their seat: the only way to take the seat back.</summary>
        public ulong RejoinToken { get; private set; }
        public RejoinPhase Phase { get; private set; }
        /// <summary>True while this client is still behind and its copy isn't the match's yet.</summary>
        public bool IsCatchingUp => Phase == RejoinPhase.CatchingUp;

        /// <summary>Turn announcements taken from a redundant copy instead of the reliable message.</summary>
        public int TurnsFromCopies { get; private set; }
        public int InputsFromCopies { get; private set; }
        /// <summary>Turns the copy knows are confirmed but hasn't simulated yet.</summary>
        public int TurnsBehind {
            // For example, with the latest confirmed turn at 41 and the simulation at turn 40,
            // this gives 2 turns still to run (40 and 41).
            get { return Simulation != null ? Math.Max(0, LatestConfirmedTurn + 1 - Simulation.Turn) : 0; }
        }

        /// <summary>Fires on the rejoiner when its copy is restored.</summary>
        public event Action<GameSimulation> Rejoined;
        /// <summary>
        /// RejoinCompleted fires on the rejoiner with the turn its seat is live again from.
        /// SeatRejoining and SeatRejoined fire on the host; SeatRejoined passes the seat and that
        /// turn.
        /// </summary>
        public event Action<int> RejoinCompleted;
        public event Action<int> SeatRejoining;
        public event Action<int, int> SeatRejoined;
        public int Rejoins { get; private set; }

        /// <summary>
        /// Host only; 0 on other peers. Counts seats marked connected, the host's own included. AI
        /// seats are never marked, so this is the number of humans present.
        /// </summary>
        public int ConnectedHumans {
            get {
                if (!IsHost) {
                    return 0;
                }
                int count = 0;
                foreach (bool connected in _playerConnected) {
                    if (connected) {
                        count++;
                    }
                }
                return count;
            }
        }
        public event Action<int> HumansChanged;

        public bool IsSpectator { get; private set; }
        /// <summary>
        /// Clamped to 0..SpectatorSlots; 0 makes HandleSpectate refuse every spectator. Lowering it
        /// doesn't remove spectators already watching.
        /// </summary>
        public int MaxSpectators {
            get { return _maxSpectators; }
            set { _maxSpectators = Math.Max(0, Math.Min(SpectatorSlots, value)); }
        }
        /// <summary>
        /// On a spectator, the delay the host assigned. On other peers, SpectatorDelayMs rounded up
        /// to whole turns, at least 1: for example, 10000 ms at 300 ms per turn gives (10000 + 299)
        /// / 300 = 34 turns.
        /// </summary>
        public int SpectatorDelayTurns {
            get {
                if (IsSpectator) {
                    return _spectatorDelay;
                }
                return Math.Max(1, (SpectatorDelayMs + TurnMilliseconds - 1) / TurnMilliseconds);
            }
        }
        public int Spectators { get { return IsHost ? _spectators.Count : 0; } }
        public event Action<int> SpectatorsChanged;
        public int SpectatorsJoined { get; private set; }
        public int SpectatorResyncs { get; private set; }

        /// <summary>
        /// Raises SpectatorsChanged only when the host's count differs from the last one reported.
        /// </summary>
        void ReportSpectators() {
            int count = Spectators;
            if (count == _reportedSpectators) {
                return;
            }
            _reportedSpectators = count;
            SpectatorsChanged?.Invoke(count);
        }

        bool IsSpectatorPeer(int peer) {
            foreach (SpectatorPeer s in _spectators) {
                if (s.Peer == peer) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Host: sends to every spectator over the reliable channel, whatever each one's delay.
        /// </summary>
        void SendToSpectators(byte[] data) {
            foreach (SpectatorPeer s in _spectators) {
                _transport.Send(s.Peer, data);
            }
        }

        void ReportHumans() {
            if (!IsHost) {
                return;
            }
            int count = ConnectedHumans;
            if (count == _reportedHumans) {
                return;
            }
            _reportedHumans = count;
            HumansChanged?.Invoke(count);
        }

        public int ClaimStandDowns { get; private set; }
        /// <summary>
        /// True while this copy is holding the migration until enough players arrive, either as the
        /// new host or as an accepted client told by MigrateHolding.
        /// </summary>
        public bool IsAwaitingMajority => IsMigrating && _holdUntil > 0;
        public int MajorityHere { get; private set; }
        public int MajorityNeeded { get; private set; }
        /// <summary>
        /// Milliseconds left of that hold, never negative.
        /// </summary>
        public long HoldLeftMs => IsAwaitingMajority ? Math.Max(0, _holdUntil - _now) : 0;
        public int MajorityHolds { get; private set; }
        public int MajorityHoldsResumed { get; private set; }
        public long LongestMigrationArrivalMs { get; private set; }
        public int MigrationLateArrivals { get; private set; }
        /// <summary>
        /// Seat of the current host. Clients get it from Peers, MigrateResume or the candidate that
        /// welcomed them; a host sets its own seat in TryResume.
        /// </summary>
        public int HostSeat { get; private set; }
        public int HostSilences { get; private set; }
        public long LongestHostSilenceMs { get; private set; }
        public long HostQuietMs { get; private set; }
        public int StoodDown { get; private set; }
        public int Migrations { get; private set; }
        public bool IsMigrating => State == SessionState.Migrating;
        /// <summary>
        /// The seat being tried as the new host during migration, or -1 when not migrating or when
        /// the line is used up.
        /// </summary>
        public int MigrationCandidate {
            get {
                if (!IsMigrating || _candidates == null || _candidateIndex >= _candidates.Count) {
                    return -1;
                }
                return _candidates[_candidateIndex].Seat;
            }
        }
        public int MigrationConflicts { get; private set; }
        public int LargestMigrateHelloBytes { get; private set; }
        public event Action HostLost;
        public event Action<int, int> HostMigrated;
        public event Action RejoinRestarted;

        /// <summary>The lobby ticket this match is listed under. Changing it re-announces to everyone.</summary>
        public string LobbyTicket {
            get { return _lobbyTicket; }
            set {
                if (value == _lobbyTicket) {
                    return;
                }
                _lobbyTicket = value;
                if (IsHost && State == SessionState.Running) {
                    BroadcastPeers();
                }
            }
        }

        /// <summary>
        /// On the host, a fresh list built from the seat tables; on clients, the last roster
        /// received, or an empty list before any has arrived.
        /// </summary>
        public IReadOnlyList<PeerInfo> Peers {
            get {
                if (IsHost && _humanSeat.Count > 0) {
                    return BuildPeers();
                }
                return (IReadOnlyList<PeerInfo>)_peers ?? Array.Empty<PeerInfo>();
            }
        }

        /// <summary>
        /// Lets a paced snapshot chunk go if the transport can't report a backlog, if at most
        /// PacedBacklogPackets reliable packets are still queued to that peer, or if PacedFloorMs
        /// has passed since the last chunk. For example, a backlog of 12 with the last chunk sent
        /// 40 ms ago waits; at 120 ms ago it goes.
        /// </summary>
        bool PacedSendAllowed(int peer, long lastSentAt) {
            ISendBacklog backlog = _transport as ISendBacklog;
            return backlog == null || backlog.ReliableBacklog(peer) <= PacedBacklogPackets || _now - lastSentAt >= PacedFloorMs;
        }

        /// <summary>
        /// Drains each rejoiner's outbox in order. Only chunk messages are paced, but the queue is
        /// first in, first out, so turn and pause messages queued behind a held chunk wait too and
        /// the rejoiner's order is kept. A rejoiner that has caught up with an empty outbox
        /// triggers TryHandBack.
        /// </summary>
        void PumpRejoiners() {
            bool done = false;
            foreach (PendingRejoin j in _rejoins) {
                while (j.Outbox.Count > 0) {
                    bool isChunk = j.Outbox.Peek()[0] == (byte)Msg.RejoinChunk;
                    if (isChunk && !PacedSendAllowed(j.Peer, j.SentAt)) {
                        break; // the link hasn't caught up: keep these queued, go on later
                    }
                    _transport.Send(j.Peer, j.Outbox.Dequeue());
                    if (isChunk) {
                        j.SentAt = _now;
                    }
                }
                done |= j.CaughtUp && j.Outbox.Count == 0;
            }
            if (done) {
                TryHandBack();
            }
        }

        /// <summary>
        /// Once anything is queued for a rejoiner, later messages must queue behind it so they
        /// can't overtake the snapshot chunks; with an empty queue they go straight out.
        /// </summary>
        void SendToRejoiner(PendingRejoin j, byte[] data) {
            if (j.Outbox.Count > 0) {
                j.Outbox.Enqueue(data);
            } else {
                _transport.Send(j.Peer, data);
            }
        }

        /// <summary>The local player index, known once the match has started for this peer.</summary>
        public int LocalPlayer { get; private set; } = -1;
        /// <summary>Turns of input lag currently in force (raised by the host when the link needs more slack).</summary>
        public int InputDelay { get; private set; } = 1;
        /// <summary>The match's game speed this turn (travels with the bundle).</summary>
        public int SpeedPercent { get; private set; } = 100;
        /// <summary>The host's latest asked-for speed, applied from the next confirmed turn.</summary>
        public int RequestedSpeedPercent { get; private set; } = 100;
        /// <summary>Turn being announced when a pause took effect, or -1 while running.</summary>
        public int PausedAtTurn { get; private set; } = -1;
        /// <summary>Turn where the last mismatch was seen.</summary>
        public int DesyncTurn { get; private set; } = -1;
        /// <summary>Whether to resynchronise from the host's snapshot when a desync is found (default on).</summary>
        public bool RecoverDesyncs = true;
        /// <summary>Most recent confirmed turn, or -1.</summary>
        public int LatestConfirmedTurn { get; private set; } = -1;
        /// <summary>Whether turns and inputs are also repeated over the unreliable channel.</summary>
        public bool RedundantCopies { get; set; } = true;
        /// <summary>
        /// Turn from which a rejoiner's seat is live again, set by the host's HandBack; -1
        /// otherwise. Hashes for earlier turns aren't reported.
        /// </summary>
        public int HandBackTurn { get; private set; } = -1;

        int _reportedHumans = 1;             // last count reported; starts at the host only
        int _maxSpectators = SpectatorSlots;
        /// <summary>
        /// Spectator delay in milliseconds that the host asks for. SpectatorDelayTurns converts it
        /// to turns when a spectator joins, so changing it only affects later spectators.
        /// </summary>
        public int SpectatorDelayMs = 10000;
        /// <summary>
        /// This copy's own hash per turn, kept on every peer. The host sends these to spectators,
        /// and a spectator matches them against host hashes that arrived first.
        /// </summary>
        readonly Dictionary<int, ulong> _ownHashes = new Dictionary<int, ulong>();
        /// <summary>
        /// Spectator: host hashes that arrived before this copy had simulated that turn.
        /// </summary>
        readonly Dictionary<int, ulong> _hostHashes = new Dictionary<int, ulong>();
        /// <summary>
        /// Newest turn in _ownHashes; pruning and SendSpectatorHashes measure from it.
        /// </summary>
        int _ownHashLatest = -1;
        readonly List<SpectatorPeer> _spectators = new List<SpectatorPeer>();
        // Confirmed turn messages held back for spectators.
        readonly Dictionary<int, byte[]> _spectatorTurns = new Dictionary<int, byte[]>();

        /// <summary>
        /// Migration timeouts in milliseconds. A candidate gets MigrationConnectTimeoutMs, capped
        /// at the silent timeout when the old host didn't announce leaving, and at the quit timeout
        /// when it is unconnected and the lobby arbitrates for it. The claim wait bounds how long a
        /// pending lobby claim delays resuming, the wait and grace times bound waiting for expected
        /// players, the hold time bounds a majority hold and a refused claim, and the retry time
        /// spaces reconnects to a candidate that dropped.
        /// </summary>
        public int MigrationConnectTimeoutMs = 20000;
        public int MigrationSilentConnectTimeoutMs = 10000;
        public int MigrationQuitConnectTimeoutMs = 5000;
        public int MigrationClaimWaitMs = 10000;
        public int MigrationWaitMs = 20000;
        public int MigrationGraceMs = 6000;
        public int MigrationHoldMs = 120000;
        public int MigrationRetryMs = 500;
        /// <summary>
        /// A client with no data from the host for this long (twice as long for spectators) starts
        /// a migration. A host whose own Update stalled this long notes the stall for the desertion
        /// check. Setting 0 disables both.
        /// </summary>
        public int HostSilenceMs = 3000;
        /// <summary>
        /// How long after a loss CheckReplaced keeps probing a player that may have become the
        /// host.
        /// </summary>
        public int ProbeWindowMs = 30000;

        /// <summary>
        /// Confirmed bundles not yet taken by TryTakeTurn; taking a turn removes its entry.
        /// </summary>
        readonly Dictionary<int, TurnBundle> _confirmed = new Dictionary<int, TurnBundle>();
        // Speeds travel per turn: a change applying on one machine one frame early desyncs.
        readonly Dictionary<int, int> _turnSpeed = new Dictionary<int, int>();
        /// <summary>
        /// Local commands waiting for the next FlushLocalInput.
        /// </summary>
        readonly List<Command> _localQueue = new List<Command>();
        // Turns already flushed (so a turn is flushed once even if polled twice).
        int _flushedBefore = -1;
        // Humans (at least the host) — the match starts when this many have joined.
        int _joinedHumans = 1;

        // Transport peer id -> player index; host only.
        readonly List<int> _peerPlayer = new List<int>();
        // Whether each player is still part of the game.
        readonly List<bool> _playerConnected = new List<bool>();
        /// <summary>
        /// Host: which seats are human. Seats that never joined are AI seats and are never waited
        /// for.
        /// </summary>
        readonly List<bool> _humanSeat = new List<bool>();
        /// <summary>
        /// Host: the hash of each seat's rejoin token, or 0 for seats without one. Only the hash is
        /// kept and shared in Peers; a rejoin or a migration must present the token that hashes to
        /// it.
        /// </summary>
        readonly List<ulong> _tokenHashes = new List<ulong>();
        /// <summary>
        /// Host: each seat's JoinOrder as announced in Peers. StandDown sorts candidates by it,
        /// with the seat number as tie-break.
        /// </summary>
        readonly List<int> _joinOrder = new List<int>();
        /// <summary>
        /// Host: the first turn each seat owes input and hashes for; 0 for original players, the
        /// hand-back turn for rejoiners.
        /// </summary>
        readonly List<int> _liveFrom = new List<int>();

        // The turn from which each dropped player's seat is no longer theirs.
        readonly Dictionary<int, int> _droppedAt = new Dictionary<int, int>();

        // Players mid-rejoin: connected, but their copy isn't simulated yet, so the
        // match must not wait for their (missing) hashes or inputs
        readonly List<PendingRejoin> _rejoins = new List<PendingRejoin>();

        // Inputs received per player per upcoming turn, until all have arrived.
        readonly Dictionary<int, List<Command>[]> _inputs = new Dictionary<int, List<Command>[]>();

        // Hashes received per player per turn, until all have arrived; the last slot is the mask of who reported.
        readonly Dictionary<int, ulong[]> _hashes = new Dictionary<int, ulong[]>();

        // Round-trip estimates per peer (ms), smoothed.
        readonly Dictionary<int, long> _rtt = new Dictionary<int, long>();

        /// <summary>
        /// Starting at half of long.MinValue keeps nowMs - _lastPing positive without overflow, so
        /// the first ping goes out at once. _lastCopyAt and the SpectatorPeer times use the same
        /// trick.
        /// </summary>
        long _lastPing = long.MinValue / 2;

        // Turn messages just sent, kept so they can be repeated on the unreliable channel.
        readonly Dictionary<int, byte[]> _recentTurns = new Dictionary<int, byte[]>();
        // The newest turn each peer has acknowledged receiving.
        readonly Dictionary<int, int> _copyAck = new Dictionary<int, int>();
        // Inputs that came from a copy, per (player, turn): the reliable one arriving later is dropped.
        readonly HashSet<long> _inputViaCopy = new HashSet<long>();
        /// <summary>
        /// Client: turns already confirmed from a copy. When the reliable Turn message arrives
        /// later it is dropped once and its mark is cleared.
        /// </summary>
        readonly HashSet<int> _turnViaCopy = new HashSet<int>();
        long _lastCopyAt = long.MinValue / 2;
        readonly Dictionary<int, long> _pongFor = new Dictionary<int, long>(); // latest Pong sent time per peer (dedupe)
        // When copies delivered input the reliable message hadn't, per peer.
        readonly Dictionary<int, Queue<long>> _copyWins = new Dictionary<int, Queue<long>>();
        /// <summary>
        /// Client: the newest ping timestamp answered. A ping with an older or equal timestamp,
        /// such as the unreliable repeat, gets no second pong.
        /// </summary>
        long _pingAnswered = long.MinValue; // newest Ping this client answered
        /// <summary>
        /// Client: the ack value last put in an input copy. Update sends a fresh copy when
        /// LatestConfirmedTurn moves past it, even with no pending inputs.
        /// </summary>
        int _ackSent = int.MinValue;        // LatestConfirmedTurn as last sent

        // Recent confirmed turns, kept so a new host can recap them to peers that missed them (host migration).
        readonly Dictionary<int, KnownTurn> _history = new Dictionary<int, KnownTurn>();
        // Our own inputs per turn, until we know they were confirmed.
        readonly Dictionary<int, List<Command>> _sentInputs = new Dictionary<int, List<Command>>();
        /// <summary>
        /// When to reconnect to a candidate that dropped before acknowledging, or -1.
        /// </summary>
        long _retryAt = -1;
        /// <summary>
        /// When the lobby claim started being refused or lost, or -1. After MigrationHoldMs of
        /// this, CheckReplaced gives up.
        /// </summary>
        long _claimRefusedSince = -1;
        // Players that reached this copy as the new host.
        readonly List<Arrival> _arrivals = new List<Arrival>();

        /// <summary>
        /// Time of the previous Update, used to measure gaps caused by this process stalling;
        /// long.MinValue before the first call.
        /// </summary>
        long _lastUpdateAt = long.MinValue;
        // Every human seat's last known address.
        readonly Dictionary<int, string> _seatAddresses = new Dictionary<int, string>();
        /// <summary>
        /// Players to probe as possible hosts, each with the time at which to stop trying.
        /// </summary>
        readonly List<ValueTuple<PeerInfo, long>> _probeSeats = new List<ValueTuple<PeerInfo, long>>();
        /// <summary>
        /// Host: when its own Update resumed after a stall of at least HostSilenceMs.
        /// </summary>
        long _wokeAt = long.MinValue / 2;
        /// <summary>
        /// The turn at which all peers load the host's state during a recovery.
        /// </summary>
        int _recoverTurn = -1;
        readonly List<string> _desyncSections = new List<string>();
        /// <summary>
        /// The seat a Rejoin session asks for. A non-negative value makes the Connected event send
        /// a rejoin request instead of Hello.
        /// </summary>
        int _rejoinSeat = -1;

        /// <summary>
        /// Private: sessions are created through Host, Join, Rejoin or Spectate, which set the role
        /// and the first state.
        /// </summary>
        LockstepSession(ITransport transport, bool host, int humans) {
            _transport = transport;
            IsHost = host;
            _humans = humans;
        }

        /// <param name="humanPlayers">Seats (from player 0) that are humans.</param>
        public static LockstepSession Host(ITransport transport, MatchSettings settings, int humanPlayers, ulong dataHash = 0) {
            // Only seat 0 starts as human and connected; joiners take seats 1, 2 and so on in the
            // Hello handler. The host's token is generated here, and with humanPlayers at 1 the
            // match starts immediately.
            settings.Validate();
            if (humanPlayers < 1 || humanPlayers > settings.Map.Players) {
                throw new ArgumentOutOfRangeException("humanPlayers");
            }

            LockstepSession s = new LockstepSession(transport, true, humanPlayers) {Settings = settings, DataHash = dataHash, LocalPlayer = 0, State = SessionState.WaitingForPlayers};
            s.RejoinToken = NewToken();
            for (int p = 0; p < settings.Map.Players; p++) {
                s._playerConnected.Add(p == 0);
                s._humanSeat.Add(p == 0);
                s._tokenHashes.Add(p == 0 ? HostMigration.TokenHash(s.RejoinToken) : 0);
                s._liveFrom.Add(0);
                s._joinOrder.Add(0);
            }
            s._peerPlayer.Add(0);
            if (humanPlayers == 1) {
                s.StartMatch();
            }
            return s;
        }

        public static LockstepSession Join(ITransport transport, ulong dataHash = 0) {
            // A joiner knows nothing yet; the Welcome message supplies its seat, token and
            // settings.
            return new LockstepSession(transport, false, 0) {State = SessionState.Connecting, DataHash = dataHash};
        }

        /// <summary>Take a seat back in a match in progress.</summary>
        public static LockstepSession Rejoin(ITransport transport, int seat, ulong token, ulong dataHash = 0) {
            // LocalPlayer is set to the requested seat at once, but the host's RejoinWelcome can
            // still change it.
            if (seat < 0) {
                throw new ArgumentOutOfRangeException("seat");
            }
            return new LockstepSession(transport, false, 0) {State = SessionState.Connecting, DataHash = dataHash, _rejoinSeat = seat, RejoinToken = token, LocalPlayer = seat};
        }

        /// <summary>Watch a match in progress.</summary>
        public static LockstepSession Spectate(ITransport transport, ulong dataHash = 0) {
            return new LockstepSession(transport, false, 0) {State = SessionState.Connecting, DataHash = dataHash, IsSpectator = true};
        }

        /// <summary>
        /// The simulation this session drives. Call before the first TryTakeTurn.
        /// </summary>
        public void Attach(GameSimulation simulation) {
            // Snapshot restores also replace it, raising SnapshotRestored or Rejoined with the new
            // simulation.
            Simulation = simulation;
        }

        /// <summary>
        /// Host only, while running: pause or resume the match. Pausing stops the clock on every machine.
        /// </summary>
        public bool SetPaused(bool paused) {
            // Pausing records the next turn to confirm as PausedAtTurn. Every turn already
            // confirmed can still run, so all peers stop on that same turn. Returns true when the
            // session is already in the requested state.
            if (!IsHost || State != SessionState.Running) {
                return false;
            }
            if (paused == IsPaused) {
                return true;
            }
            IsPaused = paused;
            PausedAtTurn = paused ? _nextConfirm : -1;
            Log(paused ? "paused by the host at turn " + _nextConfirm : "resumed by the host");
            ByteWriter w = new ByteWriter();
            w.Byte((byte)Msg.Pause);
            w.Byte((byte)(paused ? 1 : 0));
            w.VarInt(_nextConfirm);
            Broadcast(w.ToArray());
            // Rejoiners get it queued behind their snapshot, so the pause lands after the turns
            // they replay.
            SendToRejoiners(w.ToArray());
            if (!paused) {
                // Confirms whatever inputs waited out the pause
                TryConfirm();
            }
            return true;
        }

        /// <summary>
        /// Host: ask for a game speed, in percent of normal. The request takes effect for everyone
        /// at the next confirmed turn.
        /// </summary>
        public bool SetSpeed(int percent) {
            // Only records the request. ConfirmCompleteTurns stamps it onto each turn it confirms,
            // and each peer switches speed when it takes that turn.
            if (!IsHost) {
                return false;
            }
            percent = ClampSpeed(percent);
            if (percent != RequestedSpeedPercent) {
                Log("game speed " + percent + "%");
            }
            RequestedSpeedPercent = percent;
            return true;
        }

        static int ClampSpeed(int percent) {
            return Math.Max(MinSpeedPercent, Math.Min(MaxSpeedPercent, percent));
        }

        /// <summary>
        /// For example, a 200 ms turn at 50 % gives 400 ms and at 400 % gives 50 ms; the result is
        /// never below 1 ms.
        /// </summary>
        int IntervalAt(int percent) {
            return Math.Max(1, TurnMilliseconds * 100 / percent);
        }

        /// <summary>Queue a local input command for the turn it will be applied on (turn + input delay).</summary>
        public void Submit(Command c) {
            // Dropped unless the session is running or migrating and has a seat. During a
            // migration the commands wait in _localQueue until the next flush.
            if (State != SessionState.Running && State != SessionState.Migrating || LocalPlayer < 0) {
                return;
            }
            // A catching-up rejoiner, or a copy migrating as a rejoin, doesn't own its seat's
            // input yet, so local orders are discarded rather than queued.
            if (Phase == RejoinPhase.CatchingUp || _migrateAsRejoin) {
                return;
            }
            // The seat comes from LocalPlayer, so a command can't be sent for another seat; the
            // host stamps it again when it arrives.
            c.Player = (byte)LocalPlayer;
            c.Normalise();
            if (!CommandCodec.IsWellFormed(c)) {
                Log("dropped malformed command " + c);
                return; // a bad client action never becomes everyone's problem
            }
            _localQueue.Add(c);
        }

        /// <summary>
        /// Host only, while running: queue a command for a seat nobody is playing (an AI seat,
        /// or a dropped human's seat).
        /// </summary>
        public bool SubmitFor(int seat, Command c) {
            // Host-only caretaker input for AI seats and disconnected humans' seats. The host's
            // own seat is passed on to Submit.
            if (!IsHost || State != SessionState.Running || seat < 0 || seat >= Settings.Map.Players) {
                return false;
            }
            if (seat == LocalPlayer) {
                Submit(c);
                return true;
            }
            if (_playerConnected[seat] && IsHumanSlot(seat)) {
                return false; // the seat's own player is playing it
            }
            c.Player = (byte)seat;
            c.Normalise();
            if (!CommandCodec.IsWellFormed(c)) {
                Log("dropped malformed command " + c);
                return false;
            }
            if (_seatQueues == null) {
                _seatQueues = new List<Command>[Settings.Map.Players];
                for (int i = 0; i < _seatQueues.Length; i++) {
                    _seatQueues[i] = new List<Command>();
                }
            }
            _seatQueues[seat].Add(c);
            return true;
        }

        /// <summary>
        /// Call once per frame: pump transport events, retry overdue migration connects.
        /// </summary>
        public void Update(long nowMs) {
            // A refused claim only counts while migrating; leaving that state restarts its timer.
            if (State != SessionState.Migrating) {
                _claimRefusedSince = -1;
            }
            _now = nowMs;
            // For example, if this client's previous Update was 800 ms ago, _lastHostWord moves
            // 800 ms later, so the silence check doesn't blame the host for our own gap.
            if (_lastUpdateAt != long.MinValue && nowMs - _lastUpdateAt > SelfHitchMs) {
                _lastHostWord += nowMs - _lastUpdateAt; // our own stall, not the host's silence
            }
            // Remembers when a long stall of our own ended. If every player disconnects within
            // DesertedWindowMs after that, the copy is marked deserted.
            if (IsHost && HostSilenceMs > 0 && _lastUpdateAt != long.MinValue && nowMs - _lastUpdateAt >= HostSilenceMs) {
                _wokeAt = nowMs; // a stall of our own, long enough for the others to take us as gone
                _lastStillFrom = _lastUpdateAt;
            }
            _lastUpdateAt = nowMs;
            // Runs before polling, so the host is asked for a fresh snapshot before this frame's
            // messages are handled.
            if (_resyncWanted) {
                ResyncAsSpectator();
            }
            if (MigrationNetwork != null) {
                MigrationNetwork.Update(this, nowMs);
            }
            _transport.Poll();

            TransportEvent e;
            // A FormatException from parsing one message is logged and the loop moves on to the
            // next event; other exceptions propagate to the caller.
            while (_transport.TryNextEvent(out e)) {
                // On clients, any data counts as word from the host, since a client's transport
                // talks only to the host.
                if (!IsHost && e.Type == TransportEventType.Data) {
                    _lastHostWord = nowMs;
                }
                try {
                    Handle(e, nowMs);
                } catch (FormatException ex) {
                    Log("bad message from peer " + e.Peer + ": " + ex.Message);
                }
            }
            CheckHostSilence(nowMs);
            if (IsHost) {
                CheckReplaced(nowMs);
            }

            if (IsHost && State == SessionState.Running && _spectators.Count > 0) {
                ReleaseToSpectators();
            }

            if (IsHost && _rejoins.Count > 0) {
                PumpRejoiners();
            }

            // During migration a new host rechecks its resume conditions every frame. A client
            // retries a candidate that dropped, and moves on once the candidate's timeout passes
            // without a MigrateWelcome.
            if (State == SessionState.Migrating) {
                if (IsHost) {
                    TryResume(nowMs);
                } else {
                    if (_retryAt >= 0 && nowMs >= _retryAt) {
                        _retryAt = -1;
                        _transport = MigrationNetwork.Connect(_transport, Target(_candidates[_candidateIndex]));
                    }
                    // For example, after a silent loss of the old host the wait is min(20000,
                    // 10000) = 10000 ms before the next candidate is tried.
                    int wait = CandidateTimeoutMs(_candidates[_candidateIndex]);
                    if (!_acked && nowMs - _candidateStart >= wait) {
                        Log("player " + (_candidates[_candidateIndex].Seat + 1) + " can't be reached as the new host");
                        _candidateIndex++;
                        StartCandidate(nowMs);
                    }
                }
            }

            // Redundant copies go out on their own pacing; they are a latency
            // optimisation, never a requirement.
            if (State == SessionState.Running && nowMs - _lastCopyAt >= Math.Max(50, Math.Min(250, TurnIntervalMs))) {
                // The pacing interval is the turn interval clamped to 50..250 ms: 200 ms at normal
                // speed with 200 ms turns, 50 ms at 400 %, and 250 ms at 10 %.
                if (IsHost) {
                    SendTurnCopies();
                } else if (_sentInputs.Count > 0 || LatestConfirmedTurn != _ackSent) {
                    SendInputCopies();
                }
            }

            // Host pings carry the host's clock. The Pong echoes it back, and the Pong handler
            // turns the difference into RTT and the input delay.
            if (IsHost && State == SessionState.Running && nowMs - _lastPing >= PingIntervalMs) {
                _lastPing = nowMs;
                ByteWriter w = new ByteWriter();
                w.Byte((byte)Msg.Ping);
                w.VarInt(nowMs);
                byte[] pingMsg = _pingCopy = w.ToArray();
                _pingRepeated = false;
                // Peer slot 0 is the host itself, so the loop starts at 1 and skips players that
                // have left.
                for (int peer = 1; peer < _peerPlayer.Count; peer++) {
                    if (_peerPlayer[peer] >= 0 && _playerConnected[_peerPlayer[peer]]) {
                        _transport.Send(peer, pingMsg);
                        if (PingCopiesWanted) {
                            ((IUnreliableSend)_transport).SendUnreliable(peer, pingMsg);
                        }
                    }
                }
                foreach (SpectatorPeer sp in _spectators) {
                    _transport.Send(sp.Peer, pingMsg);
                    if (PingCopiesWanted) {
                        ((IUnreliableSend)_transport).SendUnreliable(sp.Peer, pingMsg);
                    }
                }
            } else if (IsHost && State == SessionState.Running && !_pingRepeated && _pingCopy != null
                       && nowMs - _lastPing >= PingIntervalMs / 2) {
                // Halfway to the next ping the same bytes go out once more, unreliably. Clients
                // answer only pings newer than any they have already answered.
                _pingRepeated = true;
                if (PingCopiesWanted) {
                    for (int peer = 1; peer < _peerPlayer.Count; peer++) {
                        if (_peerPlayer[peer] >= 0 && _playerConnected[_peerPlayer[peer]]) {
                            ((IUnreliableSend)_transport).SendUnreliable(peer, _pingCopy);
                        }
                    }
                    foreach (SpectatorPeer sp in _spectators) {
                        ((IUnreliableSend)_transport).SendUnreliable(sp.Peer, _pingCopy);
                    }
                }
            }
        }

        /// <summary>
        /// Try to get the bundle for the next turn to run. Returns false (and says why in
        /// <see cref="Waiting"/>) while some player's input hasn't arrived yet.
        /// </summary>
        public bool TryTakeTurn(int turn, out TurnBundle bundle) {
            // turn is the simulation's next turn. The caller simulates the returned bundle and
            // then reports its hash.
            bundle = null;
            if (State != SessionState.Running) {
                if (State == SessionState.Migrating) {
                    Waiting = WaitReason.Migrating;
                }
                return false;
            }
            if (_resyncWanted) {
                Waiting = WaitReason.Recovering;
                return false; // a fresh snapshot is being asked for; nothing more can be taken from this copy
            }

            // Input for this turn's delay window is sent once per turn, the first time the turn is
            // asked for. Rejoiners still catching up and spectators have no input to send.
            if (_flushedBefore < turn && Phase != RejoinPhase.CatchingUp && !IsSpectator) {
                _flushedBefore = turn;
                FlushLocalInput(turn);
            }

            // Pending rejoiners and new spectators get a snapshot of exactly this turn, taken here
            // because the simulation is known to stand at it.
            if (IsHost && _rejoins.Count > 0 && !_recovering) {
                SendRejoinSnapshots(turn);
            }

            if (IsHost && _spectators.Count > 0 && !_recovering) {
                TakeSpectatorSnapshots(turn);
            }

            // At the recovery turn the host sends its snapshot once, and a client restores once
            // every chunk has arrived. Either way this call returns false, and later calls wait
            // while _recovering stays set.
            if (_recovering && turn == _recoverTurn) {
                if (IsHost ? !_snapshotSent : _chunks != null && SnapshotChunksReceived == SnapshotChunksTotal) {
                    // Everyone's state must come from the same point.
                    if (Simulation != null && Simulation.Turn != turn) {
                        throw new InvalidOperationException("TryTakeTurn(" + turn + ") but the attached simulation is at turn " + Simulation.Turn);
                    }
                    if (IsHost) {
                        SendSnapshot();
                    } else {
                        RestoreFromHost();
                    }
                    Waiting = WaitReason.Recovering;
                    return false;
                }
            }

            // With no bundle yet, the reason is, in order of precedence: a recovery, a pause at or
            // after PausedAtTurn, or players whose input is missing.
            if (!_confirmed.TryGetValue(turn, out bundle)) {
                Waiting = _recovering ? WaitReason.Recovering : IsPaused && turn >= PausedAtTurn ? WaitReason.Paused : WaitReason.Players;
                // A catching-up rejoiner that runs out of confirmed turns has replayed everything
                // the host queued, so it tells the host once, and the host then hands the seat
                // back.
                if (Phase == RejoinPhase.CatchingUp && !_caughtUpSent) {
                    _caughtUpSent = true;
                    ByteWriter w = new ByteWriter();
                    w.Byte((byte)Msg.CaughtUp);
                    w.VarInt(turn);
                    _transport.Send(0, w.ToArray());
                    Log("caught up at turn " + turn);
                }
                return false;
            }
            // Speed is applied when the turn is taken rather than when it is confirmed, so every
            // peer changes speed at the same turn.
            _confirmed.Remove(turn);
            if (_turnSpeed.TryGetValue(turn, out int speed)) {
                SpeedPercent = speed;
                _turnSpeed.Remove(turn);
            }
            Waiting = WaitReason.None;
            return true;
        }

        /// <summary>
        /// Record the local state hash for a finished turn.
        /// Hosts compare these; guests just send theirs to the host.
        /// </summary>
        public void ReportHash(int turn, ulong hash) {
            if (State != SessionState.Running) {
                return;
            }
            // A spectator compares its hash with the host's hash for the same turn; whichever
            // arrives first waits in its dictionary for the other.
            if (IsSpectator) {
                if (_resyncWanted) {
                    return; // the copy under the hashes in question is the one being replaced
                }
                if (_hostHashes.TryGetValue(turn, out ulong referenceHash)) {
                    _hostHashes.Remove(turn);
                    CheckSpectatorHash(turn, hash, referenceHash);
                } else {
                    KeepOwnHash(turn, hash);
                }
                if (_hostHashes.Count > HashHistory) {
                    PruneHashes(_hostHashes, turn - HashHistory);
                }
                return;
            }
            KeepOwnHash(turn, hash);
            // A rejoiner keeps its own hashes for the spectator checks but reports none until it
            // is Live and at or past HandBackTurn, matching the turns the host expects from that
            // seat.
            if (Phase != RejoinPhase.None && (Phase != RejoinPhase.Live || turn < HandBackTurn)) {
                return; // the match isn't counting this player's copy yet
            }
            if (IsHost) {
                StoreHash(LocalPlayer, turn, hash);
                return;
            }
            // Clients send their hash to the host; comparison happens only in StoreHash on the
            // host.
            ByteWriter w = new ByteWriter();
            w.Byte((byte)Msg.Hash);
            w.VarInt(turn);
            w.UInt64(hash);
            _transport.Send(0, w.ToArray());
        }

        /// <summary>Largest round-trip time currently known to any peer (ms), or 0 if unknown.</summary>
        public long RoundTripMs {
            // The worst link sets this value, and the Pong handler derives InputDelay from it, so
            // one slow player raises the delay for everyone.
            get {
                long best = 0;
                foreach (KeyValuePair<int, long> kv in _rtt) {
                    best = Math.Max(best, kv.Value);
                }
                return best;
            }
        }

        /// <summary>
        /// Leave the match for good. A leaving host tells the others first, so they migrate knowing it left.
        /// </summary>
        public void Leave(string reason = "left") {
            if (State == SessionState.Ended) {
                return;
            }
            // A running host that leaves first tells every player, rejoiner and spectator, and
            // also hands the notice to the transport's disconnect notice when supported. The
            // others then migrate knowing it left, which lets the new host resume without a
            // majority.
            if (IsHost && State == SessionState.Running) {
                byte[] notice = {(byte)Msg.HostLeaving};
                Broadcast(notice);
                SendToRejoiners(notice, true);
                SendToSpectators(notice);
                if (_transport is IDisconnectNotice dn) {
                    dn.SetDisconnectNotice(notice);
                }
            }
            State = SessionState.Ended;
            EndReason = reason;
            _transport.Dispose();
            if (_probe != null) {
                _probe.Dispose();
            }
            _probe = null;
            (MigrationNetwork as IDisposable)?.Dispose();
        }

        public event Action<string> Logged;
        void Log(string text) {
            Logged?.Invoke(text);
        }

        void FlushLocalInput(int turn) {
            // Cover any turns between what we've already sent ahead and the input delay
            // window with empty bundles — the host must know we have nothing for those.
            int target = Math.Max(_nextInputTurn, turn + InputDelay);
            // For example, with _nextInputTurn 10, turn 9 and InputDelay 3 the target is 12: turns
            // 10 and 11 get empty inputs, queued commands go to 12, and _nextInputTurn becomes 13.
            // If the delay shrank, the target stays at _nextInputTurn, so no turn gets two inputs.
            for (int t = _nextInputTurn; t < target; t++) {
                SendInput(t, new List<Command>());
            }
            // Orders queued for seats nobody plays go in on the same turn.
            if (_seatQueues != null) {
                for (int seat = 0; seat < _seatQueues.Length; seat++) {
                    if (_seatQueues[seat].Count > 0) {
                        // Host only, since only SubmitFor creates these queues. Their commands
                        // skip the network and go straight into the turn's input slots.
                        ReceiveInput(seat, target, TakeQueued(_seatQueues[seat]));
                    }
                }
            }
            SendInput(target, TakeQueued(_localQueue));
            _nextInputTurn = target + 1;
            SendInputCopies();
        }

        /// <summary>
        /// For example, with 600 commands queued, 512 go this turn and the remaining 88 stay queued
        /// for the next.
        /// </summary>
        static List<Command> TakeQueued(List<Command> queue) {
            int take = Math.Min(queue.Count, MaxCommandsPerTurn);
            List<Command> result = queue.GetRange(0, take);
            queue.RemoveRange(0, take);
            return result;
        }

        /// <summary>
        /// Clients keep each sent input until its turn is confirmed, for the redundant copies and
        /// for a MigrateHello if the host is lost.
        /// </summary>
        void SendInput(int turn, List<Command> commands) {
            if (IsHost) {
                ReceiveInput(LocalPlayer, turn, commands); // host keeps its own; nothing to send for it
                return;
            }
            _sentInputs[turn] = commands;
            _transport.Send(0, InputMessage(turn, commands));
        }

        /// <summary>
        /// Input wire format: type byte, turn, command count, then the commands. ReadInput parses
        /// it in the same order.
        /// </summary>
        static byte[] InputMessage(int turn, List<Command> commands) {
            ByteWriter w = new ByteWriter();
            w.Byte((byte)Msg.Input);
            w.VarInt(turn);
            w.VarUInt((ulong)commands.Count);
            foreach (Command c in commands) {
                CommandCodec.Write(w, c);
            }
            return w.ToArray();
        }

        /// <summary>
        /// The count is checked before the list is allocated, so a bad count can't force a huge
        /// allocation. The check throws FormatException, which Update logs.
        /// </summary>
        static List<Command> ReadInput(ByteReader r, out int turn) {
            turn = r.Int32Checked(0, int.MaxValue);
            ulong count = r.VarUInt();
            if (count > MaxCommandsPerTurn) {
                throw new FormatException("too many commands");
            }
            List<Command> list = new List<Command>((int)count);
            for (ulong i = 0; i < count; i++) {
                list.Add(CommandCodec.Read(r));
            }
            return list;
        }

        /// <summary>
        /// Copies are sent only during normal running: not during a recovery, not partway through a
        /// rejoin, and only on transports that can send unreliably.
        /// </summary>
        bool CopiesWanted {
            get {
                return RedundantCopies && State == SessionState.Running && !_recovering
                    && (Phase == RejoinPhase.None || Phase == RejoinPhase.Live) && _transport is IUnreliableSend;
            }
        }
        /// <summary>
        /// Unlike CopiesWanted, this doesn't depend on a recovery or on the rejoin phase.
        /// </summary>
        bool PingCopiesWanted {
            get { return RedundantCopies && State == SessionState.Running && _transport is IUnreliableSend; }
        }

        /// <summary>
        /// Each copy also carries LatestConfirmedTurn as an ack, which SendTurnCopies uses to skip
        /// turns this client already has.
        /// </summary>
        void SendInputCopies() {
            if (IsHost || IsSpectator || !CopiesWanted) {
                return;
            }
            _lastCopyAt = _now;
            _ackSent = LatestConfirmedTurn;
            // Our own inputs above the newest confirmed turn, nearest first,
            // up to MaxCopyTurns.
            List<int> pending = new List<int>();
            foreach (int t in _sentInputs.Keys) {
                if (t > LatestConfirmedTurn) {
                    pending.Add(t);
                }
            }
            pending.Sort();
            List<byte[]> inputs = new List<byte[]>();
            int size = 0;
            // For example, with 100-byte input messages each one costs 102: four fit in 408 bytes,
            // and the fifth would reach 510 > 480, so four turns go.
            foreach (int t in pending) {
                byte[] message = InputMessage(t, _sentInputs[t]);
                if (inputs.Count == MaxCopyTurns || (size += message.Length + 2) > MaxCopyBytes) {
                    break;
                }
                inputs.Add(message);
            }
            ByteWriter w = new ByteWriter(size + 16);
            w.Byte((byte)Msg.InputCopies);
            w.VarInt(LatestConfirmedTurn);
            w.VarInt(inputs.Count);
            foreach (byte[] b in inputs) {
                w.Bytes(b);
            }
            ((IUnreliableSend)_transport).SendUnreliable(0, w.ToArray());
        }

        /// <summary>Host: repeat recent turns each player hasn't acknowledged on the unreliable channel.</summary>
        void SendTurnCopies() {
            // For each player the window is the last MaxCopyTurns confirmed turns, narrowed to
            // those after the player's ack. For example, newest 50 and ack 47 repeats turns 48 to
            // 50; with no ack yet, 43 to 50.
            if (!IsHost || !CopiesWanted) {
                return;
            }
            _lastCopyAt = _now;
            int newest = _nextConfirm - 1;
            for (int peer = 1; peer < _peerPlayer.Count; peer++) {
                if (_peerPlayer[peer] < 0 || !_playerConnected[_peerPlayer[peer]]) {
                    continue;
                }
                int from = newest - MaxCopyTurns + 1;
                if (_copyAck.TryGetValue(peer, out int acked)) {
                    from = Math.Max(from, acked + 1);
                }
                List<byte[]> copies = new List<byte[]>();
                int size = 0;
                for (int t = from; t <= newest; t++) {
                    byte[] bytes;
                    // Missing turns before the first one found are skipped, and a gap after it
                    // ends the batch, so each batch is consecutive.
                    if (!_recentTurns.TryGetValue(t, out bytes)) {
                        if (copies.Count == 0) {
                            continue;
                        }
                        break;
                    }
                    if ((size += bytes.Length + 2) > MaxCopyBytes) {
                        break;
                    }
                    copies.Add(bytes);
                }
                if (copies.Count == 0) {
                    continue;
                }
                ByteWriter w = new ByteWriter(size + 8);
                w.Byte((byte)Msg.TurnCopies);
                w.VarInt(copies.Count);
                foreach (byte[] b in copies) {
                    w.Bytes(b);
                }
                ((IUnreliableSend)_transport).SendUnreliable(peer, w.ToArray());
            }
        }

        /// <summary>
        /// Host: whether any link recently needed copies often enough to count as lossy, which
        /// earns it an extra turn of input delay (losses don't show in the RTT).
        /// </summary>
        bool LossyLink(long nowMs) {
            // Trims each peer's copy-win times older than LossMemoryMs, then reports lossy if any
            // peer still has LossyCopyWins or more. For example, 15 copy wins in the last 10 s on
            // one link adds one turn interval to the delay calculation for the whole match.
            bool lossy = false;
            foreach (Queue<long> wins in _copyWins.Values) {
                while (wins.Count > 0 && nowMs - wins.Peek() >= LossMemoryMs) {
                    wins.Dequeue();
                }
                if (wins.Count >= LossyCopyWins) {
                    lossy = true;
                }
            }
            return lossy;
        }

        /// <summary>
        /// Packs the seat into the low 8 bits with the turn above it: seat 2 at turn 100 gives 100
        /// * 256 + 2 = 25602. The disconnect handler matches keys by those low 8 bits.
        /// </summary>
        static long CopyKey(int player, int turn) {
            return ((long)turn << 8) | (uint)player;
        }

        void ReceiveInput(int player, int turn, List<Command> commands) {
            // Inputs for confirmed turns, or for turns more than MaxFutureTurns ahead, are
            // dropped, which also bounds how many turns _inputs can hold.
            if (turn < _nextConfirm) {
                Log("late input from player " + (player + 1) + " for turn " + turn + " dropped");
                return;
            }
            if (turn > _nextConfirm + MaxFutureTurns) {
                Log("input from player " + (player + 1) + " too far ahead (turn " + turn + ")");
                return;
            }
            if (!_inputs.TryGetValue(turn, out List<Command>[] slots)) {
                slots = new List<Command>[Settings.Map.Players];
                _inputs[turn] = slots;
            }
            // A null slot means nothing has been heard from that seat for the turn; an empty list
            // means it sent nothing to do, and only the latter lets the turn confirm. Repeated
            // calls for the same seat and turn append.
            if (slots[player] == null) {
                slots[player] = new List<Command>();
            }
            foreach (Command c in commands) {
                // The seat is stamped again, so a peer can't inject commands for another seat.
                c.Player = (byte)player;
                slots[player].Add(c);
            }
            TryConfirm();
        }

        void TryConfirm() {
            int before = _nextConfirm;
            ConfirmCompleteTurns();
            if (_nextConfirm > before) {
                // A turn just got confirmed: send its copies now instead of waiting out the pacing interval.
                SendTurnCopies();
            }
        }

        /// <summary>
        /// Confirms as many consecutive turns as are complete and stops at the first one still owed
        /// input. Each confirmed turn is removed from _inputs.
        /// </summary>
        void ConfirmCompleteTurns() {
            if (_recovering || IsPaused) {
                return; // resync in progress / host has paused: inputs wait, they aren't lost
            }
            // Confirm in order, and only once every connected player's input is in.
            while (true) {
                List<Command>[] slots;
                // A turn with no inputs at all is confirmed empty if it lies before the start
                // delay or nobody owes input for it; otherwise the loop stops. For example, with a
                // start delay of 2, turns 0 and 1 confirm as soon as the match starts.
                if (!_inputs.TryGetValue(_nextConfirm, out slots) && _nextConfirm >= _startDelay && InputOwed(_nextConfirm)) {
                    break; // nothing arrived for this turn yet
                }
                if (slots != null) {
                    for (int p = 0; p < slots.Length; p++) {
                        // A seat owes input if it is connected and the turn is at or past its
                        // _liveFrom. Disconnected and AI seats never hold a turn up.
                        if (_playerConnected[p] && slots[p] == null && _nextConfirm >= _liveFrom[p]) {
                            return; // a player we still owe input from hasn't sent it yet
                        }
                    }
                }
                // Commands are gathered seat by seat, in seat order, so every peer gets the same
                // order inside the bundle.
                TurnBundle turn = new TurnBundle(_nextConfirm);
                if (slots != null) {
                    for (int p = 0; p < slots.Length; p++) {
                        if (slots[p] != null) {
                            turn.Commands.AddRange(slots[p]);
                        }
                    }
                }
                _inputs.Remove(_nextConfirm);
                // The turn carries the delay and speed in force now, and clients adopt both from
                // it.
                Confirm(turn, InputDelay, RequestedSpeedPercent);
                _nextConfirm++;
            }
        }

        // Whether any connected player owes input for a turn.
        bool InputOwed(int turn) {
            for (int p = 0; p < _playerConnected.Count; p++) {
                if (_playerConnected[p] && turn >= _liveFrom[p]) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Shared by host and clients. Stores the bundle for TryTakeTurn along with its speed and
        /// raises TurnConfirmed; then a client keeps the turn in its history, while the host sends
        /// it out.
        /// </summary>
        void Confirm(TurnBundle bundle, int delay, int speed) {
            _confirmed[bundle.Turn] = bundle;
            _turnSpeed[bundle.Turn] = speed;
            LatestConfirmedTurn = Math.Max(LatestConfirmedTurn, bundle.Turn);
            TurnConfirmed?.Invoke(bundle);

            if (!IsHost) {
                // A client's InputDelay follows the host's value carried on each confirmed turn.
                InputDelay = delay;
                // Remembered in case a new host needs to recap this turn to
                // peers that never received it (host migration).
                _history[bundle.Turn] = new KnownTurn {Bundle = bundle, Delay = delay, Speed = speed};
                // Removing the entry exactly BundleHistory back keeps a window of 256 turns,
                // because turns are confirmed consecutively.
                _history.Remove(bundle.Turn - BundleHistory);
                // Our input for this turn is settled, so copies and migration hellos stop carrying
                // it.
                _sentInputs.Remove(bundle.Turn);
                return;
            }

            byte[] message = TurnMessage(bundle, delay, speed);
            Broadcast(message);
            SendToRejoiners(message);
            // Kept for SendTurnCopies; only the last MaxCopyTurns turn messages are held.
            _recentTurns[bundle.Turn] = message;
            _recentTurns.Remove(bundle.Turn - MaxCopyTurns);
            // Spectators get these same bytes later, once their delay allows.
            if (_spectators.Count > 0) {
                _spectatorTurns[bundle.Turn] = message;
                ReleaseToSpectators();
            }
        }

        /// <summary>
        /// Every spectator still without a snapshot gets the same one, taken once at this turn and
        /// split at the paced chunk size. The turns from it up to the newest confirmed one are
        /// stored so the spectator can continue from the snapshot, and the chunks go out only once
        /// the match is the spectator's delay past the snapshot turn.
        /// </summary>
        void TakeSpectatorSnapshots(int turn) {
            List<byte[]> chunks = null;
            foreach (SpectatorPeer sp in _spectators) {
                if (sp.SnapshotTurn >= 0) {
                    continue;
                }
                if (Simulation == null) {
                    return; // no simulation attached yet
                }
                if (chunks == null) {
                    // The snapshot must be of exactly this turn, or it would not line up with the
                    // turn messages stored after it.
                    if (Simulation.Turn != turn) {
                        throw new InvalidOperationException("TryTakeTurn(" + turn + ") but the attached simulation is at turn " + Simulation.Turn);
                    }
                    byte[] raw = Simulation.SaveSnapshot();
                    List<byte[]> packed = SnapshotTransfer.Split(SnapshotTransfer.Compress(raw), PacedChunkBytes);
                    ulong rawHash = Snapshot.HashBytes(raw);
                    chunks = new List<byte[]>(packed.Count);
                    for (int n = 0; n < packed.Count; n++) {
                        // The chunks are framed as RejoinChunk with the turn as id, the same path
                        // a rejoining player downloads through.
                        chunks.Add(ChunkMessage(Msg.RejoinChunk, turn, n, packed, raw.Length, rawHash));
                    }
                    // Everything from the snapshot's turn up to the match's own, so the
                    // spectator can follow on from the snapshot.
                    for (int t = turn; t < _nextConfirm; t++) {
                        // The current turn is still in _confirmed, because this runs before
                        // TryTakeTurn removes it.
                        if (!_spectatorTurns.ContainsKey(t) && _confirmed.TryGetValue(t, out TurnBundle bundle)) {
                            _spectatorTurns[t] = TurnMessage(bundle, InputDelay, _turnSpeed.TryGetValue(t, out int speed) ? speed : RequestedSpeedPercent);
                        }
                    }
                }
                sp.SnapshotTurn = turn;
                sp.Chunks = chunks;
                sp.ChunksSent = 0;
                Log("spectator snapshot of turn " + turn + " taken; it goes once the match is " + sp.Delay + " turns past it");
            }
            ReleaseToSpectators();
        }

        /// <summary>Host: release confirmed turns to spectators their delay behind, and retire turns every spectator has gone past.</summary>
        void ReleaseToSpectators() {
            // allowed is the newest turn a spectator may see: for example, latest confirmed turn
            // 120 with a 50-turn delay allows up to turn 70. A spectator whose snapshot turn is
            // still beyond that, or whose chunks are held by pacing, keeps its snapshot turn as
            // the retirement floor.
            int retired = int.MaxValue;
            bool released = false;
            foreach (SpectatorPeer sp in _spectators) {
                if (sp.SnapshotTurn < 0) {
                    continue;
                }
                int allowed = LatestConfirmedTurn - sp.Delay;
                if (sp.Next < 0) {
                    // SendSpectatorChunks runs only once the snapshot turn is allowed, so no chunk
                    // goes out before the delay is reached.
                    if (allowed < sp.SnapshotTurn || !SendSpectatorChunks(sp)) {
                        retired = Math.Min(retired, sp.SnapshotTurn);
                        continue; // nothing to release yet / held by the pace
                    }
                    sp.Chunks = null;
                    // Next is the next turn to send and Hashed is the next turn whose host hash to
                    // send; both start at the snapshot turn.
                    sp.Next = sp.Hashed = sp.SnapshotTurn;
                    released = true;
                    Log("sent a spectator the snapshot of turn " + sp.Next + " (the match is at turn " + LatestConfirmedTurn + ")");
                }

                if (sp.Next <= allowed && _now - sp.ReleasedAt >= SpectatorReleaseMs && SendSpectatorTurns(sp, allowed)) {
                    sp.ReleasedAt = _now;
                    released = true;
                }

                // Hashes trail the turns sent and go out at most every SpectatorHashMs, so the
                // spectator can check each turn it was sent.
                if (sp.Hashed < sp.Next && _now - sp.HashedAt >= SpectatorHashMs) {
                    SendSpectatorHashes(sp);
                    sp.HashedAt = _now;
                }
                retired = Math.Min(retired, sp.Next);
            }
            // Turns below the slowest spectator's Next are discarded, but only on a call that
            // released something, which limits how often this scan runs.
            if (!released || _spectatorTurns.Count == 0) {
                return;
            }
            List<int> stale = null;
            foreach (int t in _spectatorTurns.Keys) {
                if (t < retired) {
                    (stale ?? (stale = new List<int>())).Add(t);
                }
            }

            if (stale != null) {
                foreach (int t in stale) {
                    _spectatorTurns.Remove(t);
                }
            }
        }

        /// <summary>
        /// Sends consecutive stored turns up to the limit, in batches of MaxCopyTurns. The
        /// snapshot's own turn is flushed alone, as a plain Turn message, before anything else.
        /// </summary>
        bool SendSpectatorTurns(SpectatorPeer s, int limit) {
            List<byte[]> batch = new List<byte[]>();
            while (s.Next <= limit && _spectatorTurns.TryGetValue(s.Next, out byte[] bytes)) {
                batch.Add(bytes);
                if (s.Next++ == s.SnapshotTurn || batch.Count == MaxCopyTurns) {
                    SendTurnBatch(s.Peer, batch);
                    batch.Clear();
                }
            }
            if (batch.Count > 0) {
                SendTurnBatch(s.Peer, batch);
            }
            return true;
        }

        void SendTurnBatch(int peer, List<byte[]> turns) {
            // A single turn goes as its plain Turn message; several are wrapped in TurnCopies and
            // sent reliably here. The size is a capacity estimate with room for each length
            // prefix.
            if (turns.Count == 1) {
                _transport.Send(peer, turns[0]);
                return;
            }
            int size = 8;
            foreach (byte[] b in turns) {
                size += b.Length + 4;
            }
            ByteWriter w = new ByteWriter(size);
            w.Byte((byte)Msg.TurnCopies);
            w.VarInt(turns.Count);
            foreach (byte[] b in turns) {
                w.Bytes(b);
            }
            _transport.Send(peer, w.ToArray());
        }

        /// <summary>
        /// Sends the remaining chunks one by one while pacing allows. Returns true once every chunk
        /// is out, and false when the rest must wait for a later call.
        /// </summary>
        bool SendSpectatorChunks(SpectatorPeer s) {
            while (s.ChunksSent < s.Chunks.Count) {
                if (!PacedSendAllowed(s.Peer, s.SentAt)) {
                    return false; // this link is slower than the match: it goes on later, never blocks
                }
                byte[] chunk = s.Chunks[s.ChunksSent++];
                SnapshotBytesSent += chunk.Length;
                _transport.Send(s.Peer, chunk);
                s.SentAt = _now;
            }
            return true;
        }

        /// <summary>
        /// For example, on a host with a 50-turn spectator delay, keep = max(256, 114) = 256.
        /// Pruning waits until more than 320 entries exist and then drops turns older than the
        /// newest minus 256, so it happens in bursts rather than every turn.
        /// </summary>
        void KeepOwnHash(int turn, ulong hash) {
            _ownHashes[turn] = hash;
            _ownHashLatest = Math.Max(_ownHashLatest, turn);
            int keep = Math.Max(HashHistory, (IsSpectator ? _spectatorDelay : SpectatorDelayTurns) + 64);
            if (_ownHashes.Count > keep + 64) {
                PruneHashes(_ownHashes, _ownHashLatest - keep);
            }
        }

        static void PruneHashes(Dictionary<int, ulong> hashes, int before) {
            List<int> stale = null;
            foreach (int t in hashes.Keys) {
                if (t < before) {
                    (stale ?? (stale = new List<int>())).Add(t);
                }
            }
            if (stale != null) {
                foreach (int t in stale) {
                    hashes.Remove(t);
                }
            }
        }

        /// <summary>
        /// Sends the host's hashes for turns from Hashed up to, but not including, Next, at most
        /// MaxSpectatorHashes per message. A missing hash at or below the newest known turn is
        /// skipped for good; past the newest known turn the batch stops, and Hashed stays there to
        /// try again later.
        /// </summary>
        void SendSpectatorHashes(SpectatorPeer s) {
            if (s.Hashed < 0 || s.Hashed >= s.Next) {
                return;
            }
            List<KeyValuePair<int, ulong>> batch = new List<KeyValuePair<int, ulong>>();
            while (s.Hashed < s.Next && batch.Count < MaxSpectatorHashes) {
                if (_ownHashes.TryGetValue(s.Hashed, out ulong hash)) {
                    batch.Add(new KeyValuePair<int, ulong>(s.Hashed, hash));
                } else if (s.Hashed > _ownHashLatest) {
                    break;
                }
                s.Hashed++;
            }
            if (batch.Count == 0) {
                return;
            }
            ByteWriter w = new ByteWriter();
            w.Byte((byte)Msg.SpectatorHashes);
            w.VarInt(batch.Count);
            foreach (KeyValuePair<int, ulong> kv in batch) {
                w.VarInt(kv.Key);
                w.UInt64(kv.Value);
            }
            _transport.Send(s.Peer, w.ToArray());
        }

        /// <summary>
        /// Spectator side: one comparison per turn. A mismatch asks Update to replace this copy
        /// with a fresh snapshot rather than stopping.
        /// </summary>
        void CheckSpectatorHash(int turn, ulong mine, ulong host) {
            HashesCompared++;
            if (mine == host) {
                return;
            }
            Desyncs++;
            DesyncTurn = turn;
            _resyncWanted = true;
            Log("DESYNC at turn " + turn + ": this spectator's game differs from the host's; asking for a fresh snapshot");
            DesyncDetected?.Invoke(turn);
        }

        /// <summary>
        /// Asks the host for a new snapshot and drops the current game. The spectator is back to
        /// waiting for chunks, which RestoreRejoin loads just as it did on the first join.
        /// </summary>
        void ResyncAsSpectator() {
            _resyncWanted = false;
            _resyncing = true;
            SpectatorResyncs++;
            ByteWriter w = new ByteWriter();
            w.Byte((byte)Msg.SpectatorResync);
            _transport.Send(0, w.ToArray());
            ForgetGame();
            Phase = RejoinPhase.ReceivingSnapshot;
            State = SessionState.WaitingForPlayers;
            RejoinRestarted?.Invoke(); // the scene tears the stale game down before the new one arrives
        }

        /// <summary>
        /// Resetting the spectator's snapshot turn makes TakeSpectatorSnapshots take a new one at
        /// the host's next TryTakeTurn. A request from a spectator still waiting for its snapshot
        /// is ignored.
        /// </summary>
        void HandleSpectatorResync(int peer) {
            foreach (SpectatorPeer s in _spectators) {
                if (s.Peer == peer && s.Next >= 0) {
                    s.SnapshotTurn = -1;
                    s.Chunks = null;
                    s.Next = s.Hashed = -1;
                    SpectatorResyncs++;
                    Log("a spectator's game differs from ours: a fresh snapshot for it at the next turn");
                }
            }
        }

        void HandleSpectate(int peer, ByteReader r) {
            // The data hash is read only when the version matches, because another version's
            // message may not follow this layout. Refusals are checked in this order: version,
            // data, spectators disabled, full, match ended.
            ulong theirVersion = r.VarUInt();
            ulong theirHash = theirVersion == ProtocolVersion ? r.UInt64() : 0;
            string refusal = theirVersion != ProtocolVersion
                ? VersionRefusal(theirVersion)
                : theirHash != DataHash
                    ? "different game data"
                    : MaxSpectators == 0
                        ? "this match doesn't allow spectators"
                        : _spectators.Count >= MaxSpectators
                            ? "no room for more spectators"
                            : State == SessionState.Ended
                                ? "the match isn't running"
                                : null;
            // A repeated Spectate from a peer already watching, or one from a player's link, is
            // ignored without any reply.
            if (IsSpectatorPeer(peer) || (peer < _peerPlayer.Count && _peerPlayer[peer] >= 0)) {
                return; // already watching, or a player
            }
            if (refusal != null) {
                Log("spectator refused: " + refusal);
                Refuse(peer, refusal);
                return;
            }
            // The spectator's peer slot is padded with -1, so player loops such as Broadcast skip
            // it.
            while (_peerPlayer.Count <= peer) {
                _peerPlayer.Add(-1);
            }
            // The delay is fixed when the spectator joins, from the SpectatorDelayMs in force
            // then.
            SpectatorPeer s = new SpectatorPeer {Peer = peer, Delay = SpectatorDelayTurns};
            _spectators.Add(s);
            SpectatorsJoined++;
            ByteWriter w = new ByteWriter();
            w.Byte((byte)Msg.SpectateWelcome);
            w.VarInt(s.Delay);
            Settings.Write(w);
            _transport.Send(peer, w.ToArray());
            // While running, the roster goes too, so the spectator knows the candidates if the
            // host is lost.
            if (State == SessionState.Running) {
                _transport.Send(peer, PeersMessage());
            }
            Log("a spectator joined (" + _spectators.Count + " watching; " + s.Delay + " turns behind)");
            ReportSpectators();
        }

        /// <summary>
        /// Forgets every spectator and the turns held for them.
        /// </summary>
        void DropSpectators() {
            _spectators.Clear();
            _spectatorTurns.Clear();
            ReportSpectators();
        }

        static TurnBundle ReadTurn(ByteReader r, out int delay, out int speed) {
            // Both values are capped before the cast so a huge varint can't overflow int, and then
            // clamped: delay to 1..MaxDelayTurns, speed to MinSpeedPercent..MaxSpeedPercent. For
            // example, a delay of 0 becomes 1 and a speed of 5 becomes 10.
            delay = (int)Math.Min((ulong)MaxDelayTurns, r.VarUInt());
            speed = (int)Math.Min((ulong)MaxSpeedPercent, r.VarUInt());
            TurnBundle bundle = CommandCodec.ReadBundle(r);
            delay = Math.Max(1, delay);
            speed = ClampSpeed(speed);
            return bundle;
        }

        /// <summary>
        /// Turn wire format: type, delay, speed, bundle. ReadTurn reads it back in that order after
        /// the type byte.
        /// </summary>
        static byte[] TurnMessage(TurnBundle bundle, int delay, int speed) {
            ByteWriter w = new ByteWriter();
            w.Byte((byte)Msg.Turn);
            w.VarUInt((ulong)delay);
            w.VarUInt((ulong)speed);
            CommandCodec.WriteBundle(w, bundle);
            return w.ToArray();
        }

        /// <summary>
        /// With all set, as for notices and rosters, every rejoiner gets the message now. Otherwise
        /// only rejoiners whose snapshot has been taken get it, queued behind their chunks; the
        /// others receive these turns with their snapshot later.
        /// </summary>
        void SendToRejoiners(byte[] data, bool all = false) {
            foreach (PendingRejoin j in _rejoins) {
                if (all) {
                    _transport.Send(j.Peer, data);
                } else if (j.SnapshotTurn >= 0) {
                    SendToRejoiner(j, data); // still downloading: this queues behind the chunks
                }
            }
        }

        /// <summary>
        /// The number of remote players Broadcast reaches, used to count snapshot bytes once per
        /// recipient.
        /// </summary>
        int BroadcastCount() {
            int n = 0;
            for (int p = 1; p < _peerPlayer.Count; p++) {
                if (_peerPlayer[p] >= 0 && _playerConnected[_peerPlayer[p]]) {
                    n++;
                }
            }
            return n;
        }

        /// <summary>Host only: send to every connected remote player (not self).</summary>
        void Broadcast(byte[] data) {
            for (int peer = 1; peer < _peerPlayer.Count; peer++) {
                if (_peerPlayer[peer] >= 0 && _playerConnected[_peerPlayer[peer]]) {
                    _transport.Send(peer, data);
                }
            }
        }

        /// <summary>
        /// The turn's array holds one hash per seat and, in its last slot, a bitmask of the seats
        /// that have reported. The turn is compared once every connected human live at that turn
        /// has reported: for example, with humans connected on seats 0 and 2, the expected mask is
        /// 0b101.
        /// </summary>
        void StoreHash(int player, int turn, ulong hash) {
            if (turn < _hashFloor) {
                return;
            }
            int players = Settings.Map.Players;
            if (!_hashes.TryGetValue(turn, out ulong[] slots)) {
                slots = new ulong[players + 1];
                _hashes[turn] = slots;
            }
            slots[player] = hash;
            slots[players] |= 1UL << player;
            ulong expected = 0;
            for (int p = 0; p < players; p++) {
                if (_playerConnected[p] && IsHumanSlot(p) && turn >= _liveFrom[p]) {
                    expected |= 1UL << p;
                }
            }
            if ((slots[players] & expected) != expected) {
                return;
            }
            // The first expected seat's hash is the reference, and any other expected seat that
            // differs from it makes the turn a desync.
            bool agree = true;
            bool first = true;
            ulong reference = 0;
            for (int p = 0; p < players; p++) {
                if ((expected & (1UL << p)) != 0) {
                    if (first) {
                        reference = slots[p];
                        first = false;
                    } else if (slots[p] != reference) {
                        agree = false;
                    }
                }
            }
            _hashes.Remove(turn);
            // Also drops whatever remains of the entry HashHistory turns back, such as a turn
            // where an expected player never reported.
            _hashes.Remove(turn - HashHistory);
            HashesCompared++;
            if (!agree) {
                OnDesync(turn);
            }
        }

        /// <summary>
        /// A desync found during a recovery is ignored. With recovery, all peers reload the host's
        /// state at _nextConfirm, the first turn not yet confirmed, so every earlier turn is run
        /// from the same inputs before the reload.
        /// </summary>
        void OnDesync(int turn) {
            if (_recovering) {
                return;
            }
            bool recover = RecoverDesyncs && Simulation != null;
            if (!recover && Desyncs > 0) {
                return; // only the first is worth stopping on
            }
            Desyncs++;
            DesyncTurn = turn;
            if (recover) {
                _recovering = true;
                _recoveryId++;
                _recoverTurn = _nextConfirm;
                _snapshotSent = false;
                // Hashes for turns before the recovery turn, which still arrive from the old
                // state, are ignored from now on.
                _hashFloor = _recoverTurn;
                _hashes.Clear();
                Log("DESYNC at turn " + turn + ": recovering from the host's state at turn " + _recoverTurn);
            } else {
                Log("DESYNC at turn " + turn + (RecoverDesyncs ? " (no simulation attached: not recovering)" : ""));
            }
            ByteWriter w = new ByteWriter();
            w.Byte((byte)Msg.Desync);
            w.VarInt(turn);
            // Without recovery the message carries id 0 and turn -1, which clients treat as a
            // report only.
            w.VarInt(recover ? _recoveryId : 0);
            w.VarInt(recover ? _recoverTurn : -1);
            Broadcast(w.ToArray());
            DesyncDetected?.Invoke(turn);
        }

        /// <summary>
        /// The host reloads its own snapshot too, so it runs exactly the state the others load. It
        /// waits for a Restored message from each connected human peer; with none to wait for, the
        /// recovery ends at once.
        /// </summary>
        void SendSnapshot() {
            _snapshotSent = true;
            byte[] raw = Simulation.SaveSnapshot();
            _hostSections = Snapshot.SectionHashes(raw);
            _hostDump = new DesyncDump {DesyncTurn = DesyncTurn, SnapshotTurn = _recoverTurn, Player = LocalPlayer, IsHost = true, Seed = Settings.Map.Seed, LocalSnapshot = raw};
            _desyncSections.Clear();
            List<byte[]> packed = SnapshotTransfer.Split(SnapshotTransfer.Compress(raw));
            ulong rawHash = Snapshot.HashBytes(raw);
            _awaitingAcks = 0;
            for (int p = 0; p < Settings.Map.Players; p++) {
                if (p != LocalPlayer && _playerConnected[p] && IsHumanSlot(p)) {
                    _awaitingAcks |= 1UL << p;
                }
            }
            for (int n = 0; n < packed.Count; n++) {
                byte[] chunk = ChunkMessage(Msg.SnapshotChunk, _recoveryId, n, packed, raw.Length, rawHash);
                SnapshotBytesSent += (long)chunk.Length * BroadcastCount();
                Broadcast(chunk);
            }
            Log("sent the snapshot of turn " + _recoverTurn + ": " + (raw.Length / 1024) + " KB in " + packed.Count + " chunks");
            Restore(raw);
            if (_awaitingAcks == 0) {
                FinishRecovery();
            }
        }

        /// <summary>
        /// Chunk framing: type, id (a recovery id or a snapshot turn), index, total, raw length,
        /// raw hash, then the data. The SnapshotChunk and RejoinChunk readers parse the fields in
        /// this order, and the length and hash let the receiver check the reassembled snapshot.
        /// </summary>
        static byte[] ChunkMessage(Msg type, int id, int index, List<byte[]> chunks, int rawLength, ulong rawHash) {
            ByteWriter w = new ByteWriter(chunks[index].Length + 32);
            w.Byte((byte)type);
            w.VarInt(id);
            w.VarInt(index);
            w.VarInt(chunks.Count);
            w.VarInt(rawLength);
            w.UInt64(rawHash);
            w.Bytes(chunks[index]);
            return w.ToArray();
        }

        /// <summary>
        /// Releases the clients and confirmation, and delivers the host's dump with each peer's
        /// reported differences. It then confirms waiting turns and lets rejoiners held by the
        /// recovery take their seats.
        /// </summary>
        void FinishRecovery() {
            _recovering = false;
            Recoveries++;
            Log("recovered: every peer runs the host's state from turn " + _recoverTurn);
            ByteWriter w = new ByteWriter();
            w.Byte((byte)Msg.Recovered);
            w.VarInt(_recoveryId);
            Broadcast(w.ToArray());
            if (_hostDump != null) {
                _hostDump.DifferingSections.AddRange(_desyncSections);
                EmitDump(_hostDump);
                _hostDump = null;
            }
            TryConfirm();
            TryHandBack();
        }

        /// <summary>
        /// Joins the chunks and decompresses them, passing the length and hash they were sent with.
        /// It then compares section hashes with this copy's, writes a dump of both states, loads
        /// the host's state, and sends its own section hashes back so the host can record where it
        /// differed. Any failure ends the session.
        /// </summary>
        void RestoreFromHost() {
            byte[][] chunks = _chunks;
            _chunks = null;
            byte[] hostRaw;
            try {
                hostRaw = SnapshotTransfer.Decompress(SnapshotTransfer.Join(chunks), _rawLength, _rawHash);
            } catch (FormatException ex) {
                Fail("the host's snapshot is damaged: " + ex.Message);
                return;
            }
            if (Simulation == null) {
                Fail("no simulation attached: can't recover from the desync");
                return;
            }
            byte[] ownRaw = Simulation.SaveSnapshot();
            List<KeyValuePair<string, ulong>> mine = Snapshot.SectionHashes(ownRaw);
            List<KeyValuePair<string, ulong>> theirs = Snapshot.SectionHashes(hostRaw);
            _desyncSections.Clear();
            // Sections are matched by position; a section missing from the host's snapshot counts
            // as differing.
            for (int i = 0; i < mine.Count; i++) {
                if (i < theirs.Count && mine[i].Value == theirs[i].Value) {
                    continue;
                }
                _desyncSections.Add(mine[i].Key);
            }
            DesyncDump dump = new DesyncDump {DesyncTurn = DesyncTurn, SnapshotTurn = _recoverTurn, Player = LocalPlayer, IsHost = false, Seed = Settings.Map.Seed, LocalSnapshot = ownRaw, HostSnapshot = hostRaw};
            dump.DifferingSections.AddRange(_desyncSections);
            Log("desync in: " + (_desyncSections.Count == 0 ? "no section (only the hash differed)" : string.Join(", ", _desyncSections)));
            EmitDump(dump);
            try {
                Restore(hostRaw);
            } catch (Exception ex) when (ex is FormatException || ex is InvalidOperationException) {
                Fail("can't restore the host's snapshot: " + ex.Message);
                return;
            }
            ByteWriter w = new ByteWriter();
            w.Byte((byte)Msg.Restored);
            w.VarInt(_recoveryId);
            w.VarInt(mine.Count);
            foreach (KeyValuePair<string, ulong> section in mine) {
                w.String(section.Key);
                w.UInt64(section.Value);
            }
            _transport.Send(0, w.ToArray());
            Recoveries++;
            Log("restored the host's state at turn " + _recoverTurn);
        }

        /// <summary>
        /// Builds the new simulation with the current simulation's game data, so a simulation must
        /// already be attached.
        /// </summary>
        void Restore(byte[] raw) {
            GameSimulation restored = GameSimulation.FromSnapshot(raw, Simulation.Data);
            Simulation = restored;
            SnapshotRestored?.Invoke(restored);
        }

        /// <summary>
        /// Writing files is optional, and an IO or permission failure is only logged; the event
        /// fires either way.
        /// </summary>
        void EmitDump(DesyncDump dump) {
            if (!string.IsNullOrEmpty(DumpDirectory)) {
                try {
                    Log("desync dump: " + string.Join(", ", dump.WriteTo(DumpDirectory)));
                } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
                    Log("can't write the desync dump: " + ex.Message);
                }
            }
            DesyncDumped?.Invoke(dump);
        }

        void Fail(string reason) {
            Log(reason);
            Leave(reason);
        }

        /// <summary>
        /// Counts one Restored message, or a disconnect with no sections, per awaited seat; the
        /// mask makes duplicates harmless. Sections are matched by name, and a section the peer
        /// didn't report compares as 0. The last acknowledgment finishes the recovery.
        /// </summary>
        void Acknowledged(int player, List<KeyValuePair<string, ulong>> sections) {
            if ((_awaitingAcks & (1UL << player)) == 0) {
                return;
            }
            _awaitingAcks &= ~(1UL << player);
            if (sections != null && _hostSections != null) {
                List<string> differing = new List<string>();
                for (int i = 0; i < _hostSections.Count; i++) {
                    ulong theirs = 0;
                    foreach (KeyValuePair<string, ulong> kv in sections) {
                        if (kv.Key == _hostSections[i].Key) {
                            theirs = kv.Value;
                        }
                    }
                    if (theirs != _hostSections[i].Value) {
                        differing.Add(_hostSections[i].Key);
                    }
                }
                if (differing.Count > 0) {
                    // Recorded as the player label, such as P3, followed by the differing section
                    // names, for the host's dump.
                    _desyncSections.Add("P" + (player + 1) + ": " + string.Join(" ", differing));
                }
                Log("player " + (player + 1) + " restored; their state differed in: " + (differing.Count == 0 ? "no section" : string.Join(", ", differing)));
            }
            if (_awaitingAcks == 0) {
                FinishRecovery();
            }
        }

        /// <summary>
        /// The checks run in this order, and the first that fails gives the reason; null means the
        /// rejoin may go ahead. A seat still marked connected is refused so a live player can't be
        /// displaced, and the token must hash to the stored value, with 0 never accepted.
        /// </summary>
        string RejoinRefusal(int seat, ulong token, ulong dataHash) {
            if (dataHash != DataHash) {
                return "different game data";
            }
            if (State != SessionState.Running && State != SessionState.Migrating) {
                return "the match isn't running";
            }
            if (seat == LocalPlayer) {
                return "seat " + (seat + 1) + " is the host's";
            }
            if (seat < 0 || seat >= Settings.Map.Players || !IsHumanSlot(seat)) {
                return "seat " + (seat + 1) + " isn't a human's seat";
            }
            if (_playerConnected[seat]) {
                return "seat " + (seat + 1) + " is still connected (try again in a few seconds)";
            }
            if (token == 0 || HostMigration.TokenHash(token) != _tokenHashes[seat]) {
                return "wrong rejoin token";
            }
            foreach (PendingRejoin j in _rejoins) {
                if (j.Seat == seat) {
                    return "seat " + (seat + 1) + " is already rejoining";
                }
            }
            if (Simulation == null) {
                return "the host has no simulation attached to send";
            }
            return null;
        }

        /// <summary>
        /// One snapshot of this turn is shared by all new rejoiners. Each outbox gets the chunks,
        /// then every confirmed turn from the snapshot turn on (the current turn is still in
        /// _confirmed here), then a Pause if paused, so the rejoiner replays them in order.
        /// </summary>
        void SendRejoinSnapshots(int turn) {
            List<byte[]> packed = null;
            int rawLength = 0;
            ulong rawHash = 0;
            foreach (PendingRejoin j in _rejoins) {
                if (j.SnapshotTurn >= 0) {
                    continue;
                }
                if (packed == null) {
                    if (Simulation.Turn != turn) {
                        throw new InvalidOperationException("TryTakeTurn(" + turn + ") but the attached simulation is at turn " + Simulation.Turn);
                    }
                    byte[] raw = Simulation.SaveSnapshot();
                    rawLength = raw.Length;
                    rawHash = Snapshot.HashBytes(raw);
                    byte[] compressed = SnapshotTransfer.Compress(raw);
                    // Smaller chunks are used only when the transport can report its backlog,
                    // since only then can PacedSendAllowed hold them back.
                    packed = _transport is ISendBacklog ? SnapshotTransfer.Split(compressed, PacedChunkBytes) : SnapshotTransfer.Split(compressed);
                }
                j.SnapshotTurn = turn;
                for (int n = 0; n < packed.Count; n++) {
                    byte[] chunk = ChunkMessage(Msg.RejoinChunk, turn, n, packed, rawLength, rawHash);
                    SnapshotBytesSent += chunk.Length;
                    j.Outbox.Enqueue(chunk);
                }
                for (int t = turn; t < _nextConfirm; t++) {
                    if (!_confirmed.TryGetValue(t, out TurnBundle bundle)) {
                        break;
                    }
                    j.Outbox.Enqueue(TurnMessage(bundle, InputDelay, _turnSpeed.TryGetValue(t, out int speed) ? speed : RequestedSpeedPercent));
                }
                if (IsPaused) {
                    ByteWriter w = new ByteWriter();
                    w.Byte((byte)Msg.Pause);
                    w.Byte(1);
                    w.VarInt(PausedAtTurn);
                    j.Outbox.Enqueue(w.ToArray());
                }
                // Lets the first chunk go immediately.
                j.SentAt = long.MinValue / 2;
                Log("player " + (j.Seat + 1) + " rejoining: sent the snapshot of turn " + turn + " (" + (rawLength / 1024) + " KB in " + packed.Count + " chunks) and turns up to " + (_nextConfirm - 1));
            }
            PumpRejoiners();
        }

        /// <summary>
        /// Seats aren't handed back during a recovery; FinishRecovery calls this again afterwards.
        /// A rejoiner qualifies once it has reported CaughtUp and its outbox is empty.
        /// </summary>
        void TryHandBack() {
            if (_recovering) {
                return;
            }
            for (int i = 0; i < _rejoins.Count; i++) {
                PendingRejoin j = _rejoins[i];
                if (j.CaughtUp && j.Outbox.Count <= 0) {
                    _rejoins.RemoveAt(i--);
                    HandBack(j);
                }
            }
        }

        /// <summary>
        /// The seat is live from the first turn neither side has input for yet: for example,
        /// _nextConfirm 200, delay 3 and _nextInputTurn 203 give 203. Caretaker orders for that
        /// turn or later, whether queued or already received, are discarded so only the player's
        /// own input applies.
        /// </summary>
        void HandBack(PendingRejoin j) {
            int seat = j.Seat;
            int from = Math.Max(_nextInputTurn, _nextConfirm + InputDelay);
            while (_peerPlayer.Count <= j.Peer) {
                _peerPlayer.Add(-1);
            }
            _peerPlayer[j.Peer] = seat;
            _playerConnected[seat] = true;
            _droppedAt.Remove(seat);
            _liveFrom[seat] = from;
            int dropped = 0;
            if (_seatQueues != null) {
                dropped = _seatQueues[seat].Count;
                _seatQueues[seat].Clear();
            }
            foreach (KeyValuePair<int, List<Command>[]> kv in _inputs) {
                if (kv.Key >= from && kv.Value[seat] != null) {
                    kv.Value[seat] = null;
                    dropped++;
                }
            }
            ByteWriter w = new ByteWriter();
            w.Byte((byte)Msg.HandBack);
            w.VarInt(from);
            w.VarUInt((ulong)InputDelay);
            _transport.Send(j.Peer, w.ToArray());
            Rejoins++;
            // A rejoined seat moves to the back of the join order.
            _joinOrder[seat] = ++_joinCounter;
            Log("player " + (seat + 1) + " rejoined: theirs again from turn " + from + (dropped > 0 ? " (" + dropped + " caretaker orders dropped)" : ""));
            BroadcastPeers();
            ReportHumans();
            SeatRejoined?.Invoke(seat, from);
        }

        public bool IsSeatRejoining(int seat) {
            foreach (PendingRejoin j in _rejoins) {
                if (j.Seat == seat) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Loads the downloaded snapshot using the attached, saved or default game data, and fails
        /// the session if the state is damaged or not of the announced turn. A spectator then
        /// simply watches; a rejoiner catches up on the queued turns until it tells the host.
        /// </summary>
        void RestoreRejoin() {
            byte[][] chunks = _chunks;
            _chunks = null;
            GameSimulation restored;
            try {
                byte[] raw = SnapshotTransfer.Decompress(SnapshotTransfer.Join(chunks), _rawLength, _rawHash);
                GameData data = Simulation?.Data ?? _simData ?? GameData.Default;
                restored = GameSimulation.FromSnapshot(raw, data);
            } catch (Exception ex) when (ex is FormatException || ex is InvalidOperationException) {
                Fail("can't restore the host's snapshot: " + ex.Message);
                return;
            }
            if (restored.Turn != _rejoinSnapshotTurn) {
                Fail("the host's snapshot is of turn " + restored.Turn + ", not " + _rejoinSnapshotTurn);
                return;
            }
            Simulation = restored;
            _watchFrom = restored.Turn;
            if (_resyncing) {
                _resyncing = false;
                Recoveries++;
            }
            Phase = IsSpectator ? RejoinPhase.None : RejoinPhase.CatchingUp;
            State = SessionState.Running;
            Log(IsSpectator ? "watching from turn " + restored.Turn : "restored the host's state at turn " + restored.Turn + "; catching up");
            Rejoined?.Invoke(restored);
        }

        /// <summary>
        /// Host only; clients get Unknown for every seat.
        /// </summary>
        public SeatKind SeatStatus(int seat) {
            if (!IsHost || seat < 0 || seat >= Settings.Map.Players) {
                return SeatKind.Unknown;
            }
            if (!IsHumanSlot(seat)) {
                return SeatKind.AI;
            }
            if (!_playerConnected[seat]) {
                return SeatKind.Dropped;
            }
            return SeatKind.Human;
        }

        public int SeatDroppedAtTurn(int seat) {
            if (SeatStatus(seat) != SeatKind.Dropped || !_droppedAt.TryGetValue(seat, out int turn)) {
                return -1;
            }
            return turn;
        }

        bool IsHumanSlot(int player) {
            return _humanSeat[player];
        }

        /// <summary>
        /// Lists human seats only. While a seat is connected its address comes from the transport
        /// and is remembered, so a dropped seat keeps its last address for migration and probing;
        /// the host's own seat has no address.
        /// </summary>
        List<PeerInfo> BuildPeers() {
            List<PeerInfo> peers = new List<PeerInfo>();
            IPeerAddresses addresses = _transport as IPeerAddresses;
            for (int seat = 0; seat < _humanSeat.Count; seat++) {
                if (!_humanSeat[seat]) {
                    continue;
                }
                string address = null;
                if (seat != LocalPlayer && addresses != null) {
                    for (int peer = 1; peer < _peerPlayer.Count; peer++) {
                        if (_peerPlayer[peer] == seat) {
                            address = addresses.AddressOf(peer);
                        }
                    }
                }
                if (address != null) {
                    _seatAddresses[seat] = address;
                } else if (seat != LocalPlayer) {
                    _seatAddresses.TryGetValue(seat, out address);
                }
                peers.Add(new PeerInfo {Seat = seat, JoinOrder = _joinOrder[seat], Connected = _playerConnected[seat], Address = address, TokenHash = _tokenHashes[seat]});
            }
            return peers;
        }

        /// <summary>
        /// Roster wire format. The first field is this host's seat, which clients store as
        /// HostSeat. StandDown passes an edited roster in place of the current one.
        /// </summary>
        byte[] PeersMessage(List<PeerInfo> peers = null) {
            peers = peers ?? BuildPeers();
            ByteWriter w = new ByteWriter();
            w.Byte((byte)Msg.Peers);
            w.VarInt(LocalPlayer);
            w.String(_lobbyTicket ?? "");
            w.VarInt(peers.Count);
            foreach (PeerInfo p in peers) {
                w.VarInt(p.Seat);
                w.VarInt(p.JoinOrder);
                w.Byte((byte)(p.Connected ? 1 : 0));
                w.String(p.Address ?? "");
                w.UInt64(p.TokenHash);
            }
            return w.ToArray();
        }

        void BroadcastPeers() {
            if (!IsHost || State != SessionState.Running) {
                return;
            }
            byte[] message = PeersMessage();
            Broadcast(message);
            SendToRejoiners(message, true);
            SendToSpectators(message);
        }

        /// <summary>
        /// For example, with the default settings a candidate after a silent loss gets 10 s. After
        /// an announced leave, an unconnected candidate the lobby arbitrates for gets 5 s, and any
        /// other candidate gets 20 s.
        /// </summary>
        int CandidateTimeoutMs(PeerInfo candidate) {
            if (!_announced) {
                return Math.Min(MigrationConnectTimeoutMs, MigrationSilentConnectTimeoutMs);
            }
            if (!_candidateConnected) {
                var arbiter = MigrationNetwork as IHostArbiter;
                if (arbiter != null && arbiter.Arbitrates(Target(candidate))) {
                    return Math.Min(MigrationConnectTimeoutMs, MigrationQuitConnectTimeoutMs);
                }
            }
            return MigrationConnectTimeoutMs;
        }

        HostClaim ClaimState { get { return MigrationNetwork is IHostArbiter a ? a.Claim : HostClaim.None; } }

        /// <summary>
        /// No claim, a won claim or a zero wait lets the new host resume. A refused or lost claim
        /// blocks here with no time limit, and CheckReplaced fails it after MigrationHoldMs. Any
        /// other claim state waits up to MigrationClaimWaitMs from the start of the migration and
        /// then resumes without the lobby.
        /// </summary>
        bool ClaimAllowsResume(long nowMs) {
            HostClaim claim = ClaimState;
            if (claim == HostClaim.None || claim == HostClaim.Won || MigrationClaimWaitMs <= 0) {
                return true;
            }
            if (claim == HostClaim.Refused || claim == HostClaim.Lost) {
                if (!_claimNoted) {
                    Log("waiting for the lobby listing before going on (" + claim + ")");
                }
                _claimNoted = true;
                return false;
            }
            if (nowMs - _migrationStart < MigrationClaimWaitMs) {
                if (!_claimNoted) {
                    Log("waiting for the lobby listing before going on (" + claim + ")");
                }
                _claimNoted = true;
                return false; // the server's answer not in yet
            }
            Log("no listing from the lobby after " + (MigrationClaimWaitMs / 1000) + " s (" + claim + "): going on without it");
            return true; // the lobby server can't be reached: go on without it
        }

        MigrationTarget Target(PeerInfo p) {
            return new MigrationTarget { Seat = p.Seat, Address = p.Address, LobbyTicket = _lobbyTicket, DataHash = DataHash, Spectator = IsSpectator };
        }

        /// <summary>
        /// Only a running client with its own game counts silence. Hosts, rejoiners still
        /// downloading or catching up, and sessions that aren't running reset the clock instead.
        /// </summary>
        void CheckHostSilence(long nowMs) {
            if (IsHost || State != SessionState.Running || Phase == RejoinPhase.ReceivingSnapshot || Phase == RejoinPhase.CatchingUp) {
                _lastHostWord = nowMs;
                HostQuietMs = 0;
                return;
            }
            long quiet = HostQuietMs = nowMs - _lastHostWord;
            if (quiet > LongestHostSilenceMs) {
                LongestHostSilenceMs = quiet;
            }

            // Spectators give the host twice as long.
            long limit = IsSpectator ? 2L * HostSilenceMs : HostSilenceMs;
            if (HostSilenceMs <= 0 || MigrationNetwork == null || quiet < limit) {
                _quietNoted = false;
                return;
            }
            // A spectator has no seat to host from, so when the candidate list is empty it keeps
            // waiting instead of migrating.
            if (IsSpectator && HostMigration.Candidates(_peers, HostSeat).Count == 0) {
                if (!_quietNoted) {
                    Log("no word from the host for " + (quiet / 1000.0).ToString("0.0") + " s, but nobody else could host: waiting for it");
                }
                _quietNoted = true;
                return;
            }
            HostSilences++;
            Log("no word from the host for " + ((nowMs - _lastHostWord) / 1000.0).ToString("0.0") + " s: taking it as gone");
            OnHostDisconnected(nowMs);
        }

        // The player next in line after this host dropped: check whether it took the match over.
        void WatchLostSuccessor(int player, long nowMs) {
            // Runs on the host when a player disconnects. If that player would be first in line to
            // replace this host, it may have started hosting, so it is probed for ProbeWindowMs.
            if (!(MigrationNetwork is IHostProbe) || State != SessionState.Running || ProbeWindowMs <= 0) {
                return;
            }
            var order = HostMigration.Candidates(BuildPeers(), LocalPlayer);
            if (order.Count == 0 || order[0].Seat != player) {
                return; // not the successor
            }
            _probeSeats.RemoveAll(p => p.Item1.Seat == player);
            _probeSeats.Add(new ValueTuple<PeerInfo, long>(order[0], nowMs + ProbeWindowMs));
            Log("player " + (player + 1) + " was next in line: checking whether it took over (" + (order[0].Address ?? "no address") + ")");
            if (_probeSeats.Count == 1) {
                _probeNextAt = nowMs;
            }
        }

        // Candidates above this copy that the migration skipped may be hosting the match after all.
        void WatchSkippedCandidates(long nowMs) {
            // Only after an announced leave, and not when the lobby arbitrates for the first
            // candidate.
            if (!_announced || _candidates == null || !(MigrationNetwork is IHostProbe) || ProbeWindowMs <= 0) {
                return;
            }
            if (MigrationNetwork is IHostArbiter arbiter && arbiter.Arbitrates(Target(_candidates[0]))) {
                return;
            }
            for (int i = 0; i < _candidateIndex && i < _candidates.Count; i++) {
                PeerInfo skipped = _candidates[i];
                if (skipped.Seat != LocalPlayer && skipped.Address != null) {
                    _probeSeats.RemoveAll(p => p.Item1.Seat == skipped.Seat);
                    _probeSeats.Add(new ValueTuple<PeerInfo, long>(skipped, nowMs + ProbeWindowMs));
                    Log("player " + (skipped.Seat + 1) + " was skipped: checking whether it hosts the match after all (" + skipped.Address + ")");
                }
            }
            if (_probeSeats.Count > 0) {
                _probeNextAt = nowMs;
            }
        }

        /// <summary>
        /// True when the transport reports that this host was replaced, or when the lobby claim is
        /// lost.
        /// </summary>
        bool WasReplaced {
            get {
                var replaced = _transport as IHostReplaced;
                if (replaced != null && replaced.HostReplaced) {
                    return true;
                }
                var arbiter = MigrationNetwork as IHostArbiter;
                return arbiter != null && arbiter.Claim == HostClaim.Lost;
            }
        }

        /// <summary>
        /// Host-side guard run on every Update. It gives up on a claim refused for too long, probes
        /// players that may be hosting the match instead, and stands down to whichever of them
        /// answers. Any data received on a probe counts as finding the other host.
        /// </summary>
        void CheckReplaced(long nowMs) {
            bool holding = IsAwaitingMajority;
            HostClaim claim = IsMigrating ? ClaimState : HostClaim.None;
            bool refused = claim == HostClaim.Refused || claim == HostClaim.Lost;
            // For example, with MigrationHoldMs at 120000, a claim refused or lost for two minutes
            // ends the session with a message to rejoin by code.
            if (refused && MigrationClaimWaitMs > 0) {
                if (_claimRefusedSince < 0) {
                    _claimRefusedSince = nowMs;
                } else if (nowMs - _claimRefusedSince >= MigrationHoldMs) {
                    DropProbe();
                    Fail(MigrationFailedPrefix + "another player has the match's lobby listing but can't be reached (for " + (MigrationHoldMs / 1000) + " s): rejoin it by its code");
                    return;
                }
            }
            // A probe started to find the claim holder is no longer needed once the claim is won.
            if (_probe != null && _probeByCode && claim == HostClaim.Won) {
                _probe.Dispose();
                _probe = null;
            }
            // Outside the running, holding and refused-claim states there is nothing to watch, so
            // probes are dropped and the probe flags reset.
            if (State != SessionState.Running && !holding && !refused || MigrationNetwork == null) {
                DropProbe();
                _holdProbed = _claimProbed = false;
                return;
            }
            if (refused && !_claimProbed && MigrationNetwork is IHostProbe) {
                _claimProbed = true;
                // The player holding the claim is the only one worth asking.
                PeerInfo holder = _candidates != null && _candidateIndex > 0 && _candidateIndex <= _candidates.Count ? _candidates[_candidateIndex - 1] : _peers?.Find(p => p.Seat == _oldHostSeat);
                if (holder != null) {
                    _probeSeats.RemoveAll(p => p.Item1.Seat == holder.Seat);
                    // Its probe window lasts until the later of the claim wait and the hold time,
                    // counted from the start of the migration.
                    _probeSeats.Add(new ValueTuple<PeerInfo, long>(holder, _migrationStart + Math.Max(MigrationClaimWaitMs, MigrationHoldMs)));
                    _probeNextAt = nowMs;
                    Log("the lobby listing is another host's (" + claim + "): looking for it by code");
                }
            }
            // On the first frame of a majority hold, the old host and any skipped candidates that
            // haven't arrived are probed until the hold ends, to check whether one of them hosts
            // the match.
            if (holding && !_holdProbed && MigrationNetwork is IHostProbe) {
                _holdProbed = true;
                foreach (PeerInfo p in _peers) {
                    if (p.Seat != LocalPlayer && !Arrived(p.Seat)) {
                        bool queued = p.Seat == _oldHostSeat;
                        for (int i = 0; i < _candidateIndex && i < _candidates.Count; i++) {
                            if (_candidates[i].Seat == p.Seat) {
                                queued = true;
                            }
                        }
                        if (queued) {
                            _probeSeats.Add(new ValueTuple<PeerInfo, long>(p, _holdUntil));
                        }
                    }
                }
                if (_probeSeats.Count > 0) {
                    Log("on hold: checking whether " + string.Join(", ", _probeSeats.ConvertAll(x => "P" + (x.Item1.Seat + 1))) + " hosts the match");
                }
                _probeNextAt = nowMs;
            }
            // A running host that the lobby or the transport reports as replaced stops hosting and
            // rejoins the match as a player.
            if (!holding && !IsMigrating && WasReplaced) {
                DropProbe();
                StandDown(null, null, nowMs, "the lobby says another player hosts this match now");
                return;
            }

            if (_probe != null) {
                _probe.Poll();
                TransportEvent e;
                while (_probe != null && _probe.TryNextEvent(out e)) {
                    // Any data from the probed player counts as an answer from a host. Its link is
                    // kept and handed to StandDown, so the hello goes straight out on it.
                    if (e.Type == TransportEventType.Data) {
                        PeerInfo hosting = _probing;
                        ITransport held = _probe;
                        _probe = null;
                        DropProbe();
                        if (refused) {
                            ClaimStandDowns++;
                        }
                        StandDown(held, hosting, nowMs, refused ? "another player has the match's lobby listing" : "player " + (hosting.Seat + 1) + " hosts this match now", refused);
                        return;
                    }
                    if (e.Type == TransportEventType.Disconnected) {
                        _probe.Dispose();
                        _probe = null;
                    }
                }
            }

            // Probe targets expire at their deadline, when they reconnect here, or, during a hold,
            // once they have arrived.
            _probeSeats.RemoveAll(p => nowMs >= p.Item2 || _playerConnected[p.Item1.Seat] || holding && Arrived(p.Item1.Seat));
            // The open probe is closed after ProbeTimeoutMs, or when its target has left the list.
            if (_probe != null && (nowMs >= _probeGiveUpAt || !_probeSeats.Exists(p => p.Item1 == _probing))) {
                _probe.Dispose();
                _probe = null;
            }

            // Desertion is cleared if anyone reconnects or starts a rejoin. Otherwise, once no
            // probe is pending or ProbeTimeoutMs has passed since the desertion, the host stands
            // down as if replaced.
            if (!holding && _deserted) {
                if (ConnectedHumans > 1 || _rejoins.Count > 0) {
                    _deserted = false; // somebody got here: the match is still ours
                }
            }

            if (!holding && _deserted) {
                if (_probe == null && _probeSeats.Count == 0 || nowMs - _desertedAt >= ProbeTimeoutMs) {
                    _deserted = false;
                    DropProbe();
                    StandDown(null, null, nowMs, "this copy stood still for " + ((_wokeAt - _lastStillFrom) / 1000.0).ToString("0.0") + " s and every player left meanwhile");
                    return;
                }
            }

            // Probes run one at a time, round robin over the targets, at most every ProbeRetryMs;
            // a target for which no probe could be opened is dropped.
            if (_probeSeats.Count == 0 || _probe != null || nowMs < _probeNextAt) {
                return;
            }
            _probeNextAt = nowMs + ProbeRetryMs;
            _probeGiveUpAt = nowMs + ProbeTimeoutMs;
            _probing = _probeSeats[_probeIndex++ % _probeSeats.Count].Item1;
            _probe = ((IHostProbe)MigrationNetwork).Probe(Target(_probing));
            _probeByCode = claim == HostClaim.Refused || claim == HostClaim.Lost;
            if (_probe == null) {
                _probeSeats.RemoveAll(p => p.Item1 == _probing);
            }
        }

        void DropProbe() {
            _probeSeats.Clear();
            if (_probe != null) {
                _probe.Dispose();
            }
            _probe = null;
        }

        /// <summary>
        /// Turns this host into a client of another host. While migrating with a known host
        /// (keepPlace), the existing line continues from that host. Otherwise the line is every
        /// other roster seat, ordered by join order and then seat, with the known host, if any,
        /// moved to the front.
        /// </summary>
        void StandDown(ITransport toNewHost, PeerInfo newHost, long nowMs, string why, bool keepPlace = false) {
            StoodDown++;
            bool migrating = IsMigrating;
            keepPlace &= migrating && newHost != null && _candidates != null;
            List<PeerInfo> roster = migrating ? _peers : BuildPeers();
            List<PeerInfo> candidates = new List<PeerInfo>();
            if (keepPlace) {
                candidates.Add(newHost);
                for (int i = _candidateIndex; i < _candidates.Count; i++) {
                    if (_candidates[i].Seat != newHost.Seat) {
                        candidates.Add(_candidates[i]);
                    }
                }
            } else {
                foreach (PeerInfo p in roster) {
                    if (p.Seat != LocalPlayer) {
                        candidates.Add(new PeerInfo { Seat = p.Seat, JoinOrder = p.JoinOrder, Connected = true, Address = p.Address, TokenHash = p.TokenHash });
                    }
                }
                candidates.Sort(delegate (PeerInfo a, PeerInfo b) {
                    return a.JoinOrder != b.JoinOrder ? a.JoinOrder.CompareTo(b.JoinOrder) : a.Seat.CompareTo(b.Seat);
                });
                if (newHost != null) {
                    int idx = candidates.FindIndex(p => p.Seat == newHost.Seat);
                    if (idx > 0) {
                        // the player known to host goes first
                        PeerInfo first = candidates[idx];
                        candidates.RemoveAt(idx);
                        candidates.Insert(0, first);
                    }
                }
            }
            // With nobody else to go to, there is nothing to stand down to: any probe link is
            // closed and this copy stays as it is.
            if (candidates.Count == 0) {
                if (toNewHost != null) {
                    toNewHost.Dispose();
                }
                return;
            }
            Log(migrating ? why + ": going there (with the players waiting here) instead of holding the match" : why + ": this copy was cut off and the others went on without it; rejoining as player " + (LocalPlayer + 1));
            // The roster sent to everyone puts the new host at join order 0 and shifts the others
            // up by one, so a join-order sort like the one above ranks it first.
            List<PeerInfo> announced = new List<PeerInfo>();
            foreach (PeerInfo p in roster) {
                if (p.Seat != LocalPlayer) {
                    PeerInfo q = new PeerInfo { Seat = p.Seat, JoinOrder = p.JoinOrder + 1, Connected = p.Connected, Address = p.Address, TokenHash = p.TokenHash };
                    if (p.Seat == candidates[0].Seat) {
                        q.JoinOrder = 0;
                        q.Connected = true;
                    }
                    announced.Add(q);
                }
            }
            byte[] notice = PeersMessage(announced);
            Broadcast(notice);
            foreach (PendingRejoin j in _rejoins) {
                _transport.Send(j.Peer, notice);
            }
            foreach (Arrival a in _arrivals) {
                _transport.Send(a.Peer, notice);
            }
            SendToSpectators(notice);
            DropSpectators(); // they learn of the new host on the line they rejoin from
            if (_transport is IDisconnectNotice dn) {
                dn.SetDisconnectNotice(notice); // an exit this doesn't reach itself still gets it out
            }
            _peers = roster;
            // _oldHostSeat becomes this seat unless the existing line is kept.
            if (!keepPlace) {
                _oldHostSeat = LocalPlayer;
            }
            IsHost = false;
            _hostLeaving = false;
            if (!keepPlace) {
                _announced = false;
            }
            _seatQueues = null;
            _recovering = false;
            for (int i = 0; i < _peerPlayer.Count; i++) {
                _peerPlayer[i] = -1;
            }
            _rejoins.Clear();
            _arrivals.Clear();
            _inputs.Clear();
            _hashes.Clear();
            _rtt.Clear();
            _recentTurns.Clear();
            _copyAck.Clear();
            _inputViaCopy.Clear();
            _pongFor.Clear();
            _copyWins.Clear();
            State = SessionState.Migrating;
            _holdUntil = 0;
            _holdProbed = false;
            // A host that was running rather than migrating restarts as a rejoiner, because the
            // match went on without it; its own game is dropped.
            _standingDown = !migrating;
            if (!migrating) {
                RestartAsRejoin();
            }
            _candidates = candidates;
            _candidateIndex = 0;
            // Without a probe link the first candidate is dialled. With one, the link is already
            // connected, so the hello goes at once.
            if (toNewHost == null) {
                StartCandidate(nowMs);
                return;
            }
            _transport.Dispose();
            _transport = toNewHost;
            _candidateStart = nowMs;
            _acked = false;
            _candidateConnected = true;
            _retryAt = -1;
            SendMigrateHello();
        }

        void OnHostDisconnected(long nowMs) {
            if (State == SessionState.Ended) {
                return;
            }

            if (State == SessionState.Migrating) {
                // An accepted candidate that sent a roster and then dropped has found the match
                // hosted elsewhere. The line is rebuilt from that roster, with that candidate as
                // the old host.
                if (_acked && _followPeers != null) {
                    _oldHostSeat = _candidates[_candidateIndex].Seat;
                    _candidates = HostMigration.Candidates(_followPeers, _oldHostSeat);
                    _followPeers = null;
                    Log("player " + (_oldHostSeat + 1) + " found the match hosted elsewhere: following it to " + string.Join(", ", _candidates.ConvertAll(c => "P" + (c.Seat + 1))));
                    _candidateIndex = 0;
                    StartCandidate(nowMs);
                } else if (_acked) {
                    // An accepted candidate that left without sending a roster; the next candidate
                    // is tried.
                    Log("player " + (_candidates[_candidateIndex].Seat + 1) + " left before the match went on");
                    _candidateIndex++;
                    StartCandidate(nowMs);
                } else {
                    // That candidate dropped before acknowledging; try it again shortly.
                    if (_retryAt < 0) {
                        _retryAt = nowMs + MigrationRetryMs;
                    }
                }
                return;
            }
            bool rejoining = Phase == RejoinPhase.ReceivingSnapshot || Phase == RejoinPhase.CatchingUp;
            // Losing the host ends the session when there is no migration support, no roster, no
            // settings or no seat (spectators excepted), or when the session is neither running
            // nor rejoining.
            if (MigrationNetwork == null || _peers == null || Settings == null || (LocalPlayer < 0 && !IsSpectator) || (State != SessionState.Running && !rejoining)) {
                State = SessionState.Ended;
                EndReason = "host disconnected";
                return;
            }
            _oldHostSeat = HostSeat;
            _announced = _hostLeaving;
            _hostLeaving = false;
            _candidates = HostMigration.Candidates(_peers, _oldHostSeat);
            // Counts the humans connected in the last roster, the old host included, for the
            // majority.
            _lastConnectedHumans = 0;
            foreach (PeerInfo p in _peers) {
                if (p.Connected) {
                    _lastConnectedHumans++;
                }
            }
            State = SessionState.Migrating;
            _turnViaCopy.Clear(); // the new host's turns start fresh
            _pingAnswered = long.MinValue;  // a new host's ping clock starts over
            _recovering = false;
            _chunks = null;
            SnapshotChunksReceived = SnapshotChunksTotal = 0;
            Log("the host (player " + (_oldHostSeat + 1) + ") is gone" + (_announced ? " (it left)" : "") + ": migrating; next in line: " + string.Join(", ", _candidates.ConvertAll(c => "P" + (c.Seat + 1))));
            if (rejoining || IsSpectator) {
                RestartAsRejoin(); // no copy of its own to carry over: it takes the new host's
            }
            HostLost?.Invoke();
            _candidateIndex = 0;
            StartCandidate(nowMs);
        }

        /// <summary>
        /// Resets the per-candidate state, then either takes over (when the candidate is this seat)
        /// or dials the candidate. Running out of candidates fails the session.
        /// </summary>
        void StartCandidate(long nowMs) {
            // A copy migrating as a rejoin can't take the host itself; the rest of the line may.
            while (_candidateIndex < _candidates.Count && (_migrateAsRejoin && _candidates[_candidateIndex].Seat == LocalPlayer)) {
                _candidateIndex++;
            }
            if (_candidateIndex >= _candidates.Count) {
                Fail(_standingDown ? "this copy was replaced as the host and couldn't find the new one: rejoin the match by code" : MigrationFailedPrefix + "no player could take over");
                return;
            }
            PeerInfo candidate = _candidates[_candidateIndex];
            _candidateStart = nowMs;
            _acked = _candidateConnected = false;
            _retryAt = -1;
            _holdUntil = 0;
            _followPeers = null;
            MajorityHere = MajorityNeeded = 0;
            if (candidate.Seat == LocalPlayer) {
                BecomeHost(nowMs);
            } else {
                Log("migrating: connecting to player " + (candidate.Seat + 1) + " (" + (candidate.Address ?? "no direct address") + ")");
                _transport = MigrationNetwork.Connect(_transport, Target(candidate));
            }
        }

        /// <summary>
        /// Spectators and copies without a game of their own ask to spectate or to rejoin instead.
        /// A player's hello carries version, data hash, seat, token, newest confirmed turn,
        /// live-from turn, its unconfirmed inputs and up to HelloHistory recent confirmed turns;
        /// HandleMigrateHello reads them in that order.
        /// </summary>
        void SendMigrateHello() {
            if (IsSpectator) {
                SendSpectate();
                return;
            }
            if (_migrateAsRejoin) {
                SendRejoinRequest();
                return;
            }
            ByteWriter w = new ByteWriter();
            w.Byte((byte)Msg.MigrateHello);
            w.VarUInt(ProtocolVersion);
            w.UInt64(DataHash);
            w.VarInt(LocalPlayer);
            w.UInt64(RejoinToken);
            w.VarInt(LatestConfirmedTurn);
            w.VarInt(MyLiveFrom);
            // Our own inputs above the newest confirmed turn.
            List<int> turns = new List<int>();
            foreach (KeyValuePair<int, List<Command>> kv in _sentInputs) {
                if (kv.Key > LatestConfirmedTurn) {
                    turns.Add(kv.Key);
                }
            }
            turns.Sort();
            w.VarInt(turns.Count);
            foreach (int t in turns) {
                w.VarInt(t);
                w.VarUInt((ulong)_sentInputs[t].Count);
                foreach (Command c in _sentInputs[t]) {
                    CommandCodec.Write(w, c);
                }
            }
            // The most recent confirmed turns, so the new host can recap them to those who missed them.
            turns.Clear();
            foreach (KeyValuePair<int, KnownTurn> kv in _history) {
                if (kv.Key > LatestConfirmedTurn - HelloHistory) {
                    turns.Add(kv.Key);
                }
            }
            turns.Sort();
            w.VarInt(turns.Count);
            foreach (int t in turns) {
                KnownTurn known = _history[t];
                w.VarUInt((ulong)known.Delay);
                w.VarUInt((ulong)known.Speed);
                CommandCodec.WriteBundle(w, known.Bundle);
            }
            byte[] message = w.ToArray();
            LargestMigrateHelloBytes = Math.Max(LargestMigrateHelloBytes, message.Length);
            _transport.Send(0, message);
        }

        /// <summary>
        /// A live rejoiner's inputs start at its hand-back turn; everyone else's start at 0.
        /// </summary>
        int MyLiveFrom {
            get { return Phase == RejoinPhase.Live && HandBackTurn > 0 ? HandBackTurn : 0; }
        }

        void SendSpectate() {
            ByteWriter w = new ByteWriter();
            w.Byte((byte)Msg.Spectate);
            w.VarUInt(ProtocolVersion);
            w.UInt64(DataHash);
            _transport.Send(0, w.ToArray());
        }

        void SendRejoinRequest() {
            ByteWriter w = new ByteWriter();
            w.Byte((byte)Msg.Rejoin);
            w.VarUInt(ProtocolVersion);
            w.UInt64(DataHash);
            w.VarInt(_rejoinSeat);
            w.UInt64(RejoinToken);
            _transport.Send(0, w.ToArray());
        }

        /// <summary>
        /// Drops the local game and switches this copy to rejoining its own seat from the new
        /// host's snapshot.
        /// </summary>
        void RestartAsRejoin() {
            _migrateAsRejoin = true;
            _rejoinSeat = LocalPlayer;
            Phase = RejoinPhase.None;
            HandBackTurn = -1;
            _caughtUpSent = false;
            _resyncWanted = false;
            ForgetGame();
            RejoinRestarted?.Invoke();
        }

        /// <summary>
        /// Clears everything tied to the current game's turns but keeps its game data for the next
        /// restore.
        /// </summary>
        void ForgetGame() {
            _simData = Simulation?.Data ?? _simData;
            Simulation = null;
            _confirmed.Clear();
            _turnSpeed.Clear();
            _history.Clear();
            _sentInputs.Clear();
            _turnViaCopy.Clear();
            _localQueue.Clear();
            _ownHashes.Clear();
            _hostHashes.Clear();
            _ownHashLatest = -1;
            LatestConfirmedTurn = -1;
            _chunks = null;
            SnapshotChunksReceived = SnapshotChunksTotal = 0;
        }

        /// <summary>
        /// Rebuilds the host tables from the roster: human seats, token hashes and join orders
        /// carry over, and only this seat starts connected. Afterwards, seats are mapped again as
        /// arrivals come in.
        /// </summary>
        void BecomeHost(long nowMs) {
            IsHost = true;
            _standingDown = false;
            _transport = MigrationNetwork.Listen(_transport, Target(_candidates[_candidateIndex]));
            _migrationStart = _lastArrivalAt = nowMs;
            _holdUntil = 0;
            _holdSent = -1;
            _claimNoted = _claimProbed = false;
            int players = Settings.Map.Players;
            _playerConnected.Clear();
            _humanSeat.Clear();
            _tokenHashes.Clear();
            _liveFrom.Clear();
            _joinOrder.Clear();
            for (int p = 0; p < players; p++) {
                _playerConnected.Add(p == LocalPlayer);
                _humanSeat.Add(p == LocalPlayer);
                _tokenHashes.Add(0);
                _liveFrom.Add(p == LocalPlayer ? MyLiveFrom : 0);
                _joinOrder.Add(0);
            }
            _joinCounter = 0;
            foreach (PeerInfo p in _peers) {
                if (p.Seat < players) {
                    _humanSeat[p.Seat] = true;
                    _tokenHashes[p.Seat] = p.TokenHash;
                    _joinOrder[p.Seat] = p.JoinOrder;
                    _joinCounter = Math.Max(_joinCounter, p.JoinOrder);
                }
            }
            _peerPlayer.Clear();
            _peerPlayer.Add(LocalPlayer);
            _inputs.Clear();
            _hashes.Clear();
            _rtt.Clear();
            _rejoins.Clear();
            _arrivals.Clear();
            _recentTurns.Clear();
            _copyAck.Clear();
            _inputViaCopy.Clear();
            _pongFor.Clear();
            _copyWins.Clear();
            DropSpectators();
            _seatQueues = null;
            _lastPing = long.MinValue / 2;
            // _pool starts with this copy's own history, and each accepted arrival adds the turns
            // it knows.
            _pool = new Dictionary<int, KnownTurn>(_history);
            // A host that said it was leaving needs no majority; otherwise more than half must come.
            _required = _announced ? 1 : _lastConnectedHumans <= 2 ? 1 : _lastConnectedHumans / 2 + 1;
            // For example, 5 connected humans (old host included) need 5 / 2 + 1 = 3 present,
            // while 2 or fewer need only this copy.
            Log("taking over as the host (waiting for " + ExpectedCount() + " players, at least " + _required + " of " + _lastConnectedHumans + " humans needed)");
            TryResume(nowMs);
        }

        /// <summary>
        /// Counts the seats TryResume waits for.
        /// </summary>
        int ExpectedCount() {
            int count = 0;
            foreach (PeerInfo p in _peers) {
                if (Expected(p)) {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// A seat is expected if it was connected, isn't the old host or this copy, and wasn't a
        /// candidate tried before this one.
        /// </summary>
        bool Expected(PeerInfo p) {
            if (!p.Connected || p.Seat == _oldHostSeat || p.Seat == LocalPlayer) {
                return false;
            }
            for (int i = 0; i < _candidateIndex && i < _candidates.Count; i++) {
                if (_candidates[i].Seat == p.Seat) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// An old host that comes back as a rejoiner counts toward the majority.
        /// </summary>
        bool OldHostBack() {
            foreach (PendingRejoin j in _rejoins) {
                if (j.Seat == _oldHostSeat) {
                    return true;
                }
            }
            return false;
        }

        bool Arrived(int seat) {
            foreach (Arrival a in _arrivals) {
                if (a.Seat == seat) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The whole hello is parsed before any check, with every count bounded before allocation.
        /// </summary>
        void HandleMigrateHello(int peer, ByteReader r, long nowMs) {
            ulong version = r.VarUInt();
            if (version != ProtocolVersion) {
                Refuse(peer, VersionRefusal(version));
                return;
            }
            ulong dataHash = r.UInt64();
            int seat = r.Int32Checked(0, 255);
            ulong token = r.UInt64();
            Arrival arrival = new Arrival {Peer = peer, Seat = seat, Latest = r.Int32Checked(-1, int.MaxValue), LiveFrom = r.Int32Checked(0, int.MaxValue)};
            int inputTurns = r.Int32Checked(0, 73);
            arrival.Inputs = new List<KeyValuePair<int, List<Command>>>(inputTurns);
            for (int i = 0; i < inputTurns; i++) {
                int turn = r.Int32Checked(0, int.MaxValue);
                ulong count = r.VarUInt();
                if (count > MaxCommandsPerTurn) {
                    throw new FormatException("too many commands");
                }
                List<Command> commands = new List<Command>((int)count);
                for (ulong n = 0; n < count; n++) {
                    commands.Add(CommandCodec.Read(r));
                }
                arrival.Inputs.Add(new KeyValuePair<int, List<Command>>(turn, commands));
            }
            int historyCount = r.Int32Checked(0, 320);
            List<KnownTurn> known = new List<KnownTurn>(historyCount);
            for (int i = 0; i < historyCount; i++) {
                int delay = Math.Max(1, (int)Math.Min((ulong)MaxDelayTurns, r.VarUInt()));
                int speed = ClampSpeed((int)Math.Min((ulong)MaxSpeedPercent, r.VarUInt()));
                known.Add(new KnownTurn {Delay = delay, Speed = speed, Bundle = CommandCodec.ReadBundle(r)});
            }
            string refusal = null;
            // Refusals are checked in this order: data, seat, token, match state, then a seat that
            // has already arrived.
            if (dataHash != DataHash) {
                refusal = "different game data";
            } else if (seat >= Settings.Map.Players || !IsHumanSlot(seat) || seat == LocalPlayer) {
                refusal = "seat " + (seat + 1) + " isn't a human's seat";
            } else if (token == 0 || HostMigration.TokenHash(token) != _tokenHashes[seat]) {
                refusal = "wrong rejoin token";
            } else if (State == SessionState.Running) {
                // A host already running answers a late arrival for a free seat with MigrateLate,
                // which tells it to rejoin. If this host has been replaced it stays silent, so the
                // arrival's timeout moves it on.
                if (WasReplaced) {
                    Log("player " + (seat + 1) + " reached this copy, but another player hosts the match now: not answering");
                    return;
                }
                if (_playerConnected[seat]) {
                    refusal = "seat " + (seat + 1) + " is still connected";
                } else {
                    Log("player " + (seat + 1) + " reached the new host after the match went on: it rejoins");
                    MigrationLateArrivals++;
                    _transport.Send(peer, new byte[] {(byte)Msg.MigrateLate});
                    return;
                }
            } else if (State != SessionState.Migrating) {
                refusal = "the match isn't running";
            } else if (Arrived(seat)) {
                refusal = "seat " + (seat + 1) + " is already here";
            }
            if (refusal != null) {
                Log("migration of player " + (seat + 1) + " refused: " + refusal);
                Refuse(peer, refusal);
                return;
            }
            // Merges the arrival's confirmed turns into the pool. When a turn is already there the
            // first version is kept, and a different one is only counted and logged.
            foreach (KnownTurn k in known) {
                if (_pool.TryGetValue(k.Bundle.Turn, out KnownTurn ours)) {
                    if (!SameBundle(ours.Bundle, k.Bundle)) {
                        MigrationConflicts++;
                        Log("player " + (seat + 1) + " knows a different turn " + k.Bundle.Turn + ": kept ours");
                    }
                } else {
                    _pool[k.Bundle.Turn] = k;
                }
            }
            _arrivals.Add(arrival);
            _lastArrivalAt = nowMs;
            LongestMigrationArrivalMs = Math.Max(LongestMigrationArrivalMs, nowMs - _migrationStart);
            // Forces the next hold notice to go out, so the new arrival learns the hold state.
            _holdSent = -1;
            _transport.Send(peer, new byte[] {(byte)Msg.MigrateWelcome});
            Log("player " + (seat + 1) + " reached the new host (confirmed up to turn " + arrival.Latest + ", " + arrival.Inputs.Count + " turns of input)");
            TryResume(nowMs);
        }

        /// <summary>
        /// Compares the encoded bytes, so two bundles are the same exactly when they serialise
        /// identically.
        /// </summary>
        static bool SameBundle(TurnBundle a, TurnBundle b) {
            ByteWriter wa = new ByteWriter();
            ByteWriter wb = new ByteWriter();
            CommandCodec.WriteBundle(wa, a);
            CommandCodec.WriteBundle(wb, b);
            byte[] bytesA = wa.ToArray();
            byte[] bytesB = wb.ToArray();
            if (bytesA.Length != bytesB.Length) {
                return false;
            }
            for (int i = 0; i < bytesA.Length; i++) {
                if (bytesA[i] != bytesB[i]) {
                    return false;
                }
            }
            return true;
        }

        void Refuse(int peer, string reason) {
            _transport.Send(peer, RejectedMessage(reason));
        }

        internal static byte[] RejectedMessage(string reason) {
            ByteWriter w = new ByteWriter();
            w.Byte((byte)Msg.Rejected);
            w.String(reason);
            return w.ToArray();
        }

        internal static string VersionRefusal(ulong theirs, string theirVersion = "") {
            return NetVersion.MismatchText("the host", "game protocol", ProtocolVersion, NetVersion.Game, (int)Math.Min(theirs, (ulong)int.MaxValue), theirVersion);
        }

        /// <summary>
        /// The new host's gate. While expected players are missing and MigrationWaitMs hasn't
        /// passed, it waits unless a majority is here and MigrationGraceMs has passed since the
        /// last arrival. For example, with 3 expected, 1 arrived and 2 here out of 2 needed, it
        /// goes on 6 s after that arrival.
        /// </summary>
        void TryResume(long nowMs) {
            int expected = ExpectedCount();
            int arrived = 0;
            foreach (PeerInfo p in _peers) {
                if (Expected(p) && Arrived(p.Seat)) {
                    arrived++;
                }
            }
            // here counts this copy, each arrival, and an old host that is back as a rejoiner.
            int here = 1 + _arrivals.Count + (OldHostBack() ? 1 : 0);
            MajorityHere = here;
            MajorityNeeded = _required;
            long elapsed = nowMs - _migrationStart;
            if (arrived < expected && elapsed < MigrationWaitMs) {
                if (here < _required || nowMs - _lastArrivalAt < MigrationGraceMs) {
                    return;
                }
                Log(string.Format("going on without {0} player(s) that didn't come within {1:0.#} s", expected - arrived, MigrationGraceMs / 1000d));
            }
            // Below the majority it holds for up to MigrationHoldMs, telling the arrivals how many
            // are here, and then fails.
            if (here < _required) {
                if (_holdUntil == 0 && MigrationHoldMs > 0) {
                    _holdUntil = nowMs + MigrationHoldMs;
                    MajorityHolds++;
                    Log("only " + here + " of " + _lastConnectedHumans + " players here (" + _required + " needed): holding the match up to " + (MigrationHoldMs / 1000) + " s for player " + (_oldHostSeat + 1) + " (the old host) or the others to come back");
                }
                if (_holdUntil > 0 && nowMs < _holdUntil) {
                    SendHolding(here, false);
                    return;
                }
                FailMigration(MigrationFailedPrefix + "only " + here + " of " + _lastConnectedHumans + " players reached the new host (" + _required + " needed"
                    + (MigrationHoldMs > 0 ? ", waited " + ((nowMs - _migrationStart) / 1000) + " s" : "") + "); the match can't go on safely: start a new one");
                return;
            }
            if (!ClaimAllowsResume(nowMs)) {
                return;
            }
            if (_holdUntil > 0) {
                MajorityHoldsResumed++;
                Log(here + " of " + _lastConnectedHumans + " players here now: the match goes on");
            }
            _holdUntil = 0;
            // Every turn between the oldest and the newest confirmed turn among the arrivals and
            // this copy must be in the pool, or some peer couldn't be brought up to date.
            int newest = LatestConfirmedTurn;
            int oldest = LatestConfirmedTurn;
            foreach (Arrival a in _arrivals) {
                newest = Math.Max(newest, a.Latest);
                oldest = Math.Min(oldest, a.Latest);
            }
            for (int t = oldest + 1; t <= newest; t++) {
                if (!_pool.ContainsKey(t)) {
                    FailMigration(MigrationFailedPrefix + "nobody has turn " + t);
                    return;
                }
            }
            // Turns this copy lacks are confirmed from the pool for its own simulation.
            for (int t = LatestConfirmedTurn + 1; t <= newest; t++) {
                KnownTurn k = _pool[t];
                _confirmed[t] = k.Bundle;
                _turnSpeed[t] = k.Speed;
                TurnConfirmed?.Invoke(k.Bundle);
            }
            LatestConfirmedTurn = newest;
            _nextConfirm = newest + 1;
            KnownTurn last;
            // Speed and delay continue from the newest turn; if that turn isn't in the pool, the
            // current values stay.
            RequestedSpeedPercent = _pool.TryGetValue(newest, out last) ? last.Speed : SpeedPercent;
            if (_pool.TryGetValue(newest, out last)) {
                InputDelay = last.Delay;
            }
            State = SessionState.Running;
            _recovering = false;
            // The first hash counted is for the first new turn.
            _hashFloor = newest + 1;
            if (IsPaused) {
                PausedAtTurn = newest + 1;
            }
            HostSeat = LocalPlayer;
            Migrations++;
            // Each arrival gets the turns it is missing and then MigrateResume, on the reliable
            // link and in that order.
            foreach (Arrival a in _arrivals) {
                while (_peerPlayer.Count <= a.Peer) {
                    _peerPlayer.Add(-1);
                }
                _peerPlayer[a.Peer] = a.Seat;
                _playerConnected[a.Seat] = true;
                _liveFrom[a.Seat] = a.LiveFrom;
                for (int t = a.Latest + 1; t <= newest; t++) {
                    KnownTurn k = _pool[t];
                    _transport.Send(a.Peer, TurnMessage(k.Bundle, k.Delay, k.Speed));
                }
                ByteWriter w = new ByteWriter();
                w.Byte((byte)Msg.MigrateResume);
                w.VarInt(newest);
                w.VarUInt((ulong)InputDelay);
                w.VarUInt((ulong)RequestedSpeedPercent);
                w.Byte((byte)(IsPaused ? 1 : 0));
                w.VarInt(PausedAtTurn);
                w.VarInt(LocalPlayer);
                _transport.Send(a.Peer, w.ToArray());
            }
            // Human seats that didn't come count as dropped from the first new turn.
            for (int seat = 0; seat < _humanSeat.Count; seat++) {
                if (_playerConnected[seat]) {
                    _droppedAt.Remove(seat);
                } else if (_humanSeat[seat] && !_droppedAt.ContainsKey(seat)) {
                    _droppedAt[seat] = newest + 1;
                }
            }
            // Inputs still unconfirmed go in again, ours first.
            List<int> own = new List<int>(_sentInputs.Keys);
            own.Sort();
            foreach (int t in own) {
                if (t > newest) {
                    ReceiveInput(LocalPlayer, t, _sentInputs[t]);
                }
            }
            foreach (Arrival a in _arrivals) {
                foreach (KeyValuePair<int, List<Command>> input in a.Inputs) {
                    if (input.Key > newest && input.Key >= a.LiveFrom) {
                        ReceiveInput(a.Seat, input.Key, input.Value);
                    }
                }
            }
            // The old client-side bookkeeping now lives in the host tables, so it is cleared.
            _sentInputs.Clear();
            _history.Clear();
            _pool = null;
            int joined = _arrivals.Count;
            _arrivals.Clear();
            WatchSkippedCandidates(nowMs);
            _candidates = null;
            Log("hosting now: the match goes on after turn " + newest + " with " + (joined + 1) + " players");
            BroadcastPeers();
            // An impossible last value makes ReportHumans raise HumansChanged with the new count.
            _reportedHumans = -1;
            ReportHumans();
            HostMigrated?.Invoke(LocalPlayer, newest);
            TryConfirm();
        }

        /// <summary>
        /// Sent to every arrival only when the count here changes, unless forced, together with the
        /// hold time remaining.
        /// </summary>
        void SendHolding(int here, bool force) {
            if (!force && here == _holdSent) {
                return;
            }
            _holdSent = here;
            ByteWriter w = new ByteWriter();
            w.Byte((byte)Msg.MigrateHolding);
            w.VarInt(here);
            w.VarInt(_required);
            w.VarInt(Math.Max(0L, _holdUntil - _now));
            foreach (Arrival a in _arrivals) {
                _transport.Send(a.Peer, w.ToArray());
            }
        }

        /// <summary>
        /// Tells every arrival and spectator why the migration failed, then ends this session too.
        /// </summary>
        void FailMigration(string reason) {
            foreach (Arrival a in _arrivals) {
                Refuse(a.Peer, reason);
            }
            foreach (SpectatorPeer s in _spectators) {
                Refuse(s.Peer, reason);
            }
            _arrivals.Clear();
            DropSpectators();
            Fail(reason);
        }

        void Handle(TransportEvent e, long nowMs) {
            switch (e.Type) {
            case TransportEventType.Connected:
                // On connect, a client introduces itself according to its role: a spectate
                // request, a migrate hello, a rejoin request, or Hello.
                if (!IsHost && IsSpectator) {
                    SendSpectate();
                    return;
                }
                if (!IsHost && State == SessionState.Migrating) {
                    _candidateConnected = true;
                    SendMigrateHello();
                    return;
                }
                if (!IsHost) {
                    if (_rejoinSeat >= 0) {
                        SendRejoinRequest();
                        return;
                    }
                    ByteWriter w = new ByteWriter();
                    w.Byte((byte)Msg.Hello);
                    w.VarUInt(ProtocolVersion);
                    w.UInt64(DataHash);
                    _transport.Send(0, w.ToArray());
                }
                return;
            case TransportEventType.Disconnected:
                // A client's only peer is the host, so any disconnect means the host is gone.
                if (!IsHost) {
                    OnHostDisconnected(nowMs);
                    return;
                }
                // Host: a disconnecting peer is removed from whatever role it had, whether
                // spectator, migration arrival, rejoiner or player.
                for (int i = 0; i < _spectators.Count; i++) {
                    if (_spectators[i].Peer == e.Peer) {
                        _spectators.RemoveAt(i--);
                        Log("a spectator left (" + _spectators.Count + " watching)");
                        ReportSpectators();
                    }
                }
                if (_spectators.Count == 0) {
                    _spectatorTurns.Clear();
                }
                for (int i = 0; i < _arrivals.Count; i++) {
                    if (_arrivals[i].Peer == e.Peer) {
                        Log("player " + (_arrivals[i].Seat + 1) + " left during the host migration");
                        _arrivals.RemoveAt(i--);
                    }
                }
                for (int i = 0; i < _rejoins.Count; i++) {
                    if (_rejoins[i].Peer == e.Peer) {
                        Log("player " + (_rejoins[i].Seat + 1) + " left during the rejoin");
                        _rejoins.RemoveAt(i--);
                    }
                }
                // The seat counts as dropped from the next turn on, its copy bookkeeping is
                // forgotten, and any pending recovery acknowledgment counts as given. TryConfirm
                // then confirms any turn that was only waiting for this seat.
                if (e.Peer < _peerPlayer.Count && _peerPlayer[e.Peer] >= 0) {
                    int player = _peerPlayer[e.Peer];
                    WatchLostSuccessor(player, nowMs);
                    _peerPlayer[e.Peer] = -1;
                    _playerConnected[player] = false;
                    _droppedAt[player] = LatestConfirmedTurn + 1;
                    _rtt.Remove(e.Peer);
                    _copyAck.Remove(e.Peer);
                    _pongFor.Remove(e.Peer);
                    _copyWins.Remove(e.Peer);
                    _inputViaCopy.RemoveWhere(k => (int)(k & 255) == player);
                    Log("player " + (player + 1) + " disconnected");
                    if (_recovering && _snapshotSent) {
                        Acknowledged(player, null);
                    }
                    TryConfirm();
                    BroadcastPeers();
                    ReportHumans();
                    if (nowMs - _wokeAt <= DesertedWindowMs && ConnectedHumans == 1 && MigrationNetwork != null && !_deserted) {
                        // Everyone left right after a stall of ours: they may have gone on without us.
                        _deserted = true;
                        _desertedAt = nowMs;
                    }
                }
                return;
            default:
                // Every data message starts with a Msg type byte; the host and client handlers
                // cover separate sets of types, and unknown types are ignored.
                ByteReader r = new ByteReader(e.Data);
                Msg type = (Msg)r.Byte();
                if (IsHost) {
                    HandleOnHost(e.Peer, type, r, nowMs);
                    return;
                }
                HandleOnClient(type, r, nowMs);
                return;
            }
        }

        /// <summary>
        /// Spectate and resync requests are handled first; anything else from a spectator's link is
        /// ignored.
        /// </summary>
        void HandleOnHost(int peer, Msg type, ByteReader r, long nowMs) {
            if (type == Msg.Spectate) {
                HandleSpectate(peer, r);
                return;
            }
            if (type == Msg.SpectatorResync) {
                HandleSpectatorResync(peer);
                return;
            }
            if (IsSpectatorPeer(peer)) {
                return;
            }
            switch (type) {
            // Seats are assigned in join order (1, 2, and so on). The token goes only to the
            // joiner, and the host keeps its hash.
            case Msg.Hello: {
                ulong version = r.VarUInt();
                ulong dataHash = version == ProtocolVersion ? r.UInt64() : 0;
                while (_peerPlayer.Count <= peer) {
                    _peerPlayer.Add(-1);
                }
                int joined = _joinedHumans;
                ByteWriter w = new ByteWriter();
                if (version != ProtocolVersion || dataHash != DataHash || State != SessionState.WaitingForPlayers || joined >= _humans) {
                    w.Byte((byte)Msg.Rejected);
                    w.String(version != ProtocolVersion ? VersionRefusal(version) : dataHash != DataHash ? "different game data" : "match is full or already running");
                    _transport.Send(peer, w.ToArray());
                    return;
                }
                int seat = joined;
                _joinedHumans++;
                _peerPlayer[peer] = seat;
                _playerConnected[seat] = true;
                _humanSeat[seat] = true;
                _joinOrder[seat] = ++_joinCounter;
                ulong token = NewToken();
                _tokenHashes[seat] = HostMigration.TokenHash(token);
                w.Byte((byte)Msg.Welcome);
                w.VarUInt((ulong)seat);
                w.UInt64(token);
                Settings.Write(w);
                _transport.Send(peer, w.ToArray());
                Log("player " + (seat + 1) + " joined");
                ReportHumans();
                if (joined + 1 == _humans) {
                    StartMatch();
                }
                return;
            }
            // The rejoiner's peer stays unmapped (-1) until HandBack, so its inputs and hashes are
            // ignored while it downloads and catches up. Its snapshot is taken at the next
            // TryTakeTurn.
            case Msg.Rejoin: {
                ulong version = r.VarUInt();
                ByteWriter refusal = new ByteWriter();
                refusal.Byte((byte)Msg.Rejected);
                if (version != ProtocolVersion) {
                    refusal.String(VersionRefusal(version));
                    _transport.Send(peer, refusal.ToArray());
                    return;
                }
                ulong dataHash = r.UInt64();
                int seat = r.Int32Checked(0, 255);
                ulong token = r.UInt64();
                if (_rejoins.Exists(j => j.Peer == peer && j.Seat == seat)) {
                    return; // a repeated request
                }
                string reason = RejoinRefusal(seat, token, dataHash);
                if (reason != null) {
                    Log("rejoin as player " + (seat + 1) + " refused: " + reason);
                    refusal.String(reason);
                    _transport.Send(peer, refusal.ToArray());
                    return;
                }
                while (_peerPlayer.Count <= peer) {
                    _peerPlayer.Add(-1);
                }
                _peerPlayer[peer] = -1;
                _rejoins.Add(new PendingRejoin {Peer = peer, Seat = seat});
                ByteWriter w = new ByteWriter();
                w.Byte((byte)Msg.RejoinWelcome);
                w.VarUInt((ulong)seat);
                Settings.Write(w);
                _transport.Send(peer, w.ToArray());
                _transport.Send(peer, PeersMessage());
                Log("player " + (seat + 1) + " is rejoining");
                SeatRejoining?.Invoke(seat);
                return;
            }
            case Msg.MigrateHello:
                HandleMigrateHello(peer, r, nowMs);
                return;
            // Counts only for a rejoiner whose snapshot was already taken; the turn is read only
            // to check that it is valid.
            case Msg.CaughtUp:
                r.Int32Checked(0, int.MaxValue);
                foreach (PendingRejoin j in _rejoins) {
                    if (j.Peer == peer && j.SnapshotTurn >= 0) {
                        j.CaughtUp = true;
                    }
                }
                TryHandBack();
                return;
            // Inputs from unmapped peers, such as rejoiners, spectators or unknown links, are
            // ignored.
            case Msg.Input: {
                if (peer >= _peerPlayer.Count || _peerPlayer[peer] < 0) {
                    return;
                }
                int player = _peerPlayer[peer];
                List<Command> commands = ReadInput(r, out int turn);
                if (_inputViaCopy.Remove(CopyKey(player, turn))) {
                    return; // already taken from a copy
                }
                if (turn < _liveFrom[player]) {
                    Log("input from player " + (player + 1) + " for turn " + turn + ", before its hand-back, dropped");
                    return;
                }
                ReceiveInput(player, turn, commands);
                return;
            }
            // The ack only moves forward. Each embedded input is taken only if its turn is still
            // open and in range and nothing has been heard from that seat for it; taking it marks
            // the key so the reliable original is dropped, and records a copy win for LossyLink.
            case Msg.InputCopies: {
                if (peer >= _peerPlayer.Count || _peerPlayer[peer] < 0) {
                    return;
                }
                int player = _peerPlayer[peer];
                int acked = r.Int32Checked(-1, int.MaxValue);
                if (!_copyAck.TryGetValue(peer, out int previous) || acked > previous) {
                    _copyAck[peer] = acked;
                }
                int count = r.Int32Checked(0, MaxCopyTurns);
                for (int i = 0; i < count; i++) {
                    ByteReader copy = new ByteReader(r.Bytes());
                    if (copy.Byte() != (byte)Msg.Input) {
                        throw new FormatException("bad input copy");
                    }
                    List<Command> commands = ReadInput(copy, out int turn);
                    if (State == SessionState.Running && _playerConnected[player] && turn >= _nextConfirm && turn >= _liveFrom[player] && turn <= _nextConfirm + MaxFutureTurns) {
                        if (!_inputs.TryGetValue(turn, out List<Command>[] slots) || slots[player] == null) {
                            _inputViaCopy.Add(CopyKey(player, turn));
                            InputsFromCopies++;
                            if (!_copyWins.TryGetValue(peer, out Queue<long> wins)) {
                                _copyWins[peer] = wins = new Queue<long>();
                            }
                            wins.Enqueue(nowMs);
                            ReceiveInput(player, turn, commands);
                        }
                    }
                }
                return;
            }
            case Msg.Hash: {
                if (peer >= _peerPlayer.Count || _peerPlayer[peer] < 0) {
                    return;
                }
                int turn = r.Int32Checked(0, int.MaxValue);
                StoreHash(_peerPlayer[peer], turn, r.UInt64());
                return;
            }
            case Msg.Restored: {
                if (peer >= _peerPlayer.Count || _peerPlayer[peer] < 0) {
                    return;
                }
                int id = r.Int32Checked(0, int.MaxValue);
                int count = r.Int32Checked(0, 64);
                List<KeyValuePair<string, ulong>> sections = new List<KeyValuePair<string, ulong>>(count);
                for (int i = 0; i < count; i++) {
                    sections.Add(new KeyValuePair<string, ulong>(r.String(), r.UInt64()));
                }
                if (_recovering && _snapshotSent && id == _recoveryId) {
                    Acknowledged(_peerPlayer[peer], sections);
                }
                return;
            }
            // Each ping can arrive both reliably and unreliably, so only the first pong for a
            // timestamp counts. RTT is smoothed as (3 * old + new) / 4: for example, 100 followed
            // by 180 gives 120.
            case Msg.Pong: {
                long sent = r.VarInt();
                if (_pongFor.TryGetValue(peer, out long latest) && sent <= latest) {
                    return; // the other copy of a pong already counted
                }
                _pongFor[peer] = sent;
                long rtt = Math.Max(0, nowMs - sent);
                _rtt[peer] = _rtt.TryGetValue(peer, out long smoothed) ? (smoothed * 3 + rtt) / 4 : rtt;
                // InputDelay is the worst RTT plus the margin (plus one turn interval on a lossy
                // link), in whole turns at the requested speed, clamped to 1..8. For example, 200
                // ms turns with a 400 ms RTT give (400 + 60 + 199) / 200 = 3 turns.
                int interval = IntervalAt(RequestedSpeedPercent);
                long lossExtra = LossyLink(nowMs) ? interval : 0;
                int turns = (int)((RoundTripMs + DelayMarginMs + lossExtra + interval - 1) / interval);
                InputDelay = Math.Max(1, Math.Min(MaxDelayTurns, turns));
                return;
            }
            }
        }

        /// <summary>
        /// Client side: each message updates the session state or answers the host.
        /// </summary>
        void HandleOnClient(Msg type, ByteReader r, long nowMs) {
            switch (type) {
            case Msg.Welcome:
                LocalPlayer = (int)r.VarUInt();
                RejoinToken = r.UInt64();
                Settings = MatchSettings.Read(r);
                State = SessionState.WaitingForPlayers;
                return;
            // The first input goes to turn InputDelay; the host confirms the earlier turns as
            // empty.
            case Msg.Start:
                InputDelay = (int)r.VarUInt();
                _startDelay = InputDelay;
                _nextInputTurn = _startDelay;
                State = SessionState.Running;
                return;
            case Msg.Turn: {
                TurnBundle bundle = ReadTurn(r, out int delay, out int speed);
                if (IsSpectator && Phase == RejoinPhase.ReceivingSnapshot) {
                    return;
                }
                if (_turnViaCopy.Remove(bundle.Turn)) {
                    return; // already taken from a copy
                }
                Confirm(bundle, delay, speed);
                return;
            }
            // Every embedded message is read even when ignored, to keep the reader aligned. A
            // client accepts only the turn right after its newest confirmed one; a watching
            // spectator also accepts its first turn at _watchFrom.
            case Msg.TurnCopies: {
                int count = r.Int32Checked(0, MaxCopyTurns);
                bool watching = IsSpectator && State == SessionState.Running && Phase == RejoinPhase.None;
                for (int i = 0; i < count; i++) {
                    byte[] bytes = r.Bytes();
                    if (!CopiesWanted && !watching) {
                        continue;
                    }
                    ByteReader copy = new ByteReader(bytes);
                    if (copy.Byte() != (byte)Msg.Turn) {
                        throw new FormatException("bad turn copy");
                    }
                    TurnBundle bundle = ReadTurn(copy, out int delay, out int speed);
                    if (bundle.Turn == LatestConfirmedTurn + 1 || watching && LatestConfirmedTurn < 0 && bundle.Turn == _watchFrom) {
                        // A spectator's batches arrive reliably, with no separate Turn message to
                        // drop later, so they aren't marked.
                        if (!watching) {
                            _turnViaCopy.Add(bundle.Turn);
                            TurnsFromCopies++;
                        }
                        Confirm(bundle, delay, speed);
                    }
                }
                return;
            }
            // An id of 0 means no recovery. Otherwise the chunk buffers reset and TryTakeTurn
            // stops at the recovery turn.
            case Msg.Desync: {
                DesyncTurn = r.Int32Checked(0, int.MaxValue);
                int id = r.Int32Checked(0, int.MaxValue);
                int recoverTurn = (int)r.VarInt();
                Desyncs++;
                if (id > 0) {
                    _recovering = true;
                    _recoveryId = id;
                    _recoverTurn = recoverTurn;
                    _chunks = null;
                    SnapshotChunksReceived = SnapshotChunksTotal = 0;
                    Log("DESYNC at turn " + DesyncTurn + " (reported by host): recovering at turn " + recoverTurn);
                } else {
                    Log("DESYNC at turn " + DesyncTurn + " (reported by host)");
                }
                DesyncDetected?.Invoke(DesyncTurn);
                return;
            }
            // Chunks from an older recovery are dropped. A change in the total starts a fresh
            // buffer, and a repeated index throws FormatException, which Update logs. The restore
            // itself waits for TryTakeTurn at the recovery turn.
            case Msg.SnapshotChunk: {
                int id = r.Int32Checked(0, int.MaxValue);
                int index = r.Int32Checked(0, SnapshotTransfer.MaxChunks - 1);
                int total = r.Int32Checked(1, SnapshotTransfer.MaxChunks);
                int rawLength = r.Int32Checked(0, SnapshotTransfer.MaxSnapshotBytes);
                ulong rawHash = r.UInt64();
                byte[] data = r.Bytes();
                if (!_recovering || id != _recoveryId) {
                    return;
                }
                if (_chunks == null || _chunks.Length != total) {
                    _chunks = new byte[total][];
                    SnapshotChunksReceived = 0;
                    SnapshotChunksTotal = total;
                    _rawLength = rawLength;
                    _rawHash = rawHash;
                }
                if (index >= total || _chunks[index] != null) {
                    throw new FormatException("bad snapshot chunk " + index);
                }
                _chunks[index] = data;
                SnapshotChunksReceived++;
                return;
            }
            // Only the matching recovery id releases the client.
            case Msg.Recovered:
                if (r.Int32Checked(0, int.MaxValue) == _recoveryId) {
                    _recovering = false;
                }
                return;
            // Hashes are checked only while watching a live copy, and only from _watchFrom on. A
            // hash for a turn this copy hasn't simulated yet waits in _hostHashes.
            case Msg.SpectatorHashes: {
                int count = r.Int32Checked(0, MaxSpectatorHashes);
                for (int i = 0; i < count; i++) {
                    int turn = r.Int32Checked(0, int.MaxValue);
                    ulong hostHash = r.UInt64();
                    if (IsSpectator && State == SessionState.Running && !_resyncWanted && Simulation != null && turn >= _watchFrom) {
                        if (_ownHashes.TryGetValue(turn, out ulong mine)) {
                            _ownHashes.Remove(turn);
                            CheckSpectatorHash(turn, mine, hostHash);
                        } else {
                            _hostHashes[turn] = hostHash;
                        }
                    }
                }
                return;
            }
            // The fields are read before the checks. A spectator arriving through a migration
            // takes the welcoming candidate as its host.
            case Msg.SpectateWelcome: {
                int delay = r.Int32Checked(0, int.MaxValue);
                MatchSettings settings = MatchSettings.Read(r);
                if (!IsSpectator || Phase != RejoinPhase.None || State != SessionState.Connecting && State != SessionState.Migrating) {
                    return;
                }
                if (State == SessionState.Migrating) {
                    HostSeat = _candidates[_candidateIndex].Seat;
                    Migrations++;
                    _candidates = null;
                    _migrateAsRejoin = false;
                    _standingDown = false;
                }
                _spectatorDelay = delay;
                Settings = settings;
                Phase = RejoinPhase.ReceivingSnapshot;
                State = SessionState.WaitingForPlayers;
                _chunks = null;
                SnapshotChunksReceived = SnapshotChunksTotal = 0;
                Log("spectating, " + delay + " turns behind the match: waiting for the host's game");
                return;
            }
            // Ignored unless this is a rejoin session not yet downloading. When it arrives through
            // a migration, the session adopts the candidate as its host.
            case Msg.RejoinWelcome:
                if (_rejoinSeat < 0 || Phase != RejoinPhase.None) {
                    return;
                }
                if (State == SessionState.Migrating) {
                    HostSeat = _candidates[_candidateIndex].Seat;
                    Migrations++;
                    _candidates = null;
                    _migrateAsRejoin = false;
                    _standingDown = false;
                }
                LocalPlayer = (int)r.VarUInt();
                Settings = MatchSettings.Read(r);
                Phase = RejoinPhase.ReceivingSnapshot;
                State = SessionState.WaitingForPlayers;
                _chunks = null;
                SnapshotChunksReceived = SnapshotChunksTotal = 0;
                Log("rejoining as player " + (LocalPlayer + 1) + ": receiving the host's game");
                return;
            // The first chunk fixes the total, raw length, hash and turn; a chunk that disagrees
            // with them, or repeats an index, throws. The last chunk triggers RestoreRejoin.
            case Msg.RejoinChunk: {
                int turn = r.Int32Checked(0, int.MaxValue);
                int index = r.Int32Checked(0, SnapshotTransfer.MaxChunks - 1);
                int total = r.Int32Checked(1, SnapshotTransfer.MaxChunks);
                int rawLength = r.Int32Checked(0, SnapshotTransfer.MaxSnapshotBytes);
                ulong rawHash = r.UInt64();
                byte[] data = r.Bytes();
                if (Phase != RejoinPhase.ReceivingSnapshot) {
                    return;
                }
                if (_chunks == null) {
                    _chunks = new byte[total][];
                    SnapshotChunksReceived = 0;
                    SnapshotChunksTotal = total;
                    _rawLength = rawLength;
                    _rawHash = rawHash;
                    _rejoinSnapshotTurn = turn;
                }
                if (index >= total || total != _chunks.Length || turn != _rejoinSnapshotTurn || _chunks[index] != null) {
                    throw new FormatException("bad rejoin chunk " + index);
                }
                _chunks[index] = data;
                SnapshotChunksReceived++;
                if (SnapshotChunksReceived == SnapshotChunksTotal) {
                    RestoreRejoin();
                }
                return;
            }
            // Moves a catching-up rejoiner to live: input resumes at the hand-back turn, and
            // _flushedBefore is set so the next TryTakeTurn flushes. For example, with hand-back
            // at 203, the simulation at 199 and delay 3, the first flush targets max(203, 202) =
            // 203.
            case Msg.HandBack: {
                int from = r.Int32Checked(0, int.MaxValue);
                int delay = (int)Math.Min((ulong)MaxDelayTurns, r.VarUInt());
                if (Phase != RejoinPhase.CatchingUp) {
                    return;
                }
                HandBackTurn = from;
                InputDelay = Math.Max(1, delay);
                Phase = RejoinPhase.Live;
                _nextInputTurn = from;
                _flushedBefore = Simulation.Turn - 1;
                Log("the seat is ours again from turn " + from);
                RejoinCompleted?.Invoke(from);
                return;
            }
            case Msg.Pause: {
                IsPaused = r.Byte() != 0;
                int turn = r.Int32Checked(0, int.MaxValue);
                PausedAtTurn = IsPaused ? turn : -1;
                Log(IsPaused ? "paused by the host at turn " + turn : "resumed by the host");
                return;
            }
            // Spectators don't answer. Only the first copy of each ping is answered, reliably and
            // also unreliably when copies are wanted.
            case Msg.Ping: {
                long sent = r.VarInt();
                if (IsSpectator || sent <= _pingAnswered) {
                    return;
                }
                _pingAnswered = sent;
                ByteWriter w = new ByteWriter();
                w.Byte((byte)Msg.Pong);
                w.VarInt(sent);
                byte[] pong = w.ToArray();
                _transport.Send(0, pong);
                if (PingCopiesWanted) {
                    ((IUnreliableSend)_transport).SendUnreliable(0, pong);
                }
                return;
            }
            // While migrating, a migration-failed reason from a candidate that already accepted us
            // is final, a spectator ends, and anyone else tries the next candidate. Outside a
            // migration, a refusal ends the session.
            case Msg.Rejected: {
                string reason = r.String();
                if (State == SessionState.Migrating && _acked && reason.StartsWith(MigrationFailedPrefix, StringComparison.Ordinal)) {
                    Fail(reason);
                    return;
                }
                if (State == SessionState.Migrating && IsSpectator) {
                    State = SessionState.Ended;
                    EndReason = "rejected by the new host: " + reason;
                    return;
                }
                if (State == SessionState.Migrating) {
                    Log("player " + (_candidates[_candidateIndex].Seat + 1) + " refused: " + reason);
                    _candidateIndex++;
                    StartCandidate(nowMs);
                    return;
                }
                State = SessionState.Ended; _transport.Dispose(); // a refused copy hangs up: its connection would hold one of the host's slots
                EndReason = IsSpectator && reason.StartsWith(MigrationFailedPrefix, StringComparison.Ordinal) ? reason : "rejected by host: " + reason;
                return;
            }
            // HostSeat is the sender's seat, and an empty ticket or address means there is none.
            case Msg.Peers: {
                HostSeat = r.Int32Checked(0, 255);
                string ticket = r.String();
                _lobbyTicket = ticket.Length == 0 ? null : ticket;
                int count = r.Int32Checked(0, 255);
                List<PeerInfo> peers = new List<PeerInfo>(count);
                for (int i = 0; i < count; i++) {
                    PeerInfo p = new PeerInfo {Seat = r.Int32Checked(0, 255), JoinOrder = r.Int32Checked(0, int.MaxValue), Connected = r.Byte() != 0};
                    string address = r.String();
                    p.Address = address.Length == 0 ? null : address;
                    p.TokenHash = r.UInt64();
                    peers.Add(p);
                }
                _peers = peers;
                // Seats shown as disconnected count as dropped from the turn after the newest
                // confirmed one.
                foreach (PeerInfo p in peers) {
                    if (p.Connected) {
                        _droppedAt.Remove(p.Seat);
                    } else if (!_droppedAt.ContainsKey(p.Seat)) {
                        _droppedAt[p.Seat] = LatestConfirmedTurn + 1;
                    }
                }
                // Kept while the candidate has accepted us, in case that candidate goes on to
                // follow another host.
                if (State == SessionState.Migrating && _acked) {
                    _followPeers = peers;
                }
                return;
            }
            // Only sets a flag; it is acted on when the host actually disconnects.
            case Msg.HostLeaving:
                _hostLeaving = true;
                Log("the host is leaving");
                return;
            case Msg.MigrateWelcome:
                if (State == SessionState.Migrating) {
                    _acked = true;
                    Log("player " + (_candidates[_candidateIndex].Seat + 1) + " accepted us: waiting for the others");
                }
                return;
            // The missing turns were sent before this message, so only the session parameters
            // change here.
            case Msg.MigrateResume: {
                int after = r.Int32Checked(-1, int.MaxValue);
                int delay = (int)Math.Min((ulong)MaxDelayTurns, r.VarUInt());
                int speed = (int)Math.Min((ulong)MaxSpeedPercent, r.VarUInt());
                bool paused = r.Byte() != 0;
                int pausedAt = r.Int32Checked(-1, int.MaxValue);
                int hostSeat = r.Int32Checked(0, 255);
                if (State != SessionState.Migrating) {
                    return;
                }
                State = SessionState.Running;
                _holdUntil = 0;
                InputDelay = Math.Max(1, delay);
                SpeedPercent = ClampSpeed(speed);
                HostSeat = hostSeat;
                IsPaused = paused;
                PausedAtTurn = paused ? pausedAt : -1;
                Migrations++;
                _candidates = null;
                Log("player " + (hostSeat + 1) + " hosts now; the match goes on after turn " + after);
                HostMigrated?.Invoke(hostSeat, after);
                return;
            }
            // Only an accepted client follows the hold; its deadline is local time plus the
            // remaining milliseconds sent.
            case Msg.MigrateHolding: {
                int here = r.Int32Checked(0, 255);
                int needed = r.Int32Checked(0, 255);
                long holdMs = r.Int32Checked(0, int.MaxValue);
                if (State != SessionState.Migrating || !_acked) {
                    return;
                }
                MajorityHere = here;
                MajorityNeeded = needed;
                _holdUntil = nowMs + Math.Max(1L, holdMs);
                Log("the new host holds the match: " + here + " of " + needed + " needed players there");
                return;
            }
            // The new host already resumed without this copy, so the copy drops its game and asks
            // to rejoin its seat on the same link.
            case Msg.MigrateLate:
                if (State != SessionState.Migrating || _migrateAsRejoin) {
                    return;
                }
                Log("the new host already continued: rejoining with its snapshot");
                RestartAsRejoin();
                _candidateStart = nowMs;
                SendRejoinRequest();
                return;
            default:
                return;
            }
        }

        /// <summary>
        /// A zero token is replaced by 1, because rejoins and migrations refuse token 0.
        /// </summary>
        static ulong NewToken() {
            byte[] bytes = new byte[8];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) {
                rng.GetBytes(bytes);
            }
            ulong token = BitConverter.ToUInt64(bytes, 0);
            return token != 0 ? token : 1;
        }

        /// <summary>
        /// Input starts at turn InputDelay for everyone, and the turns before it confirm as empty
        /// at once through TryConfirm.
        /// </summary>
        void StartMatch() {
            State = SessionState.Running;
            _startDelay = InputDelay;
            _nextInputTurn = _startDelay;
            ByteWriter w = new ByteWriter();
            w.Byte((byte)Msg.Start);
            w.VarUInt((ulong)InputDelay);
            Broadcast(w.ToArray());
            BroadcastPeers();
            TryConfirm();
        }

        /// <summary>
        /// The host's state for each spectator: SnapshotTurn -1 means no snapshot has been taken
        /// yet, and Next -1 means the snapshot hasn't been fully sent.
        /// </summary>
        sealed class SpectatorPeer {
            public int Peer;
            public int Delay;
            public List<byte[]> Chunks;
            public int ChunksSent;
            public int SnapshotTurn = -1;
            public long SentAt = long.MinValue / 2;
            public long ReleasedAt = long.MinValue / 2;
            public long HashedAt = long.MinValue / 2;
            public int Next = -1;
            public int Hashed = -1;
        }

        /// <summary>
        /// A rejoiner between its accepted request and HandBack. SnapshotTurn -1 means its snapshot
        /// hasn't been taken yet, and Outbox holds its chunks and turns in send order.
        /// </summary>
        sealed class PendingRejoin {
            public int Peer;
            public int Seat;
            public bool CaughtUp;
            public long SentAt;
            public int SnapshotTurn = -1;
            public readonly Queue<byte[]> Outbox = new Queue<byte[]>();
        }

        /// <summary>
        /// A player that reached this copy as the new host: its newest confirmed turn, its
        /// live-from turn and its unconfirmed inputs, all applied when the migration resumes.
        /// </summary>
        sealed class Arrival {
            public int Peer;
            public int Seat;
            public int Latest;
            public int LiveFrom;
            public List<KeyValuePair<int, List<Command>>> Inputs;
        }

        /// <summary>
        /// A confirmed turn with the delay and speed it was confirmed with, as pooled for
        /// migration.
        /// </summary>
        struct KnownTurn {
            public TurnBundle Bundle;
            public int Delay;
            public int Speed;
        }

        /// <summary>
        /// The first byte of every message. These values are what peers exchange, so changing one
        /// breaks compatibility with peers of the same ProtocolVersion.
        /// </summary>
        enum Msg : byte {
            Hello = 1,
            Welcome = 2,
            Start = 3,
            Input = 4,
            Turn = 5,
            Hash = 6,
            Desync = 7,
            Ping = 8,
            Pong = 9,
            Rejected = 10,
            SnapshotChunk = 11,
            Restored = 12,
            Pause = 13,
            Recovered = 14,
            Rejoin = 15,
            RejoinWelcome = 16,
            RejoinChunk = 17,
            CaughtUp = 18,
            HandBack = 19,
            Peers = 20,
            HostLeaving = 21,
            MigrateHello = 22,
            MigrateWelcome = 23,
            MigrateResume = 24,
            MigrateLate = 25,
            InputCopies = 26,
            TurnCopies = 27,
            MigrateHolding = 28,
            Spectate = 29,
            SpectateWelcome = 30,
            SpectatorHashes = 31,
            SpectatorResync = 32,
        }

        /// <summary>
        /// A rejoiner moves through None, ReceivingSnapshot, CatchingUp and Live; a spectator
        /// returns to None after its snapshot loads.
        /// </summary>
        public enum RejoinPhase : byte {
            None = 0,
            ReceivingSnapshot = 1,
            CatchingUp = 2,
            Live = 3,
        }

        public enum SeatKind : byte {
            Unknown = 0,
            Human = 1,
            AI = 2,
            Dropped = 3,
        }

        /// <summary>
        /// Migrating is numbered last, but it sits between Running and either Running again or
        /// Ended.
        /// </summary>
        public enum SessionState {
            Connecting = 0,
            WaitingForPlayers = 1,
            Running = 2,
            Ended = 3,
            Migrating = 4,
        }

        /// <summary>
        /// TryTakeTurn's explanation when it returns false.
        /// </summary>
        public enum WaitReason : byte {
            None = 0,
            Players = 1,
            Paused = 2,
            Recovering = 3,
            Migrating = 4,
        }
    }
}
