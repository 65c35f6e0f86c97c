using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using WarOfTimes.Data;
using WarOfTimes.Presentation.Settings;
using WarOfTimes.Presentation.World;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Map;

namespace WarOfTimes.Presentation.Match
{
    using Math = System.Math;

    // Every sound the match makes, which clip, how loud, and which ones group up so a
    // thousand arrows read as a wave of arrows and not a thousand arrows.
    //
    // The sim reports what happened. This class decides what the player hears. Nothing
    // downstream of the sim reads back from here, so sound can never diverge two games.
    //
    // Everything is a cue: a name, a pool of clips, a volume, a gap, a pitch jitter,
    // a priority and a range.
    public sealed class MatchAudio : IDisposable
    {
        // World sounds and UI sounds have voices of their own, so an era fanfare can
        // duck the world without ducking itself.
        private const int WorldVoices = 20;
        private const int UiVoices = 4;
        private const int LoopVoices = 4;

        // Garrison moves and battle cries inside this window are heard as one.
        private const float GroupWindow = 0.2f;

        // Looping ship and ram sounds sit under the mix; they are continuous, and at
        // full volume they drown the one-shots that mean something.
        private const float LoopVolume = 0.55f;

        private readonly AudioSource[] _world = new AudioSource[WorldVoices];
        private readonly AudioSource[] _ui = new AudioSource[UiVoices];
        private readonly AudioSource _far;
        private readonly AudioSource[] _loops = new AudioSource[LoopVoices];

        private readonly Dictionary<string, Cue> _cues = new Dictionary<string, Cue>();
        private readonly GameObject _root;
        private readonly Camera _camera;
        // The rig, not the camera, is where "close" is measured from: audio reads as
        // distance from the point you are looking at over the board, and the camera
        // sits a field of view away from that.
        private readonly RtsCamera _rig;
        private readonly Func<int> _localPlayer;
        private readonly Func<GameSimulation> _sim;
        private readonly System.Random _rng = new System.Random();

        // When each voice started, how much its sound matters, its unducked volume,
        // and which hull each loop follows.
        private readonly float[] _worldStarted = new float[WorldVoices];
        private readonly float[] _uiStarted = new float[UiVoices];
        private readonly int[] _worldPriority = new int[WorldVoices];
        private readonly float[] _worldBase = new float[WorldVoices];
        /// <summary>
        /// -1 marks a free slot; any other value is the unit index the loop follows.
        /// </summary>
        private readonly int[] _loopUnit = new int[LoopVoices];

        // Grouped garrison moves and battle cries, played once the window closes.
        private readonly List<Pending> _pending = new List<Pending>();
        private readonly Dictionary<long, int> _groupCount = new Dictionary<long, int>();

        private float _duckUntil;
        private float _lastRefused = -100f;

        // Fish left on the sand in the last frame, per fisher, so an unload can be
        // heard even though the simulation clears the one that caused it before the
        // presentation ever sees its carry.
        private readonly Dictionary<int, int> _fisherCarry = new Dictionary<int, int>();

        // The moving hulls in hearing this frame, nearest first, as (distance, unit).
        private readonly List<(float, int)> _moving = new List<(float, int)>();

        // Counted for the test, which can hear nothing.
        public int PlayedCount;
        public int CueCount => _cues.Count;

        // Cue names that are never played.
        public HashSet<string> Muted;

