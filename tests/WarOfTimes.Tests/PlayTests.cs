/*
 * A full client is driven through Unity's input devices and reflection into the private state of
 * the game host and MatchRunner. Play boots a small two-player single-player match and then
 * subscribes to the selection controller's Submit, so every order the UI issues is recorded for
 * Sent. Input helpers set device controls inside Player.Frame calls, and a press spans three
 * frames so the game sees down, up and the modifier release separately. Position helpers map sim
 * coordinates to world points and then to screen pixels through the main camera. Any error or
 * exception logged during a test fails it in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using WarOfTimes.GameHost;
using WarOfTimes.Math;
using WarOfTimes.Presentation.Match;
using WarOfTimes.Presentation.World;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Buildings;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Economy;
using WarOfTimes.Sim.Map;
using Xunit;
using UI = UnityEngine.UIElements;

namespace WarOfTimes.Tests
{
    /// <summary>A match played as a player does: the mouse moved to where the camera shows a unit, building or tile,
    /// keys and buttons held a frame, UI buttons clicked, the screen read as the host writes it; no errors logged.</summary>
    [Collection(nameof(GameHostTests))]
    public partial class PlayTests : IDisposable
    {
        /// <summary>
        /// Covers both instance and static non-public members, so the same flags serve the Program
        /// statics and the MatchRunner fields.
        /// </summary>
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;
        /// <summary>
        /// Dispose restores HOME to this value after the constructor's NewHome has moved it.
        /// </summary>
        readonly string _home = Environment.GetEnvironmentVariable("HOME");
        /// <summary>
        /// Filled by OnLog; Dispose asserts it is empty, so any logged error or exception fails the
        /// test that caused it.
        /// </summary>
        readonly List<string> _errors = new List<string>();
        /// <summary>
        /// Filled by Play's Submit handler and drained each time Sent is called.
        /// </summary>
        readonly List<Command> _sent = new List<Command>();
        MatchRunner _runner;

        /// <summary>
        /// Subscribing here captures log errors from the boot onward.
        /// </summary>
        public PlayTests() { GameHostTests.NewHome("wot-play"); Application.logMessageReceived += OnLog; }
        /// <summary>
        /// The handler is removed and HOME restored before the assertion, so a failing test still
        /// leaves the process as it was.
        /// </summary>
        public void Dispose() { Application.logMessageReceived -= OnLog; Environment.SetEnvironmentVariable("HOME", _home); Assert.Empty(_errors); }
        void OnLog(string text, string stack, LogType type) { if (type is LogType.Exception or LogType.Error) _errors.Add(text); }

        /// <summary>
        /// Picks the overload by the runtime types of the arguments, so every argument must be
        /// non-null, and calls it as a static method.
        /// </summary>
        static object Host(string method, params object[] args) => typeof(Program).GetMethod(method, Private, args.Select(a => a.GetType()).ToArray()).Invoke(null, args);
        /// <summary>
        /// Reads a private field of the current runner each time, so the value always reflects the
        /// running match.
        /// </summary>
        T Field<T>(string name) => (T)typeof(MatchRunner).GetField(name, Private).GetValue(_runner);
        GameSimulation Sim => Field<GameSimulation>("_sim");
        SelectionController Sel => Field<SelectionController>("_selection");
        int Me => (int)typeof(MatchRunner).GetProperty("LocalPlayer", Private).GetValue(_runner);
        /// <summary>
        /// Finds the first alive building of the local player with that definition name. First
        /// throws when there is none, which is how a bare Own call asserts that a building exists.
        /// </summary>
        int Own(string name) => Enumerable.Range(0, Sim.Buildings.Count).First(b => Sim.Buildings[b].Alive && Sim.Buildings[b].Owner == Me && Sim.Buildings[b].Def.Name == name);
        /// <summary>
        /// Alive is not checked here, so this can return a destroyed enemy building.
        /// </summary>
        int Theirs => Enumerable.Range(0, Sim.Buildings.Count).First(b => Sim.Buildings[b].Owner != Me);
        // The nearest resource of a kind to worker 0.
        Vector3 Near(ResourceKind k) => Enumerable.Range(0, Sim.Resources.Count).Where(n => Sim.Resources.Amount(n) > 0 && Sim.Resources.Kind(n) == k)
            .Select(n => W(Sim.Resources.Center(n))).OrderBy(n => (n - W(Sim.Units.Position[0])).sqrMagnitude).First();
        /// <summary>
        /// The host's text rendering of the visible UI, re-read on each access.
        /// </summary>
        string Screen => (string)Host("ScreenText");
        /// <summary>
        /// The selection is compared as unit indices joined by commas, so order matters and an
        /// empty selection reads "".
        /// </summary>
        void Is(string selected) => Assert.Equal(selected, string.Join(",", Sel.Selected));
        /// <summary>
        /// Each text only has to be a substring somewhere on the screen.
        /// </summary>
        void Shows(params string[] texts) { foreach (var t in texts) Assert.Contains(t, Screen); }
        // The orders given since the last call, as "Type:units".
        string Sent() { var s = string.Join(" ", _sent.Select(c => c.Type + ":" + string.Join(",", c.Units))); _sent.Clear(); return s; }
        static Mouse M => Mouse.current;
        static Keyboard K => Keyboard.current;

        /// <summary>
        /// The fixed arguments make a small two-player single-player match with the AI off; a
        /// test's own arguments are appended after them.
        /// </summary>
        void Play(params string[] args)
        {
            // Points asset loading at the test output's copy of StreamingAssets before the boot
            // reads any data.
            Application.streamingAssetsPath = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
            Player.Boot(new[] { "WarOfTimes", "-wotMode", "sp", "-wotAi", "off", "-wotSize", "Small", "-wotPlayers", "2", "-wotLobby", "127.0.0.1:9" }
                .Concat(args).ToArray(), "Match", s => Host("Build", s));
            // The runner exists only after Boot has built the scene, so every Field-based helper
            // depends on Play having run first.
            _runner = UnityEngine.Object.FindAnyObjectByType<MatchRunner>();
            // The 45 frames let the match settle before recording starts, so orders issued during
            // them are not seen by Sent.
            Frames(45); Sel.Submit += _sent.Add;
        }

        /// <summary>
        /// Each frame advances 1/30 s, and the input action runs only on the first of the n frames.
        /// </summary>
        void Frames(int n, Action input = null) { for (int i = 0; i < n; i++) Player.Frame(1f / 30f, i == 0 ? input : null); }
        /// <summary>
        /// Three frames: modifiers and the button go down together, the button comes up, then the
        /// modifiers come up. The game therefore sees the modifier still held when the button is
        /// released.
        /// </summary>
        void Press(ButtonControl b, params Key[] held)
        { Frames(1, () => { foreach (var h in held) K[h].Set(true); b.Set(true); }); Frames(1, () => b.Set(false)); Frames(1, () => { foreach (var h in held) K[h].Set(false); }); }
        void Tap(params Key[] keys) { foreach (var k in keys) Press(K[k]); }
        /// <summary>
        /// Twenty frames of a held key let continuous actions such as panning or rotating build up.
        /// </summary>
        void Hold(Key k) { Frames(20, () => K[k].Set(true)); Frames(1, () => K[k].Set(false)); }
        void MoveTo(Vector2 p) => Frames(1, () => M.position.value = p);
        /// <summary>
        /// Hands the host a line of its own input script: the text is split into at most three
        /// parts, with an empty list for the buttons.
        /// </summary>
        void Line(string line) => Frames(1, () => Host("Press", line.Split(' ', 3), new List<ButtonControl>())); // a line of the host's input script
        /// <summary>
        /// When no button is given, the left mouse button is used.
        /// </summary>
        void Click(Vector2 p, ButtonControl b = null, params Key[] held) { MoveTo(p); Press(b ?? M.leftButton, held); }
        void Drag(Vector2 a, Vector2 b, ButtonControl button)
        {
            // The press happens at the start point, then the pointer moves in five steps to the
            // end. The release comes at the end, followed by 20 frames to let the result settle.
            MoveTo(a); Frames(1, () => button.Set(true));
            for (int i = 1; i <= 5; i++) MoveTo(Vector2.Lerp(a, b, i / 5f));
            Frames(1, () => button.Set(false)); Frames(20);
        }
        // A button the screen shows, by its text as the host writes it, or by class.
        void Button(string text = null, string cls = null)
        { ((IEnumerable<UI.VisualElement>)Host("Shown")).OfType<UI.Button>().First(b => cls != null ? b.ClassListContains(cls) : (string)Host("Text", b) == text).Click(); Frames(1); }
        void Minimap(Vector3 world)
        {
            // The world width is the map's tile width times the tile size, and the minimap is size
            // pixels across.
            float size = Field<float>("_minimapSize"), map = Sim.Map.Width * T;
            // Converts world x and z to minimap pixels, with z flipped because the minimap's y
            // grows downward. A point at half the map width and z = 0 maps to (size/2, size). The
            // 30 frames let the camera travel there.
            Line($"0 point minimap {(int)(world.x / map * size)} {(int)(size - world.z / map * size)}"); Frames(30);
        }

        // Where the camera shows a unit (its body, as the game picks it), a building or a point on the ground.
        Vector2 At(int unit) => At(Field<UnitRenderer>("_units").Position[unit] + Vector3.up * 0.9f);
        /// <summary>
        /// A building's screen point is its centre raised to the ground height there.
        /// </summary>
        Vector2 AtB(int b) => At(W(Sim.Buildings[b].Center));
        /// <summary>
        /// Yields screen pixels with the origin at the bottom left, the same space the mouse
        /// position uses.
        /// </summary>
        Vector2 At(Vector3 world) => Camera.main.WorldToScreenPoint(world);
        Vector3 W(FixVec2 p) => W(p.X.ToFloat(), p.Z.ToFloat());
        /// <summary>
        /// Takes its height from the world view's ground, so points sit on the terrain and not at y
        /// = 0.
        /// </summary>
        Vector3 W(float x, float z) => new Vector3(x, Field<WorldView>("_world").GroundHeight(x, z), z);
        static float T => TerrainMeshBuilder.TileSize;
        /// <summary>
        /// The centre of tile t, shifted dx tiles along x.
        /// </summary>
        Vector3 Tile((int x, int y) t, int dx = 0) => W((t.x + dx + 0.5f) * T, (t.y + 0.5f) * T);
        // The nearest tile to worker 0 where n of a building fit in a row.
        (int x, int y) Site(string building, int n = 1)
        {
            // Worker 0's tile is found by dividing its world position by the tile size.
            int def = Sim.Data.Buildings.First(d => d.Name == building).Index, ux = (int)(W(Sim.Units.Position[0]).x / T), uy = (int)(W(Sim.Units.Position[0]).z / T);
            // Squares grow from radius 4, and each is scanned whole in row order, inner tiles
            // included. The result is therefore the first fitting tile in row order within the
            // smallest square that holds one, not strictly the closest. A row of n requires each
            // of the tiles x..x+n-1 on row y to pass placement.
            for (int r = 4; ; r++)
                for (int y = uy - r; y <= uy + r; y++)
                    for (int x = ux - r; x <= ux + r; x++)
                        if (Enumerable.Range(0, n).All(i => Sim.CheckPlacement(Me, def, x + i, y) == PlacementResult.Ok)) return (x, y);
        }
        /// <summary>
        /// F6, then B and H, enter house placement. The click puts it on the site found for worker
        /// 0, and ten frames let the foundation appear.
        /// </summary>
        void PlaceHouse() { Tap(Key.F6, Key.B, Key.H); Click(At(Tile(Site("House")))); Frames(10); }

        [Fact]
        public void SelectionByClickBoxKeysAndChips()
        {
            // The unit numbers in the trailing comment are the ones every test relies on.
            Play(); // units 0-3 are workers, 4 the scout, 5 the general
            Click(At(0)); Is("0"); Shows("25/25 HP");
            Click(At(1), null, Key.LeftShift); Is("0,1");
            Click(At(1)); Click(At(1)); Is("0,1,2,3"); // double-click: the kind on screen
            Tap(Key.Escape); Is("");
            // A box of ±80 pixels around worker 0 takes in all the workers and the scout, but not
            // the general.
            Drag(At(0) - new Vector2(80, 80), At(0) + new Vector2(80, 80), M.leftButton); Is("0,1,2,3,4");
            // Ctrl+A adds the general, selecting all six.
            Press(K[Key.A], Key.LeftCtrl); Is("0,1,2,3,4,5");
            // Ctrl+1 stores the selection in group 1, Escape clears it, and 1 recalls it.
            Press(K[Key.Digit1], Key.LeftCtrl); Tap(Key.Escape, Key.Digit1); Is("0,1,2,3,4,5");
            Hold(Key.W); Tap(Key.Digit1, Key.Digit1); Frames(20); // twice: the camera jumps to the group
            // The camera's focus must end within 4 units of worker 2 after first being panned away
            // with W.
            Assert.True((Field<RtsCamera>("_rig").Focus - W(Sim.Units.Position[2])).magnitude < 4);
            Tap(Key.Escape); Button("1 6"); Is("0,1,2,3,4,5"); // the group's chip
            // The Period key selects worker 0 alone.
            Tap(Key.Period); Is("0");
            Button("4"); Is("1"); // the top bar's idle workers: the next one
            // F1 selects the scout.
            Tap(Key.F1); Is("4");
            // The Comma key selects the four workers.
            Tap(Key.Comma); Is("0,1,2,3");
            Button(cls: "armybar__btn"); Is("4"); // the army chip
            // F5 finds nothing to select and says so.
            Tap(Key.F5); Shows("None of those");
        }

        [Fact]
        public void OrdersByRightClickAndKeys()
        {
            // Fog is off so an enemy unit can be picked later without scouting.
            Play("-wotFog", "None");
            Vector3 here = W(Sim.Units.Position[0]);
            // The first click selects worker 0, and the right-click on open ground is sent as
            // Move.
            Click(At(0)); Click(At(here + new Vector3(6, 0, 0)), M.rightButton); Assert.Equal("Move:0", Sent());
            Click(At(Near(ResourceKind.Berries)), M.rightButton);
            // Thirty frames give the worker time to take the berry order.
            Frames(30); Assert.Equal(WorkerTask.Gather, Sim.Workers.TaskOf(0));
            // X, H, G and V send Stop, HoldPosition, SetFormation and SetStance, and after them
            // formation and stance both read 1.
            Tap(Key.X, Key.H, Key.G, Key.V); Frames(10); Assert.Equal((1, 1), (Sim.Units.FormationOf[0], Sim.Units.StanceOf[0]));
            Click(At(5)); // the general
            // T arms an attack-move, and the left-click on the ground sends it for the general.
            Tap(Key.T); Click(At(here - new Vector3(6, 0, 0)));
            // A right-click on the own town centre with the general selected is sent as Garrison.
            Click(AtB(Own("Town Centre")), M.rightButton);
            PlaceHouse();
            Click(At(1)); Click(AtB(Own("House")), M.rightButton); // a second worker to the foundation
            // Build:0,1,2,3 comes from PlaceHouse, and the later right-click sends worker 1 onto
            // the foundation as a Gather order.
            Assert.Equal("Gather:0 Stop:0 HoldPosition:0 SetFormation:0 SetStance:0 AttackMove:5 Garrison:5 Build:0,1,2,3 Gather:1", Sent());
            Frames(10); Assert.Equal(WorkerTask.Build, Sim.Workers.TaskOf(1));
            int theirs = Theirs;
            Click(At(4)); Minimap(W(Sim.Buildings[theirs].Center)); // the scout, and the minimap to the enemy
            Click(AtB(theirs), M.rightButton);
            // A right-click on the first active enemy unit.
            Click(At(Enumerable.Range(0, Sim.Units.Count).First(u => Sim.Units.IsActive(u) && Sim.Units.Owner[u] != Me)), M.rightButton);
            Assert.Equal("Attack:4 Attack:4", Sent()); // the building, then a unit
        }

        [Fact]
        public void CommandGridTrainsResearchesAndPlacesBuildingsWallsAndGates()
        {
            Play();
            int tc = Own("Town Centre");
            // While the house is hovered over the town centre, the placement preview reports the
            // blocked spot.
            Tap(Key.F6, Key.B, Key.H); MoveTo(AtB(tc)); Frames(1); Shows("Placing House", "A building is in the way");
            // A click on a blocked spot places nothing and sends no order.
            Click(AtB(tc)); Assert.Equal("", Sent());
            Click(At(Tile(Site("House")))); Frames(10); Own("House");
            var wall = Site("Palisade Wall", 5);
            // The grid path reaches the same building as the B and Z keys.
            Button("Build"); Button("2 Z"); // the grid's cell, as B then Z
            // A wall spanning five tiles along x shows its piece count and length before it is
            // confirmed.
            Click(At(Tile(wall))); MoveTo(At(Tile(wall, 4))); Frames(1); Shows("Palisade Wall: 5 pieces, 10 m, 10 wood");
            // The second click fixes the end, and Enter confirms the wall.
            Click(At(Tile(wall, 4))); Tap(Key.Enter); Frames(10);
            // The gate goes on the middle piece of the wall just placed.
            Tap(Key.B, Key.G); Click(At(Tile(wall, 2)));
            Assert.Equal("Build:0,1,2,3 BuildWall:0,1,2,3 PlaceGate:0,1,2,3", Sent());
            Click(AtB(tc)); Shows("[50 Z]");
            // The screen text starts with the food count, which drops to 150 once Z queues a
            // worker.
            Tap(Key.Z); Frames(10); Assert.StartsWith("150\n", Screen); Shows("[Worker 0:0"); // food paid; the production dock
            Button("Research"); Shows("Research  ·  at any of your buildings");
            // The "150 50" research button sends Research; Train came from Z.
            Button("150 50"); Assert.Equal("Train: Research:", Sent());
        }

        [Fact]
        public void BuildingPanelGarrisonsRalliesCancelsAndDeletes()
        {
            Play();
            int tc = Own("Town Centre");
            Click(At(5)); Click(AtB(tc), M.rightButton); // the general goes in
            // The loop waits up to 300 frames for the general to enter.
            for (int i = 0; i < 300 && Sim.Buildings[tc].Garrison.Count == 0; i++) Frames(1);
            Click(AtB(tc)); Shows("garrison 1/10");
            // The rally toggle moves from no group to group 1.
            Button("Ungarrison (1)"); Button("Rally group: none"); Shows("[Rally group 1]");
            // With the building selected, a right-click on the ground sets its rally point.
            Click(At(Tile(Site("Palisade Wall"))), M.rightButton); Frames(10); Shows("rally: a point");
            // Two workers are queued, and the queue-item button cancels one of them.
            Tap(Key.Z, Key.Z); Frames(10);
            Button(cls: "queue-item"); Frames(10);
            Assert.Equal("Garrison:5 Ungarrison: SetRally: Train: Train: CancelTrain:", Sent());
            // The loop waits up to 400 frames for a trained unit to join group 1 through the
            // rally.
            for (int i = 0; i < 400 && Sel.ControlGroup(1).Count == 0; i++) Frames(1);
            Shows("[1 1]"); // the trained worker joined group 1
            Button("Research"); Button("150 50"); Frames(10); Shows("Researching");
            // Delete asks for a second click before it sends anything.
            Button("Cancel"); Button("Delete"); Shows("[Click again to delete]");
            Button("Click again to delete"); Assert.Equal("Research: CancelResearch: Delete:", Sent());
            // Once deleted, the building is no longer selected.
            Assert.Equal(-1, Sel.SelectedBuilding);
        }

        [Fact]
        public void HudAlertsAndCameraAnswerTheMouseAndKeys()
        {
            Play();
            var rig = Field<RtsCamera>("_rig");
            var house = Site("House");
            PlaceHouse();
            // The loop waits up to 900 frames for the house to finish, so its alert and population
            // cap appear.
            for (int i = 0; i < 900 && !Sim.Buildings[Own("House")].Complete; i++) Frames(1);
            Frames(5); Shows("House finished]", "6/15"); // the alert; the top bar's population
            Vector3 focus = rig.Focus;
            // Holding W pans the focus more than 5 units forward.
            Hold(Key.W); Assert.True(rig.Focus.z > focus.z + 5);
            // Space jumps to the latest alert, the finished house.
            Tap(Key.Space); Frames(20); Assert.True((rig.Focus - Tile(house)).magnitude < 6); // to the newest alert
            float distance = rig.Distance;
            // One scroll step from the script, followed by a zeroed wheel, must zoom in by more
            // than 5 %.
            Line("0 scroll 1"); Frames(20, () => M.scroll.value = Vector2.zero); Assert.True(rig.Distance < distance * 0.95f);
            Hold(Key.Q); Assert.True(Mathf.Abs(rig.Yaw) > 10);
            // Home resets the yaw to within 2 degrees.
            Tap(Key.Home); Frames(30); Assert.True(Mathf.Abs(rig.Yaw) < 2);
            focus = rig.Focus;
            // A right-drag pans the camera.
            Drag(new Vector2(960, 540), new Vector2(960, 340), M.rightButton); Assert.True(rig.Focus.z > focus.z + 5);
            Assert.Equal("Build:0,1,2,3", Sent()); // a drag is no order
            // A middle-drag of 150 pixels rotates the view by more than 30 degrees.
            Drag(new Vector2(960, 540), new Vector2(1110, 540), M.middleButton); Assert.True(Mathf.Abs(rig.Yaw) > 30);
            focus = rig.Focus;
            // A minimap jump to the point (40, 40) moves the focus more than 50 units.
            Minimap(new Vector3(40, 0, 40)); Assert.True((rig.Focus - focus).magnitude > 50);
        }

        [Fact]
        public void GeneralFallsAndIsRevivedFromTheArmyBar()
        {
            // Speed 8 shortens the walk and the death.
            Play("-wotFog", "None", "-wotSpeed", "8");
            int theirs = Theirs;
            Click(At(5)); Minimap(W(Sim.Buildings[theirs].Center));
            // The general is sent 100 pixels below the enemy centre on screen, into its arrows.
            Click(AtB(theirs) + new Vector2(0, -100), M.rightButton); // into the enemy town centre's arrows
            // The loop waits up to 3000 frames until a revive becomes possible.
            for (int i = 0; i < 3000 && !Sim.Generals.CanRevive(Me); i++) Frames(1);
            Button(cls: "armybar__btn"); // the revive button, before the army chips
            Assert.Equal("Move:5 ReviveGeneral:", Sent());
            Frames(30); Assert.True(Sim.Generals.IsReviving(Me));
        }

        [Fact]
        public void ASecondTownCentreIsMadeTheCapital()
        {
            // Speed 32 shortens the gathering and building.
            Play("-wotSpeed", "32");
            var me = Sim.Player(Me);
            int tc = Own("Town Centre");
            // With the town centre selected, the right-click sends SetRally and Shift+Z sends one
            // Train.
            Click(AtB(tc)); Click(At(Near(ResourceKind.Stone)), M.rightButton); Press(K[Key.Z], Key.LeftShift); // four to dig stone
            Click(At(3)); Click(At(Near(ResourceKind.Gold)), M.rightButton);
            // Comma selects the idle workers 0–2, which is why their later orders name those
            // three.
            Tap(Key.Comma); Click(At(Near(ResourceKind.Tree)), M.rightButton);                   // the idle three cut wood
            // Each step advances 2 frames, up to 600 frames, until a town centre can be paid for.
            for (int i = 0; i < 300 && !me.CanAfford(Sim.BuildingCost(Me, Sim.Buildings[tc].Def.Index)); i++) Frames(2);
            var site = Site("Town Centre");
            // B and C arm the town centre, and the click lands 2.2 tiles into the found site on
            // each axis.
            Tap(Key.B, Key.C); Click(At(W((site.x + 2.2f) * T, (site.y + 2.2f) * T))); Frames(5);
            // The new building is the last one in the list.
            int tc2 = Sim.Buildings.Count - 1;
            for (int i = 0; i < 300 && !Sim.Buildings[tc2].Complete; i++) Frames(2);
            // Workers 0–2 are still selected after building, so this second Gather names them
            // again.
            Click(At(Near(ResourceKind.Stone)), M.rightButton);
            for (int i = 0; i < 300 && !me.CanAfford(Sim.Data.Combat.RelocateCost); i++) Frames(2);
            // The capital button carries its stone and gold cost in its text.
            Click(AtB(tc2)); Button("Make capital 200S 200G"); Frames(5);
            Assert.Equal("SetRally: Train: Gather:3 Gather:0,1,2 Build:0,1,2 Gather:0,1,2 RelocateCapital:", Sent());
            // The capital moves to the new town centre, and its panel says so.
            Assert.Equal(tc2, me.Capital); Shows("Town Centre  ·  Capital");
        }
    }
}
