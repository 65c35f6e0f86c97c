/*
 * Holds the state of the match runner's menus, HUD, lobby, trailer shots, scripted bot and message
 * log as fields, plus small handlers that change that state or send orders through the selection.
 * Menu setters write the seed, seat counts and match options. The row handlers pass HUD row clicks
 * to the selection object. Trailer shots are gathered with the static Add helper into TrailerShot
 * records. Most counters start at negative sentinel values that no real index or turn can equal.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using WarOfTimes.AI;
using WarOfTimes.Math;
using WarOfTimes.Presentation.Settings;
using WarOfTimes.Presentation.UI;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Map;
using WarOfTimes.Sim.Vision;
using FogMode = WarOfTimes.Sim.Vision.FogMode;

namespace WarOfTimes.Presentation.Match
{
    public sealed partial class MatchRunner : MonoBehaviour
    {
        private enum Mode { Menu, Live, Replay }
        private enum HudTab { Orders, Build, Research }
        private enum MenuPage { Main, Skirmish, Online, Direct, Replays, Settings }
        internal enum TrailerLook { Dawn, Afternoon, Overcast, Smoke }

        /// <summary>
        /// Keys are lowercase ids and the default string comparer is ordinal and case-sensitive, so
        /// a lookup with "English" would not find the "english" entry.
        /// </summary>
        private static readonly Dictionary<string, string> CivBlurbs = new Dictionary<string, string>
        {
            { "english", "Farms cost 20% less and grow 10% more food." },
            { "chinese", "Research runs 20% faster. Two free workers with the pick, and workers train in three quarters of the time." },
            { "persian", "Mounted units cost 10% less and train 15% faster. Gold is gathered 10% faster and mines last longer." },
            { "russian", "Forest folk: wood is gathered faster." }
        };

        private static readonly string[] ResourceIds =
        {
            "food", "wood", "stone",
            "gold", "iron", "coal"
        };

        /// <summary>
        /// Minus one lies outside every valid array index, so it cannot be mistaken for a real
        /// building or tech choice.
        /// </summary>
        private int _civPickBuilding = -1;
        private int _civPickTech = -1;
        private float _dioramaOffset = 0.32f;
        private string _generalTip = "";

        // HUD refs, rebuilt with the layout.
        private readonly Button[] _tabButtons = new Button[3];
        /// <summary>
        /// Each entry pairs a progress bar with its label, so both can be updated from one list
        /// index.
        /// </summary>
        private readonly List<(VisualElement bar, Label left)> _prodBars =
            new List<(VisualElement, Label)>();
        /// <summary>
        /// These three arrays share an index and have eight slots, the same length as _aiLevels and
        /// _aiPersonalities.
        /// </summary>
        private readonly Button[] _armyButtons = new Button[8];
        private readonly Label[] _armyCounts = new Label[8];
        private readonly int[] _armyTally = new int[8];
        private readonly List<VisualElement> _captureBars = new List<VisualElement>();

        private readonly List<Cell> _cells = new List<Cell>();
        /// <summary>
        /// Casting minus one gives a value that matches no declared MenuPage, so it differs from
        /// every real page until one is assigned.
        /// </summary>
        private MenuPage _builtPage = (MenuPage)(-1);
        private float _loadedAt = -1f;

        private int _tip = -1;
        private float _tSpeed = 1f;
        private readonly List<Command> _tOrders = new List<Command>();
        private readonly HashSet<string> _tFired = new HashSet<string>();
        private List<int> _tA = new List<int>();
        private List<int> _tB = new List<int>();
        private List<int> _tC = new List<int>();
        private int _tGate = -1;
        private int _tTower = -1;

        private readonly SettingsScreen _settings = new SettingsScreen();
        private ulong _seed = 1;
        private int _players = 4;
        private int _humans = 2;
        private int _port = 7777;
        private string _address = "127.0.0.1";
        /// <summary>
        /// Each element is nullable, so a seat can hold no difficulty at all; every one of the
        /// eight starts at Normal.
        /// </summary>
        private readonly AIDifficulty?[] _aiLevels = { AIDifficulty.Normal, AIDifficulty.Normal, AIDifficulty.Normal, AIDifficulty.Normal,
                                               AIDifficulty.Normal, AIDifficulty.Normal, AIDifficulty.Normal, AIDifficulty.Normal };
        private readonly AIPersonality?[] _aiPersonalities = { AIPersonality.Balanced, AIPersonality.Balanced, AIPersonality.Balanced, AIPersonality.Balanced,
                                                      AIPersonality.Balanced, AIPersonality.Balanced, AIPersonality.Balanced, AIPersonality.Balanced };
        private int _startSpeed = 100;
        private int _injectDesyncAt = -1;
        /// <summary>
        /// Starting at minus one hundred puts these times well before a match's first frames.
        /// </summary>
        private float _repairedAt = -100f;
        private float _rejoinRetryAt = -1f;
        private float _rejoinedAt = -100f;

        internal static string Keyed(GameAction a) { return K(a); }

        private void RowAttack() { _selection.ArmAttack(); }

        private void RowHoldPosition()
        {
            // The selection's current contents go out as a HoldPosition command through the same
            // Send path used for other orders.
            _selection.Send(Command.Simple(0, CommandType.HoldPosition, _selection.Selected.ToArray(), 0));
        }

        private void RowFormation() { _selection.CycleFormation(); }
        private void RowStance() { _selection.CycleStance(); }
        private void RowBattleCry() { _selection.BattleCry(); }

        private void RollSeed()
        {
            // Unity's integer Range excludes its upper bound, so the seed falls between 1 and
            // 999999 and is never zero.
            _seed = (ulong)UnityEngine.Random.Range(1, 1000000);
        }

        private void SetSize(MapSize v) { _size = v; }
        private void SetFog(FogMode v) { _fog = v; }
        private void SetStart(StartMode v) { _start = v; }

        /// <summary>
        /// Lowering the seat count also lowers the human count to match; with two humans,
        /// SetSeats(1) leaves one human. SetHumans does no such check.
        /// </summary>
        private void SetSeats(int v)
        {
            _players = v;
            _humans = System.Math.Min(_humans, _players);
        }

        private void SetHumans(int v) { _humans = v; }

        /// <summary>
        /// The helper is static, so it takes the shot list as an argument instead of writing to a
        /// field of the runner.
        /// </summary>
        private static void Add(string id, float seconds, TrailerLook look,
            Func<MatchRunner, AIMatch> build,
            Action<MatchRunner, float> direct, List<TrailerShot> shots)
        {
            shots.Add(new TrailerShot
            {
                Id = id, Seconds = seconds, Look = look, Build = build, Direct = direct
            });
        }

        /// <summary>
        /// Berries appear twice, so a uniform pick by index from this array lands on Berries twice
        /// as often as on Gold or Coal.
        /// </summary>
        private static readonly ResourceKind[] BotKinds =
        {
            ResourceKind.Berries, ResourceKind.Berries, ResourceKind.Gold, ResourceKind.Coal
        };

        /// <summary>
        /// Each braced name in these tips, such as {BuildMenu}, also appears in TipKeys below.
        /// </summary>
        private static readonly string[] Tips =
        {
            "Leaving the Ancient era you pick your civilisation: English, Chinese, Persian or Russian.",
            "Idle workers near your buildings help build and repair them.",
            "{BuildMenu} with nothing selected sends the nearest idle workers to build.",
            "Walls are laid corner by corner; a gate goes onto a wall you already have.",
            "A building that is researching trains nothing until the research is done.",
            "English Celtic Warbands charge with a battle cry ({BattleCry}); it has a cooldown.",
            "Persian riders cost less and move faster, and Royal Road Stations speed up your units nearby.",
            "The Chinese Great Wall replaces the palisade for every wall laid after the pick.",
            "A Russian Gord is a cheap town centre that raises its own palisade ring when it is finished.",
            "Fishing boats unload only at a dock on their own stretch of water.",
            "Every match is saved as a replay: watch it from the menu, at any speed.",
            "{Menu} opens the settings during a match; you can rebind every key there.",
            "{IdleWorker} jumps to an idle worker.",
        };

        // Only these are rebindable, so only these can appear inside a tip.
        private static readonly string[] TipKeys = { "BuildMenu", "BattleCry", "Menu", "IdleWorker" };

        private string _lobbyAddress = "203.0.113.10:37325";
        private string _joinCode = "";
        private string _matchName = "War of Times match";
        private readonly MatchFeed _feed = new MatchFeed();
        private Pcg32 _botRng = new Pcg32(1, 3);
        /// <summary>
        /// These turn markers start at different negative values: minus 1, minus 100 and minus
        /// 1000, so each lies that far before turn zero.
        /// </summary>
        private int _botTurn = -1;
        private int _botTrainTurn = -100;
        private int _botBuildTurn = -100;
        private int _botAttackTurn = -1000;
        private readonly Dictionary<int, int> _botOrdered = new Dictionary<int, int>();
        private int _deleteArmedFor = -1;
        /// <summary>
        /// These three lists are parallel, one entry per log line; adding to one without the others
        /// would pair text with the wrong time or debug flag.
        /// </summary>
        private readonly List<string> _log = new List<string>();
        private readonly List<float> _logTimes = new List<float>();
        private readonly List<bool> _logDebug = new List<bool>();

        private float _speed = 1f;

        private int _propsTurn = -1;
        private int _seekTo = -1;
        private int _shotUnit = -1, _shotTick = -1;

        /// <summary>
        /// Cell is a struct, so an element read from _cells is a copy; a change must be written
        /// back through the list index to last.
        /// </summary>
        struct Cell
        {
            public string Icon;
            public string Key;
            public TipCard Tip;
            public bool Enabled;
            public bool Lit;
            public bool Lock;        // padlock hint
            public System.Action Click;
        }
    }

    /// <summary>
    /// Describes one trailer shot: Build receives the runner and returns the AIMatch to run, and
    /// Direct receives the runner and a float value.
    /// </summary>
    internal sealed class TrailerShot
    {
        public string Id;
        public float Seconds;
        public MatchRunner.TrailerLook Look;
        public Func<MatchRunner, AIMatch> Build;
        public Action<MatchRunner, float> Direct;
    }
}
