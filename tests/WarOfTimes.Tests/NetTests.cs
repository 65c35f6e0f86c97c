using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Net;
using WarOfTimes.Net.Lobby;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Map;
using Xunit;
using Xunit.Abstractions;

namespace WarOfTimes.Tests
{
    /// <summary>
    /// Real lockstep sessions carrying real simulations, driven as MatchRunner drives them (Update, Attach,
    /// TryTakeTurn, RunTurn, ReportHash, Submit/SubmitFor), over the loopback hub, UDP and the lobby server on 127.0.0.1.
    /// </summary>
    public sealed class NetTests : IDisposable
    {
        static readonly ulong Hash = GameData.Default.Hash;
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        static long Now => Clock.ElapsedMilliseconds;
        readonly List<Node> _nodes = new List<Node>();
        readonly List<Process> _lobbies = new List<Process>();
        readonly ITestOutputHelper _out;

        public NetTests(ITestOutputHelper output) => _out = output;

        /// <summary>One game: its session and the simulation it runs once the match is on (MatchRunner.UpdateLive).</summary>
        sealed class Node
        {
            public LockstepSession S;
            public GameSimulation Sim;
            public Action Before;                        // a lobby client's own pump
            public bool Relayed;
            public int BreakAt = -1;                     // MatchRunner.BreakLocalState after this turn's hash
            public readonly Dictionary<int, ulong> Hashes = new Dictionary<int, ulong>();
            public readonly List<string> Log = new List<string>();

            public Node Use(LockstepSession s)
            {
                S = s;
                Sim = null;
                s.Logged += Log.Add;
                return this;
            }

            public void Step()
            {
                Before?.Invoke();
                if (S == null) return;
                S.Update(Now);
                if (S.State != LockstepSession.SessionState.Running) return;
                if (S.Simulation != null) Sim = S.Simulation;  // a rejoin's, a spectator's or a repair's game
                else if (!S.IsSpectator && S.Phase == LockstepSession.RejoinPhase.None) S.Attach(Sim = new GameSimulation(S.Settings));
                if (Sim == null) return;
                for (int i = 0; i < 40 && S.TryTakeTurn(Sim.Turn, out TurnBundle bundle); i++)
                {
                    Sim.RunTurn(bundle);
                    ulong hash = Sim.ComputeHash();
                    Hashes[Sim.Turn] = hash;
                    S.ReportHash(Sim.Turn - 1, hash);
                    if (Sim.Turn == BreakAt) Sim.Units.Position[0] += FixVec2.FromInts(1, 0);
                    if (Sim.Turn != 3 || S.IsSpectator) continue;
                    for (int p = 0; p < Sim.Players; p++)   // a worker for each seat: the player's own, and the host's for AI seats
                    {
                        var train = Command.Train(0, Sim.CapitalOf(p).Id, Sim.Data.UnitKind("worker"));
                        if (p == S.LocalPlayer) S.Submit(train);
                        else if (S.IsHost) S.SubmitFor(p, train);
                    }
                }
            }

            public override string ToString() => $"{S?.State} turn {Sim?.Turn}: {Log.LastOrDefault()}";
        }

        Node N(LockstepSession s = null, Action before = null)
        {
            var n = new Node { Before = before };
            if (s != null) n.Use(s);
            _nodes.Add(n);
            return n;
        }

        static void Pump(Func<bool> done, params Node[] nodes)
        {
            long end = Now + 20_000;
            while (!done())
            {
                Assert.True(Now < end, "timed out: " + string.Join(" | ", nodes.Select(n => n.ToString())));
                foreach (var n in nodes) n.Step();
                Thread.Sleep(1);
            }
        }

        static MatchSettings Settings(int players) => new MatchSettings { Map = new MapSettings(7, MapSize.Small, players) };

        static int Workers(GameSimulation sim, int player)
        {
            int n = 0;
            for (int u = 0; u < sim.Units.Count; u++)
                if (sim.Units.Owner[u] == player && sim.Units.IsActive(u) && sim.Units.Kind[u] == sim.Data.UnitKind("worker")) n++;
            return n;
        }

        static void SameState(int turn, params Node[] nodes)
        {
            foreach (var n in nodes) Assert.Equal(nodes[0].Hashes[turn], n.Hashes[turn]);
        }

        /// <summary>Starts the project's lobby server program on a free 127.0.0.1 port (as LobbyTests does).</summary>
        int StartLobby(string options = "")
        {
            int port;
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            string dll = Path.Combine(AppContext.BaseDirectory, "WarOfTimes.LobbyServer.dll");
            var server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port {port} {options}") { RedirectStandardOutput = true });
            _lobbies.Add(server);
            Assert.Contains("lobby listening", server.StandardOutput.ReadLine());
            return port;
        }

        public void Dispose()
        {
            foreach (var n in _nodes) _out.WriteLine(string.Join("\n  ", n.Log.Prepend($"{(n.S?.IsHost == true ? "host" : "peer")} P{n.S?.LocalPlayer + 1} turn {n.Sim?.Turn}:")));
            foreach (var n in _nodes) n.S?.Leave("test over");
            foreach (var p in _lobbies) p.Kill();
        }