        public MatchAudio(Camera camera, RtsCamera rig, Func<int> localPlayer, Func<GameSimulation> sim)
        {
            _camera = camera;
            _rig = rig;
            _localPlayer = localPlayer;
            _sim = sim;
            _root = new GameObject("Match audio");

            for (int i = 0; i < WorldVoices; i++) _world[i] = Source(_root);
            for (int i = 0; i < UiVoices; i++) _ui[i] = Source(_root);
            for (int i = 0; i < LoopVoices; i++)
            {
                _loops[i] = Source(_root);
                _loops[i].loop = true;
                // -1 marks a loop voice as free.
                _loopUnit[i] = -1;
            }

            // A separate filtered source for the horn of a win heard from far off.
            var far = new GameObject("Far horns");
            far.transform.SetParent(_root.transform);
            _far = Source(far);
            var low = far.AddComponent<AudioLowPassFilter>();
            // Cutting the highs above 1400 Hz dulls the horn, so it reads as distant.
            low.cutoffFrequency = 1400f;

            // ---- The world --------------------------------------------------------

            // Strikes. One per armour class a sword or an arrow meets, so a held line
            // sounds like a line and not one sound repeated; each is its own cue so a
            // ram is not a sword and an elephant is not a man.
            World("melee_cloth", 0.8f, 0.04f, 0.05f, priority: 1);
            World("melee_mail", 0.8f, 0.04f, 0.05f, priority: 1);
            World("melee_plate", 0.8f, 0.04f, 0.05f, priority: 1);
            World("melee_heavy", 0.8f, 0.05f, 0.05f, priority: 1);
            World("melee_shield", 0.8f, 0.05f, 0.05f, priority: 1);
            World("arrow_flesh", 0.8f, 0.03f, 0.05f, priority: 0);
            World("arrow_leather", 0.8f, 0.03f, 0.05f, priority: 0);
            World("arrow_metal", 0.8f, 0.03f, 0.05f, priority: 0);
            World("arrow_shield", 0.8f, 0.04f, 0.05f, priority: 0);
            World("arrow_timber", 0.8f, 0.05f, 0.05f, priority: 0);
            World("arrow_stone", 0.8f, 0.05f, 0.05f, priority: 0);
            World("arrow_thatch", 0.8f, 0.05f, 0.05f, priority: 0);
            World("arrow_hull", 0.8f, 0.05f, 0.05f, priority: 0);
            World("ram_wood", 0.85f, 0.15f, 0.04f, priority: 3, range: 1.3f);
            World("ram_stone", 0.85f, 0.15f, 0.04f, priority: 3, range: 1.3f);
            World("ram_swing", 0.55f, 0.3f, 0.04f, priority: 1);

            World("death_light", 0.8f, 0.06f, 0.04f, priority: 2);
            World("death_armour_fall", 0.7f, 0.06f, 0.04f, priority: 2);
            World("death_cavalry", 0.85f, 0.1f, 0.04f, priority: 2);
            World("death_elephant", 0.9f, GroupWindow, 0.04f, priority: 3, range: 1.5f);
            World("battle_cry_small", 0.9f, 0.5f, 0.03f, priority: 4, range: 1.8f);
            World("battle_cry_large", 0.95f, 0.5f, 0.03f, priority: 4, range: 2.2f);

            World("building_finished_wood", 0.75f, 0.3f, 0f, priority: 2);
            World("building_finished_stone", 0.75f, 0.3f, 0f, priority: 2);
            World("depleted_wood", 0.7f, 0.4f, 0.05f, priority: 1);
            World("depleted_stone", 0.8f, 0.4f, 0.05f, priority: 2);
            World("depleted_food", 0.7f, 0.4f, 0.05f, priority: 1);
            World("depleted_fish", 0.7f, 0.4f, 0.05f, priority: 1);

            // These only play for the player's own garrison; see OnEvent for why the
            // sim cannot say who a particular player hears.
            World("garrison_in_few", 0.8f, 0.3f, 0.03f, priority: 2);
            World("garrison_in_many", 0.85f, 0.3f, 0.03f, priority: 2);
            World("garrison_out_few", 0.8f, 0.3f, 0.03f, priority: 2);
            World("garrison_out_many", 0.85f, 0.3f, 0.03f, priority: 2);
            World("destroyed_timber", 0.9f, 0.25f, 0.03f, priority: 4, range: 1.4f);
            World("destroyed_stone", 0.9f, 0.25f, 0.03f, priority: 4, range: 1.4f);
            World("destroyed_wall", 0.85f, 0.1f, 0.04f, priority: 3, range: 1.2f);
            World("destroyed_landmark", 1f, 1f, 0.02f, priority: 5, range: 2.5f);

            World("ship_hit_small", 0.8f, 0.08f, 0.04f, priority: 1);
            World("ship_hit_large", 0.8f, 0.08f, 0.04f, priority: 1);
            World("ship_sink_small", 0.9f, 0.3f, 0.02f, priority: 4, range: 1.4f);
            World("ship_sink_large", 0.95f, 0.3f, 0.02f, priority: 4, range: 1.6f);
            World("fish_unload", 0.7f, 0.5f, 0.04f, priority: 0);

            // Gunfire carries further than anything else on the field.
            World("musket_shot", 0.8f, 0.04f, 0.06f, priority: 1, range: 1.4f);
            World("cannon_shot", 0.95f, 0.1f, 0.04f, priority: 3, range: 2f);
            World("cannon_impact", 0.85f, 0.08f, 0.05f, priority: 2, range: 1.3f);

            // ---- The player's own hands and the board's announcements -------------

            Ui("building_placed", 0.7f, 0.25f);
            Ui("trained_infantry", 0.7f, 0.3f);
            Ui("trained_archer", 0.7f, 0.3f);
            Ui("trained_cavalry", 0.7f, 0.3f);
            Ui("trained_siege", 0.7f, 0.3f);
            Ui("trained_worker", 0.7f, 0.3f);
            Ui("trained_elephant", 0.7f, 0.3f);
            Ui("ship_trained_small", 0.75f, 0.3f);
            Ui("ship_trained_large", 0.75f, 0.3f);
            Ui("building_finished_wood_ui", 0.75f, 0.3f, folder: "building_finished_wood");
            Ui("building_finished_stone_ui", 0.75f, 0.3f, folder: "building_finished_stone");

            Ui("alert_under_attack_army", 0.85f, 1f);
            Ui("alert_under_attack_town", 0.85f, 1f);
            Ui("alert_warning", 0.75f, 0.6f);
            Ui("alert_warning_soft", 0.7f, 1f);
            Ui("alert_good_news", 0.75f, 0.5f);
            Ui("research_finished", 0.75f, 0.5f);
            Ui("horn_capital_captured", 0.9f, 2f);
            Ui("horn_capital_lost", 0.9f, 2f);
            Ui("fanfare_medieval", 0.9f, 3f);

            // Loops are cues too, so a muted cue silences a hull without anything
            // knowing how the loop is scheduled.
            World("oars_galley", 0.55f, 0f, 0f, priority: 0);
            World("oars_fishing", 0.55f, 0f, 0f, priority: 0);
            World("sail_ship", 0.55f, 0f, 0f, priority: 0);

            int total = 0;
            foreach (Cue c in _cues.Values) total += c.Clips.Length;
            Debug.Log($"[Audio] {_cues.Count} cues, {total} sounds loaded");
        }

