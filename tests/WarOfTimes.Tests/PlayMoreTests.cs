using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using WarOfTimes.Math;
using Xunit;
using WarOfTimes.Presentation.Match;
using WarOfTimes.Sim.Economy;
using UI = UnityEngine.UIElements;

namespace WarOfTimes.Tests
{
    /// <summary>More of a match played as a player does: the state set up through the sim's scenario hooks, the order by input.</summary>
    public partial class PlayTests
    {
        int Spawn(byte player, string kind, Vector3 at) => Sim.SpawnUnitAt(player, Sim.Data.Units.First(d => d.Id == kind).Kind, FixVec2.FromInts((int)at.x, (int)at.z));

        // The pointer over a button the screen shows, for its tip.
        void Hover(string text) { ((System.Collections.Generic.IEnumerable<UI.VisualElement>)Host("Shown")).OfType<UI.Button>().First(b => (string)Host("Text", b) == text).SendEvent(new UI.PointerEnterEvent()); Frames(1); }

        [Fact]
        public void BattleCryByKeyAndGridChargesTheNearestEnemy()
        {
            Play("-wotFog", "None");
            Vector3 here = W(Sim.Units.Position[0]) + new Vector3(0, 0, -8);
            int band = Spawn((byte)Me, "celtic_warband", here), band2 = Spawn((byte)Me, "celtic_warband", here + new Vector3(0, 0, -2)),
                foe = Spawn((byte)(1 - Me), "spearman", here + new Vector3(10, 0, 0));
            Frames(10);
            Click(At(band)); Hover("R"); Shows("Battle cry", "1 of 1 ready");
            Tap(Key.R);                               // the key
            Click(At(band2)); Button("R");            // the command grid's cell
            Assert.Equal($"BattleCry:{band} BattleCry:{band2}", Sent());
            for (int i = 0; i < 90 && Sim.Combat.BattleCryReady(band2); i++) Frames(1);
            Assert.Equal((foe, foe), (Sim.Combat.TargetOf(band), Sim.Combat.TargetOf(band2)));
            Hover("R"); Shows("Ready in 30 s");
        }

        [Fact]
        public void AWorkerRepairsADamagedBuildingByRightClick()
        {
            Play();
            var tc = Sim.Buildings[Own("Town Centre")];
            Sim.SetBuildingHitPoints(tc, Fix64.FromInt(1000));
            Click(AtB(tc.Id)); Shows("1000/2000 HP");
            Click(At(0)); Click(AtB(tc.Id), M.rightButton);
            Assert.Equal("Repair:0", Sent());
            for (int i = 0; i < 300 && tc.HitPoints.ToFloat() < 1010; i++) Frames(1);
            Assert.Equal(WorkerTask.Repair, Sim.Workers.TaskOf(0));
            Click(AtB(tc.Id)); Assert.DoesNotContain("1000/2000 HP", Screen); Shows("10", "/2000 HP"); // the panel shows it mended
        }
    }
}
