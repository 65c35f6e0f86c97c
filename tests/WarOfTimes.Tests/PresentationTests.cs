using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;
using WarOfTimes.Math;
using WarOfTimes.Presentation.Match;
using WarOfTimes.Presentation.Settings;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Map;
using Xunit;

namespace WarOfTimes.Tests
{
    /// <summary>The presentation's own rules: the event feed's pacing and fog, the settings file,
    /// and the menu's match options. One class, as they share the engine's statics.</summary>
    public class PresentationTests
    {
        static SimEvent At(int tick, FixVec2 where, int player, SimEventType type = SimEventType.UnitDied) =>
            new SimEvent { Type = type, Tick = tick, Position = where, Player = player, OtherPlayer = -1 };

        [Fact]
        public void FeedPlaysATurnThroughItsSecondsAsTheViewerMaySee()
        {
            var sim = new GameSimulation(new MatchSettings { Map = new MapSettings(3, MapSize.Small, 2) });
            sim.RunTurn(new TurnBundle(0));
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
            feed.Capture(sim, 0, 1f, (x, z) => 5f);
            feed.Update(0.25f);
            Assert.Single(played);
            Assert.Equal((mine.X.ToFloat(), 5f, mine.Z.ToFloat()), (played[0].at.x, played[0].at.y, played[0].at.z));
            feed.Update(0.5f);   // the second tick starts half way through the turn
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
        public void SettingsRoundTripWithTheKeyBindings()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "settings.txt");
            GameSettings.Load(path);   // no file: the defaults
            GameSettings s = GameSettings.Current;
            s.Graphics = GraphicsPreset.Low; s.Window = FullScreenMode.Windowed; s.Width = 1600; s.Height = 900;
            s.VSync = false; s.FrameCap = 144; s.UiScale = 1.25f; s.SoundVolume = 0.4f; s.AlertVolume = 0f;
            KeyBindings.Set(GameAction.Pause, Key.J);
            s.Save(path);

            KeyBindings.ResetAll();
            GameSettings.Load(path);
            GameSettings back = GameSettings.Current;
            Assert.NotSame(s, back);
            Assert.Equal((GraphicsPreset.Low, FullScreenMode.Windowed, 1600, 900, false, 144, 1.25f, 0.4f, 0f),
                (back.Graphics, back.Window, back.Width, back.Height, back.VSync, back.FrameCap, back.UiScale,
                 back.SoundVolume, back.AlertVolume));
            Assert.Equal(Key.J, KeyBindings.Get(GameAction.Pause));

            File.WriteAllText(path, "garbage");        // an unreadable file: defaults, keys included
            GameSettings.Load(path);
            Assert.Equal(GraphicsPreset.High, GameSettings.Current.Graphics);
            Assert.Equal(Key.P, KeyBindings.Get(GameAction.Pause));
        }

        [Fact]
        public void UiScaleFollowsTheWindowAndApplyTouchesOnlyACopyOfThePipeline()
        {
            var s = new GameSettings();
            Screen.SetResolution(3840, 2160, FullScreenMode.FullScreenWindow);
            Assert.Equal(2f, s.EffectiveUiScale);      // Auto: 1x at 1080p
            Screen.SetResolution(1280, 720, FullScreenMode.Windowed);
            s.UiScale = 2f;
            Assert.Equal(1f, s.EffectiveUiScale);      // no more than the window allows

            var asset = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
            asset.name = "URP";
            QualitySettings.renderPipeline = asset;
            s.Graphics = GraphicsPreset.Low; s.VSync = false; s.FrameCap = 60;
            s.Apply();
            var copy = (UniversalRenderPipelineAsset)QualitySettings.renderPipeline;
            Assert.Equal(("URP (settings)", 0.75f, 1f), (copy.name, copy.renderScale, asset.renderScale));
            Assert.Equal((0, 60), (QualitySettings.vSyncCount, Application.targetFrameRate));
            Screen.SetResolution(1920, 1080, FullScreenMode.FullScreenWindow);
        }

        [Fact]
        public void OptionRowsChangeTheMatchSettings()
        {
            var runner = new GameObject("Match").AddComponent<MatchRunner>();
            const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
            FieldInfo Field(string name) => typeof(MatchRunner).GetField(name, Private);
            var options = new VisualElement();
            Field("_menuOptions").SetValue(runner, options);
            Field("_page").SetValue(runner, Enum.Parse(Field("_page").FieldType, "Direct"));
            void Update() => typeof(MatchRunner).GetMethod("UpdateMatchOptions", Private).Invoke(runner, null);
            void Click(string row, string button)
            {
                Update();
                VisualElement r = options.Children().First(e => e.Q<Label>()?.text == row);
                r.Children().OfType<Button>().First(b => b.text == button).Click();
            }

            Click("Map size", "Large");
            Click("Players", "6");
            Click("Humans", "3");
            Click("Fog", "None");
            Click("Player 5", "Off");
            Click("Player 6", "Hard");
            Click("Players", "2");     // fewer seats than humans: the humans follow
            Assert.Equal(2, Field("_humans").GetValue(runner));
            Click("Players", "6");

            var settings = (MatchSettings)typeof(MatchRunner).GetMethod("NewSettings", Private)
                .Invoke(runner, new object[] { 2 });   // two humans, as the host starts it
            Assert.Equal((MapSize.Large, 6, WarOfTimes.Sim.Vision.FogMode.None),
                (settings.Map.Size, settings.Map.Players, settings.Fog));
            Assert.Equal(-1, settings.AiDifficulty[4]);
            Assert.Equal(WarOfTimes.AI.AIDifficulty.Hard, WarOfTimes.AI.AIProfile.ForSeat(settings, 5).Difficulty);
            UnityEngine.Object.Destroy(runner.gameObject);
        }
    }
}