        private static AudioSource Source(GameObject on)
        {
            var s = on.AddComponent<AudioSource>();
            s.playOnAwake = false;
            // All sources are 2D. Distance and pan are worked out by hand from the rig and the
            // viewport.
            s.spatialBlend = 0f;
            return s;
        }

        private void World(string cue, float volume, float gap, float jitter, int priority, float range = 1f)
        {
            Load(cue, cue, new Cue { Volume = volume, MinGap = gap, PitchJitter = jitter,
                Priority = priority, Range = range });
        }

        private void Ui(string cue, float volume, float gap, string folder = null)
        {
            // The folder lets a UI cue share the clips of a world cue. Your own finished building
            // plays centred on a UI voice, and another player's plays placed in the world.
            Load(cue, folder ?? cue, new Cue { Volume = volume, MinGap = gap, Ui = true });
        }

        private void Load(string cue, string folder, Cue c)
        {
            c.Clips = Resources.LoadAll<AudioClip>("Sfx/" + folder);
            // A cue with no clips is never registered, so every cue in the table has at least one
            // clip. Plays of an unregistered name return silently.
            if (c.Clips.Length == 0) { Debug.LogWarning("[Audio] no sounds for cue " + cue); return; }
            _cues[cue] = c;
        }

        // ---- What the simulation reports --------------------------------------------

        private static Armour ArmourOf(UnitDef u)
        {
            // Named kinds first: some of them are plate or an animal on top of what the
            // Armour field already says, and "pikeman" should sound like a hit on metal
            // while "chariot" should not.
            switch (u.Id)
            {
                case "knight": case "general": case "terracotta_guard": case "boyar_knight": return Armour.Plate;
                case "pikeman": case "savaran": case "man_at_arms": case "swordsman": case "yeoman_billman": return Armour.Mail;
                case "chariot": case "crossbowman": case "light_cavalry": case "slavic_axeman": case "scout": return Armour.Leather;
            }
            if (u.Armour == ArmourClass.Heavy) return Armour.Plate;
            if (u.Armour == ArmourClass.Mounted) return Armour.Leather;
            return Armour.Cloth;
        }

        // Metal on wood is a thud and a drawn steel scrape rather than two anvils.
        private static bool CarriesShield(UnitDef u) =>
            u.Id == "spearman" || u.Id == "swordsman" || u.Id == "celtic_warband" || u.Id == "terracotta_guard";

        // An elephant, a chariot, an axe, a ram going through a man all sound heavier
        // than the same sword in the same hand.
        private static bool HitsHeavy(UnitDef u) =>
            u.Id == "celtic_warband" || u.Id == "yeoman_billman" || u.Id == "war_elephant"
            || u.Id == "chariot" || u.Id == "slavic_axeman" || u.Id == "battering_ram" || u.Id == "siege_ram";

        private static bool IsElephant(UnitDef u) => u.Id == "war_elephant";
        /// <summary>
        /// war_elephant is excluded, so it never falls through to cavalry cues.
        /// </summary>
        private static bool IsMounted(UnitDef u) => u.Armour == ArmourClass.Mounted && u.Id != "war_elephant";
        private static bool IsSiege(UnitDef u) => u.Id == "battering_ram" || u.Id == "siege_ram";
        private static bool IsArcher(UnitDef u) => u.Id == "archer" || u.Id == "crossbowman" || u.Id == "longbowman";

        private static bool BigShip(UnitDef u) =>
            u.Id == "cog" || u.Id == "treasure_ship" || (u.Id != "fishing_boat" && u.Id != "galley" && u.Hp >= 400);

        private static bool IsStone(BuildingDef b) =>
            b.Id == "tower" || b.Id.StartsWith("great_wall") || b.Id == "imperial_academy"
            || b.Id == "caravanserai" || b.Id == "royal_road_station" || b.Id.Contains("stone") || b.Id.Contains("castle");

        private static bool IsThatch(BuildingDef b) => b.Id == "house" || b.Id == "farm" || b.Id == "mill";
        private static bool IsWallPiece(BuildingDef b) => b.IsWall || b.Id.EndsWith("_gate");
        private static bool IsLandmark(BuildingDef b) => b.Id == "town_centre" || b.Capturable;

