/*
 * Validates a set of eight JSON data files, builds the simulation's GameData tables from them, and
 * fingerprints the result. Load and Validate both run Parse with a fresh Ctx that gathers every
 * "where: what" problem instead of stopping at the first. Load throws the whole list as one
 * DataException and hashes only a set with no errors, while Validate just returns the list. Parse
 * wraps each file in an Obj that remembers which keys were asked for, so Done can refuse the rest.
 * It calls the per-file readers in a fixed order because later files resolve ids that earlier
 * readers put into shared dictionaries, and the whole-set checks and civ records run last because
 * they need every table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WarOfTimes.Math;

namespace WarOfTimes.Data
{
    /// <summary>
    /// Turns the JSON files into the simulation's number tables, and decides
    /// whether a modded file set may be played.
    ///
    /// A match can only be played if every player has the same files, so a bad
    /// modification must stop everyone before the game starts. Nothing here
    /// repairs: a field that does not exist, has the wrong type or is out of
    /// range refuses the whole set, naming the file and the key.
    ///
    /// Determinism. What matters is that the values are independent of the
    /// files' textual form: "1.5", "1.50" and 1.5 must build the same number,
    /// because that number is hashed and compared between players. So every
    /// fractional value is parsed exactly into the fixed-point [Fix64] and
    /// kept there.
    ///
    /// Reading. Files are parsed with JSON.NET (JToken). Every key of every
    /// object must be known; a misspelled key is an error, never an
    /// accidentally ignored extra. Ids are referenced by name inside each file
    /// (a building trains a unit, a cost names a resource) and turned into the
    /// dense indices the simulation wants - units by their Kind, buildings by
    /// their position in buildings.json.
    /// </summary>
    public static class GameDataLoader
    {
        /// <summary>
        /// Outside these bounds a JSON number is refused rather than adjusted.
        /// </summary>
        public const int MaxSight = 48;
        /// <summary>
        /// Also the ceiling for each single amount ReadCost accepts, for unit and building hit
        /// points, and for a node's hp.
        /// </summary>
        public const int MaxCost = 100000;

        /// <summary>
        /// Bounds the length of the civs list; the same number is also used as the upper bound for
        /// a mine's workers and for a territory effect's amount.
        /// </summary>
        public const int MaxCivs = 16;
        /// <summary>
        /// Checked against the length of the techs list; going over is reported, but every entry is
        /// still read so its own errors appear as well.
        /// </summary>
        public const int MaxTechs = 250;
        /// <summary>
        /// Checked against the length of the eras list in the same way: reported, with every entry
        /// still read.
        /// </summary>
        public const int MaxEras = 8;

        /// <summary>Id of the shared record a player has before picking a civ. It is not listed in civs.json.</summary>
        public const string NoCivId = "none";

        /// <summary>
        /// Parse reads the files in this order, reports a name from this list that is absent from
        /// the set as missing, and refuses any name not in it.
        /// </summary>
        public static readonly string[] FileNames = { "resources.json", "units.json", "buildings.json", "start.json",
                                                      "rules.json", "combat.json", "civs.json", "techs.json" };
        /// <summary>
        /// The position in this array is cast to DamageType by ReadAttack, and ParseCombat reads
        /// one multipliers row per entry in this order.
        /// </summary>
        public static readonly string[] DamageTypeIds = { "melee", "pierce", "blast", "fire" };
        /// <summary>
        /// The position is cast to ArmourClass. Units and unit-class bonuses may use every entry
        /// except "building", which both ParseUnits and ParseCivs refuse.
        /// </summary>
        public static readonly string[] ArmourIds = { "unarmoured", "light", "heavy", "mounted", "building", "ship" };
        /// <summary>
        /// The position is the resource's index in every Cost and drop-off array. resources.json
        /// must list exactly these ids in this order, so the file's list and this numbering never
        /// disagree.
        /// </summary>
        static readonly string[] ResourceIds = { "food", "wood", "stone", "gold", "iron", "coal" };
        /// <summary>
        /// Node ids that resources.json must define. Other ids, such as fish, are allowed in
        /// addition to these.
        /// </summary>
        public static readonly string[] RequiredNodes = { "tree", "gold", "stone", "berries", "deer", "coal" };
        /// <summary>
        /// The position is the TechCategory value and also the index into a civ's ResearchSpeeds
        /// array.
        /// </summary>
        public static readonly string[] TechCategoryIds = { "economy", "military", "construction", "naval", "logistics", "civic" };
        /// <summary>
        /// The position is the TechEffectType value. ParseTechs switches on the cast value to
        /// decide which keys an effect must carry.
        /// </summary>
        public static readonly string[] TechEffectIds = { "gather", "carry", "build", "attack", "armour", "speed", "territory", "building_armour", "research", "mine" };

        // --- API ---------------------------------------------------------------

        /// <summary>Every file is there. Applies what is legal and says, sharply, what is not.</summary>
        public static GameData Load(IReadOnlyDictionary<string, string> files)
        {
            // A new Ctx for each call, so errors never carry over from one load to the next.
            var ctx = new Ctx();
            // Parse always returns a GameData, even a half-built one. The check below throws it
            // away as soon as any error was collected.
            var data = Parse(files, ctx);
            if (ctx.Errors.Count > 0) throw new DataException(ctx.Errors);
            // Hashing runs only on a set without errors. It reads values such as Combat.General
            // directly, and that stays null when the general block was missing.
            data.Hash = ComputeHash(data);
            return data;
        }

        /// <summary>Every problem in a file set, without building tables: empty means playable. What the lobby shows before the host starts.</summary>
        public static List<string> Validate(IReadOnlyDictionary<string, string> files)
        {
            // Runs the same parse as Load, but drops the tables and computes no hash. An empty
            // list means Load will not throw DataException for this set.
            var ctx = new Ctx();
            Parse(files, ctx);
            return ctx.Errors;
        }

        // --- reading -----------------------------------------------------------

        /// <summary>A whole number (always an integer token, never a float).</summary>
        static int ToInt(JToken t, string where, int min, int max, Ctx ctx)
        {
            // Only integer tokens pass, so 2.0 and "2" are refused. The error path returns min so
            // the caller still gets a usable value and the parse goes on collecting errors.
            if (t.Type != JTokenType.Integer) { ctx.Error(where, "must be a whole number"); return min; }
            long v;
            // A literal too large for long throws here when cast, and is reported instead of being
            // truncated.
            try { v = (long)t; }
            catch (OverflowException) { ctx.Error(where, "number too large"); return min; }
            // An out-of-range value is reported and then clamped to the nearer bound. For example,
            // 60 against 1..48 reports and returns 48, while -3 returns 1.
            if (v < min || v > max) { ctx.Error(where, $"{v} is out of range {min}..{max}"); return (int)System.Math.Max(min, System.Math.Min(max, v)); }
            return (int)v;
        }

        /// <summary>
        /// Exactly, never through a float: the token's text goes through
        /// Fix64's decimal parse. Whole numbers are legal too ("cost": 20):
        /// an integer token is printed and parsed the same way.
        /// </summary>
        static Fix64 ToFix(JToken t, string where, Fix64 min, Fix64 max, Ctx ctx)
        {
            string text;
            // Every accepted token becomes text first, so Fix64.Parse alone builds the number and
            // it never passes through a double. Float tokens hold a decimal because ParseJson sets
            // FloatParseHandling.Decimal, and a string token such as "1.5" is accepted and parsed
            // the same way.
            if (t.Type == JTokenType.Integer)
                text = ((long)t).ToString(CultureInfo.InvariantCulture);
            else if (t.Type == JTokenType.Float && t is JValue jv && jv.Value is decimal dv)
                text = dv.ToString(CultureInfo.InvariantCulture);
            else if (t.Type == JTokenType.String)
                text = (string)t;
            else { ctx.Error(where, "must be a number"); return min; }

            Fix64 v;
            // Format and overflow failures from the parse become data errors that return min. Any
            // other exception is not caught by this filter and still propagates.
            try { v = Fix64.Parse(text); }
            catch (Exception e) when (e is FormatException || e is OverflowException) { ctx.Error(where, "not a number: " + text); return min; }
            // Reported and clamped as in ToInt; for example, 0.05 against 0.1..20 reports and
            // returns 0.1.
            if (v < min || v > max) { ctx.Error(where, $"{text} is out of range {min}..{max}"); return v < min ? min : max; }
            return v;
        }

        /// <summary>
        /// Reads a file's text as an object, reporting every syntax error as
        /// a data error rather than an exception that would crash lobbies.
        /// </summary>
        static JObject ParseJson(string name, string text, Ctx ctx)
        {
            // Reads one JSON value per file and turns syntax problems and duplicate keys into
            // errors against the file name. A null result tells Parse to skip the file.
            try
            {
                // Decimal float handling keeps each literal exact for ToFix. With date parsing
                // off, a date-like string stays a plain string token instead of becoming a date.
                using var r = new JsonTextReader(new StringReader(text)) { FloatParseHandling = FloatParseHandling.Decimal, DateParseHandling = DateParseHandling.None };
                // A key repeated within one object throws here, so "hp": 10, "hp": 20 is refused
                // instead of one value silently winning.
                var token = JToken.ReadFrom(r, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                // Any token after the first complete value, such as a second object appended to
                // the file, refuses the file.
                if (r.Read()) { ctx.Error(name, "text after the JSON value"); return null; }
                if (token is JObject o) return o;
                ctx.Error(name, "top level must be an object");
            }
            catch (JsonException e) { ctx.Error(name, "bad JSON: " + e.Message); }
            // Reached only after an error has been reported for this file.
            return null;
        }

        /// <summary>
        /// Reads the eight files. Resources, eras and building ids are what
        /// the other files refer to, so they are read first.
        /// </summary>
        static GameData Parse(IReadOnlyDictionary<string, string> files, Ctx ctx)
        {
            // Each file that parsed to an object gets one Obj. That same Obj is later handed to
            // every reader of the file, so its used-key set covers all of them.
            var parsed = new Dictionary<string, Obj>();
            foreach (string name in FileNames)
            {
                // A missing file is reported and skipped. Its readers then receive null and leave
                // their tables empty, so every later step still runs and reports what it can.
                if (!files.TryGetValue(name, out string text)) { ctx.Error(name, "file missing"); continue; }
                var root = ParseJson(name, text, ctx);
                if (root != null) parsed[name] = new Obj(root, ctx, name);
            }
            // A misspelled file name must not pass for the original missing.
            var known = new HashSet<string>(FileNames);
            var extra = new List<string>();
            // Names outside FileNames are collected so that a misspelled file is reported, not
            // merely taken for the missing one.
            foreach (var kv in files) if (!known.Contains(kv.Key)) extra.Add(kv.Key);
            // The ordinal sort makes the order of these errors independent of the dictionary's
            // enumeration order.
            extra.Sort(StringComparer.Ordinal);
            foreach (string name in extra) ctx.Error(name, "unknown data file");

            // Each reader stores its (possibly empty) table into data before looking at its file,
            // so a missing file still leaves non-null lists for the steps after it.
            var data = new GameData();
            ParseResources(parsed.TryGetValue("resources.json", out var r) ? r : null, data, ctx);
            var unitIds = new Dictionary<string, int>();
            var buildingIds = new Dictionary<string, int>();
            var eraIds = new Dictionary<string, int>();
            // techs.json is read in two steps: its eras first, because units and buildings name an
            // era, and its techs only after units and buildings exist.
            var techs = parsed.TryGetValue("techs.json", out var t) ? t : null;
            ParseEras(techs, data, eraIds, ctx);
            // Buildings get their ids and indices before units are read, but their bodies are read
            // only after units, because a building's trains list names unit ids.
            var pendingBuildings = ParseBuildingsFirstPass(parsed.TryGetValue("buildings.json", out var bg) ? bg : null, buildingIds, ctx);
            ParseUnits(parsed.TryGetValue("units.json", out var u) ? u : null, data, unitIds, eraIds, ctx);
            // Needs all three maps: unit ids for trains, building ids for gates and ring walls,
            // and era ids.
            ParseBuildingsSecondPass(pendingBuildings, data, unitIds, buildingIds, eraIds, ctx);
            ParseStart(parsed.TryGetValue("start.json", out var st) ? st : null, data, unitIds, buildingIds, ctx);
            ParseRules(parsed.TryGetValue("rules.json", out var ru) ? ru : null, data, ctx);
            ParseCombat(parsed.TryGetValue("combat.json", out var co) ? co : null, data, unitIds, ctx);
            // Techs come after units and buildings because they name both, and because they
            // rewrite each unit's LineRoot, which the whole-set checks depend on.
            ParseTechs(techs, data, unitIds, buildingIds, eraIds, ctx);
            // Runs before the civs because it marks the General's unit as IsGeneral, and the civ
            // rules test that flag.
            CheckWholeSet(data, ctx);
            // Civs come last: they copy final costs and train times, check line production, and
            // flag the first era's advance tech.
            ParseCivs(parsed.TryGetValue("civs.json", out var ci) ? ci : null, data, unitIds, buildingIds, ctx);
            return data;
        }

        /// <summary>Ids are what every other file and the replays refer to: snake_case, lower case only.</summary>
        static bool ValidId(string id)
        {
            // Accepts 1 to 48 characters starting with a-z and containing only a-z, 0-9 and '_'.
            // For example, "war_elephant2" passes, while "Tree", "2nd" and "war-elephant" do not.
            if (string.IsNullOrEmpty(id) || id.Length > 48 || id[0] < 'a' || id[0] > 'z') return false;
            foreach (char c in id) if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_')) return false;
            return true;
        }

        /// <summary>Index of a resource id, -1 if unknown. JSON files use the names, the engine the enum.</summary>
        static int ResourceIndex(string id)
        {
            // A linear search; the position found is also the index into Cost and drop-off arrays.
            for (int i = 0; i < ResourceIds.Length; i++) if (ResourceIds[i] == id) return i;
            return -1;
        }

        /// <summary>A cost as a JSON object: resource id → amount. Missing resources cost nothing; unknown ids are refused.</summary>
        static Cost ReadCost(Obj owner, string key, bool required)
        {
            // A missing optional cost gives the default Cost. A missing required one is reported
            // by Child and also gives the default.
            Obj o = owner.Child(key, required);
            if (o == null) return default;
            var a = new int[Cost.Count];
            // Only keys that name a resource are read. Any other key is never marked as used, so
            // the Done below reports it as an unknown field.
            foreach (string id in o.Keys)
            {
                int i = ResourceIndex(id);
                // Each amount must be 0..MaxCost. For example, {"food": 50, "gold": 20} gives food
                // 50, gold 20 and zero for every other resource.
                if (i >= 0) a[i] = o.Int(id, 0, MaxCost);
            }
            o.Done();
            // The constructor arguments follow the order of ResourceIds, so the index from
            // ResourceIndex and the Cost field agree.
            return new Cost(a[0], a[1], a[2], a[3], a[4], a[5]);
        }

        static void ParseResources(Obj root, GameData data, Ctx ctx)
        {
            // Both lists go into data before the null check, so a missing file leaves them empty
            // rather than null.
            var names = new List<string>();
            var nodes = new List<NodeDef>();
            data.ResourceNames = names;
            data.Nodes = nodes;
            if (root == null) return;

            // The resources are the engine's enum: the file must list exactly
            // these, in this order.
            List<JToken> res = root.Array("resources", true);
            // The check is by position: listing wood before food reports both entries. An extra
            // entry is reported here as out of place and again by the count check below.
            for (int i = 0; i < res.Count; i++)
            {
                if (!(res[i] is JObject ro)) { root.Error($"resources[{i}] must be an object"); continue; }
                var o = new Obj(ro, ctx, $"resources.json resources[{i}]");
                string id = o.Str("id");
                string name = o.Str("name");
                o.Done();
                if (i >= ResourceIds.Length || id != ResourceIds[i]) o.Error($"resources must be exactly {string.Join(", ", ResourceIds)} in that order (found '{id}')");
                // The name is added even for a wrong entry, so later names still line up by
                // position.
                names.Add(name);
            }
            if (res.Count != ResourceIds.Length) root.Error($"expected {ResourceIds.Length} resources, found {res.Count}");

            // Node ids seen so far; used both to catch duplicates and for the required-node check
            // at the end.
            var seen = new HashSet<string>();
            List<JToken> ns = root.Array("nodes", true);
            for (int i = 0; i < ns.Count; i++)
            {
                if (!(ns[i] is JObject no)) { root.Error($"nodes[{i}] must be an object"); continue; }
                var o = new Obj(no, ctx, $"resources.json nodes[{i}]");
                var node = new NodeDef { Id = o.Str("id") };
                string resourceId = o.Str("resource");
                int idx = ResourceIndex(resourceId);
                if (idx < 0) o.Error($"unknown resource '{resourceId}'");
                // An unknown resource is reported and stored as index 0, so the node stays usable
                // while the parse goes on. The same fallback is used wherever this file casts an
                // id's position to an enum.
                node.Resource = (ResourceType)(byte)System.Math.Max(0, idx);
                node.GatherRate = o.Fix("gather_rate", Fix64.Parse("0.01"), Fix64.FromInt(100));
                // hp defaults to 0, which the rules below demand for every node except deer.
                node.Hp = o.Int("hp", 0, MaxCost, 0);
                o.Done();
                if (!ValidId(node.Id)) o.Error($"bad id '{node.Id}' (lower-case snake_case)");
                if (!seen.Add(node.Id)) o.Error($"duplicate node id '{node.Id}'");
                // These rules depend on fixed node ids: deer must have hp and no other node may. A
                // fish node must give food. A "coal" node giving gold and a "pit" node giving coal
                // are both refused.
                if (node.Id == "deer" && node.Hp <= 0) o.Error("deer must have hp > 0 (it is hunted before it is gathered)");
                if (node.Id != "deer" && node.Hp != 0) o.Error("only animals (deer) have hp");
                if (node.Id == "fish" && node.Resource != ResourceType.Food) o.Error("fish must give food");
                if ((node.Id == "coal") != (node.Resource == ResourceType.Coal)) o.Error("coal comes only from the coal node (and it gives coal)");
                nodes.Add(node);
            }
            // Only the ids in RequiredNodes must exist; any other node is optional.
            foreach (string wanted in RequiredNodes) if (!seen.Contains(wanted)) root.Error($"missing node '{wanted}'");
            root.Done();
        }

        /// <summary>A unit's <c>"income"</c> block, or none for most.</summary>
        static IncomeDef ReadIncome(Obj o)
        {
            // No block means no income. If the block is present, its resource, an amount of
            // 1..1000 and an interval "every" of 0.5..600 are all required.
            var g = o.Child("income", required: false);
            if (g == null) return null;
            string res = g.Str("resource");
            int i = ResourceIndex(res);
            if (i < 0) g.Error($"unknown resource '{res}'");
            var inc = new IncomeDef { Resource = (ResourceType)(byte)System.Math.Max(0, i) };
            inc.Amount = g.Int("amount", 1, 1000);
            inc.Every = g.Fix("every", Fix64.Parse("0.5"), Fix64.FromInt(600));
            g.Done();
            return inc;
        }

        /// <summary>An era by id; the first one when the key is missing.</summary>
        static int ReadEra(Obj o, Dictionary<string, int> eraIds)
        {
            // The empty fallback makes the key optional: no "era" means era 0. An id that
            // ParseEras did not register is reported and also falls back to 0.
            string id = o.Str("era", "");
            if (id.Length == 0) return 0;
            if (eraIds.TryGetValue(id, out int e)) return e;
            o.Error($"unknown era '{id}'");
            return 0;
        }

        static void ParseUnits(Obj root, GameData data, Dictionary<string, int> ids, Dictionary<string, int> eraIds, Ctx ctx)
        {
            var list = new List<UnitDef>();
            data.Units = list;
            if (root == null) return;

            // The kind is what the engine switches on, so the list must be
            // dense: slots[kind] = the def. Gaps and duplicates refuse the file.
            var byKind = new SortedDictionary<int, UnitDef>();
            List<JToken> arr = root.Array("units", true);
            for (int i = 0; i < arr.Count; i++)
            {
                if (!(arr[i] is JObject jo)) { root.Error($"units[{i}] must be an object"); continue; }
                var o = new Obj(jo, ctx, $"units.json units[{i}]");
                // Fields are read in initializer order. Each failed read reports and substitutes a
                // bound or a fallback, so one unit can produce several errors.
                var u = new UnitDef
                {
                    Id = o.Str("id"),
                    Name = o.Str("name"),
                    Kind = o.Int("kind", 0, 63),
                    Cost = ReadCost(o, "cost", true),
                    TrainTime = o.Fix("train_time", Fix64.Parse("0.1"), Fix64.FromInt(3600)),
                    Pop = o.Int("pop", 0, 10),
                    Hp = o.Int("hp", 1, MaxCost),
                    Speed = o.Fix("speed", Fix64.Parse("0.1"), Fix64.FromInt(20)),
                    Radius = o.Fix("radius", Fix64.Parse("0.1"), Fix64.FromInt(3)),
                    Sight = o.Int("sight", 1, MaxSight),
                    Attack = ReadAttack(o, false),
                    CanCapture = o.Bool("capture", false),
                    CanGarrison = o.Bool("garrison", false),
                    Unique = o.Bool("unique", false),
                    Era = ReadEra(o, eraIds),
                };
                // Each unit starts as the root of its own line; ParseTechs later rewrites LineRoot
                // by following the upgrade chains.
                u.LineRoot = u.Kind;
                var bcry = o.Child("battle_cry", required: false);
                if (bcry != null)
                {
                    u.BattleCry = new BattleCryDef
                    {
                        Speed = bcry.Fix("speed", Fix64.Parse("0.01"), Fix64.FromInt(5)),
                        Duration = bcry.Fix("duration", Fix64.Parse("0.1"), Fix64.FromInt(60)),
                        Cooldown = bcry.Fix("cooldown", Fix64.Parse("0.1"), Fix64.FromInt(600)),
                        Range = bcry.Fix("range", Fix64.Parse("0.1"), Fix64.FromInt(60)),
                    };
                    bcry.Done();
                    // For example, a duration of 10 with a cooldown of 8 is refused.
                    if (u.BattleCry.Cooldown < u.BattleCry.Duration) bcry.Error("cooldown must be at least the duration");
                }

                string armour = o.Str("armour");
                int ai = Array.IndexOf(ArmourIds, armour);
                // The "building" armour class is refused for units. It still gets stored as its
                // index after the error, since only an unknown id falls back to 0.
                if (ai < 0 || ai == (int)ArmourClass.Building) o.Error($"armour must be one of unarmoured, light, heavy, mounted, ship (found '{armour}')");
                u.Armour = (ArmourClass)(byte)System.Math.Max(0, ai);
                u.Naval = o.Bool("naval", false);
                var fishing = o.Child("fishing", required: false);
                // A fishing block requires a carry amount of 1..1000; a rule below allows it only
                // on naval units.
                if (fishing != null) { u.FishCarry = fishing.Int("carry", 1, 1000); fishing.Done(); }
                u.Income = ReadIncome(o);

                var w = o.Child("worker", required: false);
                if (w != null)
                {
                    u.Worker = new WorkerStats
                    {
                        Carry = w.Int("carry", 1, 1000),
                        BuildRate = w.Fix("build_rate", Fix64.Parse("0.01"), Fix64.FromInt(100)),
                        HuntDamage = w.Fix("hunt_damage", Fix64.Parse("0.01"), Fix64.FromInt(1000)),
                    };
                    w.Done();
                }
                // Done runs before the cross-field rules below, so an unknown key is reported
                // alongside any rule the same unit breaks.
                o.Done();

                if (!ValidId(u.Id)) o.Error($"bad id '{u.Id}' (lower-case snake_case)");
                // A unit id maps to the unit's kind, not to its position in the file. The two
                // agree once the dense check below passes.
                if (ids.ContainsKey(u.Id)) o.Error($"duplicate unit id '{u.Id}'");
                else ids[u.Id] = u.Kind;
                // A second unit with the same kind is reported and kept out of byKind, so the
                // first one wins the slot.
                if (byKind.ContainsKey(u.Kind)) o.Error($"kind {u.Kind} used twice");
                else byKind[u.Kind] = u;
                if (u.Cost.IsFree) o.Error("costs nothing (every unit must cost something)");
                if (u.Pop == 0) o.Error("pop must be at least 1");
                // The battle cry needs an attack that can hit units, so a unit with no attack, or
                // with a buildings-only attack, is refused.
                if (u.BattleCry != null && (u.Attack == null || u.Attack.BuildingsOnly)) o.Error("a battle cry needs an attack on units");
                // Ships may not be workers, capture, garrison or carry a battle cry.
                if (u.Naval) { if (u.Worker != null || u.CanCapture || u.CanGarrison || u.BattleCry != null) o.Error("a ship can't be a worker, capture, garrison or have a battle cry"); }
                // "naval" and the ship armour class must go together both ways: a naval unit with
                // light armour and a land unit with ship armour are both refused.
                if (u.Naval != (u.Armour == ArmourClass.Ship)) o.Error("ships (\"naval\": true) and only ships have the ship armour class");
                if (u.IsFisher && !u.Naval) o.Error("\"fishing\" is for boats (\"naval\": true)");
            }

            // Walks the kinds upward. With kinds 0, 1 and 3 it stops at 3 where 2 was expected,
            // reports the gap, and the list holds only two of the three units.
            int expect = 0;
            foreach (var kv in byKind)
            {
                if (kv.Key != expect) { root.Error($"unit kinds must run 0..{byKind.Count - 1} without gaps (kind {expect} is missing)"); break; }
                expect++;
                list.Add(kv.Value);
            }
            // On any gap the list is cleared, so whenever data.Units is not empty,
            // data.Units[k].Kind is k. Later steps index units by kind and rely on this.
            if (list.Count != byKind.Count) list.Clear();
            // Checks only the file's top-level keys; each unit already ran its own Done.
            root.Done();
        }

        static List<(Obj Owner, BuildingDef Building)> ParseBuildingsFirstPass(Obj root, Dictionary<string, int> ids, Ctx ctx)
        {
            // Building ids are what other buildings name (gate, ring wall), so
            // the whole list is read once to give them their indices before the
            // second pass cross references them.
            var pending = new List<(Obj, BuildingDef)>();
            // Returns an empty queue when buildings.json is missing, which leaves data.Buildings
            // empty in the second pass.
            if (root == null) return pending;
            List<JToken> arr = root.Array("buildings", true);
            for (int i = 0; i < arr.Count; i++)
            {
                if (!(arr[i] is JObject jo)) { root.Error($"buildings[{i}] must be an object"); continue; }
                var o = new Obj(jo, ctx, $"buildings.json buildings[{i}]");
                // Index counts the entries accepted so far. The second pass adds buildings in the
                // same order, so Index is also the building's position in data.Buildings.
                var b = new BuildingDef { Id = o.Str("id"), Index = pending.Count };
                if (!ValidId(b.Id)) o.Error($"bad id '{b.Id}' (lower-case snake_case)");
                // A duplicate id keeps the first building's index. The duplicate is still queued
                // and read in full, so its own errors are reported too.
                if (ids.ContainsKey(b.Id)) o.Error($"duplicate building id '{b.Id}'");
                else ids[b.Id] = b.Index;
                // The Obj travels with the building, so the second pass marks its keys in the same
                // used-key set. "id", read here, is therefore not refused by the Done at the end
                // of the second pass.
                pending.Add((o, b));
            }
            // Checks only the top level here; each building's own Done comes at the end of the
            // second pass.
            root.Done();
            return pending;
        }

        static void ParseBuildingsSecondPass(List<(Obj Owner, BuildingDef Building)> pending, GameData data, Dictionary<string, int> unitIds, Dictionary<string, int> buildingIds, Dictionary<string, int> eraIds, Ctx ctx)
        {
            var list = new List<BuildingDef>();
            data.Buildings = list;
            // Goes through the queue in file order, so each building's position in the list equals
            // the Index given in the first pass.
            foreach (var p in pending)
            {
                Obj o = p.Owner;
                BuildingDef b = p.Building;
                b.Name = o.Str("name");
                b.Size = o.Int("size", 1, 8);
                b.Cost = ReadCost(o, "cost", true);
                b.BuildTime = o.Fix("build_time", Fix64.Parse("0.1"), Fix64.FromInt(3600));
                b.Hp = o.Int("hp", 1, MaxCost);
                // pop and territory are optional and default to 0. The start building must later
                // claim territory and house its start units.
                b.Pop = o.Int("pop", 0, 200, 0);
                b.Territory = o.Int("territory", 0, 64, 0);
                b.Sight = o.Int("sight", 1, MaxSight);
                // The optional eye height must be 0..30 and defaults to zero; blocks and level
                // below default to true.
                b.Eye = o.Fix("eye", Fix64.Zero, Fix64.FromInt(30), Fix64.Zero);
                b.Blocks = o.Bool("blocks", true);
                b.Level = o.Bool("level", true);
                b.IsWall = o.Bool("wall", false);
                b.IsGate = o.Bool("is_gate", false);

                var drop = new bool[Cost.Count];
                // Each entry must be a resource id string. For example, ["food", "wood"] marks
                // those two, while "meat" or a number is reported.
                foreach (JToken t in o.Array("drop_off", false))
                {
                    int i = t.Type == JTokenType.String ? ResourceIndex((string)t) : -1;
                    if (i < 0) o.Error($"unknown drop-off resource {t}");
                    else drop[i] = true;
                }
                b.DropOff = drop;
                // True as soon as any one resource is accepted; the mine, farm and shore rules
                // test this flag.
                b.AcceptsAnyDropOff = Array.IndexOf(drop, true) >= 0;

                var trains = new List<int>();
                // Entries resolve unit ids to kinds. An unknown id, a non-string or a repeated
                // unit is reported, and only the first listing of a unit is kept.
                foreach (JToken t in o.Array("trains", false))
                {
                    if (t.Type == JTokenType.String && unitIds.TryGetValue((string)t, out int ki))
                    {
                        if (trains.Contains(ki)) o.Error($"trains '{t}' twice");
                        else trains.Add(ki);
                    }
                    else o.Error($"trains unknown unit {t}");
                }
                b.Trains = trains;

                // -1 means the building names no gate. Whether a named gate really is a gate is
                // checked after the loop, since it may come later in the file.
                b.Gate = -1;
                string gate = o.Str("gate", "");
                if (gate.Length > 0)
                {
                    if (buildingIds.TryGetValue(gate, out int gi)) b.Gate = gi;
                    else o.Error($"unknown gate building '{gate}'");
                }

                // Passing true applies the building-only attack rules inside ReadAttack.
                b.Attack = ReadAttack(o, true);
                b.Garrison = o.Int("garrison", 0, 50, 0);
                b.Shelter = o.Bool("shelter", false);
                b.Capturable = o.Bool("capturable", false);
                b.Unique = o.Bool("unique", false);
                b.Era = ReadEra(o, eraIds);

                // A hill requires height, radius and territory, and the building itself must also
                // claim territory.
                var hill = o.Child("hill", required: false);
                if (hill != null)
                {
                    b.Hill = new HillDef
                    {
                        Height = hill.Fix("height", Fix64.Parse("0.1"), Fix64.FromInt(100)),
                        Radius = hill.Int("radius", 1, 32),
                        Territory = hill.Int("territory", 1, 64),
                    };
                    hill.Done();
                    if (b.Territory <= 0) o.Error("\"hill\" adds territory: the building must claim some (\"territory\")");
                }

                // An optional road requires a radius of 1..32 and a speed of 0.01..1.
                var rd = o.Child("road", required: false);
                if (rd != null)
                {
                    b.Road = new RoadDef
                    {
                        Radius = rd.Int("radius", 1, 32),
                        Speed = rd.Fix("speed", Fix64.Parse("0.01"), Fix64.One),
                    };
                    rd.Done();
                }

                b.Income = ReadIncome(o);
                b.Shore = o.Bool("shore", false);
                var ring = o.Child("ring", required: false);
                if (ring != null)
                {
                    // Wall stays -1 until the id below resolves to a building.
                    b.Ring = new RingDef { Wall = -1, Gap = ring.Int("gap", 0, 4) };
                    string wall = ring.Str("wall");
                    if (buildingIds.TryGetValue(wall, out int wi)) b.Ring.Wall = wi;
                    else ring.Error($"unknown wall building '{wall}'");
                    ring.Done();
                    // Only a blocking building of size 2 or more may raise a ring. For example,
                    // size 2 with gap 0 gives 2 and is refused, while size 2 with gap 1 gives 4
                    // and passes.
                    if (!b.Blocks || b.Size < 2) o.Error("\"ring\": only a blocking building of size 2 or more raises a wall ring");
                    else if (b.Size + 2 * b.Ring.Gap < 3) o.Error("\"ring\": too small for a gate on each side (size + 2 × gap must be 3 or more)");
                }
                // Shelter needs a garrison greater than 0, and a capturable building must block
                // movement.
                if (b.Shelter && b.Garrison == 0) o.Error("\"shelter\" needs a garrison");
                if (b.Capturable && !b.Blocks) o.Error("a capturable building must block movement");

                var farm = o.Child("farm", required: false);
                // An optional farm block requires a gather rate of 0.01..100.
                if (farm != null) { b.FarmRate = farm.Fix("gather_rate", Fix64.Parse("0.01"), Fix64.FromInt(100)); farm.Done(); }

                var mine = o.Child("mine", required: false);
                if (mine != null)
                {
                    // Mine rules: the resources list is required, each resource may be named once,
                    // a mine without a deposit yields exactly one resource, and a deposit mine
                    // covers only gold, stone or coal with size 2 or more.
                    var resources = new List<ResourceType>();
                    b.Mine = new MineDef
                    {
                        Deposit = mine.Bool("deposit", false),
                        Rate = mine.Fix("rate", Fix64.Parse("0.01"), Fix64.FromInt(100)),
                        Workers = mine.Int("workers", 1, MaxCivs),
                        Resources = resources,
                    };
                    foreach (JToken t in mine.Array("resources", true))
                    {
                        int i = t.Type == JTokenType.String ? ResourceIndex((string)t) : -1;
                        if (i < 0) mine.Error($"unknown resource {t}");
                        else if (resources.Contains((ResourceType)(byte)i)) mine.Error($"names '{t}' twice");
                        else resources.Add((ResourceType)(byte)i);
                    }
                    mine.Done();
                    if (resources.Count == 0) o.Error("\"mine\" yields at least one resource (\"resources\")");
                    if (!b.Mine.Deposit && resources.Count > 1) o.Error("a mine without a deposit yields exactly one resource");
                    if (b.Mine.Deposit) foreach (ResourceType res in resources)
                            if (res != ResourceType.Gold && res != ResourceType.Stone && res != ResourceType.Coal) o.Error("deposit mines stand on gold, stone or coal deposits only");
                    // A mine may not also be a wall, gate, farm or shore building, train units, or
                    // take drop-offs.
                    if (!b.Blocks || b.IsWall || b.IsGate || b.IsFarm || b.Shore || b.Trains.Count > 0 || b.AcceptsAnyDropOff)
                        o.Error("a mine must block and not be a wall, gate, farm or shore building, train units or list drop-offs (it takes what it yields)");
                    if (b.Mine.Deposit && b.Size < 2) o.Error("a deposit mine must cover its 2 × 2 deposit (size 2 or more)");
                }

                // Done comes after every key has been read and before the rules below, so both
                // kinds of error are reported together.
                o.Done();
                Cost c = b.Cost;
                // Every building must cost something. Wall and gate pieces must have size 1, and a
                // building cannot be both.
                if (c.IsFree) o.Error("costs nothing (every building must cost something)");
                if ((b.IsWall || b.IsGate) && b.Size != 1) o.Error("wall and gate pieces must have size 1");
                if (b.IsWall && b.IsGate) o.Error("a building cannot be both a wall and a gate");
                // Only walls may name a gate. Farms must not block, and may neither train units
                // nor take drop-offs.
                if (b.Gate >= 0 && !b.IsWall) o.Error("only walls name a gate");
                if (b.IsFarm && b.Blocks) o.Error("farms must not block movement (\"blocks\": false)");
                if (b.IsFarm && (b.Trains.Count > 0 || b.AcceptsAnyDropOff)) o.Error("a farm cannot train units or take drop-offs");
                list.Add(b);
            }

            // These cross-checks run after the loop because a wall may name a gate, or a ring a
            // wall, that is listed later in the file.
            foreach (BuildingDef b in list)
                if (b.Gate >= 0 && b.Gate < list.Count && !list[b.Gate].IsGate)
                    ctx.Error("buildings.json " + b.Id, $"gate '{list[b.Gate].Id}' is not a gate (\"is_gate\": true)");
            // A ring's wall must be a wall piece that itself names a gate.
            foreach (BuildingDef b in list)
                if (b.Ring != null && b.Ring.Wall >= 0 && b.Ring.Wall < list.Count)
                    if (!list[b.Ring.Wall].IsWall || list[b.Ring.Wall].Gate < 0)
                        ctx.Error("buildings.json " + b.Id, $"ring wall '{list[b.Ring.Wall].Id}' must be a wall with a gate");
        }

        static void ParseStart(Obj root, GameData data, Dictionary<string, int> unitIds, Dictionary<string, int> buildingIds, Ctx ctx)
        {
            var units = new List<KeyValuePair<int, int>>();
            // Building stays -1 until its id resolves, and CheckWholeSet skips its start checks
            // while it is negative.
            var s = new StartDef { Building = -1, Units = units };
            data.Start = s;
            if (root == null) return;
            // The starting stock is read with the same per-resource rules and MaxCost ceiling as
            // any cost.
            s.Resources = ReadCost(root, "resources", true);
            string b = root.Str("building");
            if (buildingIds.TryGetValue(b, out int bi)) s.Building = bi;
            else root.Error($"unknown start building '{b}'");
            List<JToken> arr = root.Array("units", true);
            for (int i = 0; i < arr.Count; i++)
            {
                if (!(arr[i] is JObject jo)) { root.Error($"units[{i}] must be an object"); continue; }
                var o = new Obj(jo, ctx, $"start.json units[{i}]");
                string id = o.Str("unit");
                // count must be 1..50 for each listed unit.
                int count = o.Int("count", 1, 50);
                o.Done();
                // Stored as (kind, count) pairs in file order; the hash later reads them in that
                // same order.
                if (unitIds.TryGetValue(id, out int k)) units.Add(new KeyValuePair<int, int>(k, count));
                else o.Error($"unknown unit '{id}'");
            }
            root.Done();
        }

        /// <summary>An attack block, or null when there is none (a unit or building that does not fight).</summary>
        static AttackDef ReadAttack(Obj owner, bool building)
        {
            // A missing attack block returns null, which the callers treat as a unit or building
            // that does not fight.
            var o = owner.Child("attack", required: false);
            if (o == null) return null;
            // damage, range and cooldown are required. projectile_speed and min_range are optional
            // and default to zero.
            var a = new AttackDef
            {
                Damage = o.Fix("damage", Fix64.Parse("0.01"), Fix64.FromInt(10000)),
                Range = o.Fix("range", Fix64.Parse("0.1"), Fix64.FromInt(60)),
                Cooldown = o.Fix("cooldown", Fix64.Parse("0.1"), Fix64.FromInt(60)),
                ProjectileSpeed = o.Fix("projectile_speed", Fix64.Zero, Fix64.FromInt(200), Fix64.Zero),
                BuildingsOnly = o.Bool("buildings_only", false),
                MinRange = o.Fix("min_range", Fix64.Zero, Fix64.FromInt(30), Fix64.Zero),
            };
            string type = o.Str("type");
            int ti = Array.IndexOf(DamageTypeIds, type);
            if (ti < 0) o.Error($"unknown damage type '{type}' (melee, pierce, blast, fire)");
            a.Type = (DamageType)(byte)System.Math.Max(0, ti);

            var bonus = new Fix64[AttackDef.ArmourClassCount];
            // Every armour class starts at 1, and a bonus block overrides only the classes it
            // names. For example, {"mounted": 2} leaves 1 everywhere except mounted, which becomes
            // 2. Keys that name no armour class are never read, so Done refuses them.
            for (int i = 0; i < bonus.Length; i++) bonus[i] = Fix64.One;
            var bonusObj = o.Child("bonus", required: false);
            if (bonusObj != null)
            {
                foreach (string k in bonusObj.Keys)
                {
                    int ai = Array.IndexOf(ArmourIds, k);
                    if (ai >= 0) bonus[ai] = bonusObj.Fix(k, Fix64.Zero, Fix64.FromInt(100));
                }
                bonusObj.Done();
            }
            a.Bonus = bonus;

            var splash = o.Child("splash", required: false);
            if (splash != null)
            {
                // Splash is refused on a building's attack, on a buildings-only attack, and
                // without a projectile.
                a.SplashRadius = splash.Fix("radius", Fix64.Parse("0.1"), Fix64.FromInt(8));
                a.SplashDamage = splash.Fix("damage", Fix64.Parse("0.01"), Fix64.One);
                splash.Done();
                if (building) owner.Error("a building's attack cannot splash");
                else if (a.BuildingsOnly) o.Error("splash needs an attack on units (not buildings_only)");
                else if (a.ProjectileSpeed.Raw <= 0) o.Error("splash needs a projectile (projectile_speed > 0)");
            }
            // For example, range 8 with min_range 8 is refused, and so is a min_range on an attack
            // with no projectile.
            if (a.HasMinRange)
            {
                if (a.ProjectileSpeed.Raw <= 0) o.Error("min_range needs a projectile (projectile_speed > 0)");
                else if (a.MinRange >= a.Range) o.Error("min_range must be below range");
            }
            o.Done();
            // Speeds between zero and one are refused. For example, 0.5 is reported, while 0 and
            // 1.5 pass.
            if (a.ProjectileSpeed.Raw > 0 && a.ProjectileSpeed < Fix64.One) o.Error("projectile_speed must be 0 (melee) or at least 1 m/s");
            // A building's attack must fire projectiles and may not be buildings_only.
            if (building && !a.IsRanged) owner.Error("a building's attack must shoot projectiles (projectile_speed > 0)");
            if (building && a.BuildingsOnly) owner.Error("a building's attack cannot be buildings_only");
            return a;
        }

        /// <summary>
        /// combat.json: the damage table, high ground, the veterancy ranks,
        /// the General, capture, the capital, garrisons, repair, stances and
        /// corpses.
        /// </summary>
        static void ParseCombat(Obj root, GameData data, Dictionary<string, int> unitIds, Ctx ctx)
        {
            // The record and its veterancy list go into data first, so a missing file leaves them
            // empty but non-null.
            var c = new CombatDef();
            data.Combat = c;
            var ranks = new List<VeterancyRank>();
            c.Veterancy = ranks;
            if (root == null) return;
            // The table is required in full: one row for each damage type, and in each row one
            // entry for each armour class, which makes 24 values with the four types and six
            // classes listed above.
            var m = root.Child("multipliers", required: true);
            if (m != null)
            {
                for (int dt = 0; dt < DamageTypeIds.Length; dt++)
                {
                    var row = m.Child(DamageTypeIds[dt], required: true);
                    if (row == null) continue;
                    for (int a = 0; a < ArmourIds.Length; a++)
                        c.SetMultiplier(dt, a, row.Fix(ArmourIds[a], Fix64.Zero, Fix64.FromInt(100)));
                    row.Done();
                }
                m.Done();
            }
            // projectile_hit_radius is required, 0..10.
            c.ProjectileHitRadius = root.Fix("projectile_hit_radius", Fix64.Zero, Fix64.FromInt(10));

            var hg = root.Child("high_ground", required: true);
            if (hg != null)
            {
                c.HighGroundHeight = hg.Fix("height", Fix64.Parse("0.1"), Fix64.FromInt(100));
                c.HighGroundBonus = hg.Fix("bonus", Fix64.Zero, Fix64.FromInt(10));
                // The high-ground penalty is capped at 0.95, while the bonus may go up to 10.
                c.HighGroundPenalty = hg.Fix("penalty", Fix64.Zero, Fix64.Parse("0.95"));
                hg.Done();
            }

            // Each rank requires a damage threshold of at least 1, and attack and armour values of
            // 0..10.
            List<JToken> vr = root.Array("veterancy", true);
            for (int i = 0; i < vr.Count; i++)
            {
                if (!(vr[i] is JObject vo)) { root.Error($"veterancy[{i}] must be an object"); continue; }
                var o = new Obj(vo, ctx, $"combat.json veterancy[{i}]");
                var rank = new VeterancyRank { Damage = o.Fix("damage", Fix64.One, Fix64.FromInt(1000000)), Attack = o.Fix("attack", Fix64.Zero, Fix64.FromInt(10)), Armour = o.Fix("armour", Fix64.Zero, Fix64.FromInt(10)) };
                o.Done();
                // Thresholds must strictly rise. For example, 10, 25, 25 is refused at the third
                // rank.
                if (ranks.Count > 0 && rank.Damage <= ranks[ranks.Count - 1].Damage) o.Error("rank thresholds must rise");
                ranks.Add(rank);
            }
            // Checked on the raw entry count, so the error also covers a list padded with entries
            // that are not objects.
            if (vr.Count < 1 || vr.Count > 5) root.Error("veterancy needs 1..5 ranks");

            var gen = root.Child("general", required: true);
            if (gen != null)
            {
                string unit = gen.Str("unit");
                // Unit stays -1 when the id is unknown, yet the record is still stored, which is
                // why later code checks Unit >= 0 before using it.
                var g = new GeneralDef { Unit = -1 };
                g.AuraRadius = gen.Fix("aura_radius", Fix64.One, Fix64.FromInt(100));
                g.AuraAttack = gen.Fix("aura_attack", Fix64.Zero, Fix64.FromInt(10));
                g.AuraArmour = gen.Fix("aura_armour", Fix64.Zero, Fix64.FromInt(10));
                g.ReviveCooldown = gen.Fix("revive_cooldown", Fix64.Zero, Fix64.FromInt(3600));
                gen.Done();
                if (unitIds.TryGetValue(unit, out int uk)) g.Unit = uk;
                else gen.Error($"unknown unit '{unit}'");
                c.General = g;
            }
            var cap = root.Child("capture", required: true);
            if (cap != null)
            {
                // The capture fraction is 0.01..1; the capture time and radius are required, and
                // the defender radius may be 0.
                c.CaptureHpFraction = cap.Fix("hp_fraction", Fix64.Parse("0.01"), Fix64.One);
                c.CaptureTime = cap.Fix("time", Fix64.Parse("0.1"), Fix64.FromInt(600));
                c.CaptureRadius = cap.Fix("radius", Fix64.Parse("0.1"), Fix64.FromInt(50));
                c.DefenderRadius = cap.Fix("defender_radius", Fix64.Zero, Fix64.FromInt(100));
                cap.Done();
            }
            var cl = root.Child("capital", required: true);
            if (cl != null)
            {
                // The capital's relocation cost is read with the usual cost rules.
                c.RelocateCost = ReadCost(cl, "relocate_cost", true);
                cl.Done();
            }
            // garrison_heal and garrison_worker_arrow_cap are both required and both may be 0.
            c.GarrisonHeal = root.Fix("garrison_heal", Fix64.Zero, Fix64.FromInt(100));
            c.GarrisonWorkerArrowCap = root.Int("garrison_worker_arrow_cap", 0, 100);
            var rp = root.Child("repair", required: true);
            if (rp != null)
            {
                c.RepairCostFraction = rp.Fix("cost_fraction", Fix64.Zero, Fix64.FromInt(10));
                c.RepairSpeed = rp.Fix("speed", Fix64.Parse("0.01"), Fix64.FromInt(100));
                rp.Done();
            }
            var st = root.Child("stances", required: true);
            if (st != null)
            {
                c.DefensiveRadius = st.Fix("defensive_radius", Fix64.Zero, Fix64.FromInt(100));
                c.DefensiveLeash = st.Fix("defensive_leash", Fix64.One, Fix64.FromInt(200));
                st.Done();
            }
            // corpse_time must be 1..600; after it, any top-level key that was never read is
            // refused.
            c.CorpseTime = root.Fix("corpse_time", Fix64.One, Fix64.FromInt(600));
            root.Done();
        }

        static void ParseRules(Obj root, GameData data, Ctx ctx)
        {
            // Stored in data before the null check, so a missing rules.json still leaves a record
            // in place.
            var r = new RulesDef();
            data.Rules = r;
            if (root == null) return;
            // Every rule is required with its own bounds; only idle_help_radius may be 0.
            r.MaxPopulation = root.Int("max_population", 1, 1000);
            r.QueueSize = root.Int("queue_size", 1, 10);
            r.MaxReliefPerTile = root.Fix("max_relief_per_tile", Fix64.Zero, Fix64.FromInt(10));
            r.MaxWallLength = root.Int("max_wall_length", 1, 256);
            r.Reach = root.Fix("reach", Fix64.Parse("0.1"), Fix64.FromInt(10));
            r.ResourceSearchRadius = root.Int("resource_search_radius", 1, 64);
            r.IdleHelpRadius = root.Int("idle_help_radius", 0, 64);
            root.Done();
        }

        // --- whole-set checks --------------------------------------------------

        /// <summary>
        /// What no single file can check: that there is a worker, that the
        /// starting position can get going, that every unit has a producer,
        /// and that a capital can be captured.
        /// </summary>
        static void CheckWholeSet(GameData data, Ctx ctx)
        {
            bool hasWorker = false;
            // Skipped when there are no units at all, which would otherwise add this error to an
            // already empty table.
            foreach (UnitDef u in data.Units) hasWorker |= u.IsWorker;
            if (data.Units.Count > 0 && !hasWorker)
                ctx.Error("units.json", "no unit has a \"worker\" block: nobody could gather or build");

            // The checks below index the start building, so they need a resolved start building
            // and a non-empty building list.
            if (data.Start == null || data.Start.Building < 0 || data.Buildings.Count == 0) return;
            BuildingDef cap = data.Buildings[data.Start.Building];
            // The capital must take every resource as a drop-off; each missing resource gets its
            // own error.
            for (int r = 0; r < Cost.Count; r++)
                if (!cap.DropOff[r]) ctx.Error("start.json", $"start building '{cap.Id}' must accept every resource as a drop-off ({ResourceIds[r]} missing)");
            if (cap.Territory <= 0) ctx.Error("start.json", $"start building '{cap.Id}' must claim territory, or nothing could ever be built");
            if (cap.Trains.Count == 0) ctx.Error("start.json", $"start building '{cap.Id}' must train something");
            bool trainsWorker = false;
            // The bound check on k guards against a train list that points past a cleared unit
            // list.
            foreach (int k in cap.Trains) if (k < data.Units.Count && data.Units[k].IsWorker) trainsWorker = true;
            if (!trainsWorker) ctx.Error("start.json", $"start building '{cap.Id}' must train a worker");

            int startPop = 0;
            // Sums pop × count over the start units. For example, 3 workers at pop 1 and a scout
            // at pop 1 need 4; a capital housing 5 passes.
            foreach (KeyValuePair<int, int> su in data.Start.Units)
                if (su.Key < data.Units.Count) startPop += data.Units[su.Key].Pop * su.Value;
            if (startPop > cap.Pop)
                ctx.Error("start.json", $"start units need {startPop} population but '{cap.Id}' houses {cap.Pop}");

            // Nothing may cost more than the cost field can ever be paid in
            // (the same ceiling the per-file read enforces).
            foreach (BuildingDef b in data.Buildings)
                for (int r = 0; r < Cost.Count; r++) if (b.Cost[r] > MaxCost) ctx.Error("buildings.json " + b.Id, "cost above " + MaxCost);

            // Who can train, and which units somebody must be able to train:
            // the first unit of every line except the General, who is
            // revived by the combat rules, never trained.
            var trained = new bool[data.Units.Count];
            foreach (BuildingDef b in data.Buildings)
                foreach (int k in b.Trains) if (k < trained.Length) trained[k] = true;
            // -1 when combat.json gave no usable General, which turns off the General checks
            // below.
            int generalKind = data.Combat != null && data.Combat.General != null ? data.Combat.General.Unit : -1;
            if (generalKind >= 0 && generalKind < data.Units.Count)
            {
                UnitDef g = data.Units[generalKind];
                // IsGeneral is set here rather than when combat.json is read, because it needs the
                // unit table. ParseCivs and the hash both read it later.
                g.IsGeneral = true;
                if (trained[generalKind]) ctx.Error("units.json " + g.Id, "the General is revived, never trained: no building may train it");
                if (g.Attack == null || g.Attack.BuildingsOnly) ctx.Error("units.json " + g.Id, "the General must be able to fight units");
                foreach (KeyValuePair<int, int> su in data.Start.Units)
                    if (su.Key == generalKind) ctx.Error("start.json", "the General is spawned by the combat rules; don't list him in start units");
                // The General's pop is added to the start total. Continuing the example above, a
                // General at pop 1 brings the need to 5, which still fits a capital housing 5.
                startPop += g.Pop;
                if (startPop > cap.Pop) ctx.Error("start.json", $"start units plus the General need {startPop} population but '{cap.Id}' houses {cap.Pop}");
            }
            // Every unit except the General must have its line root trained somewhere. For
            // example, if a tech upgrades spearman into pikeman, some building must list spearman,
            // and the pikeman error names spearman.
            for (int k = 0; k < trained.Length; k++)
            {
                int root = data.Units[k].LineRoot;
                if (k != generalKind && (root >= trained.Length || !trained[root]))
                    ctx.Error("units.json " + data.Units[k].Id, root == k
                        ? "no building trains this unit"
                        : $"no building trains its line ('{data.Units[root].Id}')");
            }

            // A building that trains an upgraded kind would train the old unit
            // beside the new one - the engine keeps one producer for a line.
            foreach (BuildingDef b in data.Buildings)
                foreach (int k in b.Trains)
                    if (k < data.Units.Count && data.Units[k].LineRoot != k)
                        ctx.Error("buildings.json " + b.Id, $"trains '{data.Units[k].Id}', which a tech upgrades into: list the first unit of its line ('{data.Units[data.Units[k].LineRoot].Id}')");

            // Civs are picked when leaving the first era: the start building,
            // the start units and the General must all belong to it.
            if (data.Start.Building < data.Buildings.Count && data.Buildings[data.Start.Building].Era != 0) ctx.Error("start.json", "the start building must belong to the first era");
            foreach (KeyValuePair<int, int> su in data.Start.Units)
                if (su.Key < data.Units.Count && data.Units[su.Key].Era != 0)
                    ctx.Error("start.json", "start units must belong to the first era ('" + data.Units[su.Key].Id + "')");
            if (generalKind >= 0 && generalKind < data.Units.Count && data.Units[generalKind].Era != 0) ctx.Error("combat.json", "the General must belong to the first era");

            // The start building is the capital: it must be capturable.
            if (!cap.Capturable) ctx.Error("start.json", $"start building '{cap.Id}' is the capital and must be capturable");

            // A building either trains land units or ships, never both, and
            // only a shore building trains ships. Fishing boats need the fish
            // node and a shore building that takes food.
            foreach (BuildingDef b in data.Buildings)
            {
                // Sorts each building's trained units into ships and land units to apply the two
                // shore rules.
                bool ship = false, land = false;
                foreach (int k in b.Trains)
                    if (k < data.Units.Count) { if (data.Units[k].Naval) ship = true; else land = true; }
                if (ship && !b.Shore) ctx.Error("buildings.json " + b.Id, "trains ships: it must stand on the shore (\"shore\": true)");
                if (ship && land) ctx.Error("buildings.json " + b.Id, "trains both ships and land units (they come out on water or on land)");
                // A shore building must block and may not be a wall, gate or farm.
                if (b.Shore && (!b.Blocks || b.IsWall || b.IsGate || b.IsFarm)) ctx.Error("buildings.json " + b.Id, "a shore building must block and not be a wall, gate or farm");
            }
            foreach (UnitDef u in data.Units)
            {
                // The fish and dock checks run once for each fishing unit, so each fishing unit
                // reports its own missing fish node or dock.
                if (!u.IsFisher) continue;
                bool hasFish = false;
                foreach (NodeDef n in data.Nodes) hasFish |= n.Id == "fish";
                if (!hasFish) ctx.Error("units.json " + u.Id, "fishing boats need a \"fish\" node in resources.json");
                bool dock = false;
                foreach (BuildingDef b in data.Buildings) dock |= b.Shore && b.AcceptsDropOff(ResourceType.Food);
                if (!dock) ctx.Error("units.json " + u.Id, "fishing boats need a shore building that takes food");
            }
            // The capital cannot be a shore building, and no start unit may be a ship.
            if (data.Start.Building < data.Buildings.Count && data.Buildings[data.Start.Building].Shore) ctx.Error("start.json", "the start building can't be a shore building");
            foreach (KeyValuePair<int, int> su in data.Start.Units)
                if (su.Key < data.Units.Count && data.Units[su.Key].Naval) ctx.Error("start.json", "start units can't be ships ('" + data.Units[su.Key].Id + "')");

            // A game where nobody can take a capital has no winner, ever.
            bool anyCapture = false;
            // At least one unit must be able to capture.
            foreach (UnitDef u in data.Units) anyCapture |= u.CanCapture;
            if (!anyCapture) ctx.Error("units.json", "no unit can capture (\"capture\": true): capitals could never fall");
        }

        // --- civilizations -----------------------------------------------------

        /// <summary>
        /// A civ record with every shared value in it: the same record a
        /// named civ starts from. With every shared unit and building allowed
        /// at its shared price, a player without a civ plays the shared game.
        /// </summary>
        static CivDef SharedCiv(GameData data, string id, string name, int index)
        {
            // Starts from the shared tables: each unit's and building's cost and train time (or
            // farm rate) copied, and only non-unique units and buildings allowed. ParseCivs then
            // changes a named civ's copy.
            int units = data.Units.Count, buildings = data.Buildings.Count;
            var c = new CivDef
            {
                Id = id, Name = name, Index = index,
                UnitOk = new bool[units],
                BuildingOk = new bool[buildings],
                UnitCosts = new Cost[units],
                BuildingCosts = new Cost[buildings],
                FarmRates = new Fix64[buildings],
                UnitTrainTimes = new Fix64[units],
                ResearchSpeeds = new Fix64[TechCategoryIds.Length],
                NodeGatherRates = new Fix64[Cost.Count],
                NodeUses = new Fix64[Cost.Count],
                UniqueUnits = new List<int>(),
                UniqueBuildings = new List<int>(),
                ExtraStartUnits = new List<KeyValuePair<int, int>>(),
            };
            // Unique units start disallowed; a named civ turns on only the ones it claims.
            for (int i = 0; i < units; i++)
            {
                c.UnitOk[i] = !data.Units[i].Unique;
                c.UnitCosts[i] = data.Units[i].Cost;
                c.UnitTrainTimes[i] = data.Units[i].TrainTime;
            }
            for (int i = 0; i < buildings; i++)
            {
                c.BuildingOk[i] = !data.Buildings[i].Unique;
                c.BuildingCosts[i] = data.Buildings[i].Cost;
                c.FarmRates[i] = data.Buildings[i].FarmRate;
            }
            // Node gather rates and node uses start at 1. ResearchSpeeds are left at zero, and
            // research bonuses add to them.
            for (int r = 0; r < Cost.Count; r++) c.NodeGatherRates[r] = c.NodeUses[r] = Fix64.One;
            return c;
        }

        static void ParseCivs(Obj root, GameData data, Dictionary<string, int> unitIds, Dictionary<string, int> buildingIds, Ctx ctx)
        {
            var civs = new List<CivDef>();
            data.Civs = civs;
            // Built before the null check, so NoCiv exists even without civs.json. Its index of -1
            // keeps it apart from the named civs.
            data.NoCiv = SharedCiv(data, NoCivId, "No civ yet", -1); // what a player has before picking a civ
            if (root == null) return;

            int units = data.Units.Count, buildings = data.Buildings.Count;
            // uniqueUnit and uniqueBuilding record every unique claimed by any civ; the checks
            // after the loop use them.
            var uniqueUnit = new bool[units];    // every unique unit has to be claimed by a named civ
            var uniqueBuilding = new bool[buildings];
            var seen = new HashSet<string>();

            // An empty list and a list longer than MaxCivs are both reported, but the entries are
            // still read.
            List<JToken> arr = root.Array("civs", true);
            if (arr.Count == 0) root.Error("at least one civ is needed");
            if (arr.Count > MaxCivs) root.Error($"at most {MaxCivs} civs");
            for (int i = 0; i < arr.Count; i++)
            {
                if (!(arr[i] is JObject jo)) { root.Error($"civs[{i}] must be an object"); continue; }
                var o = new Obj(jo, ctx, $"civs.json civs[{i}]");
                // Each civ starts from a fresh shared record, and its Index is its position among
                // the accepted civs.
                CivDef civ = SharedCiv(data, o.Str("id"), o.Str("name"), civs.Count);
                // "none" is reserved for NoCiv, so a named civ may not use it.
                if (!ValidId(civ.Id) || civ.Id == NoCivId) o.Error($"bad id '{civ.Id}' (lower-case snake_case, not '{NoCivId}')");
                if (!seen.Add(civ.Id)) o.Error($"duplicate civ id '{civ.Id}'");

                // SharedCiv created these lists as List<int>, so the casts give write access to
                // fill them.
                var myUnits = (List<int>)civ.UniqueUnits;
                var myBuildings = (List<int>)civ.UniqueBuildings;
                List<JToken> us = o.Array("uniques", true);
                for (int u = 0; u < us.Count; u++)
                {
                    if (!(us[u] is JObject uo)) { o.Error($"uniques[{u}] must be an object"); continue; }
                    var q = new Obj(uo, ctx, $"civs.json {civ.Id} uniques[{u}]");
                    // The entry names a unit when it has a "unit" key and a building otherwise; in
                    // that case the required Str call reports a missing "building" key.
                    bool isUnit = q.Has("unit");
                    string name = isUnit ? q.Str("unit") : q.Str("building");
                    string replaces = q.Str("replaces", "");
                    q.Done();
                    // Naming both a unit and a building is refused; the unit is still processed.
                    if (isUnit && uo["building"] != null) q.Error("name a unit or a building, not both");
                    if (isUnit)
                    {
                        // A unit must be marked unique to be claimed and may be claimed only once
                        // per civ.
                        if (!unitIds.TryGetValue(name, out int k)) q.Error($"unknown unit '{name}'");
                        else if (k >= units) { }
                        else if (!data.Units[k].Unique) q.Error($"'{name}' is not marked \"unique\" in units.json");
                        else if (myUnits.Contains(k)) q.Error($"lists '{name}' twice");
                        else
                        {
                            // Claiming turns the unit on for this civ and records it for the
                            // unclaimed-unique check after the loop.
                            myUnits.Add(k); uniqueUnit[k] = true;
                            civ.UnitOk[k] = true;
                            // The replaced unit must be shared and not the General, a worker or a
                            // start unit; it is then turned off for this civ only.
                            if (replaces.Length != 0)
                            {
                                if (!unitIds.TryGetValue(replaces, out int r)) q.Error($"replaces unknown unit '{replaces}'");
                                else if (r >= units) { }
                                else if (data.Units[r].Unique) q.Error($"can only replace a shared unit ('{replaces}' is unique)");
                                else if (data.Units[r].IsGeneral || data.Units[r].IsWorker || StartUnit(data, r)) q.Error($"'{replaces}' cannot be replaced (workers, start units and the General are needed by every civ)");
                                else civ.UnitOk[r] = false;
                            }
                        }
                    }
                    else
                    {
                        // Buildings follow the same claiming rules; the start building and gates
                        // may not be replaced.
                        if (!buildingIds.TryGetValue(name, out int k)) q.Error($"unknown building '{name}'");
                        else if (!data.Buildings[k].Unique) q.Error($"'{name}' is not marked \"unique\" in buildings.json");
                        else if (myBuildings.Contains(k)) q.Error($"lists '{name}' twice");
                        else
                        {
                            myBuildings.Add(k); uniqueBuilding[k] = true;
                            civ.BuildingOk[k] = true;
                            if (replaces.Length != 0)
                            {
                                if (!buildingIds.TryGetValue(replaces, out int r)) q.Error($"replaces unknown building '{replaces}'");
                                else if (data.Buildings[r].Unique) q.Error($"can only replace a shared building ('{replaces}' is unique)");
                                else if (r == data.Start.Building || data.Buildings[r].IsGate) q.Error($"'{replaces}' cannot be replaced (the start building and gates are needed by every civ)");
                                else civ.BuildingOk[r] = false;
                            }
                        }
                    }
                }

                // Per-civ sets. unitSeen is shared by unit and unit-class bonuses, so a unit can
                // get only one cost or time change from either kind of bonus.
                var extras = (List<KeyValuePair<int, int>>)civ.ExtraStartUnits;
                var unitSeen = new HashSet<int>();
                var buildSeen = new HashSet<int>();
                var researchSeen = new HashSet<int>();
                var startSeen = new HashSet<int>();
                var resourceSeen = new HashSet<int>();
                List<JToken> bs = o.Array("bonuses", true);
                for (int b = 0; b < bs.Count; b++)
                {
                    if (!(bs[b] is JObject bo)) { o.Error($"bonuses[{b}] must be an object"); continue; }
                    var q = new Obj(bo, ctx, $"civs.json {civ.Id} bonuses[{b}]");
                    // Exactly one of the six kinds must be named; an entry with none, or with two,
                    // is reported and skipped.
                    if ((q.Has("unit") ? 1 : 0) + (q.Has("building") ? 1 : 0) + (q.Has("research") ? 1 : 0)
                          + (q.Has("start_unit") ? 1 : 0) + (q.Has("unit_class") ? 1 : 0) + (q.Has("resource") ? 1 : 0) != 1)
                    {
                        q.Error("name exactly one of \"unit\", \"unit_class\", \"building\", \"research\", \"resource\" or \"start_unit\"");
                        continue;
                    }
                    // A resource bonus sets that resource's gather rate (0.1..10) and node use
                    // (0.1..1), both defaulting to 1. One of the two must differ from 1, and each
                    // resource may have one bonus.
                    if (q.Has("resource"))
                    {
                        string res = q.Str("resource");
                        Fix64 rate = q.Fix("gather_rate", Fix64.Parse("0.1"), Fix64.FromInt(10), Fix64.One);
                        Fix64 use = q.Fix("node_use", Fix64.Parse("0.1"), Fix64.One, Fix64.One);
                        q.Done();
                        int ri = ResourceIndex(res);
                        if (ri < 0) q.Error($"unknown resource '{res}'");
                        else if (rate == Fix64.One && use == Fix64.One) q.Error("changes nothing (give \"gather_rate\" or \"node_use\")");
                        else if (!resourceSeen.Add(ri)) q.Error($"a second bonus for '{res}' (merge them)");
                        else { civ.NodeGatherRates[ri] = rate; civ.NodeUses[ri] = use; }
                    }
                    else if (q.Has("unit_class"))
                    {
                        string cls = q.Str("unit_class");
                        // Both factors default to 1, and a bonus that changes neither is refused.
                        Fix64 cost = q.Fix("cost", Fix64.Parse("0.1"), Fix64.FromInt(10), Fix64.One);
                        Fix64 time = q.Fix("train_time", Fix64.Parse("0.1"), Fix64.FromInt(10), Fix64.One);
                        q.Done();
                        int code = Array.IndexOf(ArmourIds, cls);
                        if (code < 0 || code == (int)ArmourClass.Building) q.Error($"unknown unit class '{cls}' (an armour class of units)");
                        else if (cost == Fix64.One && time == Fix64.One) q.Error("changes nothing (give \"cost\" or \"train_time\")");
                        else
                        {
                            int matched = 0;
                            for (int k = 0; k < units; k++)
                            {
                                UnitDef def = data.Units[k];
                                // Affects only units of that class that this civ is allowed;
                                // workers and the General are never affected.
                                if ((int)def.Armour != code || def.IsGeneral || def.IsWorker || !civ.UnitOk[k]) continue;
                                if (!unitSeen.Add(k)) { q.Error($"a second bonus for '{def.Id}' (merge them)"); continue; }
                                // For example, a cost factor of 0.8 on 50 food and 20 gold gives
                                // 40 food and 16 gold, and a time factor of 0.9 on 30 seconds
                                // gives 27.
                                civ.UnitCosts[k] = Scale(civ.UnitCosts[k], cost);
                                if (civ.UnitCosts[k].IsFree) q.Error($"makes '{def.Id}' free");
                                civ.UnitTrainTimes[k] = civ.UnitTrainTimes[k] * time;
                                if (civ.UnitTrainTimes[k] < Fix64.One) q.Error($"makes '{def.Id}' train in under a second");
                                matched++;
                            }
                            // A class bonus that matches no unit of this civ is refused.
                            if (matched == 0) q.Error($"no unit of this civ is '{cls}'");
                        }
                    }
                    else if (q.Has("research"))
                    {
                        // "all" becomes code -1 and adds the speed to every category. "all" and a
                        // single category may both appear, and they add up: all 0.1 plus military
                        // 0.2 gives military 0.3 and 0.1 elsewhere.
                        string cat = q.Str("research");
                        Fix64 speed = q.Fix("speed", Fix64.Parse("0.01"), Fix64.FromInt(10));
                        q.Done();
                        int code = cat == "all" ? -1 : Array.IndexOf(TechCategoryIds, cat);
                        if (cat != "all" && code < 0) q.Error($"unknown research category '{cat}' (\"all\" or {string.Join(", ", TechCategoryIds)})");
                        else if (!researchSeen.Add(code)) q.Error($"a second research bonus for '{cat}' (merge them)");
                        else for (int c2 = 0; c2 < civ.ResearchSpeeds.Length; c2++)
                                if (code < 0 || c2 == code) civ.ResearchSpeeds[c2] += speed;
                    }
                    else if (q.Has("start_unit"))
                    {
                        // A start-unit bonus must name a unit this civ is allowed, other than the
                        // General, once each; its count must be 1..20.
                        string unit = q.Str("start_unit");
                        int count = q.Int("count", 1, 20);
                        q.Done();
                        if (!unitIds.TryGetValue(unit, out int k)) q.Error($"unknown unit '{unit}'");
                        else if (k >= units) { }
                        else if (!startSeen.Add(k)) q.Error($"a second start bonus for '{unit}' (merge them)");
                        else if (data.Units[k].IsGeneral) q.Error($"the General can't be a start bonus");
                        else if (!civ.UnitOk[k]) q.Error($"'{unit}' is not a unit of this civ");
                        else extras.Add(new KeyValuePair<int, int>(k, count));
                    }
                    else
                    {
                        bool isUnit = q.Has("unit");
                        string name = isUnit ? q.Str("unit") : q.Str("building");
                        Fix64 cost = q.Fix("cost", Fix64.Parse("0.1"), Fix64.FromInt(10), Fix64.One);
                        // farm_rate is read only for buildings and train_time only for units. The
                        // key that does not apply is never marked used, so Done refuses it.
                        Fix64 farm = isUnit ? Fix64.One : q.Fix("farm_rate", Fix64.Parse("0.1"), Fix64.FromInt(10), Fix64.One);
                        Fix64 train = isUnit ? q.Fix("train_time", Fix64.Parse("0.1"), Fix64.FromInt(10), Fix64.One) : Fix64.One;
                        q.Done();
                        if (cost == Fix64.One && farm == Fix64.One && train == Fix64.One)
                            q.Error("changes nothing (give \"cost\", \"train_time\" or \"farm_rate\")");
                        if (isUnit)
                        {
                            if (!unitIds.TryGetValue(name, out int k)) q.Error($"unknown unit '{name}'");
                            else if (k >= units) { }
                            else if (!unitSeen.Add(k)) q.Error($"a second bonus for '{name}' (merge them)");
                            else
                            {
                                // Same scaling as the class bonus, with the same checks for a free
                                // cost and a train time under one second.
                                civ.UnitCosts[k] = Scale(civ.UnitCosts[k], cost);
                                if (civ.UnitCosts[k].IsFree) q.Error($"makes '{name}' free");
                                civ.UnitTrainTimes[k] = civ.UnitTrainTimes[k] * train;
                                if (civ.UnitTrainTimes[k] < Fix64.One) q.Error($"makes '{name}' train in under a second");
                            }
                        }
                        else
                        {
                            if (!buildingIds.TryGetValue(name, out int k)) q.Error($"unknown building '{name}'");
                            else if (!buildSeen.Add(k)) q.Error($"a second bonus for '{name}' (merge them)");
                            else
                            {
                                // The farm factor multiplies this civ's copy of the farm rate and
                                // is accepted only on farms.
                                civ.BuildingCosts[k] = Scale(civ.BuildingCosts[k], cost);
                                if (civ.BuildingCosts[k].IsFree) q.Error($"makes '{name}' free");
                                if (farm != Fix64.One)
                                {
                                    if (!data.Buildings[k].IsFarm) q.Error("\"farm_rate\" only applies to farms");
                                    else civ.FarmRates[k] = civ.FarmRates[k] * farm;
                                }
                            }
                        }
                    }
                }
                // Done runs after every unique and bonus, so it reports unknown civ-level keys
                // once per civ.
                o.Done();

                // Every unit this civ may have must be trained by one of its
                // buildings.
                for (int k = 0; k < units; k++)
                {
                    // Every unit this civ may have, except the General, must be trained by one of
                    // its allowed buildings. Replacing a producer without adding another is caught
                    // here.
                    if (!civ.UnitOk[k] || data.Units[k].IsGeneral) continue;
                    bool produced = false;
                    foreach (BuildingDef b in data.Buildings)
                        if (civ.BuildingOk[b.Index] && b.TrainsLineOf(data.Units[k])) produced = true;
                    if (!produced) o.Error($"no building of this civ trains '{data.Units[k].Id}'");
                }
                civs.Add(civ);
            }

            // Every unique unit must be claimed by some civ and must belong to era 1 or later.
            for (int k = 0; k < units; k++)
                if (data.Units[k].Unique && !uniqueUnit[k]) ctx.Error("units.json " + data.Units[k].Id, "unique, but no civ in civs.json has it");
                else if (data.Units[k].Unique && data.Units[k].Era < 1) ctx.Error("units.json " + data.Units[k].Id, "unique, but civs are picked when leaving the first era: give it a later \"era\"");
            // The same two rules apply to unique buildings.
            for (int k = 0; k < buildings; k++)
                if (data.Buildings[k].Unique && !uniqueBuilding[k]) ctx.Error("buildings.json " + data.Buildings[k].Id, "unique, but no civ in civs.json has it");
                else if (data.Buildings[k].Unique && data.Buildings[k].Era < 1) ctx.Error("buildings.json " + data.Buildings[k].Id, "unique, but civs are picked when leaving the first era: give it a later \"era\"");
            // With named civs and more than one era, the tech that advances out of era 0 is marked
            // as the moment a civ is picked.
            if (civs.Count > 0 && data.Eras.Count > 1 && data.Eras[0].AdvanceTech >= 0)
                data.Techs[data.Eras[0].AdvanceTech].PicksCiv = true;
            // The start building, the start units and the General must all be shared, since every
            // civ and NoCiv begin with them.
            if (data.Start.Building >= 0 && data.Start.Building < buildings && data.Buildings[data.Start.Building].Unique)
                ctx.Error("start.json", "the start building must be shared, not unique");
            foreach (KeyValuePair<int, int> su in data.Start.Units)
                if (su.Key < units && data.Units[su.Key].Unique) ctx.Error("start.json", $"start units must be shared, not unique ('{data.Units[su.Key].Id}')");
            if (data.Combat != null && data.Combat.General != null && data.Combat.General.Unit >= 0 && data.Combat.General.Unit < units && data.Units[data.Combat.General.Unit].Unique)
                ctx.Error("combat.json", "the General must be shared, not unique");
            // Checks the top-level keys of civs.json.
            root.Done();
        }

        // --- techs -------------------------------------------------------------

        static void ParseEras(Obj root, GameData data, Dictionary<string, int> ids, Ctx ctx)
        {
            // Stored in data before the null check, so a missing techs.json leaves an empty list.
            var eras = new List<EraDef>();
            data.Eras = eras;
            if (root == null) return;
            // The same Obj is later given to ParseTechs, whose final Done counts "eras" as read.
            List<JToken> arr = root.Array("eras", true);
            if (arr.Count == 0) root.Error("at least one era is needed");
            if (arr.Count > MaxEras) root.Error($"at most {MaxEras} eras");
            for (int i = 0; i < arr.Count; i++)
            {
                if (!(arr[i] is JObject jo)) { root.Error($"eras[{i}] must be an object"); continue; }
                var o = new Obj(jo, ctx, $"techs.json eras[{i}]");
                // Index is the count of eras accepted so far, so a refused duplicate leaves no
                // hole in the numbering.
                var era = new EraDef { Id = o.Str("id"), Name = o.Str("name"), Index = eras.Count };
                o.Done();
                if (!ValidId(era.Id)) o.Error($"bad id '{era.Id}' (lower-case snake_case)");
                // A duplicate id is reported and left out of the list.
                if (ids.ContainsKey(era.Id)) o.Error($"duplicate era id '{era.Id}'");
                else { ids[era.Id] = era.Index; eras.Add(era); }
            }
        }

        static void ParseTechs(Obj root, GameData data, Dictionary<string, int> unitIds, Dictionary<string, int> buildingIds, Dictionary<string, int> eraIds, Ctx ctx)
        {
            var list = new List<TechDef>();
            data.Techs = list;
            if (root == null) return;                       // nothing to research: every unit keeps its own line
            // Used below to bound unit kinds taken from unitIds, so a cleared unit list is never
            // indexed.
            int unitCount = data.Units.Count;
            var techIds = new Dictionary<string, int>();
            var unitEffects = new List<(TechEffect Effect, List<int> Units)>();   // unit lines are known only after every tech
            List<JToken> arr = root.Array("techs", true);
            if (arr.Count > MaxTechs) root.Error($"at most {MaxTechs} techs");
            for (int i = 0; i < arr.Count; i++)
            {
                if (!(arr[i] is JObject jo)) { root.Error($"techs[{i}] must be an object"); continue; }
                var o = new Obj(jo, ctx, $"techs.json techs[{i}]");
                // cost, time (1..3600) and name are required; advance defaults to false.
                var tech = new TechDef { Id = o.Str("id"), Name = o.Str("name"), Index = list.Count, Cost = ReadCost(o, "cost", true), Time = o.Fix("time", Fix64.One, Fix64.FromInt(3600)), Advance = o.Bool("advance", false) };
                string where = "techs.json " + tech.Id;
                if (!ValidId(tech.Id)) o.Error($"bad id '{tech.Id}' (lower-case snake_case)");
                if (techIds.ContainsKey(tech.Id)) o.Error($"duplicate tech id '{tech.Id}'");
                else techIds[tech.Id] = tech.Index;
                if (tech.Cost.IsFree) o.Error("costs nothing (every tech must cost something)");
                string cat = o.Str("category");
                int ci = Array.IndexOf(TechCategoryIds, cat);
                if (ci < 0) o.Error($"unknown category '{cat}' ({string.Join(", ", TechCategoryIds)})");
                tech.Category = (TechCategory)(byte)System.Math.Max(0, ci);
                string era = o.Str("era");
                // Unlike for units and buildings, the era is required here.
                if (eraIds.TryGetValue(era, out int ei)) tech.Era = ei;
                else o.Error($"unknown era '{era}'");
                string researchedAt = o.Str("at");
                // The research building must exist, may not be a wall, gate or farm, and may not
                // belong to a later era than the tech.
                if (buildingIds.TryGetValue(researchedAt, out int at2) && at2 < data.Buildings.Count)
                {
                    tech.At = at2;
                    BuildingDef atDef = data.Buildings[at2];
                    if (atDef.IsWall || atDef.IsGate || atDef.IsFarm) o.Error($"walls, gates and farms can't research ('{researchedAt}')");
                    if (atDef.Era > tech.Era) o.Error($"'{researchedAt}' belongs to a later era than the tech");
                }
                else o.Error($"unknown building '{researchedAt}'");
                var reqs = new List<int>();
                // A requirement must name a tech listed earlier in the file, which rules out
                // requirement cycles. For example, t2 may require t1, but t1 may not require t2.
                foreach (JToken t in o.Array("requires", false))
                {
                    if (t.Type == JTokenType.String && techIds.TryGetValue((string)t, out int ri) && ri < tech.Index)
                    {
                        if (reqs.Contains(ri)) o.Error($"requires '{t}' twice");
                        else reqs.Add(ri);
                    }
                    else o.Error($"requires {t}: not a tech listed before this one");
                }
                tech.Requires = reqs;

                Obj up = o.Child("upgrade", required: false);
                if (up != null)
                {
                    // Upgrade rules: each unit is upgraded by at most one tech and results from at
                    // most one upgrade, so the upgrade links form single chains. Workers and the
                    // General never upgrade, and both units must match in land or water, fishing,
                    // pop and uniqueness.
                    string from = up.Str("from"), to = up.Str("to");
                    up.Done();
                    if (!unitIds.TryGetValue(from, out int fi) || fi >= unitCount) up.Error($"unknown unit '{from}'");
                    else if (!unitIds.TryGetValue(to, out int ti) || ti >= unitCount) up.Error($"unknown unit '{to}'");
                    else if (fi == ti) up.Error("a unit can't upgrade into itself");
                    else if (data.Units[fi].UpgradesTo >= 0) up.Error($"'{from}' is upgraded by two techs");
                    else if (data.Units[ti].UpgradeTech >= 0) up.Error($"'{to}' is the result of two upgrades");
                    else if (data.Units[fi].IsWorker || data.Units[ti].IsWorker || data.Units[fi].IsGeneral || data.Units[ti].IsGeneral) up.Error("workers and the General don't upgrade");
                    else if (data.Units[fi].Naval != data.Units[ti].Naval || data.Units[fi].IsFisher != data.Units[ti].IsFisher) up.Error("a line stays on land or on water (and fishing boats upgrade into fishing boats)");
                    else if (data.Units[fi].Pop != data.Units[ti].Pop) up.Error("both units of an upgrade must use the same population");
                    else if (data.Units[fi].Unique != data.Units[ti].Unique) up.Error("an upgrade joins two shared units or two unique ones");
                    else if (data.Units[ti].Era > tech.Era) up.Error($"'{to}' belongs to a later era than the tech");
                    else { tech.UpgradeFrom = fi; tech.UpgradeTo = ti; data.Units[fi].UpgradesTo = ti; data.Units[ti].UpgradeTech = tech.Index; }
                }

                var effects = new List<TechEffect>();
                List<JToken> es = o.Array("effects", false);
                for (int e = 0; e < es.Count; e++)
                {
                    if (!(es[e] is JObject eo)) { o.Error($"effects[{e}] must be an object"); continue; }
                    var q = new Obj(eo, ctx, where + $" effects[{e}]");
                    string type = q.Str("type");
                    // An unknown type is reported and the entry is dropped before its other keys
                    // are read or checked.
                    int ti = Array.IndexOf(TechEffectIds, type);
                    var ef = new TechEffect { Type = (TechEffectType)(byte)System.Math.Max(0, ti), Units = Array.Empty<int>() };
                    if (ti < 0) { q.Error($"unknown effect type '{type}' ({string.Join(", ", TechEffectIds)})"); continue; }
                    // Each effect type decides which keys are read; any key that does not apply is
                    // refused by q.Done below.
                    switch (ef.Type)
                    {
                        case TechEffectType.Gather:
                        case TechEffectType.Mine:
                            // Gather and mine effects name a resource and a factor of 0.01..10.
                            string res = q.Str("resource");
                            int ri = ResourceIndex(res);
                            if (ri < 0) q.Error($"unknown resource '{res}'");
                            ef.Resource = (ResourceType)(byte)System.Math.Max(0, ri);
                            ef.Value = q.Fix("value", Fix64.Parse("0.01"), Fix64.FromInt(10));
                            break;
                        case TechEffectType.Build:
                        case TechEffectType.BuildingArmour:
                        case TechEffectType.Research:
                            ef.Value = q.Fix("value", Fix64.Parse("0.01"), Fix64.FromInt(10));
                            break;
                        case TechEffectType.Carry:
                            // A carry effect is a whole amount of 1..100.
                            ef.Amount = q.Int("value", 1, 100);
                            break;
                        case TechEffectType.Territory:
                            // A count, not a multiplier.
                            ef.Amount = q.Int("value", 1, MaxCivs);
                            break;
                        default:
                            // attack and armour go up to 10, speed only up to 1.
                            ef.Value = q.Fix("value", Fix64.Parse("0.01"), ef.Type == TechEffectType.Speed ? Fix64.One : Fix64.FromInt(10));
                            var names = new List<int>();
                            // Attack, armour and speed effects must name at least one known unit,
                            // once each.
                            var nameRefs = q.Array("units", true);
                            if (nameRefs.Count == 0) q.Error("\"units\" names at least one unit");
                            foreach (JToken t in nameRefs)
                            {
                                if (t.Type == JTokenType.String && unitIds.TryGetValue((string)t, out int k) && k < unitCount)
                                {
                                    if (names.Contains(k)) q.Error($"names '{t}' twice");
                                    else names.Add(k);
                                }
                                else q.Error($"unknown unit {t}");
                            }
                            // Queued so its unit list can be widened along the upgrade chains once
                            // every tech is known.
                            unitEffects.Add((ef, names));
                            break;
                    }
                    q.Done();
                    effects.Add(ef);
                }
                tech.Effects = effects;
                o.Done();

                if (tech.Advance)
                {
                    // An era advance may carry no upgrade and no effects.
                    if (tech.IsUpgrade || effects.Count > 0) o.Error("an era advance does nothing else (no \"upgrade\", no \"effects\")");
                }
                // A tech must do at least one of advancing, upgrading or having effects, and an
                // upgrade tech may have no effects.
                if (!tech.Advance && !tech.IsUpgrade && effects.Count == 0 && up == null) o.Error("does nothing (give \"advance\", \"upgrade\" or \"effects\")");
                if (tech.IsUpgrade && effects.Count > 0) o.Error("an upgrade has no other effects");
                if (tech.Advance)
                {
                    // Each era except the last has at most one advance out of it; the first
                    // advance found takes the slot.
                    if (tech.Era >= data.Eras.Count - 1) o.Error("the last era has nothing to advance to");
                    else if (data.Eras[tech.Era].AdvanceTech >= 0) o.Error($"a second advance out of era '{data.Eras[tech.Era].Id}'");
                    else data.Eras[tech.Era].AdvanceTech = tech.Index;
                }
                // A tech may not require a tech from a later era.
                foreach (int r in reqs) if (list[r].Era > tech.Era) o.Error($"requires '{list[r].Id}' of a later era");
                list.Add(tech);
            }

            // An era that nobody advances out of would end the research tree.
            for (int e = 0; e + 1 < data.Eras.Count; e++)
                if (data.Eras[e].AdvanceTech < 0) root.Error($"no tech advances out of era '{data.Eras[e].Id}'");

            // A unit's line root is the first unit of its upgrade line; it
            // must not belong to a later era than the unit.
            foreach (UnitDef u in data.Units)
            {
                // Walks back from UpgradeTech to UpgradeFrom until it reaches a unit no tech
                // produces. For example, with A→B by t1 and B→C by t2, C walks back through B to
                // A.
                int line = u.Kind;
                int hop = 0;
                while (data.Units[line].UpgradeTech >= 0 && hop++ <= unitCount) line = list[data.Units[line].UpgradeTech].UpgradeFrom;
                // The hop limit catches loops the per-tech rules allow, such as A→B by one tech
                // and B→A by another.
                if (hop > unitCount) { ctx.Error("techs.json", $"upgrades loop through '{u.Id}'"); continue; }
                u.LineRoot = line;
                // A unit may not belong to an earlier era than the first unit of its line.
                if (line != u.Kind && data.Units[line].Era > u.Era) ctx.Error("units.json " + u.Id, $"comes before its line's first unit ('{data.Units[line].Id}') in the eras");
            }

            // A unit effect also reaches every unit its named units upgrade into.
            foreach (var d in unitEffects)
            {
                // Follows UpgradesTo forward from each named unit. An effect naming A in the chain
                // A→B→C therefore covers A, B and C; the step limit stops loops.
                var kinds = new List<int>();
                foreach (int k in d.Units)
                    for (int hop = k, steps = 0; hop >= 0 && steps <= unitCount; hop = data.Units[hop].UpgradesTo, steps++)
                        if (!kinds.Contains(hop)) kinds.Add(hop);
                // Sorted so the list, and the hash built from it, does not depend on the order
                // units were named in.
                kinds.Sort();
                d.Effect.Units = kinds;
            }
            // Done for techs.json covers both "eras" and "techs", since both were read through
            // this Obj.
            root.Done();
        }

        /// <summary>Whether a kind is among the start units.</summary>
        static bool StartUnit(GameData data, int kind)
        {
            // A linear search over the start units; used to keep start units from being replaced.
            foreach (KeyValuePair<int, int> su in data.Start.Units) if (su.Key == kind) return true;
            return false;
        }

        static Cost Scale(Cost c, Fix64 f)
        {
            // Multiplies each of the six amounts by the factor and rounds to a whole number. For
            // example, 40 food at 0.75 gives 30.
            return new Cost((Fix64.FromInt(c.Food) * f).RoundToInt(), (Fix64.FromInt(c.Wood) * f).RoundToInt(), (Fix64.FromInt(c.Stone) * f).RoundToInt(),
                (Fix64.FromInt(c.Gold) * f).RoundToInt(), (Fix64.FromInt(c.Iron) * f).RoundToInt(), (Fix64.FromInt(c.Coal) * f).RoundToInt());
        }

        // --- fingerprint -------------------------------------------------------

        static void Add(ref StateHasher h, string s)
        {
            // The length goes in first, so "ab" followed by "c" and "a" followed by "bc" hash
            // differently.
            h.Add(s.Length);
            foreach (char c in s) h.Add(c);
        }

        static void Add(ref StateHasher h, Cost c)
        {
            h.Add(c.Food); h.Add(c.Wood); h.Add(c.Stone); h.Add(c.Gold); h.Add(c.Iron);
            if (c.Coal != 0) { h.Add(0xC0A1); h.Add(c.Coal); }   // only when used: every cost without coal keeps its hash
        }

        static void Add(ref StateHasher h, AttackDef a)
        {
            // A presence flag, so a missing attack hashes differently from an attack whose values
            // are all zero.
            h.Add(a != null ? 1 : 0);
            if (a == null) return;
            h.Add(a.Damage); h.Add((byte)a.Type); h.Add(a.Range); h.Add(a.Cooldown); h.Add(a.ProjectileSpeed); h.Add(a.BuildingsOnly ? 1 : 0);
            foreach (Fix64 b in a.Bonus) h.Add(b);
            if (a.HasSplash) { h.Add(0x53504C41); h.Add(a.SplashRadius); h.Add(a.SplashDamage); }   // "SPLA"
            if (a.HasMinRange) { h.Add(0x4D494E52); h.Add(a.MinRange); }   // "MINR"
        }
        static ulong ComputeHash(GameData d)
        {
            // The hash depends only on the order of the values added. Resources, nodes, units,
            // buildings, start, rules, combat, civs, eras and techs are always added in this
            // order.
            var h = new StateHasher();
            // Lists are hashed in their stored order, so reordering entries in a file changes the
            // fingerprint.
            foreach (string n in d.ResourceNames) Add(ref h, n);
            foreach (NodeDef n in d.Nodes) { Add(ref h, n.Id); h.Add((byte)n.Resource); h.Add(n.GatherRate); h.Add(n.Hp); }
            foreach (UnitDef u in d.Units)
            {
                Add(ref h, u.Id); Add(ref h, u.Name); h.Add(u.Kind); Add(ref h, u.Cost); h.Add(u.TrainTime); h.Add(u.Pop); h.Add(u.Hp);
                h.Add(u.Speed); h.Add(u.Radius); h.Add(u.Sight);
                h.Add(u.Worker != null ? 1 : 0);
                if (u.Worker != null) { h.Add(u.Worker.Carry); h.Add(u.Worker.BuildRate); h.Add(u.Worker.HuntDamage); }
                // Armour and four flags packed into one value: armour in the low byte and the
                // flags in bits 8 to 11.
                h.Add((byte)u.Armour | (u.CanCapture ? 1 << 8 : 0) | (u.CanGarrison ? 1 << 9 : 0) | (u.IsGeneral ? 1 << 10 : 0) | (u.Unique ? 1 << 11 : 0));
                Add(ref h, u.Attack);
                h.Add(u.BattleCry != null ? 1 : 0);
                if (u.BattleCry != null) { h.Add(u.BattleCry.Speed); h.Add(u.BattleCry.Duration); h.Add(u.BattleCry.Cooldown); h.Add(u.BattleCry.Range); }
                // Naval units add a marker and their fishing carry; land units add nothing.
                if (u.Naval) { h.Add(0x05348495); h.Add(u.FishCarry); }
                if (u.Income != null) { h.Add(0x494E434D); h.Add((byte)u.Income.Resource); h.Add(u.Income.Amount); h.Add(u.Income.Every); }   // "INCM"
            }
            foreach (BuildingDef b in d.Buildings)
            {
                Add(ref h, b.Id); Add(ref h, b.Name); h.Add(b.Size); Add(ref h, b.Cost); h.Add(b.BuildTime); h.Add(b.Hp); h.Add(b.Pop);
                h.Add(b.Territory); h.Add(b.Sight); h.Add(b.Eye); h.Add(b.FarmRate); h.Add(b.Gate);
                // Four building flags packed into bits 0 to 3.
                h.Add((b.Blocks ? 1 : 0) | (b.Level ? 2 : 0) | (b.IsWall ? 4 : 0) | (b.IsGate ? 8 : 0));
                for (int i = 0; i < Cost.Count; i++) h.Add(b.DropOff[i] ? 1 : 0);
                // Counts are added before their lists, so the boundaries between lists are part of
                // the hash.
                h.Add(b.Trains.Count);
                foreach (int k in b.Trains) h.Add(k);
                Add(ref h, b.Attack);
                // The garrison size with shelter, capturable and unique flags packed into bits 16
                // to 18.
                h.Add(b.Garrison | (b.Shelter ? 1 << 16 : 0) | (b.Capturable ? 1 << 17 : 0) | (b.Unique ? 1 << 18 : 0));
                h.Add(b.Hill != null ? 1 : 0);
                if (b.Hill != null) { h.Add(b.Hill.Height); h.Add(b.Hill.Radius); h.Add(b.Hill.Territory); }
                if (b.Road != null) { h.Add(0x524F4144); h.Add(b.Road.Radius); h.Add(b.Road.Speed); }   // "ROAD"
                if (b.Income != null) { h.Add(0x494E434D); h.Add((byte)b.Income.Resource); h.Add(b.Income.Amount); h.Add(b.Income.Every); }   // "INCM"
                if (b.Shore) h.Add(0x53484F52);   // "SHOR"
                if (b.Ring != null) { h.Add(0x52494E47); h.Add(b.Ring.Wall); h.Add(b.Ring.Gap); }   // "RING"
                if (b.Mine != null) { h.Add(0x4D494E45); h.Add(b.Mine.Deposit ? 1 : 0); h.Add(b.Mine.Rate); h.Add(b.Mine.Workers); h.Add(b.Mine.Resources.Count); foreach (ResourceType mr in b.Mine.Resources) h.Add((byte)mr); }   // "MINE"
                // nothing added when there is none: every base number keeps its hash
            }
            // The start block, then the rules and combat records, are read directly; after a clean
            // parse they are never null.
            Add(ref h, d.Start.Resources);
            h.Add(d.Start.Building);
            foreach (KeyValuePair<int, int> su in d.Start.Units) { h.Add(su.Key); h.Add(su.Value); }
            RulesDef rules = d.Rules;
            h.Add(rules.MaxPopulation); h.Add(rules.QueueSize); h.Add(rules.MaxReliefPerTile); h.Add(rules.MaxWallLength); h.Add(rules.Reach);
            h.Add(rules.ResourceSearchRadius); h.Add(rules.IdleHelpRadius);
            CombatDef c = d.Combat;
            // The full multipliers table, damage type by armour class.
            for (int dt = 0; dt < AttackDef.DamageTypeCount; dt++) for (int a = 0; a < AttackDef.ArmourClassCount; a++) h.Add(c.Multiplier((DamageType)dt, (ArmourClass)a));
            h.Add(c.ProjectileHitRadius); h.Add(c.HighGroundHeight); h.Add(c.HighGroundBonus); h.Add(c.HighGroundPenalty);
            h.Add(c.Veterancy.Count);
            foreach (VeterancyRank v in c.Veterancy) { h.Add(v.Damage); h.Add(v.Attack); h.Add(v.Armour); }
            h.Add(c.General.Unit); h.Add(c.General.AuraRadius); h.Add(c.General.AuraAttack); h.Add(c.General.AuraArmour); h.Add(c.General.ReviveCooldown);
            h.Add(c.CaptureHpFraction); h.Add(c.CaptureTime); h.Add(c.CaptureRadius); h.Add(c.DefenderRadius);
            Add(ref h, c.RelocateCost);
            h.Add(c.GarrisonHeal); h.Add(c.GarrisonWorkerArrowCap); h.Add(c.RepairCostFraction); h.Add(c.RepairSpeed); h.Add(c.DefensiveRadius); h.Add(c.DefensiveLeash); h.Add(c.CorpseTime);
            // The civs, eras and techs are game data like the rest: every
            // number of them goes into the fingerprint.
            h.Add(d.Civs.Count);
            // NoCiv is not hashed; SharedCiv builds it only from unit and building values already
            // hashed above.
            foreach (CivDef s in d.Civs)
            {
                Add(ref h, s.Id); Add(ref h, s.Name);
                for (int k = 0; k < d.Units.Count; k++) { h.Add(s.UnitOk[k] ? 1 : 0); Add(ref h, s.UnitCosts[k]); }
                for (int k = 0; k < d.Buildings.Count; k++) { h.Add(s.BuildingOk[k] ? 1 : 0); Add(ref h, s.BuildingCosts[k]); h.Add(s.FarmRates[k]); }
                h.Add(s.UniqueUnits.Count); foreach (int k in s.UniqueUnits) h.Add(k);
                h.Add(s.UniqueBuildings.Count); foreach (int k in s.UniqueBuildings) h.Add(k);
                for (int k = 0; k < d.Units.Count; k++) h.Add(s.UnitTrainTimes[k]);
                foreach (Fix64 f in s.ResearchSpeeds) h.Add(f);
                h.Add(s.ExtraStartUnits.Count);
                foreach (KeyValuePair<int, int> su in s.ExtraStartUnits) { h.Add(su.Key); h.Add(su.Value); }
                // Only resources whose gather rate or node use differs from 1 are added, each with
                // its index.
                for (int r = 0; r < Cost.Count; r++)
                    if (s.NodeGatherRates[r] != Fix64.One || s.NodeUses[r] != Fix64.One) { h.Add(r); h.Add(s.NodeGatherRates[r]); h.Add(s.NodeUses[r]); }
            }
            // Era and line data, set by ParseTechs and ParseEras, are added after the civs.
            foreach (UnitDef u in d.Units) { h.Add(u.Era); h.Add(u.LineRoot); h.Add(u.UpgradesTo); h.Add(u.UpgradeTech); }
            foreach (BuildingDef b in d.Buildings) h.Add(b.Era);
            h.Add(d.Eras.Count);
            foreach (EraDef e in d.Eras) { Add(ref h, e.Id); Add(ref h, e.Name); h.Add(e.AdvanceTech); }
            h.Add(d.Techs.Count);
            foreach (TechDef t in d.Techs)
            {
                // Each tech adds its id, name, category, era, research building, cost, time,
                // advance flag, upgrade pair, requirements and effects.
                Add(ref h, t.Id); Add(ref h, t.Name); h.Add((byte)t.Category); h.Add(t.Era); h.Add(t.At); Add(ref h, t.Cost); h.Add(t.Time); h.Add(t.Advance ? 1 : 0);
                h.Add(t.UpgradeFrom); h.Add(t.UpgradeTo);
                h.Add(t.Requires.Count); foreach (int r in t.Requires) h.Add(r);
                h.Add(t.Effects.Count);
                foreach (TechEffect e in t.Effects) { h.Add((byte)e.Type); h.Add((byte)e.Resource); h.Add(e.Value); h.Add(e.Amount); h.Add(e.Units.Count); foreach (int k in e.Units) h.Add(k); }
            }
            // The 64-bit fingerprint that Load stores as data.Hash.
            return h.Value;
        }

        // --- helpers -----------------------------------------------------------

        /// <summary>Collects every problem found, as "where: what".</summary>
        sealed class Ctx
        {
            /// <summary>
            /// Errors are kept in the order found; Load throws all of them at once and Validate
            /// returns this same list.
            /// </summary>
            public readonly List<string> Errors = new List<string>();

            public void Error(string where, string what) => Errors.Add(where + ": " + what);
        }

        /// <summary>A JSON object being read: remembers which keys were asked for, so <see cref="Done"/> can refuse the rest.</summary>
        sealed class Obj
        {
            readonly JObject _o;
            readonly Ctx _ctx;
            public readonly string Path;
            /// <summary>
            /// Keys read through Get or Raw, found or not; Has does not add to it.
            /// </summary>
            readonly HashSet<string> _used = new HashSet<string>();

            public Obj(JObject o, Ctx ctx, string path)
            {
                _o = o;
                _ctx = ctx;
                Path = path;
            }

            public void Error(string what) => _ctx.Error(Path, what);

            JToken Get(string key, bool required)
            {
                // A key is marked used even when it is absent, so reading an optional key never
                // causes an unknown-field error for it.
                _used.Add(key);
                JToken t = _o[key];
                if (t == null && required) _ctx.Error(Path, "missing field '" + key + "'");
                return t;
            }

            /// <summary>
            /// Tests presence without marking the key as used, so a key seen only through Has is
            /// still refused by Done.
            /// </summary>
            public bool Has(string key) => _o[key] != null;

            /// <summary>A string; required unless a fallback is given.</summary>
            public string Str(string key, string fallback = null)
            {
                // Required only when no fallback is given. A missing or wrongly typed value
                // returns the fallback, or "" when there is none, so callers never get null.
                JToken t = Get(key, fallback == null);
                if (t == null) return fallback ?? "";
                if (t.Type != JTokenType.String) { _ctx.Error(Path, "'" + key + "' must be a string"); return fallback ?? ""; }
                return (string)t;
            }

            /// <summary>A whole number; required unless a fallback is given.</summary>
            public int Int(string key, int min, int max, int? fallback = null)
            {
                // A missing required int is reported and returns 0; a present value goes through
                // ToInt with the key appended to the error path.
                JToken t = Get(key, !fallback.HasValue);
                if (t == null) return fallback.GetValueOrDefault();
                return ToInt(t, Path + "." + key, min, max, _ctx);
            }

            /// <summary>An exact fixed-point number; required unless a fallback is given.</summary>
            public Fix64 Fix(string key, Fix64 min, Fix64 max, Fix64? fallback = null)
            {
                // A missing value returns the fallback, or zero when the required read has already
                // reported it.
                JToken t = Get(key, !fallback.HasValue);
                if (t == null) return fallback ?? Fix64.Zero;
                return ToFix(t, Path + "." + key, min, max, _ctx);
            }

            public bool Bool(string key, bool fallback)
            {
                // Always optional; a non-boolean is reported and the fallback is used.
                JToken t = Get(key, false);
                if (t == null) return fallback;
                if (t.Type != JTokenType.Boolean) { _ctx.Error(Path, "'" + key + "' must be true or false"); return fallback; }
                return (bool)t;
            }

            public Obj Child(string key, bool required)
            {
                // The child shares this Ctx and extends the path, such as "units.json
                // units[3].attack".
                JToken t = Get(key, required);
                if (t == null) return null;
                if (t is JObject o) return new Obj(o, _ctx, Path + "." + key);
                _ctx.Error(Path, "'" + key + "' must be an object");
                return null;
            }

            public List<JToken> Array(string key, bool required)
            {
                // Returns a copy of the elements. A missing or wrongly typed list gives an empty
                // one, so callers can loop without null checks.
                JToken t = Get(key, required);
                if (t == null) return new List<JToken>();
                if (t is JArray a) return new List<JToken>(a);
                _ctx.Error(Path, "'" + key + "' must be a list");
                return new List<JToken>();
            }

            public IEnumerable<string> Keys
            {
                get
                {
                    // Property names in file order; listing them does not mark them as used.
                    foreach (JProperty p in _o.Properties()) yield return p.Name;
                }
            }

            public JToken Raw(string key)
            {
                // Marks the key as used and returns its token without any type check.
                _used.Add(key);
                return _o[key];
            }

            /// <summary>Refuses every key that was never asked for.</summary>
            public void Done()
            {
                // Any property never read through Get or Raw is reported, naming this object's
                // path.
                foreach (JProperty p in _o.Properties())
                    if (!_used.Contains(p.Name)) _ctx.Error(Path, "unknown field '" + p.Name + "'");
            }
        }
    }
}