        [Fact]
        public void SinglePlayerAndTwoPlayersOnTheLoopbackHub()
        {
            var single = N(LockstepSession.Host(new LoopbackHub().Create(), Settings(2), 1, Hash));
            single.S.SetSpeed(LockstepSession.MaxSpeedPercent);
            Pump(() => single.Sim?.Turn >= 60, single);
            Assert.Equal(new[] { 5, 5 }, new[] { Workers(single.Sim, 0), Workers(single.Sim, 1) });   // the start's 4 and the one ordered

            var hub = new LoopbackHub();
            var a = N(LockstepSession.Host(hub.Create(), Settings(2), 2, Hash));
            var b = N(LockstepSession.Join(hub.Create(), Hash));
            Pump(() => a.Sim?.Turn >= 60 && b.Sim?.Turn >= 60, a, b);
            SameState(60, a, b, single);
            Assert.Equal(0, a.S.Desyncs);
            Assert.True(a.S.HashesCompared > 40);
        }

        [Fact]
        public void TwoPlayersOverUdp()
        {
            var host = LiteNetLibTransport.Host(0);
            var a = N(LockstepSession.Host(host, Settings(2), 2, Hash));
            var b = N(LockstepSession.Join(LiteNetLibTransport.Join("127.0.0.1", host.Port), Hash));
            Pump(() => a.Sim?.Turn >= 60 && b.Sim?.Turn >= 60, a, b);
            SameState(60, a, b);
            Assert.Equal(0, a.S.Desyncs);
            Assert.True(a.S.RoundTripMs > 0);
        }

        [Fact]
        public void DesyncIsDetectedRepairedFromTheHostAndDumped()
        {
            string dumps = Path.Combine(Path.GetTempPath(), "wot-desync-" + Guid.NewGuid().ToString("N"));
            var hub = new LoopbackHub();
            var a = N(LockstepSession.Host(hub.Create(), Settings(2), 2, Hash));
            var b = N(LockstepSession.Join(hub.Create(), Hash));
            b.BreakAt = 20;
            a.S.DumpDirectory = b.S.DumpDirectory = dumps;
            Pump(() => a.S.Desyncs == 1 && b.S.Recoveries == 1 && a.Sim.Turn >= 60 && b.Sim?.Turn >= 60, a, b);
            SameState(60, a, b);
            Assert.Contains("units", b.S.DesyncSections);
            string local = Directory.GetFiles(dumps, "*-p2.wotsnap").Single(), hostCopy = local.Replace(".wotsnap", "-host.wotsnap");
            Assert.Contains("snapshot-diff " + Path.GetFileName(local) + " " + Path.GetFileName(hostCopy), File.ReadAllText(Path.ChangeExtension(local, ".txt")));
            Assert.False(SnapshotDiff.Compare(File.ReadAllBytes(local), File.ReadAllBytes(hostCopy), GameData.Default).Identical);
            Directory.Delete(dumps, true);
        }

        [Fact]
        public void PeersOfOtherDataOrVersionsAreRefusedWithTheirReason()
        {
            var hub = new LoopbackHub();
            var a = N(LockstepSession.Host(hub.Create(), Settings(2), 2, Hash));
            var otherData = N(LockstepSession.Join(hub.Create(), Hash + 1));
            Pump(() => otherData.S.State == LockstepSession.SessionState.Ended, a, otherData);
            Assert.Contains("different game data", otherData.S.EndReason);

            var host = LiteNetLibTransport.Host(0);
            var h = N(LockstepSession.Host(host, Settings(2), 2, Hash));
            var older = N(LockstepSession.Join(LiteNetLibTransport.Join("127.0.0.1", host.Port, 0, LockstepSession.ProtocolVersion - 1), Hash));
            Pump(() => older.S.State == LockstepSession.SessionState.Ended, h, older);
            Assert.Contains("game protocol 23", older.S.EndReason);

            int port = StartLobby("--protocol 4 --gameversion 2.0.0");
            using var lobby = new LobbyClient("127.0.0.1", port);
            Pump(() => lobby.VersionMismatch != null, N(null, () => lobby.Update(Now)));
            Assert.Contains("lobby protocol 4", lobby.VersionMismatch);
        }

        /// <summary>MatchRunner.StartHostOnline: host on UDP, list the match in the lobby, keep its ticket for migration.</summary>
        (Node, LobbyClient) HostOnline(int port, int humans)
        {
            var lobby = new LobbyClient("127.0.0.1", port);
            var listing = new LobbyListing { Name = "net", Size = MapSize.Small, Players = humans, HumansWanted = humans, DataHash = Hash };
            var host = N(LockstepSession.Host(lobby.HostMatch(listing, LiteNetLibTransport.Host(0)), Settings(humans), humans, Hash), () => lobby.Update(Now));
            host.S.MigrationNetwork = new LobbyMigrationNetwork("127.0.0.1", port);
            lobby.Registered += _ => host.S.LobbyTicket = lobby.HostTicket;
            Pump(() => lobby.Code != null, host);
            return (host, lobby);
        }