        /// <summary>
        /// Out-of-range kinds give null, and each caller has a fallback cue.
        /// </summary>
        private UnitDef UnitKind(GameSimulation sim, int kind) =>
            kind >= 0 && kind < sim.Data.Units.Count ? sim.Data.Units[kind] : null;

        private BuildingDef BuildingKind(GameSimulation sim, int kind) =>
            kind >= 0 && kind < sim.Data.Buildings.Count ? sim.Data.Buildings[kind] : null;

        // Everything the simulation reports that could be heard, heard. It never
        // changes or reads game state: filtering stays here or every door to it risks
        // behaving differently.
        public void OnEvent(SimEvent e, Vector3 at)
        {
            GameSimulation sim = _sim();
            // With no match there is nothing to resolve kinds against, so every event is silent.
            if (sim == null) return;
            int local = _localPlayer();
            bool own = e.Player == local;

            switch (e.Type)
            {
                case SimEventType.AttackLanded:
                    if (e.Damage.Raw > 0) Hit(sim, e, at);
                    break;

                case SimEventType.UnitDied:
                    UnitDef dead = UnitKind(sim, e.UnitKind);
                    // An unknown kind still makes a sound: the light death.
                    if (dead == null) { Play("death_light", at); break; }
                    if (dead.Naval) Play(BigShip(dead) ? "ship_sink_large" : "ship_sink_small", at);
                    else if (IsElephant(dead)) Play("death_elephant", at);
                    else if (IsMounted(dead)) Play("death_cavalry", at);
                    else
                    {
                        Play("death_light", at);
                        // The second thud of an armoured fall, a beat after the first:
                        // the salvo spreads it across a battle instead of doubling it.
                        Armour ar = ArmourOf(dead);
                        // The second thud lands 0.02 to 0.06 seconds after the first.
                        if (ar == Armour.Mail || ar == Armour.Plate) Later(0.02f + (float)_rng.NextDouble() * 0.04f, "death_armour_fall", at);
                    }
                    break;

                case SimEventType.BuildingPlaced:
                    if (own) Play("building_placed");
                    break;

                case SimEventType.BuildingFinished:
                    BuildingDef built = BuildingKind(sim, e.BuildingKind);
                    string mat = built != null && IsStone(built) ? "building_finished_stone" : "building_finished_wood";
                    // A wall is a line of them going up at once; none of its pieces is
                    // heard finishing.
                    if (built != null && IsWallPiece(built)) break;
                    // Your own building finishing plays its UI variant, unpositioned.
                    if (own) Play(mat + "_ui");
                    else Play(mat, at);
                    break;

                case SimEventType.BuildingDestroyed:
                    BuildingDef lost = BuildingKind(sim, e.BuildingKind);
                    Play(lost == null ? "destroyed_timber"
                        : IsWallPiece(lost) ? "destroyed_wall"
                        : IsLandmark(lost) ? "destroyed_landmark"
                        : IsStone(lost) ? "destroyed_stone" : "destroyed_timber", at);
                    break;

                case SimEventType.UnitTrained:
                    if (own)
                    {
                        UnitDef u = UnitKind(sim, e.UnitKind);
                        if (u != null)
                        {
                            if (u.Naval) Play(BigShip(u) ? "ship_trained_large" : "ship_trained_small");
                            else if (u.IsWorker) Play("trained_worker");
                            else if (IsElephant(u)) Play("trained_elephant");
                            else if (IsSiege(u)) Play("trained_siege");
                            else if (IsMounted(u)) Play("trained_cavalry");
                            else if (IsArcher(u)) Play("trained_archer");
                            else Play("trained_infantry");
                        }
                    }
                    break;

                case SimEventType.CapitalCaptured:
                    // Heard close if it was yours; someone else's is a far-off horn,
                    // unless it was won over you.
                    if (own || local < 0) Play("horn_capital_captured");
                    else if (e.OtherPlayer != local) Far("horn_capital_captured");
                    break;

                case SimEventType.CapitalLost:
                    if (own) Play("horn_capital_lost");
                    break;

                case SimEventType.ResourceDepleted:
                    Play(e.ResourceKind == ResourceKind.Tree ? "depleted_wood"
                        : e.ResourceKind == ResourceKind.Fish ? "depleted_fish"
                        : e.ResourceKind == ResourceKind.Stone ? "depleted_stone"
                        : "depleted_food", at);
                    break;

                // These fire for every occupant of every building, and some of them are
                // a monastery's monks, heard from down the valley. Only your own
                // garrison is a thing you would hear, and that keeps a visible event
                // from playing a sound nowhere near it.
                case SimEventType.GarrisonEntered:
                    if (own) Group(1, e.Building, "garrison_in", at);
                    break;

                case SimEventType.GarrisonLeft:
                    if (own) Group(2, e.Building, "garrison_out", at);
                    break;

                case SimEventType.BattleCry:
                    Group(3, e.Player, "battle_cry", at);
                    break;
            }
        }

