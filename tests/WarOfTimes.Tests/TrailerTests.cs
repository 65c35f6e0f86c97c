using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using WarOfTimes.GameHost;
using WarOfTimes.Presentation.Match;
using Xunit;

namespace WarOfTimes.Tests
{
    /// <summary>The trailer scene through the game host: each scripted shot builds its scenario and plays to its end.
    /// In GameHostTests' collection, as the engine's statics and the WOT_TRAILER_* variables are the process's.</summary>
    [Collection(nameof(GameHostTests))]
    public class TrailerTests : IDisposable
    {
        readonly string _home = Environment.GetEnvironmentVariable("HOME");
        readonly List<string> _ready = new List<string>(), _finished = new List<string>();
        readonly Action<string> _onReady, _onFinished;

        public TrailerTests()
        {
            GameHostTests.NewHome("wot-trailer");
            // The handlers are kept so that Dispose removes the same delegates from the static
            // events.
            MatchRunner.TrailerReady += _onReady = _ready.Add;
            MatchRunner.TrailerFinished += _onFinished = _finished.Add;
        }

        public void Dispose()
        {
            MatchRunner.TrailerReady -= _onReady;
            MatchRunner.TrailerFinished -= _onFinished;
            Environment.SetEnvironmentVariable("HOME", _home);
            // Cleared so that other tests in the collection do not pick up the shot.
            Environment.SetEnvironmentVariable("WOT_TRAILER_SHOT", null);
            Environment.SetEnvironmentVariable("WOT_TRAILER_SHADOWS", null);
        }

        static float ShadowDistance => ((UniversalRenderPipelineAsset)QualitySettings.renderPipeline).shadowDistance;

        /// <summary>
        /// One theory case for each shot id.
        /// </summary>
        public static IEnumerable<object[]> Shots => MatchRunner.TrailerShotIds().Select(id => new object[] { id });

        /// <summary>One shot, as a recording takes it: staged, rolled, and closed when it has finished (at most
        /// 9.5 s of shot and 1.75 s of pre- and post-roll: 400 frames at 30 fps).</summary>
        [Theory, MemberData(nameof(Shots))]
        public void ShotBuildsItsScenarioAndPlaysToItsEnd(string id)
        {
            Environment.SetEnvironmentVariable("WOT_TRAILER_SHOT", id);
            // Quitting on finish ends Run as the shot ends, inside the 400-frame limit.
            Action<string> close = s => Application.Quit();
            MatchRunner.TrailerFinished += close;
            try { Assert.Equal(0, Program.Run(new[] { "--scene", "trailer", "--fast" }, 400)); }
            finally { MatchRunner.TrailerFinished -= close; }
            Assert.Equal(new[] { id }, _ready);
            Assert.Equal(new[] { id }, _finished);
            Assert.True(Graphics.drawn.Sum(d => d.instances) > 0);
            // With WOT_TRAILER_SHADOWS unset, the shadow distance is 70.
            Assert.Equal(70f, ShadowDistance);
        }

        /// <summary>Without a shot named, the first shot plays and is staged again when it ends.</summary>
        [Fact]
        public void UnnamedShotPlaysAgain()
        {
            Environment.SetEnvironmentVariable("WOT_TRAILER_SHADOWS", "0");
            // 240 frames are enough for a1_valley to end and be staged again.
            Assert.Equal(0, Program.Run(new[] { "--scene", "trailer", "--fast" }, 240));
            Assert.Equal(new[] { "a1_valley", "a1_valley" }, _ready);
            Assert.Equal(new[] { "a1_valley" }, _finished);
            // "0" turns shadows off.
            Assert.Equal(0f, ShadowDistance);
        }
    }
}
