/*
 * Runs lockstep sessions end to end inside the test process. Each Node pairs a LockstepSession
 * with the GameSimulation it drives, and Pump steps every node in a round until a condition holds
 * or twenty seconds pass. A node gets its simulation once its session is running, feeds it each
 * bundle the session releases and records a hash per turn. After turn 3 it submits worker training
 * orders for its own seat and, on the host, for the other seats. Tests compare these per-turn
 * hashes across nodes over the loopback hub, UDP and lobby server processes; Dispose leaves every
 * session and kills every lobby.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using WarOfTimes.Data;
using WarOfTimes.Net;
using WarOfTimes.Net.Lobby;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Map;
using Xunit;
using static WarOfTimes.Net.LockstepSession;

namespace WarOfTimes.Tests
{
    /// <summary>Real lockstep sessions carrying real simulations as MatchRunner drives them, on the hub, UDP and the lobby on 127.0.0.1.</summary>
    public sealed class NetTests : IDisposable
    {
        /// <summary>
        /// Most tests have both sides present this data hash; one test offers Hash + 1 so that it
        /// gets refused.
        /// </summary>
        static readonly ulong Hash = GameData.Default.Hash;
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// One clock, started when the class loads, gives the millisecond time passed to every
        /// Update call.
        /// </summary>
        static long Now => Clock.ElapsedMilliseconds;
        const string Lo = "127.0.0.1";
        static LiteNetLibTransport Dial(int port) => LiteNetLibTransport.Join(Lo, port);
        /// <summary>
        /// Every node made through N and every lobby started through StartLobby is kept so that
        /// Dispose can close them.
        /// </summary>
        readonly List<Node> _nodes = new();
        readonly List<Process> _lobbies = new();

        /// <summary>One game: its session and the simulation it runs once the match is on (MatchRunner.UpdateLive).</summary>
        sealed class Node
        {
            public LockstepSession S;
            public GameSimulation Sim;
            public Action Before;                        // a lobby client's own pump
            /// <summary>
            /// The hash after each turn, keyed by the simulation's turn number after RunTurn.
            /// </summary>
            public readonly Dictionary<int, ulong> Hashes = new();
            public readonly List<string> Log = new();

            /// <summary>
            /// Returns the node so calls can be chained, and keeps each line the session logs for
            /// the timeout message.
            /// </summary>
            public Node Use(LockstepSession s) { S = s; s.Logged += Log.Add; return this; }

            public void Step()
            {
                Before?.Invoke();
                // A node made for a lobby client has no session until JoinReady hands one over.
                if (S == null) return;
                S.Update(Now);
                if (S.State != SessionState.Running) return;
                if (S.Simulation != null) Sim = S.Simulation;  // a rejoin's, a spectator's or a repair's game
                else if (!S.IsSpectator && S.Phase == RejoinPhase.None) S.Attach(Sim = new GameSimulation(S.Settings));
                if (Sim == null) return;
                // At most 40 turns are taken per step, so a single node cannot hold Pump's round
                // for long; each request is for the simulation's current turn.
                for (int i = 0; i < 40 && S.TryTakeTurn(Sim.Turn, out TurnBundle bundle); i++)
                {
                    Sim.RunTurn(bundle);
                    ulong hash = Sim.ComputeHash();
                    Hashes[Sim.Turn] = hash;
                    // RunTurn has already advanced Sim.Turn, so the hash is reported for the turn
                    // just played (Turn − 1), while Hashes keys it by the new turn number.
                    S.ReportHash(Sim.Turn - 1, hash);
                    for (int p = 0; Sim.Turn == 3 && p < Sim.Players; p++)   // a worker for each seat: its player's, or the host's for AI seats
                    {
                        var train = Command.Train(0, Sim.CapitalOf(p).Id, Sim.Data.UnitKind("worker"));
                        // The local seat submits its own order; the host also submits through
                        // SubmitFor for every other seat.
                        if (p == S.LocalPlayer) S.Submit(train);
                        else if (S.IsHost) S.SubmitFor(p, train);
                    }
                }
            }

            /// <summary>
            /// Printed in timeout messages: session state, turn, end reason and last log line, with
            /// null parts printing empty.
            /// </summary>
            public override string ToString() => $"{S?.State} turn {Sim?.Turn} {S?.EndReason} {Log.LastOrDefault()}";
        }

        Node N(LockstepSession s = null, Action before = null)
        {
            _nodes.Add(new Node { Before = before });
            // Without a session the node is returned bare, and a session can be attached to it
            // later through Use.
            return s == null ? _nodes[^1] : _nodes[^1].Use(s);
        }

        static void Pump(Func<bool> done, params Node[] nodes)
        {
            // Each Pump call gets a 20-second budget, and the failure message shows every node's
            // state when the budget runs out.
            long end = Now + 20_000;
            while (!done())
            {
                Assert.True(Now < end, "timed out: " + string.Join<Node>(" | ", nodes));
                foreach (var n in nodes) n.Step();
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Every match uses the same map arguments apart from the seat count, so separately created
        /// matches with equal counts can reach equal hashes.
        /// </summary>
        static MatchSettings Settings(int players) => new MatchSettings { Map = new MapSettings(7, MapSize.Small, players) };

        /// <summary>
        /// Each node's hash at the given turn is compared with the first node's; a node that never
        /// reached that turn makes the dictionary lookup throw KeyNotFoundException.
        /// </summary>
        static void SameState(int turn, params Node[] nodes) => Assert.All(nodes, n => Assert.Equal(nodes[0].Hashes[turn], n.Hashes[turn]));

        /// <summary>
        /// Sim?.Turn &gt;= turn is false while Sim is null, so a node without a game keeps the pump
        /// running.
        /// </summary>
        static void RunTo(int turn, params Node[] nodes) => Pump(() => nodes.All(n => n.Sim?.Turn >= turn), nodes);

        /// <summary>MatchRunner.StartHost with a human seat for each joiner, and StartJoin on each joiner's transport.</summary>
        Node[] Match(ITransport host, params ITransport[] joiners)
        {
            // The seat count is the number of joiners plus one for the host, and the host comes
            // first in the returned array.
            var first = N(Host(host, Settings(joiners.Length + 1), joiners.Length + 1, Hash));
            return joiners.Select(t => N(Join(t, Hash))).Prepend(first).ToArray();
        }

        /// <summary>Starts the project's lobby server program (as LobbyTests does) on a free port; its first line names it.</summary>
        int StartLobby(string options = "")
        {
            string dll = Path.Combine(AppContext.BaseDirectory, "WarOfTimes.LobbyServer.dll");
            // Port 0 leaves the choice of port to the server, and any extra options are appended
            // as given.
            var server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port 0 --punch false {options}") { RedirectStandardOutput = true });
            _lobbies.Add(server);
            // Reads the port from a first line such as "lobby listening on UDP 50123 ...", taking
            // the text after that phrase up to the next space.
            return int.Parse(server.StandardOutput.ReadLine().Split("lobby listening on UDP ")[1].Split(' ')[0]);
        }

        public void Dispose()
        {
            // Sessions leave before the lobby processes are killed.
            foreach (var n in _nodes) n.S?.Leave("test over");
            foreach (var p in _lobbies) p.Kill();
        }

        [Fact]
        public void SinglePlayerAndTwoPlayersOnTheLoopbackHub()
        {
            var single = N(Host(new LoopbackHub().Create(), Settings(2), 1, Hash));   // MatchRunner.StartSinglePlayer
            // Max speed lets 60 turns pass well within the pump's budget.
            single.S.SetSpeed(MaxSpeedPercent);
            RunTo(60, single);
            Assert.Equal((7, 7), (single.Sim.Player(0).PopUsed, single.Sim.Player(1).PopUsed));   // the start's 6 and the worker ordered

            var hub = new LoopbackHub();
            var two = Match(hub.Create(), hub.Create());
            RunTo(60, two);
            // The single-player game is part of the comparison: with the same settings it must
            // hash the same at turn 60 as both networked peers.
            SameState(60, two.Append(single).ToArray());
            // More than 40 hashes compared by turn 60 shows that the check really ran, not just
            // that zero desyncs came from no checks.
            Assert.Equal((0, true), (two[0].S.Desyncs, two[0].S.HashesCompared > 40));
        }

        [Fact]
        public void TwoPlayersOverUdp()
        {
            var host = LiteNetLibTransport.Host(0);
            var two = Match(host, Dial(host.Port));
            RunTo(60, two);
            SameState(60, two);
            // A positive round-trip time shows that packets really crossed the socket.
            Assert.Equal((0, true), (two[0].S.Desyncs, two[0].S.RoundTripMs > 0));
        }

        [Fact]
        public void PeersOfOtherDataOrVersionsAreRefusedWithTheirReason()
        {
            var hub = new LoopbackHub();
            // The joiner offers Hash + 1, and its session must end with a reason that names the
            // data mismatch.
            var otherData = new[] { N(Host(hub.Create(), Settings(2), 2, Hash)), N(Join(hub.Create(), Hash + 1)) };
            Pump(() => otherData[1].S.State == SessionState.Ended, otherData);
            Assert.Contains("different game data", otherData[1].S.EndReason);

            var host = LiteNetLibTransport.Host(0);
            // This Join overload takes the protocol version to present; ProtocolVersion − 1 must
            // be refused, and the reason must name that number.
            var older = Match(host, LiteNetLibTransport.Join(Lo, host.Port, 0, ProtocolVersion - 1));
            Pump(() => older[1].S.State == SessionState.Ended, older);
            Assert.Contains($"game protocol {ProtocolVersion - 1}", older[1].S.EndReason);

            // The lobby is started with --protocol 4, and VersionMismatch is filled in while a
            // node with no session pumps the client's Update.
            using var lobby = new LobbyClient(Lo, StartLobby("--protocol 4 --gameversion 2.0.0"));
            Pump(() => lobby.VersionMismatch != null, N(null, () => lobby.Update(Now)));
            Assert.Contains("lobby protocol 4", lobby.VersionMismatch);
        }

        /// <summary>MatchRunner.StartHostOnline: host on UDP, list the match in the lobby, keep its ticket for migration.</summary>
        (Node, LobbyClient, LiteNetLibTransport) HostOnline(int port)
        {
            // HostMatch builds the session's transport on the direct UDP host, and direct is
            // returned so a test can abandon it to stop the host.
            var (lobby, direct) = (new LobbyClient(Lo, port), LiteNetLibTransport.Host(0));
            var listing = new LobbyListing { Name = "net", Size = MapSize.Small, Players = 3, HumansWanted = 3, DataHash = Hash };
            var host = N(Host(lobby.HostMatch(listing, direct), Settings(3), 3, Hash), () => lobby.Update(Now));
            host.S.MigrationNetwork = new LobbyMigrationNetwork(Lo, port);
            // The ticket is known only after registration, so the Registered event copies it onto
            // the session.
            lobby.Registered += _ => host.S.LobbyTicket = lobby.HostTicket;
            // Returns only after the lobby has issued a join code.
            Pump(() => lobby.Code != null, host);
            return (host, lobby, direct);
        }

        /// <summary>MatchRunner.StartJoinCode: the session starts on the transport the lobby hands over.</summary>
        Node JoinCode(int port, string code, bool relay)
        {
            var lobby = new LobbyClient(Lo, port) { ForceRelay = relay };
            var n = N(null, () => lobby.Update(Now));
            // JoinReady's handlers run in the order they were added: this one creates the session
            // on the handed-over transport, so the next one finds n.S already set.
            lobby.JoinReady += (t, _) => n.Use(Join(t, Hash));
            lobby.JoinReady += (t, _) => n.S.MigrationNetwork = new LobbyMigrationNetwork(Lo, port);
            lobby.JoinByCode(code, ProtocolVersion, Hash);
            return n;
        }

        [Fact]
        public void HostMigratesThroughTheLobby()
        {
            int port = StartLobby();
            var (a, lobby, direct) = HostOnline(port);
            // One joiner goes through the lobby relay and the other does not.
            Node b = JoinCode(port, lobby.Code, relay: true), c = JoinCode(port, lobby.Code, relay: false);
            // Crash returns the node that became host, and its migration network must be the lobby
            // kind that JoinCode set.
            var migrated = (LobbyMigrationNetwork)Crash(a, () => { lobby.Abandon(); direct.Abandon(); }, b, c).S.MigrationNetwork;
            Assert.Equal((HostClaim.Won, lobby.Code), (migrated.Claim, migrated.HostLobby.Code));   // the listing adopted
            _nodes.ForEach(n => n.S?.Leave());
            Assert.Equal(LobbyClient.Status.Disconnected, migrated.HostLobby.State);             // Leave closes what migration opened
        }

        /// <summary>The host stops dead after turn 30; one player takes over hosting, the other follows.</summary>
        static Node Crash(Node host, Action crash, params Node[] rest)
        {
            // All nodes first run to turn 30, so the match is under way before the host stops.
            RunTo(30, rest.Prepend(host).ToArray());
            // The survivors wait only 1000 ms of host silence before acting on it.
            foreach (var n in rest) n.S.HostSilenceMs = 1000;
            crash();
            // host.Sim.Turn is frozen at the crash, so this waits for exactly one migration and 30
            // turns beyond the host's last; a host stopped at turn 34 means the survivors must
            // reach 64.
            Pump(() => rest.All(n => n.S.Migrations == 1 && n.Sim.Turn >= host.Sim.Turn + 30), rest);
            SameState(host.Sim.Turn + 30, rest);
            // Exactly one survivor must now be the host, and Assert.Single returns it.
            return Assert.Single(rest, n => n.S.IsHost);
        }
    }
}