        // A musket crack or cannon thump, as the battery fires: a bombard's is lower
        // than any other gun's.
        public void Shot(int gun, UnitDef shooter, Vector3 from, Vector3 at, bool onBuilding)
        {
            if (gun == Guns.Musket) { Play("musket_shot", from); return; }
            if (gun != Guns.Cannon) return;
            // The impact is the crash of the shot hitting: a building taking its step of
            // damage would otherwise be the whole sound of the battery's shell.
            Play("cannon_shot", from, pitch: shooter != null && shooter.Id == "bombard" ? 0.85f : 1f);
            if (!onBuilding) Play("cannon_impact", at);
        }

        private void Hit(GameSimulation sim, SimEvent e, Vector3 at)
        {
            UnitDef attacker = UnitKind(sim, e.UnitKind);
            // A gun is a shot, not a strike: its crack is played by Shot, and a
            // cannon's thump on a unit is cannon_impact.
            int gun = Guns.Of(sim.Data, e.UnitKind);
            // Cannon hits on units are silent here. Cannon hits on buildings continue, and a gun
            // that strikes buildings only gets the ram crash without its swing.
            if (gun == Guns.Cannon && !e.TargetIsBuilding) return;

            if (e.TargetIsBuilding)
            {
                BuildingDef b = e.Target >= 0 && e.Target < sim.Buildings.Count ? sim.Buildings[e.Target].Def : null;
                bool stone = b != null && IsStone(b);
                if (attacker?.Attack?.BuildingsOnly == true)
                {
                    Play(stone ? "ram_stone" : "ram_wood", at);
                    // Its weight on the return swing - gunpowder does none: no gun
                    // swings back, and its report was already the shot above.
                    if (gun == Guns.None) Later(0.35f, "ram_swing", at);
                }
                else if (e.Attack == AttackKind.Melee)
                    Play(stone ? "ram_stone" : "melee_heavy", at, stone ? 0.35f : 0.8f);
                else
                    Play(stone ? "arrow_stone" : b != null && IsThatch(b) ? "arrow_thatch" : "arrow_timber", at);
                return;
            }

            int t = e.Target;
            // A slot reused since the attack fails the generation check, so the hit is dropped
            // rather than voiced as whatever now lives there.
            UnitDef victim = t >= 0 && t < sim.Units.Count && sim.Units.Generation[t] == e.TargetGeneration
                ? sim.Data.Units[sim.Units.Kind[t]] : null;
            if (victim == null) return;

            if (victim.Naval)
            {
                // The arrow stuck in a hull is a glance off wood, not off a mail shirt.
                bool shipAttacker = attacker != null && attacker.Naval;
                Play(shipAttacker ? (BigShip(victim) ? "ship_hit_large" : "ship_hit_small") : "arrow_hull", at);
                return;
            }

            Armour ar = ArmourOf(victim);
            // Shield carriers take one hit in three on the shield.
            bool shield = CarriesShield(victim) && _rng.Next(3) == 0;
            if (e.Attack == AttackKind.Melee)
                Play(attacker != null && HitsHeavy(attacker) ? "melee_heavy"
                    : shield ? "melee_shield"
                    : ar == Armour.Plate ? "melee_plate" : ar == Armour.Mail ? "melee_mail" : "melee_cloth", at);
            else
            {
                // A crossbow bolt lands louder and lower than an arrow.
                string cue = shield ? "arrow_shield" : ar == Armour.Plate || ar == Armour.Mail ? "arrow_metal"
                    : ar == Armour.Leather ? "arrow_leather" : "arrow_flesh";
                if (attacker != null && attacker.Id == "crossbowman") Play(cue, at, gain: 1.26f, pitch: 0.9f);
                else Play(cue, at);
            }
        }

        // Simultaneous sounds collapse into one and sound bigger: a crowd's cheer, not
        // four overlapping screams.
        private void Group(int kind, int id, string cue, Vector3 at)
        {
            // Kind sits above bit 40 and the id is cast to uint so a negative id cannot
            // sign-extend over it. Kind is 1 to 3, so a group key is never 0; Update relies on
            // that to tell groups from plain delayed sounds.
            long key = ((long)kind << 40) | (uint)id;
            if (_groupCount.TryGetValue(key, out int n))
            {
                _groupCount[key] = n + 1;
                return;
            }
            _groupCount[key] = 1;
            // Only the first event of a group is queued. Later ones in the window just raise the
            // count, and Update picks the cue from it when the entry comes due.
            _pending.Add(new Pending { At = Time.unscaledTime + GroupWindow, Cue = cue, Pos = at, Volume = 1f, Pitch = 1f, Key = key });
        }

        private void Later(float delay, string cue, Vector3? at)
        {
            _pending.Add(new Pending { At = Time.unscaledTime + delay, Cue = cue, Pos = at, Volume = 1f, Pitch = 1f });
        }

