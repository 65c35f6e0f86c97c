using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using WarOfTimes.Math;
using WarOfTimes.Presentation.Match;
using WarOfTimes.Presentation.Settings;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Map;
using Xunit;

namespace WarOfTimes.Tests
{
    /// <summary>The presentation's own rules: the event feed's pacing and fog, the settings file
    /// and the UI scale. One class, as they share the engine's statics.</summary>
    public class PresentationTests
    {
        static SimEvent At(int tick, FixVec2 where, int player, SimEventType type = SimEventType.UnitDied) =>
            new SimEvent { Type = type, Tick = tick, Position = where, Player = player, OtherPlayer = -1 };

        [Fact]
        public void FeedPlaysATurnThroughItsSecondsAsTheViewerMaySee()
        {
            var sim = new GameSimulation(new MatchSettings { Map = new MapSettings(3, MapSize.Small, 2) });
            sim.RunTurn(new TurnBundle(0));
            // The turn just run began TicksPerTurn before the current tick.
            int first = sim.Tick - sim.Settings.TicksPerTurn;
            FixVec2 mine = sim.Map.StartPosition(0), theirs = sim.Map.StartPosition(1);
            sim.Events.BeginTurn(0, first);
            sim.Events.Add(At(first, mine, 1));        // at player 0's base: seen
            sim.Events.Add(At(first + 1, theirs, 1));  // at the other base: hidden from player 0
            sim.Events.Add(At(first + 1, theirs, 0));  // player 0's own: known wherever it was
            sim.Events.Add(At(first + 1, theirs, 1, SimEventType.CapitalCaptured));   // news to all

            var feed = new MatchFeed();
            var played = new List<(SimEvent e, Vector3 at)>();
            feed.Played += (e, at) => played.Add((e, at));
            // Viewer 0 with a one-second turn; a ground height of 5 puts each played point at y 5.
            feed.Capture(sim, 0, 1f, (x, z) => 5f);
            // After a quarter second, only the first tick's event has played.
            feed.Update(0.25f);
            Assert.Single(played);
            Assert.Equal((mine.X.ToFloat(), 5f, mine.Z.ToFloat()), (played[0].at.x, played[0].at.y, played[0].at.z));
            feed.Update(0.5f);   // the second tick starts half way through the turn
            // By three quarters of a second, all of player 0's visible events have played, and the
            // one at the other base is skipped.
            Assert.Equal(new[] { 1, 0, 1 }, played.Select(p => p.e.Player));

            played.Clear();
            feed.Capture(sim, -1, 1f, (x, z) => 0f);   // no player: sees all four
            feed.Capture(sim, -1, 1f, (x, z) => 0f);   // the view moved on: the first four play at once
            Assert.Equal(4, played.Count);
            feed.Clear();                              // a dropped sim's events never play
            feed.Update(1f);
            Assert.Equal(4, played.Count);
        }

        [Fact]
        public void AnUnreadableSettingsFileGivesTheDefaultsAndTheUiScaleStaysWithinTheWindow()
        {
            // A fresh folder for each run, so no earlier file is read.
            string path = Path.Combine(Directory.CreateTempSubdirectory("wot-settings").FullName, "settings.txt");
            // Non-default values are set first, so Load must reset them.
            GameSettings.Current.Graphics = GraphicsPreset.Low;
            KeyBindings.Set(GameAction.Pause, Key.J);
            File.WriteAllText(path, "garbage");        // an unreadable file: defaults, keys included
            GameSettings.Load(path);
            Assert.Equal(GraphicsPreset.High, GameSettings.Current.Graphics);
            Assert.Equal(Key.P, KeyBindings.Get(GameAction.Pause));

            var s = new GameSettings();
            Screen.SetResolution(3840, 2160, FullScreenMode.FullScreenWindow);
            // 2160 is twice 1080.
            Assert.Equal(2f, s.EffectiveUiScale);      // Auto: 1x at 1080p
            Screen.SetResolution(1280, 720, FullScreenMode.Windowed);
            s.UiScale = 2f;
            // 2x at 720 does not fit, so the scale is held to 1.
            Assert.Equal(1f, s.EffectiveUiScale);      // no more than the window allows
            // The shared screen state is put back for the next test.
            Screen.SetResolution(1920, 1080, FullScreenMode.FullScreenWindow);
        }
    }
}
