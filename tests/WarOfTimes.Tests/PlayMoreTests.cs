/*
 * A match is played through real input frames on top of state placed directly through the
 * simulation's setup calls. Spawned units, set hit points and stockpiles put a case in place.
 * Clicks, hovers and key taps then send orders, and each test checks the sent orders, the sim's
 * reaction and the screen text. Spawn and Hover build on the shared helpers of the partial class,
 * so every test starts with Play before using them.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using WarOfTimes.Data;
using WarOfTimes.Math;
using Xunit;
using WarOfTimes.Presentation.Match;
using WarOfTimes.Sim.Economy;
using WarOfTimes.Sim.Buildings;
using UI = UnityEngine.UIElements;

namespace WarOfTimes.Tests
{
    /// <summary>More of a match played as a player does: the state set up through the sim's scenario hooks, the order by input.</summary>
    public partial class PlayTests
    {
        /// <summary>
        /// Looks the unit up by its data Id and spawns it at the truncated integer x and z of the
        /// world point, so (3.7, 0, -8.2) lands at (3, -8). First throws if no unit has that Id.
        /// </summary>
        int Spawn(byte player, string kind, Vector3 at) => Sim.SpawnUnitAt(player, Sim.Data.Units.First(d => d.Id == kind).Kind, FixVec2.FromInts((int)at.x, (int)at.z));

        // The pointer over a button the screen shows, for its tip.
        void Hover(string text) { ((IEnumerable<UI.VisualElement>)Host("Shown")).OfType<UI.Button>().First(b => (string)Host("Text", b) == text).SendEvent(new UI.PointerEnterEvent()); Frames(1); }

        [Fact]
        public void BattleCryByKeyAndGridChargesTheNearestEnemy()
        {
            Play("-wotFog", "None");
            Vector3 here = W(Sim.Units.Position[0]) + new Vector3(0, 0, -8);
            // Two warbands stand 2 apart, 8 behind worker 0, and the spearman stands 10 to the
            // east, so it is the nearest enemy to both.
            int band = Spawn((byte)Me, "celtic_warband", here), band2 = Spawn((byte)Me, "celtic_warband", here + new Vector3(0, 0, -2)),
                foe = Spawn((byte)(1 - Me), "spearman", here + new Vector3(10, 0, 0));
            // These frames let the renderer pick up the spawned units before At reads their screen
            // positions.
            Frames(10);
            // The tip counts how many of the selected bands have the cry ready: one band, one
            // ready.
            Click(At(band)); Hover("R"); Shows("Battle cry", "1 of 1 ready");
            Tap(Key.R);                               // the key
            Click(At(band2)); Button("R");            // the command grid's cell
            // Each path issues its own command for the band that was selected when it ran.
            Assert.Equal($"BattleCry:{band} BattleCry:{band2}", Sent());
            // The loop stops once band2 has spent its cry, or after 90 frames.
            for (int i = 0; i < 90 && Sim.Combat.BattleCryReady(band2); i++) Frames(1);
            // Each band's cry makes it target the spearman, the only enemy placed near them.
            Assert.Equal((foe, foe), (Sim.Combat.TargetOf(band), Sim.Combat.TargetOf(band2)));
            Hover("R"); Shows("Ready in 30 s");
        }

        [Fact]
        public void AWorkerRepairsADamagedBuildingByRightClick()
        {
            Play();
            var tc = Sim.Buildings[Own("Town Centre")];
            // Halves the town centre's health so that a repair has something to mend and the panel
            // text is predictable.
            Sim.SetBuildingHitPoints(tc, Fix64.FromInt(1000));
            Click(AtB(tc.Id)); Shows("1000/2000 HP");
            // With worker 0 selected, a right-click on a damaged own building is sent as Repair,
            // not Gather or Build.
            Click(At(0)); Click(AtB(tc.Id), M.rightButton);
            Assert.Equal("Repair:0", Sent());
            // The loop waits up to 300 frames for at least 10 hit points of mending.
            for (int i = 0; i < 300 && tc.HitPoints.ToFloat() < 1010; i++) Frames(1);
            Assert.Equal(WorkerTask.Repair, Sim.Workers.TaskOf(0));
            Click(AtB(tc.Id)); Assert.Matches("10(0[1-9]|[1-9][0-9])/2000 HP", Screen); // the panel shows it mended
        }

        [Fact]
        public void CaptureBarsShowWhileAnEnemyTakesABuilding()
        {
            // Fog is off so the enemy spearman is drawn, and the speed of 4 shortens the wait for
            // the capture.
            Play("-wotFog", "None", "-wotSpeed", "4");
            int def = Sim.Data.Buildings.First(d => d.Name == "Town Centre").Index;
            // A stockpile is set first, then cleared once the second town centre stands.
            Sim.SetStockpile(Me, new Cost(0, 500, 500, 0));
            var (ux, uy) = Site("House"); // a second town centre 12 tiles off, out of the defenders' reach
            // The 33 × 33 window (1089 tiles) spans offsets -16..16 around the site. Tiles are
            // ordered by how far their ring distance is from 12, and the first placeable one wins.
            // For example, the corner (ux-16, uy-16) has ring distance 16 and key 4, while a tile
            // exactly 12 off has key 0.
            var (x, y) = Enumerable.Range(0, 1089).Select(i => (x: ux - 16 + i % 33, y: uy - 16 + i / 33)).OrderBy(t => System.Math.Abs(System.Math.Max(System.Math.Abs(t.x - ux), System.Math.Abs(t.y - uy)) - 12))
                .First(t => Sim.CheckPlacement(Me, def, t.x, t.y) == PlacementResult.Ok);
            var tc2 = Sim.PlaceFinishedBuilding((byte)Me, def, x, y);
            Sim.SetBuildingHitPoints(tc2, Fix64.FromInt(400)); // below a quarter: capturable
            Sim.SetStockpile(Me, default); // nothing to repair with
            Click(At(4)); Tap(Key.H); Frames(10);  // the scout holds its ground
            // The spearman is put one unit down and left of the new centre's middle tile, at its
            // building.
            Spawn((byte)(1 - Me), "spearman", Tile((x, y)) + new Vector3(-1, 0, -1));
            // The loop waits up to 300 frames for the capture to pass 30 %.
            for (int i = 0; i < 300 && tc2.CaptureProgress.ToFloat() < 0.3f; i++) Frames(1);
            var bar = Field<List<UI.VisualElement>>("_captureBars")[0]; // over the building, filled as far as the capture
            Shows("Capturing", "Your town centre is being captured]");
            // The bar's left edge, shifted by 60, must lie within 30 pixels of the building's
            // screen x.
            Assert.InRange(bar.style.left.value.value + 60 - AtB(tc2.Id).x, -30, 30);
            // The inner fill's width is the capture fraction as a percentage, to within one.
            Assert.InRange(bar[1][0].style.width.value.value - tc2.CaptureProgress.ToFloat() * 100, -1, 1);
            // The loop waits up to 300 frames until ownership changes hands.
            for (int i = 0; i < 300 && tc2.Owner == Me; i++) Frames(1);
            Frames(5); Assert.DoesNotContain("Capturing", Screen); Shows("6/10"); // theirs now: the bar gone, its houses lost
        }

        [Fact]
        public void TheEraAdvancePicksACivilisation()
        {
            // Speed 32 shortens the research wait.
            Play("-wotSpeed", "32");
            Sim.SetStockpile(Me, new Cost(500, 0, 0, 300));
            Click(AtB(Own("Town Centre"))); Button("Research");
            // Hovering the era's cost button shows its tip before any choice is made.
            Hover("400 200"); Shows("Medieval Era", "Click to choose your civilisation");
            Button("400 200"); Shows("Choose your civilisation", "[Play as English]", "[Play as Chinese]", "[Play as Persian]");
            // Cancel, the F10 key and picking a civilisation all close the chooser, and only the
            // pick sends a command.
            Button("Cancel"); Assert.DoesNotContain("Choose your civilisation", Screen);
            Button("400 200"); Tap(Key.F10); Assert.DoesNotContain("Choose your civilisation", Screen);
            Button("400 200"); Button("Play as English"); Assert.DoesNotContain("Choose your civilisation", Screen);
            // The two closings before the pick sent nothing, so exactly one Research order is
            // recorded.
            Assert.Equal("Research:", Sent());
            // The tip now names the chosen civilisation.
            Frames(3); Hover("400 200"); Shows("You become English");
            int tech = Sim.Data.Tech("medieval_era").Index;
            // The loop waits up to 300 frames for the era tech to be researched; the civilisation
            // is applied once it finishes.
            for (int i = 0; i < 300 && !Sim.Research.HasResearched(Me, tech); i++) Frames(1);
            Frames(5); Assert.Equal("English", Sim.CivOf(Me).Name); Shows("Medieval Era", "You have reached the Medieval Era]");
        }
    }
}