        // The player's own announcements still pass this once, so an alert with nothing
        // specific to say still has something to say.
        public void Alert(Alerts.Alert a)
        {
            if (a.Sound == Alerts.Silent) return;
            // The world is ducked to 0.45 for four seconds from the fanfare's start.
            if (a.Sound == "era") { Play(EraCue()); _duckUntil = Time.unscaledTime + 4f; return; }
            if (a.Sound == "researched") { Play("research_finished"); return; }
            if (a.Sound != null) { Play(a.Sound); return; }
            if (a.Colour == Alerts.Danger) Play(a.Town ? "alert_under_attack_town" : "alert_under_attack_army");
            else if (a.Colour == Alerts.Warning) Play("alert_warning");
            else Play("alert_good_news");
        }

        // An era states its own fanfare; an era with none, or no match, keeps
        // medieval's. The swap is the player's own alert, so the other player's match
        // never hears it.
        private string EraCue()
        {
            GameSimulation sim = _sim();
            int player = _localPlayer();
            string era = sim != null && player >= 0
                ? sim.Data.Eras[Math.Min(sim.EraOf(player), sim.Data.Eras.Count - 1)].Id : "medieval";
            // An era with no loaded fanfare falls back to the medieval one.
            return _cues.ContainsKey("fanfare_" + era) ? "fanfare_" + era : "fanfare_medieval";
        }

        // "Cannot afford" over and over is not useful: one plays at once and the
        // repeats inside a second are silent.
        public void Refused()
        {
            // _lastRefused starts at -100, so the first refusal always plays.
            if (Time.unscaledTime - _lastRefused < 1f) return;
            _lastRefused = Time.unscaledTime;
            Play("alert_warning_soft");
        }

        // ---- Frame upkeep -----------------------------------------------------------

        public void Update()
        {
            float now = Time.unscaledTime;

            for (int i = 0; i < _pending.Count; i++)
            {
                Pending p = _pending[i];
                if (p.At > now) continue;
                // Stepping the index back keeps the entry that moved into this slot from being
                // skipped.
                _pending.RemoveAt(i--);

                string cue = p.Cue;
                if (p.Key != 0)
                {
                    // A missing count is taken as a single event.
                    int n = _groupCount.TryGetValue(p.Key, out int c) ? c : 1;
                    _groupCount.Remove(p.Key);
                    // Four or more cries make the large cue. Garrison moves turn to "_many" at
                    // five, so four monks entering play garrison_in_few and five play
                    // garrison_in_many.
                    cue = cue == "battle_cry" ? (n >= 4 ? "battle_cry_large" : "battle_cry_small")
                        : cue + (n >= 5 ? "_many" : "_few");
                }
                Play(cue, p.Pos, p.Volume, p.Pitch);
            }

            // While an era fanfare plays, the world is ducked under it.
            float duck = now < _duckUntil ? 0.45f : 1f;
            for (int i = 0; i < WorldVoices; i++)
                if (_world[i].isPlaying) _world[i].volume = _worldBase[i] * duck;

            Ships(now, duck);
        }

