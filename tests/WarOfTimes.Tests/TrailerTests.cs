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
        readonly string _dir = Directory.CreateTempSubdirectory("wot-trailer").FullName, _home = Environment.GetEnvironmentVariable("HOME");
        readonly List<string> _ready = new List<string>(), _finished = new List<string>();
        readonly Action<string> _onReady, _onFinished;

        public TrailerTests()
        {
            Directory.CreateDirectory(Path.Combine(_dir, "Documents"));
            Environment.SetEnvironmentVariable("HOME", _dir);
            MatchRunner.TrailerReady += _onReady = _ready.Add;
            MatchRunner.TrailerFinished += _onFinished = _finished.Add;
        }

        public void Dispose()
        {
            MatchRunner.TrailerReady -= _onReady;
            MatchRunner.TrailerFinished -= _onFinished;
            Environment.SetEnvironmentVariable("HOME", _home);
            Environment.SetEnvironmentVariable("WOT_TRAILER_SHOT", null);
            Environment.SetEnvironmentVariable("WOT_TRAILER_SHADOWS", null);
        }

        static float ShadowDistance => ((UniversalRenderPipelineAsset)QualitySettings.renderPipeline).shadowDistance;

        // a2_town grows a 24-minute AI match first (about 20 s here); a1_valley and a1_town run the same builder.
        public static IEnumerable<object[]> Shots => MatchRunner.TrailerShotIds().Where(id => id != "a2_town").Select(id => new object[] { id });

        /// <summary>One shot, as a recording takes it: staged, rolled, and closed when it has finished (at most
        /// 9.5 s of shot and 1.75 s of pre- and post-roll: 400 frames at 30 fps).</summary>
        [Theory, MemberData(nameof(Shots))]
        public void ShotBuildsItsScenarioAndPlaysToItsEnd(string id)
        {
            Environment.SetEnvironmentVariable("WOT_TRAILER_SHOT", id);
            Action<string> close = s => Application.Quit();
            MatchRunner.TrailerFinished += close;
            try { Assert.Equal(0, Program.Run(new[] { "--scene", "trailer", "--fast" }, 400)); }
            finally { MatchRunner.TrailerFinished -= close; }
            Assert.Equal(new[] { id }, _ready);
            Assert.Equal(new[] { id }, _finished);
            Assert.True(Graphics.drawn.Sum(d => d.instances) > 0);
            Assert.Equal(70f, ShadowDistance);
        }

        /// <summary>Without a shot named, the trailer plays one shot after another, in its order.</summary>
        [Fact]
        public void WholeTrailerGoesOnToTheNextShot()
        {
            Environment.SetEnvironmentVariable("WOT_TRAILER_SHADOWS", "0");
            Assert.Equal(0, Program.Run(new[] { "--scene", "trailer", "--fast" }, 240));
            Assert.Equal(MatchRunner.TrailerShotIds().Take(2), _ready);
            Assert.Equal(new[] { "a1_valley" }, _finished);
            Assert.Equal(0f, ShadowDistance);
        }
    }
}
