using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using WarOfTimes.GameHost;
using WarOfTimes.Presentation.Match;
using WarOfTimes.Presentation.World;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Buildings;
using WarOfTimes.Sim.Economy;
using Xunit;
using Xunit.Abstractions;

namespace WarOfTimes.Tests
{
    /// <summary>A live single-player match commanded as a player does: the mouse moved to where the camera shows a
    /// unit or tile, clicks and keys held for a frame, the screen read as the game host writes it.</summary>
    [Collection(nameof(GameHostTests))]
    public class PlayTests : IDisposable
    {
        readonly string _dir = Directory.CreateTempSubdirectory("wot-play").FullName, _home = Environment.GetEnvironmentVariable("HOME");
        readonly List<string> _errors = new List<string>();
        readonly ITestOutputHelper _out;
        MatchRunner _runner;
        public PlayTests(ITestOutputHelper o)
        {
            _out = o;
            Directory.CreateDirectory(Path.Combine(_dir, "Documents"));
            Environment.SetEnvironmentVariable("HOME", _dir);
            Application.logMessageReceived += OnLog;
        }
        public void Dispose() { Application.logMessageReceived -= OnLog; Environment.SetEnvironmentVariable("HOME", _home); }
        void OnLog(string text, string stack, LogType type) { if (type == LogType.Exception || type == LogType.Error) _errors.Add(text + stack); }