        private void Ships(float now, float duck)
        {
            GameSimulation sim = _sim();
            UnitWorld units = sim?.Units;
            // At zero sound volume nothing is gathered. The list stays empty, and the pass below
            // stops every loop.
            float vol = GameSettings.Current.SoundVolume;

            // Gather every visible moving hull close enough to be heard.
            _moving.Clear();
            if (units != null && vol > 0f && _rig != null)
            {
                int local = _localPlayer();
                Vector3 focus = _rig.Focus;
                float hear = Hear(1f);
                for (int i = 0; i < units.Count; i++)
                {
                    if (!units.Alive[i] || !units.IsActive(i) || !units.IsNaval(i)) continue;
                    UnitDef def = sim.Data.Units[units.Kind[i]];
                    float x = units.Position[i].X.ToFloat(), z = units.Position[i].Z.ToFloat();
                    // With no local player every hull is heard. Otherwise a hull is heard if it is
                    // yours or stands on a cell you can see.
                    bool heard = local < 0 || units.Owner[i] == local || sim.Vision.IsVisible(local, units.Grid.CellIndexOf(units.Position[i]));

                    // Every fisher's carry is tracked, seen or not, but the unload is
                    // only heard at a fisher the player can see.
                    if (def.IsFisher) FishUnload(sim, i, heard, new Vector3(x, 0, z));

                    if (!heard) continue;
                    // A hull with zero raw velocity on both axes counts as stopped and gets no
                    // loop.
                    if (units.Velocity[i].X.Raw == 0 && units.Velocity[i].Z.Raw == 0) continue;
                    float d = Vector2.Distance(new Vector2(x, z), new Vector2(focus.x, focus.z));
                    if (d < hear) _moving.Add((d, i));
                }
                _moving.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            }

            // Drop hulls that stopped or left the board.
            for (int s = 0; s < LoopVoices; s++)
            {
                if (_loopUnit[s] < 0) continue;
                int at = _moving.FindIndex(m => m.Item2 == _loopUnit[s]);
                // A loop is kept only while its hull is still one of the nearest moving hulls that
                // fit in the loop voices.
                if (at < 0 || at >= LoopVoices)
                {
                    _loops[s].Stop();
                    _loopUnit[s] = -1;
                }
            }

            // Only the nearest hulls get a voice. A fifth hull waits until one of the first four
            // stops or drifts further off.
            for (int k = 0; k < Math.Min(LoopVoices, _moving.Count); k++)
            {
                int unit = _moving[k].Item2;
                int s = Array.IndexOf(_loopUnit, unit);
                UnitDef def = sim.Data.Units[units.Kind[unit]];
                if (s < 0)
                {
                    s = Array.IndexOf(_loopUnit, -1);
                    // Any slot still held at this point belongs to a hull in this set, so a free
                    // one should exist. If none does, the hull is skipped for the frame.
                    if (s < 0) continue;
                    string cue = def.Id == "galley" || def.Id == "lodya" ? "oars_galley" : def.IsFisher ? "oars_fishing" : "sail_ship";
                    if (!_cues.TryGetValue(cue, out Cue c)) continue;
                    AudioSource src = _loops[s];
                    src.clip = c.Clips[_rng.Next(c.Clips.Length)];
                    // Each new loop starts silent and fades in below, so a hull coming into
                    // hearing does not click on.
                    src.volume = 0f;
                    src.time = (float)_rng.NextDouble() * src.clip.length; // so two hulls never stroke together
                    src.Play();
                    _loopUnit[s] = unit;
                }

                float speed = new Vector2(units.Velocity[unit].X.ToFloat(), units.Velocity[unit].Z.ToFloat()).magnitude;
                float full = def.Speed.ToFloat();
                AudioSource loop = _loops[s];
                // Pitch runs from 0.85 at rest to 1.15 at full speed. Half speed gives 1.0, and a
                // kind with no stated speed plays at the top.
                loop.pitch = Mathf.Lerp(0.85f, 1.15f, Mathf.Clamp01(full > 0 ? speed / full : 1f));
                float target = Loudness(new Vector3(units.Position[unit].X.ToFloat(), 0, units.Position[unit].Z.ToFloat()), 1f, out float pan) * LoopVolume * vol * duck;
                // This glides at 1.5 volume per second. Going from silence to the 0.55 loop level
                // takes about 0.37 seconds.
                loop.volume = Mathf.MoveTowards(loop.volume, target, Time.unscaledDeltaTime * 1.5f);
                loop.panStereo = pan;
            }
        }

        // Fish hit the sand when a fisher comes in with a boatload. The simulation
        // clears the boat in the same frame, so this is the only place it is still
        // visible.
        private void FishUnload(GameSimulation sim, int u, bool seen, Vector3 at)
        {
            // The key mixes slot and generation, so a hull that reuses a slot does not start from
            // the previous hull's carry.
            int key = (u << 8) ^ sim.Units.Generation[u];
            int carry = sim.Workers.CarryOf(u);
            // Only a drop from a load to nothing counts, and only while seen. The first frame a
            // fisher is tracked never plays.
            if (_fisherCarry.TryGetValue(key, out int was) && was > 0 && carry == 0 && seen)
                Play("fish_unload", at);
            // This is written even for unseen fishers, so an unload made out of sight is not heard
            // later once the boat comes into view.
            _fisherCarry[key] = carry;
        }

        // How far a sound can be heard. It scales with how far back the camera pulled.
        private float Hear(float range) => Mathf.Max(70f, _rig.Distance * 1.6f) * range;

        private float Loudness(Vector3 p, float range, out float pan)
        {
            pan = 0f;
            // With no rig or camera every sound plays full and centred.
            if (_rig == null || _camera == null) return 1f;
            Vector3 focus = _rig.Focus;
            float hear = Hear(range);
            float dist = Vector2.Distance(new Vector2(p.x, p.z), new Vector2(focus.x, focus.z));
            if (dist >= hear) return 0f;

            // Falloff is the square of the linear closeness. A sound halfway to the edge of
            // hearing plays at 0.25. The far-camera factor then runs from 1 at rig distance 40
            // down to 0.55 at 400 and beyond.
            float near = 1f - dist / hear;
            Vector3 vp = _camera.WorldToViewportPoint(p);
            // The screen centre pans to 0 and the screen edges to about ±0.7. Sounds off screen
            // stop at ±0.8, so they are never fully in one ear.
            pan = Mathf.Clamp((vp.x - 0.5f) * 1.4f, -0.8f, 0.8f);

            // A little less loud with the camera pulled far back, where the same
            // battle is a smaller thing.
            return near * near * Mathf.Lerp(1f, LoopVolume, Mathf.InverseLerp(40f, 400f, _rig.Distance));
        }

        // ---- Playing ----------------------------------------------------------------

