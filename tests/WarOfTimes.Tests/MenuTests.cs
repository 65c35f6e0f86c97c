/*
 * Runs the whole game host in-process through Program.Run for a set number of frames. An input
 * file scripts the player with timed clicks and key presses, and each result is read back from the
 * screen file and the captured log. Play hooks the log and quit events around each run and unhooks
 * them afterwards. Tests inspect live objects through reflection, either at quit or when a chosen
 * log line appears. The class shares the GameHostTests collection, so xunit does not run it in
 * parallel with those tests. Saved settings, replays and rejoin data are read from under the
 * test's directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;
using WarOfTimes.AI;
using WarOfTimes.GameHost;
using WarOfTimes.Net;
using WarOfTimes.Presentation.Match;
using WarOfTimes.Presentation.Settings;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Map;
using Xunit;
using FogMode = WarOfTimes.Sim.Vision.FogMode;

namespace WarOfTimes.Tests
{
    /// <summary>The menus, the match options, the settings and the keys, as a player uses them: timed clicks and key
    /// presses in the game host's input script, read back from its screen file and log. HOME is the test's own.</summary>
    [Collection(nameof(GameHostTests))]
    public class MenuTests : IDisposable
    {
        /// <summary>
        /// Field initializers run in declaration order, so HOME is read before NewHome is called;
        /// Dispose puts that value back.
        /// </summary>
        readonly string _home = Environment.GetEnvironmentVariable("HOME"), _dir = GameHostTests.NewHome("wot-menu");
        readonly List<string> _log = new List<string>();
        public void Dispose() => Environment.SetEnvironmentVariable("HOME", _home);

        string F(string name) => Path.Combine(_dir, name);
        /// <summary>
        /// Saved files live under the test directory in "Documents/War of Times".
        /// </summary>
        string Saved(string name) => Path.Combine(_dir, "Documents", "War of Times", name);
        string Log => string.Join("\n", _log);
        static readonly string[] SmallDuel = { "-wotMode", "sp", "-wotSize", "Small", "-wotPlayers", "2" };

        /// <summary>Runs the game up to `frames` frames with the player's input, "SECONDS verb what" lines joined by "; ";
        /// onLog sees each log line, atQuit the runner as the window closes. Returns the last screen.</summary>
        string Play(int frames, string input, string[] args = null, Action<string> onLog = null, Action<MatchRunner> atQuit = null)
        {
            // Each "; " in the input becomes a newline, giving one timed action per line of the
            // input file.
            File.WriteAllText(F("input.txt"), input.Replace("; ", "\n"));
            // The log is cleared on each run, so Log only holds the lines of the latest Play.
            _log.Clear();
            LogCallback log = (text, stack, type) => { _log.Add(text); onLog?.Invoke(text); };
            Action quit = () => atQuit?.Invoke(UnityEngine.Object.FindAnyObjectByType<MatchRunner>());
            // Both handlers are removed in finally, so a failed run does not leave them firing
            // during the next test.
            Application.logMessageReceived += log;
            Application.quitting += quit;
            try
            {
                // The fast flag, the screen and input files and a lobby address are always passed,
                // and any extra arguments follow them. Run must return 0.
                string[] host = { "--fast", "--screen", F("screen.txt"), "--input", F("input.txt"), "-wotLobby", "127.0.0.1:9" };
                Assert.Equal(0, Program.Run(host.Concat(args ?? new string[0]).ToArray(), frames));
            }
            finally { Application.logMessageReceived -= log; Application.quitting -= quit; }
            return File.ReadAllText(F("screen.txt"));
        }

        /// <summary>
        /// Reads a private instance field by name. A misspelled name makes GetField return null,
        /// and the GetValue call on it then throws NullReferenceException.
        /// </summary>
        static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        /// <summary>
        /// Looks up the live MatchRunner on each read, so it only works while a match is running.
        /// </summary>
        static GameSimulation Sim => Field<GameSimulation>(UnityEngine.Object.FindAnyObjectByType<MatchRunner>(), "_sim");

        [Fact]
        public void MainMenuOpensEachPageQuitsAndRejoinsTheLastMatch()
        {
            Assert.Contains("You against the AI on a new map.", Play(10, "0.1 button Single player"));
            Assert.Contains("[Find matches]", Play(10, "0.1 button Multiplayer"));
            Assert.Contains("[Host on port 7777]", Play(10, "0.1 button Multiplayer; 0.2 button Direct connect (LAN)"));
            Assert.Contains("No replays yet: play a match first.", Play(10, "0.1 button Replays"));
            Assert.Contains("[Frame cap: none]", Play(10, "0.1 button Settings"));
            Assert.DoesNotContain("Map size", Play(10, "0.1 button Single player; 0.2 button Single player")); // a lit channel goes back
            Play(300, "0.1 button Quit");
            // A frame count under 10 after a 300-frame limit shows that Quit closed the game
            // almost at once.
            Assert.True(Time.frameCount < 10, $"quit at frame {Time.frameCount}");

            // A match left behind offers its seat back; a host that never answers leaves the loading screen's way out
            int port = OnlineTests.FreeUdpPort();
            // Seat index 1 is saved here, and the menu shows it to the player as "player 2".
            new RejoinInfo { Address = "127.0.0.1", Port = port, Seat = 1, Token = 42 }.Save(Saved("rejoin.txt"));
            Assert.Contains("[Rejoin last match]\nplayer 2 · 0 min ago", Play(5, ""));
            Assert.Contains($"Rejoining 127.0.0.1:{port} as player 2...\n[Back to menu]", Play(20, "0.1 button Rejoin last match"));
            // Back to menu is pressed at 0.5 s, while the rejoin is still waiting. The main menu
            // must return and the loading screen's button must be gone.
            string menu = Play(40, "0.1 button Rejoin last match; 0.5 button Back to menu");
            Assert.Contains("[Single player]", menu);
            Assert.DoesNotContain("[Back to menu]", menu);
        }

        [Fact]
        public void SkirmishOptionsStartAMatchWithExactlyThoseSettings()
        {
            MatchSettings settings = null;
            ulong shown = 0;
            string screen = Play(40, "0.1 button Single player; 0.2 button Small; 0.3 button 4; 0.4 button Explored; 0.5 button Sandbox; " +
                                     "0.6 button New map; 0.7 button Hard; 0.8 button Rusher; 0.9 button Easy#2; 1.0 button Off#3; 1.1 button Start",
                atQuit: r => (settings, shown) = (Field<GameSimulation>(r, "_sim").Settings, Field<ulong>(r, "_seed")));
            Assert.Equal((MapSize.Small, 4, FogMode.Explored, StartMode.Sandbox), (settings.Map.Size, settings.Map.Players, settings.Fog, settings.Start));
            Assert.True(shown != 1 && settings.Map.Seed == shown, $"seed {settings.Map.Seed}, page {shown}");
            Assert.Equal((AIDifficulty.Hard, AIPersonality.Rusher), (AIProfile.DifficultyFor(settings, 1), AIProfile.PersonalityFor(settings, 1)));
            Assert.Equal(AIDifficulty.Easy, AIProfile.DifficultyFor(settings, 2));
            Assert.Equal(new sbyte[] { -1, -1 }, new[] { settings.AiDifficulty[0], settings.AiDifficulty[3] });   // you, and an empty seat
            // The loading screen names the map and each seat
            Assert.Contains($"Small map  ·  4 players  ·  fog Explored  ·  seed {shown}\nP1   You\nP2   Hard AI, Rusher\nP3   Easy AI, ", screen);

            // Multiplayer: the humans' seats have no AI; the host waits for them
            int port = OnlineTests.FreeUdpPort();
            screen = Play(20, $"0.1 button Multiplayer; 0.2 button Direct connect (LAN); 0.3 button 3; 0.4 button 3#2; 0.5 button Host on port {port}",
                new[] { "-wotPort", port.ToString() }, atQuit: r => settings = Field<LockstepSession>(r, "_session").Settings);
            Assert.Equal(new sbyte[] { -1, -1, -1 }, settings.AiDifficulty);
            Assert.Contains("3 players", screen);
        }

        [Fact]
        public void ReplaysPagePlaysTheChosenReplayAndTheResultsScreenLeavesToTheMenu()
        {
            // Seed 5 is a match left to close on its own. Afterwards exactly one replay file must
            // exist, and its name is kept to find it later.
            Play(60, "", SmallDuel.Concat(new[] { "-wotSeed", "5" }).ToArray());   // a match to watch, saved as it closes
            string first = Path.GetFileNameWithoutExtension(Directory.GetFiles(Saved("Replays")).Single());

            // The match is won (player 2 falls the moment it starts): the results, and the way back to the menu
            Action<string> won = line => { if (line.StartsWith("[Match] match:")) Sim.Defeat(1, 0); };
            string results = Play(60, "", SmallDuel, won);
            Assert.Contains("Victory\n", results);
            Assert.Contains("P1 (you)\nwinner", results);
            Assert.Contains("P2\nbeaten by P1", results);
            Assert.Contains("[Keep watching]\n[Watch the replay]\n[Main menu]", results);
            // Keep watching, pressed at 2 s, must take the results screen away.
            Assert.DoesNotContain("Victory", Play(70, "2 button Keep watching", SmallDuel, won));
            string menu = Play(70, "2 button Main menu", SmallDuel, won);
            Assert.Contains("[Single player]", menu);
            Assert.DoesNotContain("Victory", menu);

            // The replays page lists them newest first; the oldest is the first match, and it plays to its end
            int count = Directory.GetFiles(Saved("Replays")).Length;
            string page = Play(10, "0.1 button Replays");
            Assert.Equal(count, page.Split("[Watch]").Length - 1);
            // The oldest entry, the first match, must be listed last, with its size in KB, and
            // Open folder must end the screen.
            Assert.Matches($"{first}  ·  \\d+ KB\n\\[Watch]\n\\[Open folder]\n$", page);
            // The page lists newest first, so Watch#count is the last entry, the oldest replay.
            string replay = Play(200, $"0.1 button Replays; 0.2 button Watch#{count}");
            Assert.Contains($"[Match] replay: {first}.wotreplay", Log);
            Assert.Contains("replay finished: final state matches the recording", replay);
        }

        [Fact]
        public void SettingsAreAppliedSavedAndKeptAndARebindingWorksInTheNextMatch()
        {
            var project = QualitySettings.renderPipeline;   // the project's render pipeline asset, as its quality settings hold it
            try
            {
                const string change = "0.1 button Settings; 0.2 button Low; 0.3 button Windowed; 0.4 button VSync on; 0.5 button Frame cap: none; " +
                    "0.6 button Interface; 0.7 button 1.5x; 0.8 button 40%; 0.9 button Keys; 1.0 button W; 1.1 key I; 1.2 button P; 1.3 key K; 1.4 button F9; 1.5 key K";
                float uiScale = 0;
                string keys = Play(55, change, atQuit: r => uiScale = UnityEngine.Object.FindAnyObjectByType<UIDocument>().panelSettings.scale);
                Assert.Contains("Debug overlay (AI, match details): K; swapped with Pause (host) (now F9)", keys);
                Assert.Contains("Camera forward\n[I]", keys);
                var pipe = (UniversalRenderPipelineAsset)QualitySettings.renderPipeline;
                // After the Low preset, the active asset must be the settings copy, at render
                // scale 0.75 with MSAA 1.
                Assert.Equal(("URP (settings)", 0.75f, 1), (pipe.name, pipe.renderScale, pipe.msaaSampleCount));
                Assert.Equal((FullScreenMode.Windowed, 0, 30, 1.5f), (Screen.fullScreenMode, QualitySettings.vSyncCount, Application.targetFrameRate, uiScale));

                Play(60, change + "; 1.7 button Done");
                // The saved file, joined with spaces, lists the preset, window, numeric settings
                // and then the rebound keys as Name=Key pairs.
                Assert.Equal("Low Windowed 0 0 False 30 1.5 0.4 0.8 CameraUp=I Pause=F9 AiOverlay=K",
                    string.Join(" ", File.ReadAllLines(Saved("settings.txt"))));

                // A restart: the settings and keys come back, and the match answers to the new keys (I moves the camera)
                GameSettings.Current.Graphics = GraphicsPreset.Ultra;
                KeyBindings.ResetAll();
                Vector3 from = default, to = default;
                Play(100, "2 keydown I; 3 keyup I", SmallDuel,
                    line => { if (line.StartsWith("[Match] match:")) from = Camera.main.transform.position; }, r => to = Camera.main.transform.position);
                var s = GameSettings.Current;
                Assert.Equal((GraphicsPreset.Low, FullScreenMode.Windowed, 30, 1.5f, 0.4f), (s.Graphics, s.Window, s.FrameCap, s.UiScale, s.SoundVolume));
                Assert.True((to - from).magnitude > 5f, $"camera from {from} to {to}");
            }
            finally { QualitySettings.renderPipeline = project; }
        }

        [Fact]
        public void MatchKeysPauseChangeSpeedShowTheAiAndOpenTheSettings()
        {
            // Presses P, then P again, then F8, F7, F9 and F10 at 0.3 s steps. The log must show
            // the pause, the resume, speed 200% and then 100%, and the screen must show the AI
            // overlay and the settings page.
            string screen = Play(120, "2 key P; 2.3 key P; 2.6 key F8; 2.9 key F7; 3.2 key F9; 3.5 key F10", SmallDuel);
            Assert.Contains("paused by the host at turn", Log);
            Assert.Contains("resumed by the host\n[Match] game speed 200%\n[Match] game speed 100%", Log);
            Assert.Contains("AI P2 Normal Balanced: goal", screen);
            Assert.Contains("Settings\n[Graphics]\n[Interface]\n[Keys]", screen);
            Assert.Contains("[Quit the game]\n[Main menu]\n[Done]", screen);
            Assert.DoesNotContain("[Quit the game]", Play(120, "2 key F10; 3 key F10", SmallDuel));   // F10 again puts them away
            Assert.Contains("[Single player]", Play(120, "2 key F10; 3 button Main menu", SmallDuel));
        }
    }
}
