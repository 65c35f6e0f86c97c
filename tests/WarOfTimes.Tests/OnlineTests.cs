/*
 * Starts the real game and lobby programs as separate dotnet processes and judges them by their
 * printed lines, their result JSON and the files left in their home folders. Proc starts one
 * program with HOME set to its own temporary folder, gathers stdout and stderr into one list, and
 * offers waits, exit checks, kills and readers for the result and the saved files. DirectMatch
 * plays one short direct bot match for the whole test class, which the direct-mode and replay
 * tests share. The other tests start their own hosts, joiners, watchers or lobby and compare turn
 * counts, desync counts and final hashes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace WarOfTimes.Tests
{
    /// <summary>
    /// The game's network modes as players run them: game host processes on 127.0.0.1, each with a home folder of
    /// its own (Documents/War of Times holds its rejoin file, replays and desync dumps), and the lobby program for
    /// the online modes. Each game quits after -wotMinutes of match time and writes its -wotOut result.
    /// </summary>
    public class OnlineTests : IClassFixture<OnlineTests.DirectMatch>
    {
        static readonly string Bin = AppContext.BaseDirectory;

        internal static int FreeUdpPort()
        {
            // Binding to port 0 makes the system pick a free loopback port, which is read back and
            // released when the probe is disposed, ready for a child process to use.
            using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }

        /// <summary>One program (a game host or the lobby), its printed lines kept; killed on Dispose if still running.</summary>
        public sealed class Proc : IDisposable
        {
            /// <summary>
            /// Each Proc gets a new temporary folder unless the constructor is given one.
            /// </summary>
            public readonly string Home = Directory.CreateTempSubdirectory("wot-online").FullName;
            readonly Process _p;
            readonly List<string> _lines = new List<string>();

            public Proc(string dll, string home, params string[] args)
            {
                // A given home replaces the default, so a rejoin can reuse the killed joiner's
                // folder and its rejoin file.
                if (home != null) Home = home;
                Directory.CreateDirectory(Path.Combine(Home, "Documents"));
                var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Home };
                psi.ArgumentList.Add(Path.Combine(Bin, dll));
                foreach (string a in args) psi.ArgumentList.Add(a);
                // HOME is set to the folder so that each program keeps its files apart from the
                // others.
                psi.Environment["HOME"] = Home;
                _p = new Process { StartInfo = psi };
                // Both output streams feed one list under its lock, because these handlers run on
                // other threads while Out reads the list.
                _p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
                _p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
                _p.Start();
                // Asynchronous reads keep both pipes drained, so the child never blocks on a full
                // output buffer.
                _p.BeginOutputReadLine();
                _p.BeginErrorReadLine();
            }

            /// <summary>A game: fast frames, the lobby at 127.0.0.1 (port 9, nothing, for the direct modes), its result file.</summary>
            public static Proc Game(int lobby, string home, params string[] args) => new Proc("GameHost.dll", home,
                new[] { "--fast", "-wotLobby", "127.0.0.1:" + lobby, "-wotSize", "Small", "-wotPlayers", "2" }.Concat(args)
                    .Concat(new[] { "-wotOut", Path.Combine(home, "result.json") }).ToArray());

            /// <summary>
            /// A snapshot of every line so far, joined by newlines and taken under the lock.
            /// </summary>
            public string Out { get { lock (_lines) return string.Join("\n", _lines); } }

            /// <summary>Waits for a printed line matching pattern; its first group, or the whole match.</summary>
            public string WaitFor(string pattern, int seconds = 60)
            {
                var clock = Stopwatch.StartNew();
                // Polls every 50 ms and matches the pattern against the whole output each time, so
                // a line printed earlier counts at once.
                for (Match m; ; Thread.Sleep(50))
                {
                    bool exited = _p.HasExited;
                    // After exit, WaitForExit() with no timeout waits for the asynchronous readers
                    // to finish, so the final lines are in Out before the last match attempt.
                    if (exited) _p.WaitForExit(); // its last lines read
                    // With a capture group the group's text comes back, such as the code from
                    // "join code (\w+)"; without one, the whole match does.
                    if ((m = Regex.Match(Out, pattern)).Success) return m.Groups.Count > 1 ? m.Groups[1].Value : m.Value;
                    // Fails once the time limit passes, or as soon as the program has exited
                    // without printing the line, and shows all of its output.
                    Assert.True(clock.Elapsed.TotalSeconds < seconds && !exited, $"no \"{pattern}\" in:\n{Out}");
                }
            }

            /// <summary>
            /// Passes only if the program ends within the limit with exit code 0; the message shows
            /// -1 while the program is still running.
            /// </summary>
            public void Exit(int seconds = 60) => Assert.True(_p.WaitForExit(seconds * 1000) && _p.ExitCode == 0, $"exit {(_p.HasExited ? _p.ExitCode : -1)}:\n{Out}");
            /// <summary>
            /// Kill(true) ends the whole process tree, and the wait makes sure it has gone.
            /// </summary>
            public void Kill() { _p.Kill(true); _p.WaitForExit(); }
            /// <summary>
            /// Parsed from result.json in the home folder each time it is read; Game points -wotOut
            /// at that file.
            /// </summary>
            public JsonElement Result => JsonDocument.Parse(File.ReadAllText(Path.Combine(Home, "result.json"))).RootElement;
            public int R(string field) => Result.GetProperty(field).GetInt32();
            public string[] Saved(string folder, string pattern) => Directory.GetFiles(Path.Combine(Home, "Documents", "War of Times", folder), pattern);
            public void Dispose() { if (!_p.HasExited) Kill(); _p.Dispose(); }
        }

        static Proc Lobby(out int port)
        {
            port = FreeUdpPort();
            var lobby = new Proc("WarOfTimes.LobbyServer.dll", null, "--port", port.ToString(), "--punch", "false"); // relayed: all on 127.0.0.1
            // Returns only once the lobby reports that it is listening, so games started
            // afterwards can reach it.
            lobby.WaitFor("lobby listening");
            return lobby;
        }

        static string NewHome() => Directory.CreateTempSubdirectory("wot-online").FullName;

        /// <summary>A direct match of two bots, host and joiner, played once for the direct and replay jobs.</summary>
        public sealed class DirectMatch : IDisposable
        {
            public readonly Proc Host, Joiner;
            public DirectMatch()
            {
                int port = FreeUdpPort();
                // The minute counts here and below imply 300 turns per match minute in the checks:
                // 0.3 gives 90 turns, 1 gives 300 and 2 gives 600.
                Host = Proc.Game(9, NewHome(), "-wotMode", "host", "-wotPort", port.ToString(), "-wotBot", "-wotMinutes", "0.3");
                Joiner = Proc.Game(9, NewHome(), "-wotJoin", "127.0.0.1", "-wotPort", port.ToString(), "-wotBot", "-wotMinutes", "0.3");
                // Both must exit cleanly, within 90 seconds each, before any test in the class
                // runs.
                Host.Exit(90);
                Joiner.Exit(90);
            }
            public void Dispose() { Host.Dispose(); Joiner.Dispose(); }
        }

        readonly DirectMatch _direct;
        /// <summary>
        /// xUnit hands the one shared DirectMatch to every test instance of the class.
        /// </summary>
        public OnlineTests(DirectMatch direct) => _direct = direct;

        [Fact]
        public void DirectHostAndJoinerReachTheSameTurnsWithoutDesync()
        {
            Proc a = _direct.Host, b = _direct.Joiner;
            // (the joiner may end as "host": the host quits at turn 90 first, and it takes over for its last turns)
            Assert.Equal(("host", 90, 90, 0, 0), (a.Result.GetProperty("mode").GetString(), a.R("turns"), b.R("turns"), a.R("desyncs"), b.R("desyncs")));
            // Equal final hashes show that both sides ended in the same state.
            Assert.Equal(a.Result.GetProperty("finalHash").GetString(), b.Result.GetProperty("finalHash").GetString());
            // More than 60 of the 90 turns compared shows that the hash check ran through most of
            // the match; Out is shown on failure.
            Assert.True(a.R("hashesCompared") > 60, a.Out);
        }

        [Fact]
        public void TheReplayEachSideSavedPlaysToItsEnd()
        {
            foreach (Proc side in new[] { _direct.Host, _direct.Joiner })
            {
                // Each side's Replays folder must hold exactly one .wotreplay, which plays back in
                // a fresh home for up to 3000 frames.
                using var replay = Proc.Game(9, NewHome(), "--frames", "3000", "-wotReplay", side.Saved("Replays", "*.wotreplay").Single());
                // The replay must first report the match's 90 turns, then confirm that its final
                // state matches the recording.
                replay.WaitFor("replay: .*, 90 turns");
                replay.WaitFor("replay finished: final state matches the recording");
            }
        }

        [Fact]
        public void OnlineHostIsListedJoinedByCodeAndWatched()
        {
            using var lobby = Lobby(out int port);
            using var host = Proc.Game(port, NewHome(), "-wotHostOnline", "-wotBot", "-wotMinutes", "1");
            // The capture group returns the code alone.
            string code = host.WaitFor("listed in the lobby: join code (\\w+)");
            using var joiner = Proc.Game(port, NewHome(), "-wotCode", code, "-wotBot", "-wotMinutes", "1");
            // The watcher joins by the same code with no bot, and its output must never show
            // DESYNC.
            using var watcher = Proc.Game(port, NewHome(), "-wotWatchCode", code, "-wotMinutes", "1");
            // A player browsing the online page: Multiplayer, then Find matches, in real time.
            string home = NewHome(), screen = Path.Combine(home, "screen.txt"), input = Path.Combine(home, "input.txt");
            File.WriteAllText(input, "1 button Multiplayer\n2 button Find matches\n");
            // Runs 180 frames with scripted input and writes what the screen shows to screen.txt,
            // which must list the match by its code.
            using var browser = new Proc("GameHost.dll", home, "--frames", "180", "--input", input, "--screen", screen, "-wotLobby", "127.0.0.1:" + port);
            browser.Exit(60);
            Assert.Contains("code " + code, File.ReadAllText(screen));

            joiner.WaitFor("connected to match " + code);
            watcher.WaitFor("watching from turn");
            host.Exit(90);
            joiner.Exit(90);
            // One match minute gives 300 turns on both sides, with no desync on either.
            Assert.Equal((300, 300, 0, 0), (host.R("turns"), joiner.R("turns"), host.R("desyncs"), joiner.R("desyncs")));
            Assert.Equal(host.Result.GetProperty("finalHash").GetString(), joiner.Result.GetProperty("finalHash").GetString());
            Assert.DoesNotContain("DESYNC", watcher.Out);
        }

        [Fact]
        public void KilledJoinerRejoinsThroughASnapshot()
        {
            int port = FreeUdpPort();
            using var host = Proc.Game(9, NewHome(), "-wotMode", "host", "-wotPort", port.ToString(), "-wotBot", "-wotMinutes", "2");
            string home = NewHome();
            using (var joiner = Proc.Game(9, home, "-wotJoin", "127.0.0.1", "-wotPort", port.ToString(), "-wotBot", "-wotMinutes", "2"))
            {
                // Waits until the joiner is seated as player 2.
                joiner.WaitFor("match: .* you are player 2");
                // Polls for up to 200 × 50 ms = 10 s until the rejoin file exists, then kills the
                // joiner.
                for (int i = 0; i < 200 && !File.Exists(Path.Combine(home, "Documents", "War of Times", "rejoin.txt")); i++) Thread.Sleep(50);
                // Kill instead of Exit, so the joiner dies suddenly in the middle of the match.
                joiner.Kill();
            }
            using var back = Proc.Game(9, home, "-wotRejoin", "-wotBot", "-wotMinutes", "2");   // at once: refused while the host holds the dead seat, it retries
            back.WaitFor("rejoined: you have your base back from turn");
            // The host must announce that the seat came back, numbered P2.
            host.WaitFor("P2 rejoined");
            host.Exit(90);
            back.Exit(90);
            // The host plays all 600 turns with no desync.
            Assert.Equal((600, 0), (host.R("turns"), host.R("desyncs")));
            // Only a lower bound is checked for the rejoined side's turn count.
            Assert.True(back.R("turns") >= 600, back.Out);

            using var late = Proc.Game(9, home, "-wotRejoin");   // the match is over: back to the menu, and it works
            late.WaitFor("rejoin: host disconnected");
            late.WaitFor("menu diorama");
            // A second at the menu must pass without any exception being printed.
            Thread.Sleep(1000);
            Assert.DoesNotContain("Exception", late.Out);
        }

        [Fact]
        public void JoinerTakesOverWhenTheHostIsKilled()
        {
            int port = FreeUdpPort();
            using var host = Proc.Game(9, NewHome(), "-wotMode", "host", "-wotPort", port.ToString(), "-wotBot", "-wotMinutes", "2");
            using var joiner = Proc.Game(9, NewHome(), "-wotJoin", "127.0.0.1", "-wotPort", port.ToString(), "-wotBot", "-wotMinutes", "2");
            joiner.WaitFor("match: .* you are player 2");
            Thread.Sleep(1000);   // a fast match runs about 100 turns a second: killed well before its end
            host.Kill();
            // The joiner must announce that it took over, and its result must then show mode host
            // with all 600 turns and no desync.
            joiner.WaitFor("you host the match now");
            joiner.Exit(90);
            Assert.Equal(("host", 600, 0), (joiner.Result.GetProperty("mode").GetString(), joiner.R("turns"), joiner.R("desyncs")));
        }

        [Fact]
        public void DesyncIsDetectedRepairedAndDumpedForTheSnapshotDiff()
        {
            int port = FreeUdpPort();
            using var host = Proc.Game(9, NewHome(), "-wotMode", "host", "-wotPort", port.ToString(), "-wotBot", "-wotMinutes", "0.3");
            // Only the joiner gets -wotDesyncAt 20; both sides must then count one desync and one
            // recovery each and still end on the same hash after 90 turns.
            using var joiner = Proc.Game(9, NewHome(), "-wotJoin", "127.0.0.1", "-wotPort", port.ToString(), "-wotBot", "-wotMinutes", "0.3", "-wotDesyncAt", "20");
            host.Exit(90);
            joiner.Exit(90);
            Assert.Equal((1, 1, 1, 1), (host.R("desyncs"), host.R("recoveries"), joiner.R("desyncs"), joiner.R("recoveries")));
            Assert.Equal((90, 90), (host.R("turns"), joiner.R("turns")));
            Assert.Equal(host.Result.GetProperty("finalHash").GetString(), joiner.Result.GetProperty("finalHash").GetString());

            // The joiner, player 2, keeps its own dump and the host's copy, told apart by the
            // -host suffix, and each pattern must match exactly one file.
            string mine = joiner.Saved("Desyncs", "*-p2.wotsnap").Single(), theirs = joiner.Saved("Desyncs", "*-p2-host.wotsnap").Single();
            // snapshot-diff compares the two dumps, and the units section must be reported as
            // different down to units.Position[0].
            using var diff = new Proc("WoT.Spike.dll", NewHome(), "snapshot-diff", mine, theirs);
            diff.WaitFor("units .* DIFFERS");
            diff.WaitFor("units.Position\\[0\\]");
        }
    }
}
