/*
 * Starts the lobby server as its own dotnet process on a free port and drives real lobby clients
 * against it over loopback. A host client registers a match and waits for the server to hand it a
 * code. A second client then finds that match in the list and joins it by the code written in
 * lower case. A third client asks for the same code with a different data hash and must end in the
 * Failed phase. Every wait goes through Pump on one shared clock, and the server process is killed
 * whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using WarOfTimes.Net;
using WarOfTimes.Net.Lobby;
using WarOfTimes.Sim.Map;
using Xunit;

namespace WarOfTimes.Tests
{
    /// <summary>The lobby server program, started as README starts it, serving the game's own lobby clients on 127.0.0.1.</summary>
    public class LobbyTests
    {
        /// <summary>
        /// Runs every step in order and then sleeps 5 ms, until done returns true. Done is checked
        /// before the first round, so nothing runs if it already holds. The test fails once 30
        /// seconds have passed, so a stalled exchange ends in an assertion instead of a hang.
        /// </summary>
        static void Pump(Func<bool> done, params Action[] steps)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.ElapsedMilliseconds < 30_000, "timed out");
                foreach (var step in steps) step();
                System.Threading.Thread.Sleep(5);
            }
        }

        [Fact]
        public void HostIsListedAndJoinedByCode()
        {
            int port = OnlineTests.FreeUdpPort();
            string dll = Path.Combine(AppContext.BaseDirectory, "WarOfTimes.LobbyServer.dll");
            // Standard output is redirected so that the server's first line can be read before any
            // client connects.
            using var server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port {port} --punch false") { RedirectStandardOutput = true });
            // ReadLine blocks until the server prints its first line, and the first nine
            // characters are dropped before the prefix is checked.
            Assert.StartsWith("lobby listening", server.StandardOutput.ReadLine().Substring(9));
            try
            {
                // One stopwatch feeds every Update call, so the host and each joiner see the same
                // millisecond timeline.
                var clock = Stopwatch.StartNew();
                using var host = new LobbyClient("127.0.0.1", port);
                using var direct = LiteNetLibTransport.Host(0);
                var listing = new LobbyListing { Name = "test", Size = MapSize.Small, Players = 2, HumansWanted = 2, DataHash = 7 };
                // The direct transport is bound to port 0, so the operating system picks its port.
                // hostSide.Poll is passed to each pump that serves the host, so its side keeps
                // being serviced during the lobby exchange.
                using var hostSide = host.HostMatch(listing, direct);
                // Code stays null until the server has answered the host's registration.
                Pump(() => host.Code != null, () => host.Update(clock.ElapsedMilliseconds), hostSide.Poll);

                using var joiner = new LobbyClient("127.0.0.1", port);
                IReadOnlyList<LobbyMatch> seen = null;
                joiner.ListReceived += list => seen = list;
                // Data hash 7 matches the listing's DataHash, so the host's match is expected in
                // the list with Open set.
                joiner.RequestList(listing.GameProtocol, 7);
                Pump(() => seen != null, () => host.Update(clock.ElapsedMilliseconds), () => joiner.Update(clock.ElapsedMilliseconds), hostSide.Poll);
                Assert.Contains(seen, m => m.Code == host.Code && m.Listing.Name == "test" && m.Open);

                ITransport joined = null;
                joiner.JoinReady += (transport, _) => joined = transport;
                // The code is lowered here, so this join only passes if codes match regardless of
                // case.
                joiner.JoinByCode(host.Code.ToLowerInvariant(), listing.GameProtocol, 7);
                Pump(() => joined != null, () => host.Update(clock.ElapsedMilliseconds), () => joiner.Update(clock.ElapsedMilliseconds), hostSide.Poll);
                // The JoinReady event firing is not enough on its own; the phase must also read
                // Connected.
                Assert.Equal(LobbyClient.JoinPhase.Connected, joiner.Phase);

                // This client is not in a using statement; it is disposed by hand once it reaches
                // Failed.
                var refused = new LobbyClient("127.0.0.1", port);
                refused.JoinByCode(host.Code, listing.GameProtocol, 8);          // other game data
                Pump(() => refused.Phase == LobbyClient.JoinPhase.Failed, () => host.Update(clock.ElapsedMilliseconds), () => refused.Update(clock.ElapsedMilliseconds));
                refused.Dispose();
            }
            finally
            {
                // Kill runs even when an assertion throws, so no lobby process outlives the test.
                server.Kill();
            }
        }
    }
}
