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
        readonly string _dir = Directory.CreateTempSubdirectory("wot-menu").FullName, _home = Environment.GetEnvironmentVariable("HOME");
        readonly List<string> _log = new List<string>();
        public MenuTests() { Directory.CreateDirectory(F("Documents")); Environment.SetEnvironmentVariable("HOME", _dir); }
        public void Dispose() => Environment.SetEnvironmentVariable("HOME", _home);

        string F(string name) => Path.Combine(_dir, name);
        string Saved(string name) => Path.Combine(_dir, "Documents", "War of Times", name);
        string Log => string.Join("\n", _log);
        static readonly string[] SmallDuel = { "-wotMode", "sp", "-wotSize", "Small", "-wotPlayers", "2" };

        /// <summary>Runs the game up to `frames` frames with the player's input, "SECONDS verb what" lines joined by "; ";
        /// onLog sees each log line, atQuit the runner as the window closes. Returns the last screen.</summary>
        string Play(int frames, string input, string[] args = null, Action<string> onLog = null, Action<MatchRunner> atQuit = null)
        {
            File.WriteAllText(F("input.txt"), input.Replace("; ", "\n"));
            _log.Clear();
            LogCallback log = (text, stack, type) => { _log.Add(text); onLog?.Invoke(text); };
            Action quit = () => atQuit?.Invoke(UnityEngine.Object.FindAnyObjectByType<MatchRunner>());
            Application.logMessageReceived += log;
            Application.quitting += quit;
            try
            {
                string[] host = { "--fast", "--screen", F("screen.txt"), "--input", F("input.txt"), "-wotLobby", "127.0.0.1:9" };
                Assert.Equal(0, Program.Run(host.Concat(args ?? new string[0]).ToArray(), frames));
            }
            finally { Application.logMessageReceived -= log; Application.quitting -= quit; }
            return File.ReadAllText(F("screen.txt"));
        }

        static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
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
            Assert.True(Time.frameCount < 10, $"quit at frame {Time.frameCount}");

            // A match left behind offers its seat back; a host that never answers leaves the loading screen's way out
            new RejoinInfo { Address = "127.0.0.1", Port = 7795, Seat = 1, Token = 42 }.Save(Saved("rejoin.txt"));
            Assert.Contains("[Rejoin last match]\nplayer 2 · 0 min ago", Play(5, ""));
            Assert.Contains("Rejoining 127.0.0.1:7795 as player 2...\n[Back to menu]", Play(20, "0.1 button Rejoin last match"));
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
            screen = Play(20, "0.1 button Multiplayer; 0.2 button Direct connect (LAN); 0.3 button 3; 0.4 button 3#2; 0.5 button Host on port 7796",
                new[] { "-wotPort", "7796" }, atQuit: r => settings = Field<LockstepSession>(r, "_session").Settings);
            Assert.Equal(new sbyte[] { -1, -1, -1 }, settings.AiDifficulty);
            Assert.Contains("3 players", screen);
        }
    }
}