        /// <summary>MatchRunner.StartJoinCode: the session starts on the transport the lobby hands over.</summary>
        Node JoinCode(int port, string code, bool relay)
        {
            var lobby = new LobbyClient("127.0.0.1", port) { ForceRelay = relay };
            var n = N(null, () => lobby.Update(Now));
            lobby.JoinReady += (t, relayed) =>
            {
                n.Use(LockstepSession.Join(t, Hash)).Relayed = relayed;
                n.S.MigrationNetwork = new LobbyMigrationNetwork("127.0.0.1", port);
            };
            lobby.JoinByCode(code, LockstepSession.ProtocolVersion, Hash);
            return n;
        }

        [Fact]
        public void LobbyHostsOnlineAndJoinsByCodeThroughTheRelayAndDirectly()
        {
            int port = StartLobby();
            var (a, lobby) = HostOnline(port, 3);
            var b = JoinCode(port, lobby.Code, relay: true);
            var c = JoinCode(port, lobby.Code, relay: false);
            Pump(() => new[] { a, b, c }.All(n => n.Sim?.Turn >= 60), a, b, c);
            SameState(60, a, b, c);
            Assert.Equal((true, false), (b.Relayed, c.Relayed));
            Assert.Equal(0, a.S.Desyncs);
        }

        [Fact]
        public void DroppedPlayerRejoinsFromASnapshotAndASpectatorWatches()
        {
            var host = LiteNetLibTransport.Host(0);
            var a = N(LockstepSession.Host(host, Settings(2), 2, Hash));
            a.S.SpectatorDelayMs = 600;
            var b = N(LockstepSession.Join(LiteNetLibTransport.Join("127.0.0.1", host.Port), Hash));
            Pump(() => a.Sim?.Turn >= 30 && b.Sim?.Turn >= 30, a, b);
            int seat = b.S.LocalPlayer;
            ulong token = b.S.RejoinToken;
            b.S.Leave("dropped");
            Pump(() => a.S.SeatStatus(seat) == LockstepSession.SeatKind.Dropped && a.Sim.Turn >= 60, a);

            var back = N(LockstepSession.Rejoin(LiteNetLibTransport.Join("127.0.0.1", host.Port), seat, token, Hash));
            var watcher = N(LockstepSession.Spectate(LiteNetLibTransport.Join("127.0.0.1", host.Port), Hash));
            Pump(() => back.S.Phase == LockstepSession.RejoinPhase.Live && a.S.SeatStatus(seat) == LockstepSession.SeatKind.Human
                       && back.Sim.Turn >= a.Sim.Turn - 2 && watcher.Sim?.Turn >= 90, a, back, watcher);
            int turn = back.Sim.Turn;
            Pump(() => a.Sim.Turn > turn && watcher.Sim.Turn > turn, a, back, watcher);
            SameState(turn, a, back, watcher);
            Assert.Equal((1, 1), (a.S.Rejoins, a.S.Spectators));
        }

        [Fact]
        public void HostMigratesDirectlyAndThroughTheLobby()
        {
            var host = LiteNetLibTransport.Host(0);
            var a = N(LockstepSession.Host(host, Settings(3), 3, Hash));
            var b = N(LockstepSession.Join(LiteNetLibTransport.Join("127.0.0.1", host.Port), Hash));
            var c = N(LockstepSession.Join(LiteNetLibTransport.Join("127.0.0.1", host.Port), Hash));
            foreach (var n in new[] { a, b, c }) n.S.MigrationNetwork = new DirectMigrationNetwork();
            Crash(a, host, b, c);

            int port = StartLobby();
            var (la, lobby) = HostOnline(port, 3);
            var lb = JoinCode(port, lobby.Code, relay: true);
            var lc = JoinCode(port, lobby.Code, relay: false);
            var migrated = (LobbyMigrationNetwork)Crash(la, lobby, lb, lc).S.MigrationNetwork;
            Assert.Equal((HostClaim.Won, lobby.Code), (migrated.Claim, migrated.HostLobby.Code));   // the listing adopted
            _nodes.ForEach(n => n.S?.Leave());
            Assert.Equal(LobbyClient.Status.Disconnected, migrated.HostLobby.State);             // Leave closes what migration opened
        }

        /// <summary>The host stops dead after turn 30; one player takes over hosting, the other follows.</summary>
        static Node Crash(Node host, object crash, params Node[] rest)
        {
            Pump(() => host.Sim?.Turn >= 30 && rest.All(n => n.Sim?.Turn >= 30), rest.Prepend(host).ToArray());
            foreach (var n in rest) n.S.HostSilenceMs = 1000;
            ((dynamic)crash).Abandon();
            Pump(() => rest.All(n => n.S.Migrations == 1 && n.Sim.Turn >= host.Sim.Turn + 30), rest);
            SameState(host.Sim.Turn + 30, rest);
            return Assert.Single(rest, n => n.S.IsHost);
        }
    }
}