        private void Play(string name, Vector3? at = null, float gain = 1f, float pitch = 1f)
        {
            if (Muted != null && Muted.Contains(name)) return;
            if (!_cues.TryGetValue(name, out Cue cue)) return;
            float level = cue.Ui ? GameSettings.Current.AlertVolume : GameSettings.Current.SoundVolume;
            if (level <= 0f) return;
            float now = Time.unscaledTime;
            // Last moves only when a sound actually plays. A call dropped for gap, distance or
            // lack of a voice does not push the next one back.
            if (now - cue.Last < cue.MinGap) return;

            float vol = cue.Volume * level * gain;
            float pan = 0f;
            // UI cues ignore position and always play centred at full closeness.
            if (at.HasValue && !cue.Ui) vol *= Loudness(at.Value, cue.Range, out pan);
            // Sounds too faint to matter return here, before they can take a voice from something
            // audible.
            if (vol < 0.01f) return;

            int voice = -1;
            AudioSource src = cue.Ui ? UiVoice(now) : WorldVoice(now, cue.Priority, out voice);
            if (src == null) return;

            cue.Last = now;
            int i = _rng.Next(cue.Clips.Length);
            // With more than one clip, the same clip never plays twice in a row for a cue.
            if (i == cue.LastClip && cue.Clips.Length > 1) i = (i + 1) % cue.Clips.Length;
            cue.LastClip = i;

            src.clip = cue.Clips[i];
            src.panStereo = pan;
            // Jitter is a fraction either way. At 0.05 a pitch of 1 lands between 0.95 and 1.05.
            src.pitch = pitch * (1f + (float)(_rng.NextDouble() * 2 - 1) * cue.PitchJitter);
            float duck = !cue.Ui && now < _duckUntil ? 0.45f : 1f;
            // Gain can push past 1, as with the crossbow's 1.26, so the level is capped before
            // ducking.
            src.volume = Mathf.Min(1f, vol) * duck;
            // The unducked level is kept so Update can reapply the duck each frame and restore
            // full level when it ends. Voice is set whenever the cue is not UI, since WorldVoice
            // returned a source.
            if (!cue.Ui) _worldBase[voice] = Mathf.Min(1f, vol);
            src.Play();
            PlayedCount++;
        }

        private void Far(string name)
        {
            if (!_cues.TryGetValue(name, out Cue cue)) return;
            float vol = GameSettings.Current.AlertVolume;
            if (vol <= 0f || Time.unscaledTime - cue.Last < cue.MinGap) return;
            cue.Last = Time.unscaledTime;
            _far.clip = cue.Clips[0];
            // The far horn always uses the first clip, at 40% of the cue's volume. It shares Last
            // with the close horn, so the gap spans both.
            _far.volume = cue.Volume * vol * 0.4f;
            _far.Play();
            PlayedCount++;
        }

        // A free UI voice, else the one started longest ago: four voices for a whole
        // player's alerts and hand.
        private AudioSource UiVoice(float now)
        {
            int best = 0;
            for (int i = 0; i < UiVoices; i++)
            {
                // A free voice found partway through still wins over an older one already picked.
                if (!_ui[i].isPlaying) { best = i; break; }
                if (_uiStarted[i] < _uiStarted[best]) best = i;
            }
            _uiStarted[best] = now;
            return _ui[best];
        }

        // A free voice, else the least important and oldest one that matters no more
        // than the sound asking for it.
        private AudioSource WorldVoice(float now, int priority, out int index)
        {
            index = -1;
            // A free voice is taken first, whatever priority it last held.
            for (int i = 0; i < WorldVoices; i++) if (!_world[i].isPlaying) { index = i; break; }
            if (index < 0)
            {
                for (int i = 0; i < WorldVoices; i++)
                {
                    // A playing voice of higher priority than the request is never stolen. If
                    // every voice outranks it, null comes back and the sound is dropped.
                    if (_worldPriority[i] > priority) continue;
                    // Among the voices that may be stolen, the lowest priority goes first. Ties go
                    // to the one started longest ago.
                    if (index < 0 || _worldPriority[i] < _worldPriority[index]
                        || (_worldPriority[i] == _worldPriority[index] && _worldStarted[i] < _worldStarted[index]))
                        index = i;
                }
            }
            if (index < 0) return null;
            _worldStarted[index] = now;
            _worldPriority[index] = priority;
            return _world[index];
        }

        public void Dispose()
        {
            // The root owns every source and filter, so destroying it silences the match.
            if (_root != null) UnityEngine.Object.Destroy(_root);
        }

        private sealed class Cue
        {
            public AudioClip[] Clips;
            public float Volume;
            public float MinGap;
            public float PitchJitter;
            public int Priority;
            public bool Ui;
            public float Range = 1f;
            public float Last = -100f;
            public int LastClip = -1;
        }

        private enum Armour { Cloth, Leather, Mail, Plate }

        private struct Pending
        {
            public float At;
            public string Cue;
            public Vector3? Pos;
            public float Volume;
            public float Pitch;
            public long Key;
        }
    }
}