        static MethodInfo HostMethod(string name) => typeof(Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
        T Field<T>(string name) => (T)typeof(MatchRunner).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_runner);
        GameSimulation Sim => Field<GameSimulation>("_sim");
        SelectionController Sel => Field<SelectionController>("_selection");
        /// <summary>The buttons the screen shows, with their text, as the game host lists them.</summary>
        IEnumerable<(UnityEngine.UIElements.Button b, string text)> Buttons => ((IEnumerable<UnityEngine.UIElements.VisualElement>)typeof(Program)
            .GetMethod("Shown", BindingFlags.NonPublic | BindingFlags.Static, Type.EmptyTypes).Invoke(null, null))
            .OfType<UnityEngine.UIElements.Button>().Select(b => (b, (string)HostMethod("Text").Invoke(null, new object[] { b })));
        void Button(string text) { Buttons.First(x => x.text == text).b.Click(); Frames(1); }
        void ButtonOf(string className) { Buttons.First(x => x.b.ClassListContains(className)).b.Click(); Frames(1); }
        string Screen => (string)HostMethod("ScreenText").Invoke(null, null);
        int Me => (int)typeof(MatchRunner).GetProperty("LocalPlayer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_runner);
        Mouse M => Mouse.current;
        Keyboard K => Keyboard.current;

        void Start(params string[] args)
        {
            Application.streamingAssetsPath = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
            Player.Boot(new[] { "WarOfTimes", "-wotMode", "sp", "-wotAi", "off", "-wotSize", "Small", "-wotPlayers", "2", "-wotLobby", "127.0.0.1:9" }
                .Concat(args).ToArray(), "Match", s => HostMethod("Build").Invoke(null, new object[] { s }));
            _runner = UnityEngine.Object.FindAnyObjectByType<MatchRunner>();
            Frames(5);
        }

        void Frames(int n, Action input = null) { for (int i = 0; i < n; i++) Player.Frame(1f / 30f, i == 0 ? input : null); }
        void Press(ButtonControl b, params ButtonControl[] held)
        {
            Frames(1, () => { foreach (var h in held) h.Set(true); b.Set(true); });
            Frames(1, () => b.Set(false));
            Frames(1, () => { foreach (var h in held) h.Set(false); });
        }
        void Tap(Key k, params Key[] held) => Press(K[k], held.Select(h => (ButtonControl)K[h]).ToArray());
        void MoveTo(Vector2 p) => Frames(1, () => M.position.value = p);
        void Click(Vector2 p, ButtonControl b = null, params Key[] held) { MoveTo(p); Press(b ?? M.leftButton, held.Select(h => (ButtonControl)K[h]).ToArray()); }
        void Drag(Vector2 a, Vector2 b, ButtonControl button = null)
        {
            button ??= M.leftButton;
            MoveTo(a);
            Frames(1, () => button.Set(true));
            Frames(1, () => M.position.value = Vector2.Lerp(a, b, 0.5f));
            Frames(1, () => M.position.value = b);
            Frames(1, () => button.Set(false));
        }
        /// <summary>Where the camera shows a unit (its body, as the game picks it) or a world point.</summary>
        Vector2 At(int unit) => At(Field<UnitRenderer>("_units").Position[unit] + Vector3.up * 0.9f);
        Vector2 At(Vector3 world) => Camera.main.WorldToScreenPoint(world);
        int[] Mine => Enumerable.Range(0, Sim.Units.Count).Where(u => Sim.Units.IsActive(u) && Sim.Units.Owner[u] == Me).ToArray();

        Vector3 W(WarOfTimes.Math.FixVec2 p) { var v = new Vector3(p.X.ToFloat(), 0, p.Z.ToFloat()); v.y = Field<WorldView>("_world").GroundHeight(v.x, v.z); return v; }
        Vector2 AtB(int b) => At(W(Sim.Buildings[b].Center));
        readonly List<WarOfTimes.Sim.Commands.Command> _sent = new List<WarOfTimes.Sim.Commands.Command>();
        /// <summary>The orders the input gave since the last call, as "Type:units".</summary>
        string Sent() { string s = string.Join(" ", _sent.Select(c => c.Type + ":" + string.Join(",", c.Units))); _sent.Clear(); return s; }
        string Selected => string.Join(",", Sel.Selected);
        int Own(string building) => Enumerable.Range(0, Sim.Buildings.Count).First(b => Sim.Buildings[b].Alive && Sim.Buildings[b].Owner == Me && Sim.Buildings[b].Def.Name == building);

        /// <summary>The middle of tile (x, y) on the ground.</summary>
        Vector3 Tile(int x, int y) { float t = TerrainMeshBuilder.TileSize, wx = (x + 0.5f) * t, wz = (y + 0.5f) * t; return new Vector3(wx, Field<WorldView>("_world").GroundHeight(wx, wz), wz); }
        /// <summary>The nearest tile to a unit where a building of the kind fits, with room for a run of n in x.</summary>
        (int x, int y) Site(int unit, string building, int n = 1)
        {
            var def = Sim.Data.Buildings.First(d => d.Name == building);
            float t = TerrainMeshBuilder.TileSize;
            int ux = (int)(Sim.Units.Position[unit].X.ToFloat() / t), uy = (int)(Sim.Units.Position[unit].Z.ToFloat() / t);
            for (int r = 4; ; r++)
                for (int y = uy - r; y <= uy + r; y++)
                    for (int x = ux - r; x <= ux + r; x++)
                        if (Enumerable.Range(0, n).All(i => Sim.CheckPlacement(Me, def.Index, x + i, y) == PlacementResult.Ok)) return (x, y);
        }
        void Play(params string[] args) { Start(args); Frames(40); Sel.Submit += _sent.Add; }

        [Fact]
        public void SelectionByClickBoxKeysAndChips()
        {
            Play();
            int[] me = Mine; // four workers, a scout, the general
            Click(At(me[0]));
            Assert.Equal("0", Selected);
            Assert.Contains("25/25 HP", Screen);
            Click(At(me[1]), null, Key.LeftShift);
            Assert.Equal("0,1", Selected);
            Click(At(me[1])); Frames(3); Click(At(me[1]));   // double-click: every worker on screen
            Assert.Equal("0,1,2,3", Selected);
            Tap(Key.Escape);
            Assert.Equal("", Selected);
            Drag(At(me[0]) + new Vector2(-80, -80), At(me[0]) + new Vector2(80, 80));
            Assert.Equal("0,1,2,3,4", Selected);
            Tap(Key.A, Key.LeftCtrl);
            Assert.Equal("0,1,2,3,4,5", Selected);
            Tap(Key.Digit1, Key.LeftCtrl); Tap(Key.Escape); Tap(Key.Digit1);
            Assert.Equal("0,1,2,3,4,5", Selected);
            Tap(Key.Escape); Button("1 6");                        // the group's chip
            Assert.Equal("0,1,2,3,4,5", Selected);
            Tap(Key.Period);
            Assert.Equal("0", Selected);
            Tap(Key.F1);
            Assert.Equal("4", Selected);
            Tap(Key.Comma);
            Assert.Equal("0,1,2,3", Selected);
            Tap(Key.Escape);
            _out.WriteLine(Screen);
        }

        [Fact]
        public void OrdersByRightClickAndKeys()
        {
            Play("-wotFog", "None");
            int worker = Mine[0];
            Vector3 here = W(Sim.Units.Position[worker]);
            Click(At(worker));
            Click(At(here + new Vector3(6, 0, 0)), M.rightButton);
            Assert.Equal("Move:0", Sent());
            int node = Enumerable.Range(0, Sim.Resources.Count).Where(n => Sim.Resources.Amount(n) > 0).OrderBy(n => (W(Sim.Resources.Center(n)) - here).sqrMagnitude).First();
            Click(At(W(Sim.Resources.Center(node))), M.rightButton);
            Assert.Equal("Gather:0", Sent());
            Frames(30);
            Assert.Equal(WorkerTask.Gather, Sim.Workers.TaskOf(worker));
            Tap(Key.X); Tap(Key.H); Tap(Key.G); Tap(Key.V);
            Assert.Equal("Stop:0 HoldPosition:0 SetFormation:0 SetStance:0", Sent());
            Frames(10);
            Assert.Equal((1, 1), (Sim.Units.FormationOf[worker], Sim.Units.StanceOf[worker]));
            Click(At(Mine[5]));  // the general
            Tap(Key.T); Click(At(here + new Vector3(-6, 0, 0)));
            Assert.Equal("AttackMove:5", Sent());
            Click(AtB(Own("Town Centre")), M.rightButton);
            Assert.Equal("Garrison:5", Sent());
            Click(At(worker)); Tap(Key.B); Tap(Key.H);
            var (hx, hy) = Site(worker, "House");
            Click(At(Tile(hx, hy))); Frames(10);
            Click(At(Mine[1])); Click(AtB(Own("House")), M.rightButton);   // a worker joins the foundation
            Assert.Equal("Build:0 Gather:1", Sent());
            Frames(10);
            Assert.Equal(WorkerTask.Build, Sim.Workers.TaskOf(Mine[1]));
            int enemyTc = Enumerable.Range(0, Sim.Buildings.Count).First(b => Sim.Buildings[b].Owner != Me);
            Click(At(Mine[4]));                                     // the scout, then the minimap to the enemy
            Vector3 e = W(Sim.Buildings[enemyTc].Center);
            float size = Field<float>("_minimapSize"), world = Sim.Map.Width * TerrainMeshBuilder.TileSize;
            var local = new Vector3(e.x / world * size, size - e.z / world * size, 0);
            var minimap = Field<UnityEngine.UIElements.VisualElement>("_minimapEl");
            minimap.SendEvent(new UnityEngine.UIElements.PointerDownEvent { localPosition = local });
            minimap.SendEvent(new UnityEngine.UIElements.PointerUpEvent { localPosition = local });
            Frames(30);
            Click(AtB(enemyTc), M.rightButton);
            int enemy = Enumerable.Range(0, Sim.Units.Count).First(u => Sim.Units.IsActive(u) && Sim.Units.Owner[u] != Me);
            Click(At(enemy), M.rightButton);
            Assert.Equal("Attack:4 Attack:4", Sent());   // the building, then the unit
            Assert.Empty(_errors);
        }

        [Fact]
        public void CommandGridTrainsResearchesAndPlacesBuildingsWallsAndGates()
        {
            Play();
            int worker = Mine[0], tc = Own("Town Centre");
            Vector3 here = W(Sim.Units.Position[worker]);
            Tap(Key.F6); Tap(Key.B); Tap(Key.H);
            MoveTo(AtB(tc)); Frames(2);
            Assert.Contains("A building is in the way", Screen);
            Click(AtB(tc));
            Assert.Equal("", Sent());
            Click(At(here + new Vector3(12, 0, 12)));
            Assert.Equal("Build:0,1,2,3", Sent());
            Frames(10);
            Assert.Equal("House", Sim.Buildings[Sim.Buildings.Count - 1].Def.Name);
            var (wx, wy) = Site(worker, "Palisade Wall", 5);
            Button("Build"); Button("2 Z");                        // the grid's cell, as B then Z would
            Click(At(Tile(wx, wy))); MoveTo(At(Tile(wx + 4, wy))); Frames(1);
            Assert.Contains("Palisade Wall: 5 pieces, 10 m, 10 wood", Screen);
            Click(At(Tile(wx + 4, wy))); Tap(Key.Enter);
            Assert.Equal("BuildWall:0,1,2,3", Sent());
            Frames(10);
            Tap(Key.B); Tap(Key.G); Click(At(Tile(wx + 2, wy)));
            Assert.Equal("PlaceGate:0,1,2,3", Sent());
            Click(AtB(tc));
            Assert.Equal(tc, Sel.SelectedBuilding);
            Assert.Contains("Town Centre  ·  Capital", Screen);
            Tap(Key.Z);
            Assert.Equal("Train:", Sent());
            Button("Research");
            Assert.Contains("Research  ·  at any of your buildings", Screen);
            Button("150 50");
            Assert.Equal("Research:", Sent());
            Frames(10);
            Assert.Contains("Queue", Screen);
            _out.WriteLine(Screen);
            Assert.Empty(_errors);
        }

        [Fact]
        public void BuildingPanelGarrisonsRalliesCancelsAndDeletes()
        {
            Play();
            int tc = Own("Town Centre");
            Click(At(Mine[5])); Click(AtB(tc), M.rightButton);   // the general goes in
            Assert.Equal("Garrison:5", Sent());
            for (int i = 0; i < 300 && Sim.Buildings[tc].Garrison.Count == 0; i++) Frames(1);
            Click(AtB(tc));
            Assert.Contains("garrison 1/10", Screen);
            Button("Ungarrison (1)");
            Assert.Equal("Ungarrison:", Sent());
            Button("Rally group: none");
            Assert.Contains("[Rally group 1]", Screen);
            var (rx, ry) = Site(Mine[0], "Palisade Wall");
            Click(At(Tile(rx, ry)), M.rightButton);
            Assert.Equal("SetRally:", Sent());
            Frames(10);
            Assert.Contains("rally: a point", Screen);
            Tap(Key.Z); Tap(Key.Z); Frames(10); Sent();
            ButtonOf("queue-item"); Frames(10); ButtonOf("queue-item"); Frames(10);
            Assert.Equal("CancelTrain: CancelTrain:", Sent());
            Assert.Contains("empty", Screen);
            Button("Research"); Button("150 50"); Frames(10);
            Assert.Contains("Researching", Screen);
            Button("Cancel");
            Assert.Equal("Research: CancelResearch:", Sent());
            Button("Delete");
            Assert.Contains("[Click again to delete]", Screen);
            Button("Click again to delete");
            Assert.Equal("Delete:", Sent());
            Assert.Equal(-1, Sel.SelectedBuilding);
            Assert.Empty(_errors);
        }

        [Fact]
        public void HudAndCameraAnswerTheMouseAndKeys()
        {
            Play();
            var rig = Field<RtsCamera>("_rig");
            Click(AtB(Own("Town Centre"))); Tap(Key.Z); Frames(10);
            Assert.StartsWith("150\n", Screen);                     // food paid
            Assert.Contains("[Worker 0:0", Screen);                 // the production dock
            Tap(Key.Escape);
            Button("4");                                            // the top bar's idle workers
            Assert.Equal("0", Selected);
            ButtonOf("armybar__btn");                               // the army chip
            Assert.Equal("4", Selected);
            Tap(Key.F5);
            Assert.Contains("None of those", Screen);
            Tap(Key.F6); Tap(Key.B); Tap(Key.H);
            var (hx, hy) = Site(Mine[0], "House");
            Click(At(Tile(hx, hy))); Frames(10);
            int house = Own("House");
            for (int i = 0; i < 900 && !Sim.Buildings[house].Complete; i++) Frames(1);
            Frames(5);
            Assert.Contains("House finished", Screen);
            Assert.Contains("7/", Screen);
            _out.WriteLine(Screen);

            Vector3 focus = rig.Focus;
            Frames(20, () => K[Key.W].Set(true)); Frames(1, () => K[Key.W].Set(false));
            Assert.True(rig.Focus.z > focus.z + 5, $"W: {focus} -> {rig.Focus}");
            Tap(Key.Space); Frames(20);
            Assert.True((rig.Focus - Tile(hx, hy)).magnitude < 6, $"Space: {rig.Focus} vs {Tile(hx, hy)}");
            float distance = rig.Distance;
            Frames(1, () => M.scroll.value = new Vector2(0, 1)); Frames(20, () => M.scroll.value = Vector2.zero);
            Assert.True(rig.Distance < distance * 0.95f, $"wheel: {distance} -> {rig.Distance}");
            Frames(20, () => K[Key.Q].Set(true)); Frames(1, () => K[Key.Q].Set(false));
            Assert.True(System.Math.Abs(rig.Yaw) > 10, $"Q: {rig.Yaw}");
            Tap(Key.Home); Frames(30);
            Assert.True(System.Math.Abs(rig.Yaw) < 2, $"Home: {rig.Yaw}");
            Vector2 mid = new Vector2(960, 540);
            focus = rig.Focus;
            Drag(mid, mid + new Vector2(0, -200), M.rightButton); Frames(10);
            Assert.True(rig.Focus.z > focus.z + 5, $"drag: {focus} -> {rig.Focus}");
            Assert.Equal("", Sent().Replace("Build:0,1,2,3", "").Replace("Train:", "").Trim());  // a drag is no order
            focus = rig.Focus;
            Frames(1, () => M.middleButton.Set(true)); for (int i = 0; i < 5; i++) Frames(1, () => M.position.value += new Vector2(30, 0));
            Frames(20, () => M.middleButton.Set(false));
            Assert.True(System.Math.Abs(rig.Yaw) > 30, $"middle drag: {rig.Yaw}");
            var minimap = Field<UnityEngine.UIElements.VisualElement>("_minimapEl");
            float size = Field<float>("_minimapSize");
            minimap.SendEvent(new UnityEngine.UIElements.PointerDownEvent { localPosition = new Vector3(size * 0.9f, size * 0.1f, 0) });
            minimap.SendEvent(new UnityEngine.UIElements.PointerUpEvent { localPosition = new Vector3(size * 0.9f, size * 0.1f, 0) });
            Frames(5);
            Assert.True((rig.Focus - focus).magnitude > 50, $"minimap: {focus} -> {rig.Focus}");
            Assert.Empty(_errors);
        }
    }
}
