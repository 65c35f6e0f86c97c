/*
 * Turns a set of named JSON texts into one GameData and collects every validation error in a
 * shared Ctx instead of stopping at the first. Parse reads each known file with ParseJson and
 * wraps its root in an Obj, which records the fields it reads. The per-file parsers then run in a
 * fixed order, because later files refer to ids that earlier ones register. A missing or
 * unreadable file reaches its parser as null, and the parser installs empty defaults so later
 * stages still run. Load throws all errors together and hashes only data that passed; Validate
 * returns the same list without throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WarOfTimes.Math;

namespace WarOfTimes.Data
{
    /// <summary>
    /// Reads the game's JSON data files (<see cref="FileNames"/>) and turns them into a
    /// <see cref="GameData"/>, validating everything on the way.
    ///
    /// Numbers are read into integers and fixed point, never floating point, and the result
    /// carries a content hash so that two peers can check they loaded the same rules.
    ///
    /// Every mistake is reported, not just the first: a modder editing several files should hear
    /// about all of their mistakes at once.
    /// </summary>
    public static partial class GameDataLoader
    {
        /// <summary>
        /// MaxSight bounds sight values and is also the longest id ValidId accepts. MaxCost bounds
        /// every cost amount and every hp. MaxCivs bounds how many workers a mine holds.
        /// </summary>
        public const int MaxSight = 48, MaxCost = 100000, MaxCivs = 16, MaxTechs = 250, MaxEras = 8;

        /// <summary>
        /// The id of the civ a player has before picking one. No civ in civs.json may use it.
        /// </summary>
        public const string NoCivId = "none";

        /// <summary>
        /// The order of this list is the order Parse reads the texts in. It is also the whole set
        /// of accepted names: any other key in the input dictionary is reported as an unknown data
        /// file.
        /// </summary>
        public static readonly string[] FileNames =
            { "resources.json", "units.json", "buildings.json", "start.json", "rules.json", "combat.json", "civs.json", "techs.json" };
        /// <summary>
        /// The position of each name is the DamageType value stored for it, since ReadAttack casts
        /// the index it finds with Array.IndexOf.
        /// </summary>
        public static readonly string[] DamageTypeIds = { "melee", "pierce", "blast", "fire" };
        /// <summary>
        /// The index is cast to ArmourClass, so position 4 ("building") is the class units are
        /// forbidden to use. Attack bonus arrays and combat multiplier rows are laid out in this
        /// same order.
        /// </summary>
        public static readonly string[] ArmourIds = { "unarmoured", "light", "heavy", "mounted", "building", "ship" };
        /// <summary>
        /// ReadCost passes the amounts to the Cost constructor in this order, and resources.json
        /// must list its resources in exactly this order too. The index of a name is the
        /// ResourceType value it becomes.
        /// </summary>
        static readonly string[] ResourceIds = { "food", "wood", "stone", "gold", "iron", "coal" };
        /// <summary>
        /// ParseResources reports each of these ids that no node in resources.json declares.
        /// </summary>
        public static readonly string[] RequiredNodes = { "tree", "gold", "stone", "berries", "deer", "coal" };
        public static readonly string[] TechCategoryIds = { "economy", "military", "construction", "naval", "logistics", "civic" };
        public static readonly string[] TechEffectIds = { "gather", "carry", "build", "attack", "armour", "speed", "territory", "building_armour", "research", "mine" };

        /// <summary>
        /// Load, validate and assemble. <paramref name="files"/> maps file names
        /// (<see cref="FileNames"/>) to their decoded UTF-8 text.
        /// </summary>
        /// <exception cref="DataException">One exception carrying every problem found.</exception>
        public static GameData Load(IReadOnlyDictionary<string, string> files)
        {
            // A fresh Ctx for each call, so errors from one load never leak into another.
            var ctx = new Ctx();
            // Parse always returns a GameData, even when files are missing or broken. The error
            // count, not the result, decides whether it is usable.
            GameData data = Parse(files, ctx);
            if (ctx.Errors.Count > 0)
                throw new DataException(ctx.Errors);
            // The hash is computed only for data that passed every check, so peers never compare
            // hashes of half-built rules.
            data.Hash = ComputeHash(data);
            return data;
        }

        /// <summary>Every problem with this text, without throwing. Empty means it loaded.</summary>
        public static List<string> Validate(IReadOnlyDictionary<string, string> files)
        {
            // The same pass as Load, but the partly built GameData is thrown away and nothing is
            // hashed.
            var ctx = new Ctx();
            Parse(files, ctx);
            return ctx.Errors;
        }

        /// <summary>
        /// The error sink every Obj and parser in one load writes into, so checks in different
        /// files all land in one list.
        /// </summary>
        sealed class Ctx
        {
            /// <summary>
            /// Entries read "where: what", for example "units.json units[2]: missing field 'hp'",
            /// in the order the checks ran.
            /// </summary>
            public readonly List<string> Errors = new List<string>();
            public void Error(string where, string what) => Errors.Add($"{where}: {what}");
        }

        /// <summary>
        /// One JSON object with a field reader that names the field in every error and, once
        /// done, complains about any field it was never asked about — a misspelt "treein" in the
        /// data is as wrong as a misspelt "tree" in the code, and would otherwise silently fall
        /// back to its default.
        /// </summary>
        sealed class Obj
        {
            /// <summary>
            /// The wrapped JSON object. Reads go through Get or Raw, so the field names get
            /// recorded in _used.
            /// </summary>
            readonly JObject _o;
            readonly Ctx _ctx;
            /// <summary>
            /// The names of every field the loader asked about, whether present or not. Done
            /// compares the object's properties against this set.
            /// </summary>
            readonly HashSet<string> _used = new HashSet<string>();
            /// <summary>
            /// A readable location such as "buildings.json buildings[3].hill", used as the prefix
            /// of every error about this object.
            /// </summary>
            public readonly string Path;

            /// <summary>
            /// Child objects built by Child extend the path with "." and the key, so nested errors
            /// point at the exact block.
            /// </summary>
            public Obj(JObject o, Ctx ctx, string path) { _o = o; _ctx = ctx; Path = path; }

            public void Error(string what) => _ctx.Error(Path, what);

            JToken Get(string key, bool required)
            {
                // The key is marked as used before the lookup, so asking for an absent optional
                // field never makes Done complain about it.
                _used.Add(key);
                JToken t = _o[key];
                // A field counts as required when the caller gave no fallback. Missing required
                // fields are reported here, once, by name.
                if (t == null && required)
                    _ctx.Error(Path, $"missing field '{key}'");
                return t;
            }

            /// <summary>Whether the file set this field at all (whatever its value turns out to be).</summary>
            public bool Has(string key) => _o[key] != null;

            /// <summary>
            /// With no fallback the field is required. A missing or non-string value is reported
            /// and the method returns "", so callers always get a non-null string. Passing "" as
            /// the fallback makes the field optional with an empty default.
            /// </summary>
            public string Str(string key, string fallback = null)
            {
                JToken t = Get(key, fallback == null);
                if (t == null) return fallback ?? "";
                if (t.Type != JTokenType.String) { _ctx.Error(Path, $"'{key}' must be a string"); return fallback ?? ""; }
                return (string)t;
            }

            /// <summary>
            /// A missing required field has already been reported by Get and yields 0. A missing
            /// optional field yields its fallback. A present field is range-checked by ToInt under
            /// the path "Path.key".
            /// </summary>
            public int Int(string key, int min, int max, int? fallback = null)
            {
                JToken t = Get(key, fallback == null);
                if (t == null) return fallback.GetValueOrDefault();
                return ToInt(t, Path + "." + key, min, max, _ctx);
            }

            /// <summary>
            /// Same pattern as Int. A missing required field yields Fix64.Zero after the error has
            /// been recorded, and a present one is parsed and range-checked by ToFix.
            /// </summary>
            public Fix64 Fix(string key, Fix64 min, Fix64 max, Fix64? fallback = null)
            {
                JToken t = Get(key, fallback == null);
                if (t == null) return fallback ?? Fix64.Zero;
                return ToFix(t, Path + "." + key, min, max, _ctx);
            }

            /// <summary>
            /// Booleans are never required: an absent field quietly takes the fallback. A value of
            /// the wrong JSON type is reported, and the fallback is used.
            /// </summary>
            public bool Bool(string key, bool fallback)
            {
                JToken t = Get(key, required: false);
                if (t == null) return fallback;
                if (t.Type != JTokenType.Boolean) { _ctx.Error(Path, $"'{key}' must be true or false"); return fallback; }
                return (bool)t;
            }

            /// <summary>
            /// A null return means either absent or not an object. Callers use the `is Obj`
            /// pattern, so a wrong type skips the block after being reported. The child shares this
            /// Ctx, and its Done must be called separately.
            /// </summary>
            public Obj Child(string key, bool required)
            {
                JToken t = Get(key, required);
                if (t == null) return null;
                if (t is JObject child) return new Obj(child, _ctx, Path + "." + key);
                _ctx.Error(Path, $"'{key}' must be an object");
                return null;
            }

            /// <summary>
            /// An absent or non-list field yields an empty list rather than null, so callers can
            /// iterate over it without checking.
            /// </summary>
            public List<JToken> Array(string key, bool required)
            {
                JToken t = Get(key, required);
                if (t == null) return new List<JToken>();
                if (t is JArray a) return new List<JToken>(a);
                _ctx.Error(Path, $"'{key}' must be a list");
                return new List<JToken>();
            }

            /// <summary>The names of all fields, without marking any of them as used.</summary>
            public IEnumerable<string> Keys
            {
                // Iterates over the live properties of the JObject, so callers may read fields
                // while walking the names without changing what is enumerated.
                get
                {
                    foreach (JProperty p in _o.Properties())
                        yield return p.Name;
                }
            }

            /// <summary>Raw access that still counts as using the field.</summary>
            public JToken Raw(string key)
            {
                // Unlike Get, this never reports a missing field, even when the caller needs it.
                _used.Add(key);
                return _o[key];
            }

            /// <summary>
            /// Done must come after every read of this object: any field read afterwards would
            /// already have been reported as unknown. Nested objects are not covered, since each
            /// child Obj reports its own fields.
            /// </summary>
            public void Done()
            {
                foreach (JProperty p in _o.Properties())
                    if (!_used.Contains(p.Name))
                        _ctx.Error(Path, $"unknown field '{p.Name}'");
            }
        }

        // =================================================================================
        // Numbers. A JSON number must be a whole number in its own right: "3.5" is an error,
        // and "3" is 3.0. Anything out of range is an error rather than a silent clamp.
        // =================================================================================

        static int ToInt(JToken t, string where, int min, int max, Ctx ctx)
        {
            // JSON floats such as 3.5 have the Float token type and are rejected here. The
            // returned min is only a placeholder that keeps parsing going after the error.
            if (t.Type != JTokenType.Integer) { ctx.Error(where, "must be a whole number"); return min; }
            long v;
            // Json.NET reads very large integers as BigInteger, and the cast to long then throws.
            // This turns such a value into an error instead of a crash.
            try { v = (long)t; }
            catch (OverflowException) { ctx.Error(where, "number too large"); return min; }
            // Out-of-range values are reported and then clamped, so later cross-checks see a
            // plausible number. For example, a pop of 12 against 0..10 gives one error and the
            // value 10.
            if (v < min || v > max) { ctx.Error(where, $"{v} is out of range {min}..{max}"); return (int)System.Math.Max(min, System.Math.Min(max, v)); }
            return (int)v;
        }

        static Fix64 ToFix(JToken t, string where, Fix64 min, Fix64 max, Ctx ctx)
        {
            string text;
            // Integers are formatted with the invariant culture, so Fix64.Parse sees the same
            // digits on every machine.
            if (t.Type == JTokenType.Integer) text = ((long)t).ToString(CultureInfo.InvariantCulture);
            else if (t.Type == JTokenType.Float && t is JValue { Value: decimal dec }) text = dec.ToString(CultureInfo.InvariantCulture);
            else if (t.Type == JTokenType.String) text = (string)t;
            else { ctx.Error(where, "must be a number"); return min; }

            Fix64 v;
            // Only format and overflow failures become errors. Any other exception from
            // Fix64.Parse propagates.
            try { v = Fix64.Parse(text); }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            { ctx.Error(where, $"not a number: {text}"); return min; }
            // As with ToInt, an out-of-range value is reported and then clamped to the nearer
            // bound.
            if (v < min || v > max) { ctx.Error(where, $"{text} is out of range {min}..{max}"); return v < min ? min : max; }
            return v;
        }

        // =================================================================================
        // JSON text to tokens. Duplicate keys are an error, not last-one-wins.
        // =================================================================================

        static JObject ParseJson(string name, string text, Ctx ctx)
        {
            // Any JSON failure, including a duplicate key or a malformed token, is recorded
            // against the file name, and the file becomes null for the rest of the load.
            try
            {
                // Decimal float handling keeps exact digits for ToFix. Turning off date parsing
                // keeps date-like strings as strings, so Str still accepts them.
                using var reader = new JsonTextReader(new System.IO.StringReader(text))
                {
                    FloatParseHandling = FloatParseHandling.Decimal,
                    DateParseHandling = DateParseHandling.None,
                };
                // Reads exactly one value. Setting DuplicatePropertyNameHandling to Error makes a
                // repeated key throw a JsonException instead of the later value silently replacing
                // the earlier one.
                JToken t = JToken.ReadFrom(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                // A further successful Read means another token follows the first value, as in two
                // objects back to back. Junk that is not valid JSON throws instead and is caught
                // below.
                if (reader.Read()) { ctx.Error(name, "text after the JSON value"); return null; }
                if (t is JObject o) return o;
                ctx.Error(name, "top level must be an object");
            }
            catch (JsonException e)
            {
                ctx.Error(name, "bad JSON: " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// The order of the calls below matters: each stage registers ids in dictionaries that
        /// later stages look up.
        /// </summary>
        static GameData Parse(IReadOnlyDictionary<string, string> files, Ctx ctx)
        {
            var objs = new Dictionary<string, Obj>();
            foreach (string name in FileNames)
            {
                // A missing file is reported but does not stop the loop. The other files are still
                // read, so their errors are reported too.
                if (!files.TryGetValue(name, out string text)) { ctx.Error(name, "file missing"); continue; }
                JObject root = ParseJson(name, text, ctx);
                // Only files that parsed into an object get an entry. The TryGetValue lookups
                // below then pass null for the rest.
                if (root != null) objs[name] = new Obj(root, ctx, name);
            }
            var known = new HashSet<string>(FileNames);
            var extra = new List<string>();
            foreach (KeyValuePair<string, string> p in files)
                if (!known.Contains(p.Key)) extra.Add(p.Key);
            // Dictionary enumeration order is not guaranteed, so the names are sorted to make the
            // error list come out the same on every run.
            extra.Sort(StringComparer.Ordinal);
            foreach (string name in extra) ctx.Error(name, "unknown data file");

            var data = new GameData();
            // Resources come first because node and cost parsing depend on ResourceIds order, and
            // data.ResourceNames and data.Nodes must exist before anything else runs.
            ParseResources(objs.TryGetValue("resources.json", out Obj res) ? res : null, data, ctx);
            var unitIds = new Dictionary<string, int>();
            var buildingIds = new Dictionary<string, int>();
            var eraIds = new Dictionary<string, int>();
            // techs.json is read twice: ParseEras fills eraIds before units and buildings need
            // them in ReadEra, and ParseTechs runs after both id maps are complete.
            Obj techs = objs.TryGetValue("techs.json", out Obj tech) ? tech : null;
            ParseEras(techs, data, eraIds, ctx);
            // The first building pass only registers building ids. Walls and rings can then name
            // buildings that appear later in the file, while training lists still wait for unit
            // ids.
            List<(Obj o, BuildingDef b)> buildingsPending = ParseBuildingsFirstPass(
                objs.TryGetValue("buildings.json", out Obj bld) ? bld : null, buildingIds, ctx);
            // Units come after the building ids but before the rest of each building, because a
            // building's "trains" list is resolved against unitIds.
            ParseUnits(objs.TryGetValue("units.json", out Obj units) ? units : null, data, unitIds, eraIds, ctx);
            ParseBuildingsSecondPass(buildingsPending, data, unitIds, buildingIds, eraIds, ctx);
            ParseStart(objs.TryGetValue("start.json", out Obj start) ? start : null, data, unitIds, buildingIds, ctx);
            ParseRules(objs.TryGetValue("rules.json", out Obj rules) ? rules : null, data, ctx);
            ParseCombat(objs.TryGetValue("combat.json", out Obj combat) ? combat : null, data, unitIds, ctx);
            ParseTechs(techs, data, unitIds, buildingIds, eraIds, ctx);
            // The cross-file checks come after ParseTechs because they read each unit's LineRoot.
            // ParseUnits only seeds it with the unit's own kind.
            CheckWholeSet(data, ctx);
            // Last: civs' checks read who can do what, which needs the tech tree parsed.
            ParseCivs(objs.TryGetValue("civs.json", out Obj civs) ? civs : null, data, unitIds, buildingIds, ctx);
            return data;
        }

        /// <summary>does id look like an id? (lower-case snake_case)</summary>
        static bool ValidId(string id)
        {
            // The first character must be a lower-case letter. Empty ids and ids longer than
            // MaxSight (48) characters are rejected. For example, "_wall" and "2nd_wall" both
            // fail.
            if (string.IsNullOrEmpty(id) || id.Length > MaxSight || id[0] < 'a' || id[0] > 'z')
                return false;
            // After the first character, only a-z, 0-9 and '_' are allowed. Upper-case letters,
            // hyphens and spaces all make the id invalid.
            foreach (char c in id)
                if (!(c >= 'a' && c <= 'z') && !(c >= '0' && c <= '9') && c != '_')
                    return false;
            return true;
        }

        /// <summary>
        /// A linear search over the six names. It returns -1 for anything else, and callers treat
        /// that as an error.
        /// </summary>
        static int ResourceIndex(string id)
        {
            for (int i = 0; i < ResourceIds.Length; i++)
                if (ResourceIds[i] == id) return i;
            return -1;
        }

        /// <summary>
        /// A flat list of resource amounts: { "wood": 1, "gold": 1 }. The keys are the protocol's
        /// six resource names; any other key is an error, and an absent resource is 0.
        /// </summary>
        static Cost ReadCost(Obj owner, string key, bool required)
        {
            // When the block is absent or not an object, a default Cost is returned. A required
            // block has already been reported as missing by Child.
            Obj c = owner.Child(key, required);
            if (c == null) return default;
            // Indexed like ResourceIds, so a resource left out keeps its 0. For example, { "wood":
            // 50 } gives 0, 50, 0, 0, 0, 0.
            int[] amounts = new int[ResourceIds.Length];
            foreach (string name in c.Keys)
            {
                int i = ResourceIndex(name);
                // Only known names are read, which also marks them as used. An unknown name like
                // "woodd" stays unread and is reported once by Done just below.
                if (i >= 0) amounts[i] = c.Int(name, 0, MaxCost);
                // unknown keys are reported once by Obj.Done
            }
            c.Done();
            return new Cost(amounts[0], amounts[1], amounts[2], amounts[3], amounts[4], amounts[5]);
        }

        // =================================================================================
        // resources.json — the six resources, then their nodes. The names come first of all,
        // because every other file refers to resources by them.
        // =================================================================================

        static void ParseResources(Obj root, GameData data, Ctx ctx)
        {
            // The lists are attached to data before the null check, so a missing resources.json
            // still leaves empty, non-null collections for later stages.
            var names = new List<string>();
            var nodes = new List<NodeDef>();
            data.ResourceNames = names;
            data.Nodes = nodes;
            if (root == null) return;

            List<JToken> ress = root.Array("resources", required: true);
            for (int i = 0; i < ress.Count; i++)
            {
                if (!(ress[i] is JObject ro)) { root.Error($"resources[{i}] must be an object"); continue; }
                var r = new Obj(ro, ctx, $"resources.json resources[{i}]");
                // Both fields are read before Done, so Done sees exactly what this entry should
                // have.
                string rid = r.Str("id"), rname = r.Str("name");
                r.Done();
                // The position in the list must match ResourceIds, because other code casts an
                // index to ResourceType. An extra seventh entry fails here as well as in the count
                // check below.
                if (i >= ResourceIds.Length || rid != ResourceIds[i])
                    r.Error("resources must be exactly " + string.Join(", ", ResourceIds) + " in that order (found '" + rid + "')");
                // The display name is added even when the id is wrong, so names keeps one entry
                // per listed resource.
                names.Add(rname);
            }
            if (ress.Count != ResourceIds.Length)
                root.Error($"expected {ResourceIds.Length} resources, found {ress.Count}");

            var ids = new HashSet<string>();
            List<JToken> ns = root.Array("nodes", required: true);
            for (int i = 0; i < ns.Count; i++)
            {
                if (!(ns[i] is JObject no)) { root.Error($"nodes[{i}] must be an object"); continue; }
                var obj = new Obj(no, ctx, $"resources.json nodes[{i}]");
                var n = new NodeDef();
                n.Id = obj.Str("id");
                string resource = obj.Str("resource");
                int res = ResourceIndex(resource);
                if (res < 0) obj.Error($"unknown resource '{resource}'");
                // An unknown resource has already been reported. Max(0, -1) stores the first
                // resource so that the node still holds a valid enum value.
                n.Resource = (ResourceType)(byte)System.Math.Max(0, res);
                n.GatherRate = obj.Fix("gather_rate", Fix64.Parse("0.01"), Fix64.FromInt(100));
                // hp is optional and defaults to 0, which is what the rules below expect for every
                // node except deer.
                n.Hp = obj.Int("hp", 0, MaxCost, 0);
                obj.Done();

                // These checks run after Done, so a node with both a bad field and a bad rule gets
                // both errors.
                if (!ValidId(n.Id)) obj.Error($"bad id '{n.Id}' (lower-case snake_case)");
                // HashSet.Add returns false on a repeat, so the second node with the same id is
                // the one reported.
                if (!ids.Add(n.Id)) obj.Error($"duplicate node id '{n.Id}'");
                if (n.Id == "deer" && n.Hp <= 0) obj.Error("deer must have hp > 0 (it is hunted before it is gathered)");
                if (n.Id != "deer" && n.Hp != 0) obj.Error("only animals (deer) have hp");
                if (n.Id == "fish" && n.Resource != ResourceType.Food) obj.Error("fish must give food");
                // The two sides must agree: a node named coal must give coal, and no other node
                // may. A "coal" node giving gold fails, and so does a "pit" node giving coal.
                if ((n.Id == "coal") != (n.Resource == ResourceType.Coal))
                    obj.Error("coal comes only from the coal node (and it gives coal)");
                nodes.Add(n);
            }
            // Checked against every id seen, even ids that failed other checks, so a node with a
            // bad hp still counts as present.
            foreach (string need in RequiredNodes)
                if (!ids.Contains(need)) root.Error("missing node '" + need + "'");
            root.Done();
        }

        /// <summary>A unit's or building's passive income, or null: an amount of a resource
        /// every so many seconds.</summary>
        static IncomeDef ReadIncome(Obj o)
        {
            // An income block is optional. Without one the unit or building has no passive income,
            // and the result is null.
            Obj inc = o.Child("income", required: false);
            if (inc == null) return null;
            string resource = inc.Str("resource");
            int ri = ResourceIndex(resource);
            // An unknown resource is reported, and the index falls back to 0 so the returned
            // IncomeDef still has a valid enum value.
            if (ri < 0) inc.Error($"unknown resource '{resource}'");
            var d = new IncomeDef { Resource = (ResourceType)(byte)System.Math.Max(0, ri) };
            // The amount is 1..1000 per payout and "every" is 0.5..600 seconds. For example,
            // amount 2 every 4 yields 2 units every 4 seconds.
            d.Amount = inc.Int("amount", 1, 1000);
            d.Every = inc.Fix("every", Fix64.Parse("0.5"), Fix64.FromInt(600));
            inc.Done();
            return d;
        }

        /// <summary>An object's "era": the id of the era it joins the game in. Era 0 if absent.</summary>
        static int ReadEra(Obj o, Dictionary<string, int> eraIds)
        {
            // A "" fallback makes "era" optional, so an absent field and an explicit empty string
            // both mean era 0.
            string id = o.Str("era", "");
            if (id.Length == 0) return 0;
            if (eraIds.TryGetValue(id, out int i)) return i;
            o.Error($"unknown era '{id}'");
            return 0;
        }

        // =================================================================================
        // units.json
        // =================================================================================

        static void ParseUnits(Obj root, GameData data, Dictionary<string, int> ids,
                               Dictionary<string, int> eraIds, Ctx ctx)
        {
            // data.Units is this same list, so filling or clearing it below directly changes what
            // the rest of the load sees.
            var list = new List<UnitDef>();
            data.Units = list;
            if (root == null) return;
            List<JToken> arr = root.Array("units", required: true);

            // Kinds must come out 0..n-1 with nothing missing, so that kind *is* an index.
            var byKind = new SortedDictionary<int, UnitDef>();
            for (int i = 0; i < arr.Count; i++)
            {
                if (!(arr[i] is JObject uo)) { root.Error($"units[{i}] must be an object"); continue; }
                var o = new Obj(uo, ctx, $"units.json units[{i}]");
                var u = new UnitDef();
                u.Id = o.Str("id");
                u.Name = o.Str("name");
                // The kind is the unit's index in data.Units and the value stored in unitIds, so
                // the unitIds values used by other files are also list indices.
                u.Kind = o.Int("kind", 0, 63);
                u.Cost = ReadCost(o, "cost", true);
                u.TrainTime = o.Fix("train_time", Fix64.Parse("0.1"), Fix64.FromInt(3600));
                u.Pop = o.Int("pop", 0, 10);
                u.Hp = o.Int("hp", 1, MaxCost);
                u.Speed = o.Fix("speed", Fix64.Parse("0.1"), Fix64.FromInt(20));
                u.Radius = o.Fix("radius", Fix64.Parse("0.1"), Fix64.FromInt(3));
                u.Sight = o.Int("sight", 1, MaxSight);
                // false marks this as a unit attack, so ReadAttack applies the unit rules and not
                // the building-only ones.
                u.Attack = ReadAttack(o, false);
                u.CanCapture = o.Bool("capture", false);
                u.CanGarrison = o.Bool("garrison", false);
                u.Unique = o.Bool("unique", false);
                u.Era = ReadEra(o, eraIds);
                // Every unit is its own line until the tech tree links upgrades.
                u.LineRoot = u.Kind;

                // An optional block. Child returns null when it is absent or malformed, and the
                // whole battle cry is then skipped.
                if (o.Child("battle_cry", required: false) is Obj cry)
                {
                    u.BattleCry = new BattleCryDef
                    {
                        Speed = cry.Fix("speed", Fix64.Parse("0.01"), Fix64.FromInt(5)),
                        Duration = cry.Fix("duration", Fix64.Parse("0.1"), Fix64.FromInt(60)),
                        Cooldown = cry.Fix("cooldown", Fix64.Parse("0.1"), Fix64.FromInt(600)),
                        Range = cry.Fix("range", Fix64.Parse("0.1"), Fix64.FromInt(60)),
                    };
                    cry.Done();
                    // The cry's effect must end before it can be used again. A duration of 10 with
                    // a cooldown of 8 fails, while cooldown 10 is allowed.
                    if (u.BattleCry.Cooldown < u.BattleCry.Duration) cry.Error("cooldown must be at least the duration");
                }
                string armour = o.Str("armour");
                int ai = Array.IndexOf(ArmourIds, armour);
                // "building" is the armour of buildings, not of units.
                if (ai < 0 || ai == (int)ArmourClass.Building)
                    o.Error("armour must be one of unarmoured, light, heavy, mounted, ship (found '" + armour + "')");
                // An invalid armour has already been reported, and the index falls back to 0 so
                // the enum still holds a valid value.
                u.Armour = (ArmourClass)(byte)System.Math.Max(0, ai);
                u.Naval = o.Bool("naval", false);
                if (o.Child("fishing", required: false) is Obj fishing)
                {
                    u.FishCarry = fishing.Int("carry", 1, 1000);
                    fishing.Done();
                }
                // Read before o.Done so the "income" key is counted as used.
                u.Income = ReadIncome(o);
                if (o.Child("worker", required: false) is Obj wo)
                {
                    u.Worker = new WorkerStats
                    {
                        Carry = wo.Int("carry", 1, 1000),
                        BuildRate = wo.Fix("build_rate", Fix64.Parse("0.01"), Fix64.FromInt(100)),
                        HuntDamage = wo.Fix("hunt_damage", Fix64.Parse("0.01"), Fix64.FromInt(1000)),
                    };
                    wo.Done();
                }
                // Every top-level field of the unit has been read by this point. Nested blocks
                // were closed with their own Done calls.
                o.Done();

                if (!ValidId(u.Id)) o.Error($"bad id '{u.Id}' (lower-case snake_case)");
                // The first unit with an id keeps it, and later duplicates are reported but not
                // mapped.
                if (ids.ContainsKey(u.Id)) o.Error($"duplicate unit id '{u.Id}'");
                else ids[u.Id] = u.Kind;
                // Only the first unit of each kind enters byKind. A duplicate is reported and left
                // out of data.Units.
                if (byKind.ContainsKey(u.Kind)) o.Error($"kind {u.Kind} used twice");
                else byKind[u.Kind] = u;

                if (u.Cost.IsFree) o.Error("costs nothing (every unit must cost something)");
                if (u.Pop == 0) o.Error("pop must be at least 1");
                if (u.BattleCry != null && (u.Attack == null || u.Attack.BuildingsOnly))
                    // the cry buffs an attack on units; a unit that can't make one (a worker)
                    // or one that only hits buildings has none of those
                    o.Error("a battle cry needs an attack on units");
                // A naval unit may not have a worker block, capture, garrison or a battle cry.
                if (u.Naval)
                {
                    if (u.Worker != null || u.CanCapture || u.CanGarrison || u.BattleCry != null)
                        o.Error("a ship can't be a worker, capture, garrison or have a battle cry");
                }
                // naval and the ship armour class must agree both ways: a ship with heavy armour
                // fails, and so does a land unit with ship armour.
                if (u.Naval != (u.Armour == ArmourClass.Ship))
                    o.Error("ships (\"naval\": true) and only ships have the ship armour class");
                if (u.IsFisher && !u.Naval) o.Error("\"fishing\" is for boats (\"naval\": true)");
            }
            // Walks the kinds in ascending order, expecting 0, 1, 2 and so on. With kinds {0, 1,
            // 3}, units 0 and 1 are added, then 3 does not match the expected 2, the gap is
            // reported and the walk stops.
            int expect = 0;
            foreach (KeyValuePair<int, UnitDef> pair in byKind)
            {
                if (pair.Key != expect)
                {
                    root.Error($"unit kinds must run 0..{byKind.Count - 1} without gaps (kind {expect} is missing)");
                    break;
                }
                expect++;
                list.Add(pair.Value);
            }
            // After a gap the list is shorter than byKind and is emptied. data.Units then stays
            // empty, so no index into it can refer to the wrong unit.
            if (list.Count != byKind.Count) list.Clear(); // don't trust a set with holes
            root.Done();
        }

        // =================================================================================
        // buildings.json — in two passes. A wall names its gate, which may come later in the
        // file, and a building trains units that come from units.json.
        // =================================================================================

        static List<(Obj o, BuildingDef b)> ParseBuildingsFirstPass(Obj root, Dictionary<string, int> ids, Ctx ctx)
        {
            // Each entry keeps its Obj open, without calling Done, so the second pass can read the
            // remaining fields before the unknown-field check.
            var pending = new List<(Obj, BuildingDef)>();
            if (root == null) return pending;
            // Only the file root's "buildings" key is read. root.Done below flags any other
            // top-level key.
            List<JToken> arr = root.Array("buildings", required: true);
            for (int i = 0; i < arr.Count; i++)
            {
                if (!(arr[i] is JObject bo)) { root.Error($"buildings[{i}] must be an object"); continue; }
                var o = new Obj(bo, ctx, $"buildings.json buildings[{i}]");
                // Index is the position among entries that are objects, because skipped
                // non-objects don't add to pending. The second pass adds buildings to
                // data.Buildings in this same order, so the index is also the list position.
                var b = new BuildingDef { Id = o.Str("id"), Index = pending.Count };
                if (!ValidId(b.Id)) o.Error($"bad id '{b.Id}' (lower-case snake_case)");
                if (ids.ContainsKey(b.Id)) o.Error($"duplicate building id '{b.Id}'");
                else ids[b.Id] = b.Index;
                pending.Add((o, b));
            }
            root.Done();
            return pending;
        }

        static void ParseBuildingsSecondPass(List<(Obj o, BuildingDef b)> pending, GameData data,
                                             Dictionary<string, int> unitIds, Dictionary<string, int> buildingIds,
                                             Dictionary<string, int> eraIds, Ctx ctx)
        {
            // data.Buildings is set before the loop, so it exists (empty) even when buildings.json
            // was missing.
            var list = new List<BuildingDef>();
            data.Buildings = list;
            foreach ((Obj o, BuildingDef b) in pending)
            {
                b.Name = o.Str("name");
                b.Size = o.Int("size", 1, 8);
                b.Cost = ReadCost(o, "cost", true);
                b.BuildTime = o.Fix("build_time", Fix64.Parse("0.1"), Fix64.FromInt(3600));
                b.Hp = o.Int("hp", 1, MaxCost);
                b.Pop = o.Int("pop", 0, 200, 0);
                b.Territory = o.Int("territory", 0, 64, 0);
                b.Sight = o.Int("sight", 1, MaxSight);
                b.Eye = o.Fix("eye", Fix64.Zero, Fix64.FromInt(30), Fix64.Zero);
                b.Blocks = o.Bool("blocks", true);
                b.Level = o.Bool("level", true);
                b.IsWall = o.Bool("wall", false);
                b.IsGate = o.Bool("is_gate", false);

                var dropOff = new bool[ResourceIds.Length];
                // Each entry must be a resource name. Non-strings and unknown names are reported
                // and skipped, and a repeated name just sets the same flag again.
                foreach (JToken t in o.Array("drop_off", required: false))
                {
                    int i = t.Type == JTokenType.String ? ResourceIndex((string)t) : -1;
                    if (i < 0) { o.Error($"unknown drop-off resource {t}"); continue; }
                    dropOff[i] = true;
                }
                b.DropOff = dropOff;
                // true when at least one of the six drop-off flags is set.
                b.AcceptsAnyDropOff = Array.IndexOf(dropOff, true) >= 0;

                var trains = new List<int>();
                // Entries are unit ids resolved to kinds through unitIds, so they are also indices
                // into data.Units. Unknown ids and repeated units are reported and left out.
                foreach (JToken t in o.Array("trains", required: false))
                {
                    if (t.Type == JTokenType.String && unitIds.TryGetValue((string)t, out int k))
                    {
                        if (trains.Contains(k)) o.Error($"trains '{t}' twice");
                        else trains.Add(k);
                    }
                    else o.Error($"trains unknown unit {t}");
                }
                b.Trains = trains;

                // -1 means no gate. It is set before reading, so a bad or absent "gate" leaves the
                // building gateless.
                b.Gate = -1;
                string gate = o.Str("gate", "");
                if (gate.Length > 0)
                {
                    // Because the first pass registered every building id, a gate named further
                    // down the file still resolves here.
                    if (buildingIds.TryGetValue(gate, out int g)) b.Gate = g;
                    else o.Error($"unknown gate building '{gate}'");
                }

                // building: true makes ReadAttack require a projectile and forbid splash and
                // buildings_only.
                b.Attack = ReadAttack(o, building: true);
                b.Garrison = o.Int("garrison", 0, 50, 0);
                b.Shelter = o.Bool("shelter", false);
                b.Capturable = o.Bool("capturable", false);
                b.Unique = o.Bool("unique", false);
                b.Era = ReadEra(o, eraIds);

                if (o.Child("hill", required: false) is Obj hill)
                {
                    b.Hill = new HillDef
                    {
                        Height = hill.Fix("height", Fix64.Parse("0.1"), Fix64.FromInt(100)),
                        Radius = hill.Int("radius", 1, 32),
                        Territory = hill.Int("territory", 1, 64),
                    };
                    hill.Done();
                    // The hill's own territory counts as something added, so the building itself
                    // must claim territory for the hill to make sense.
                    if (b.Territory <= 0) o.Error("\"hill\" adds territory: the building must claim some (\"territory\")");
                }
                if (o.Child("road", required: false) is Obj road)
                {
                    b.Road = new RoadDef
                    {
                        Radius = road.Int("radius", 1, 32),
                        Speed = road.Fix("speed", Fix64.Parse("0.01"), Fix64.One),
                    };
                    road.Done();
                }
                b.Income = ReadIncome(o);
                b.Shore = o.Bool("shore", false);
                if (o.Child("ring", required: false) is Obj ring)
                {
                    // Wall is -1 until the name resolves, and the checks after the loop skip a
                    // ring whose wall is unresolved.
                    b.Ring = new RingDef { Wall = -1, Gap = ring.Int("gap", 0, 4) };
                    string wall = ring.Str("wall");
                    if (buildingIds.TryGetValue(wall, out int w)) b.Ring.Wall = w;
                    else ring.Error($"unknown wall building '{wall}'");
                    ring.Done();
                    if (!b.Blocks || b.Size < 2) o.Error("\"ring\": only a blocking building of size 2 or more raises a wall ring");
                    else if (b.Size + 2 * b.Ring.Gap < 3) o.Error("\"ring\": too small for a gate on each side (size + 2 × gap must be 3 or more)");
                }
                if (b.Shelter && b.Garrison == 0) o.Error("\"shelter\" needs a garrison");
                if (b.Capturable && !b.Blocks) o.Error("a capturable building must block movement");

                if (o.Child("farm", required: false) is Obj farm)
                {
                    b.FarmRate = farm.Fix("gather_rate", Fix64.Parse("0.01"), Fix64.FromInt(100));
                    farm.Done();
                }
                // A mine: what it yields, how fast, and the most workers at once.
                if (o.Child("mine", required: false) is Obj mine)
                {
                    var yields = new List<ResourceType>();
                    // The list is attached to the MineDef before it is filled, so the names added
                    // below end up in b.Mine.Resources.
                    b.Mine = new MineDef
                    {
                        Deposit = mine.Bool("deposit", false),
                        Rate = mine.Fix("rate", Fix64.Parse("0.01"), Fix64.FromInt(100)),
                        Workers = mine.Int("workers", 1, MaxCivs),
                        Resources = yields,
                    };
                    // A required list of resource names. Unknown names and repeats are reported
                    // and skipped.
                    foreach (JToken t in mine.Array("resources", required: true))
                    {
                        int i = t.Type == JTokenType.String ? ResourceIndex((string)t) : -1;
                        if (i < 0) { mine.Error($"unknown resource {t}"); continue; }
                        if (yields.Contains((ResourceType)(byte)i)) mine.Error($"names '{t}' twice");
                        else yields.Add((ResourceType)(byte)i);
                    }
                    mine.Done();
                    if (yields.Count == 0) o.Error("\"mine\" yields at least one resource (\"resources\")");
                    // A mine with no deposit must name exactly one resource. A deposit mine may
                    // name several, but each must be gold, stone or coal.
                    if (!b.Mine.Deposit && yields.Count > 1)
                        o.Error("a mine without a deposit yields exactly one resource");
                    if (b.Mine.Deposit)
                        foreach (ResourceType r in yields)
                            if (r != ResourceType.Gold && r != ResourceType.Stone && r != ResourceType.Coal)
                                o.Error("deposit mines stand on gold, stone or coal deposits only");
                    // Reads IsFarm and the trains and drop-off fields set above, so this check
                    // must stay after the farm block and the trains and drop_off reads.
                    if (!b.Blocks || b.IsWall || b.IsGate || b.IsFarm || b.Shore
                        || b.Trains.Count > 0 || b.AcceptsAnyDropOff)
                        o.Error("a mine must block and not be a wall, gate, farm or shore building, train units or list drop-offs (it takes what it yields)");
                    if (b.Mine.Deposit && b.Size < 2) o.Error("a deposit mine must cover its 2 × 2 deposit (size 2 or more)");
                }
                // Done comes after every optional block has been looked at, so each of them is
                // counted as used whether present or not.
                o.Done();

                var cost = b.Cost;
                if (cost.IsFree) o.Error($"costs nothing (every building must cost something)");
                if ((b.IsWall || b.IsGate) && b.Size != 1) o.Error("wall and gate pieces must have size 1");
                if (b.IsWall && b.IsGate) o.Error("a building cannot be both a wall and a gate");
                if (b.Gate >= 0 && !b.IsWall) o.Error("only walls name a gate");
                if (b.IsFarm && b.Blocks) o.Error("farms must not block movement (\"blocks\": false)");
                if (b.IsFarm && (b.Trains.Count > 0 || b.AcceptsAnyDropOff)) o.Error("a farm cannot train units or take drop-offs");
                list.Add(b);
            }
            // a wall's gate must be a gate building
            foreach (BuildingDef b in list)
                if (b.Gate >= 0 && b.Gate < list.Count && !list[b.Gate].IsGate)
                    ctx.Error($"buildings.json {b.Id}", $"gate '{list[b.Gate].Id}' is not a gate (\"is_gate\": true)");
            // A ring must name a wall piece that itself names a gate.
            foreach (BuildingDef b in list)
                if (b.Ring != null && b.Ring.Wall >= 0 && b.Ring.Wall < list.Count
                    && (!list[b.Ring.Wall].IsWall || list[b.Ring.Wall].Gate < 0))
                    ctx.Error($"buildings.json {b.Id}", $"ring wall '{list[b.Ring.Wall].Id}' must be a wall with a gate");
        }

        // =================================================================================
        // start.json
        // =================================================================================

        static void ParseStart(Obj root, GameData data, Dictionary<string, int> unitIds,
                               Dictionary<string, int> buildingIds, Ctx ctx)
        {
            // Building -1 and an empty unit list are the values when start.json is missing or its
            // building is unknown. CheckWholeSet returns early when the building is -1.
            var s = new StartDef { Building = -1 };
            var units = new List<KeyValuePair<int, int>>();
            s.Units = units;
            data.Start = s;
            if (root == null) return;

            // Starting resources use the same six-name layout and 0..MaxCost range as any other
            // cost.
            s.Resources = ReadCost(root, "resources", true);
            string building = root.Str("building");
            if (buildingIds.TryGetValue(building, out int b)) s.Building = b;
            else root.Error($"unknown start building '{building}'");

            List<JToken> arr = root.Array("units", required: true);
            for (int i = 0; i < arr.Count; i++)
            {
                if (!(arr[i] is JObject so)) { root.Error($"units[{i}] must be an object"); continue; }
                var o = new Obj(so, ctx, $"start.json units[{i}]");
                string unit = o.Str("unit");
                int count = o.Int("count", 1, 50);
                o.Done();
                // Stored as kind and count. For example, { "unit": "villager", "count": 3 }
                // becomes (villager's kind, 3).
                if (unitIds.TryGetValue(unit, out int k)) units.Add(new KeyValuePair<int, int>(k, count));
                else o.Error($"unknown unit '{unit}'");
            }
            root.Done();
        }

        // =================================================================================
        // Attacks.
        // =================================================================================

        static AttackDef ReadAttack(Obj owner, bool building)
        {
            Obj o = owner.Child("attack", required: false);
            if (o == null) return null;
            // damage, range and cooldown have no fallback and are required. projectile_speed and
            // min_range default to 0.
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
            int ai = Array.IndexOf(DamageTypeIds, type);
            if (ai < 0) o.Error($"unknown damage type '{type}' (melee, pierce, blast, fire)");
            // An unknown type has already been reported and falls back to index 0, keeping the
            // enum valid.
            a.Type = (DamageType)(byte)System.Math.Max(0, ai);

            var bonus = new Fix64[ArmourIds.Length];
            // Every armour class starts at a bonus of 1, so the attack is unchanged against any
            // class the file leaves out.
            for (int k = 0; k < bonus.Length; k++) bonus[k] = Fix64.One;
            if (o.Child("bonus", required: false) is Obj bo)
            {
                foreach (string name in bo.Keys)
                {
                    int i = Array.IndexOf(ArmourIds, name);
                    // Only known armour names are read. Others are reported as unknown by Done. A
                    // value of 0 is allowed, and gives no damage against that class.
                    if (i >= 0) bonus[i] = bo.Fix(name, Fix64.Zero, Fix64.FromInt(100));
                }
                bo.Done();
            }
            a.Bonus = bonus;

            if (o.Child("splash", required: false) is Obj so)
            {
                a.SplashRadius = so.Fix("radius", Fix64.Parse("0.1"), Fix64.FromInt(8));
                a.SplashDamage = so.Fix("damage", Fix64.Parse("0.01"), Fix64.One);
                so.Done();
                // The checks are chained so that only one splash error is reported. A building's
                // attack is reported on the owning building, a unit's on the attack block.
                if (building) owner.Error("a building's attack cannot splash");
                else if (a.BuildingsOnly) o.Error("splash needs an attack on units (not buildings_only)");
                else if (a.ProjectileSpeed.Raw <= 0) o.Error("splash needs a projectile (projectile_speed > 0)");
            }
            // A min_range needs a projectile, and it must be below range: with range 8, min_range
            // 8 fails and min_range 7 passes.
            if (a.HasMinRange)
            {
                if (a.ProjectileSpeed.Raw <= 0) o.Error("min_range needs a projectile (projectile_speed > 0)");
                else if (a.MinRange >= a.Range) o.Error("min_range must be below range");
            }
            o.Done();
            // Speeds between 0 and 1 are rejected: 0.5 fails, while 0 and 1 both pass.
            if (a.ProjectileSpeed.Raw > 0 && a.ProjectileSpeed < Fix64.One) o.Error("projectile_speed must be 0 (melee) or at least 1 m/s");
            if (building && !a.IsRanged) owner.Error("a building's attack must shoot projectiles (projectile_speed > 0)");
            if (building && a.BuildingsOnly) owner.Error("a building's attack cannot be buildings_only");
            return a;
        }

        // =================================================================================
        // combat.json
        // =================================================================================

        static void ParseCombat(Obj root, GameData data, Dictionary<string, int> unitIds, Ctx ctx)
        {
            // data.Combat and its empty veterancy list exist even when combat.json is missing,
            // which CheckWholeSet relies on when it reads data.Combat.
            var c = new CombatDef();
            data.Combat = c;
            var veterancy = new List<VeterancyRank>();
            c.Veterancy = veterancy;
            if (root == null) return;

            Obj mult = root.Child("multipliers", required: true);
            if (mult != null)
            {
                // A full table: each damage type needs a row, and each row needs a value for all
                // six armour classes, since row.Fix is called without a fallback.
                for (int t = 0; t < DamageTypeIds.Length; t++)
                {
                    Obj row = mult.Child(DamageTypeIds[t], required: true);
                    if (row == null) continue;
                    for (int a = 0; a < ArmourIds.Length; a++)
                        c.SetMultiplier(t, a, row.Fix(ArmourIds[a], Fix64.Zero, Fix64.FromInt(100)));
                    row.Done();
                }
                mult.Done();
            }
            c.ProjectileHitRadius = root.Fix("projectile_hit_radius", Fix64.Zero, Fix64.FromInt(10));

            if (root.Child("high_ground", required: true) is Obj hg)
            {
                c.HighGroundHeight = hg.Fix("height", Fix64.Parse("0.1"), Fix64.FromInt(100));
                c.HighGroundBonus = hg.Fix("bonus", Fix64.Zero, Fix64.FromInt(10));
                // The penalty may not reach 1; its upper bound is 0.95.
                c.HighGroundPenalty = hg.Fix("penalty", Fix64.Zero, Fix64.Parse("0.95"));
                hg.Done();
            }
            List<JToken> vets = root.Array("veterancy", required: true);
            for (int i = 0; i < vets.Count; i++)
            {
                if (!(vets[i] is JObject vo)) { root.Error($"veterancy[{i}] must be an object"); continue; }
                var o = new Obj(vo, ctx, $"combat.json veterancy[{i}]");
                var r = new VeterancyRank
                {
                    Damage = o.Fix("damage", Fix64.One, Fix64.FromInt(1000000)),
                    Attack = o.Fix("attack", Fix64.Zero, Fix64.FromInt(10)),
                    Armour = o.Fix("armour", Fix64.Zero, Fix64.FromInt(10)),
                };
                o.Done();
                // Thresholds must strictly increase. With 100, 300, 300, the third rank is
                // reported. The rank is still added, so later ranks are compared against it.
                if (veterancy.Count > 0 && r.Damage <= veterancy[^1].Damage)
                    o.Error("rank thresholds must rise");
                veterancy.Add(r);
            }
            // Between one and five ranks are allowed. Zero is also caught here, because an empty
            // list gives no per-entry error.
            if (vets.Count < 1 || vets.Count > 5) root.Error("veterancy needs 1..5 ranks");

            if (root.Child("general", required: true) is Obj g)
            {
                string unit = g.Str("unit");
                // Unit is -1 until the id resolves, and CheckWholeSet skips the General checks
                // when it stays -1.
                var gen = new GeneralDef
                {
                    Unit = -1,
                    AuraRadius = g.Fix("aura_radius", Fix64.One, Fix64.FromInt(100)),
                    AuraAttack = g.Fix("aura_attack", Fix64.Zero, Fix64.FromInt(10)),
                    AuraArmour = g.Fix("aura_armour", Fix64.Zero, Fix64.FromInt(10)),
                    ReviveCooldown = g.Fix("revive_cooldown", Fix64.Zero, Fix64.FromInt(3600)),
                };
                g.Done();
                // The id is resolved after g.Done, so an unknown unit is reported after any field
                // errors from the same block.
                if (unitIds.TryGetValue(unit, out int ki)) gen.Unit = ki;
                else g.Error($"unknown unit '{unit}'");
                c.General = gen;
            }
            if (root.Child("capture", required: true) is Obj cap)
            {
                c.CaptureHpFraction = cap.Fix("hp_fraction", Fix64.Parse("0.01"), Fix64.One);
                c.CaptureTime = cap.Fix("time", Fix64.Parse("0.1"), Fix64.FromInt(600));
                c.CaptureRadius = cap.Fix("radius", Fix64.Parse("0.1"), Fix64.FromInt(50));
                c.DefenderRadius = cap.Fix("defender_radius", Fix64.Zero, Fix64.FromInt(100));
                cap.Done();
            }
            // A differently named variable is needed because cap is still in scope from the
            // capture block above.
            if (root.Child("capital", required: true) is Obj cap2)
            {
                c.RelocateCost = ReadCost(cap2, "relocate_cost", true);
                cap2.Done();
            }
            c.GarrisonHeal = root.Fix("garrison_heal", Fix64.Zero, Fix64.FromInt(100));
            c.GarrisonWorkerArrowCap = root.Int("garrison_worker_arrow_cap", 0, 100);
            if (root.Child("repair", required: true) is Obj rep)
            {
                c.RepairCostFraction = rep.Fix("cost_fraction", Fix64.Zero, Fix64.FromInt(10));
                c.RepairSpeed = rep.Fix("speed", Fix64.Parse("0.01"), Fix64.FromInt(100));
                rep.Done();
            }
            if (root.Child("stances", required: true) is Obj st)
            {
                c.DefensiveRadius = st.Fix("defensive_radius", Fix64.Zero, Fix64.FromInt(100));
                c.DefensiveLeash = st.Fix("defensive_leash", Fix64.One, Fix64.FromInt(200));
                st.Done();
            }
            c.CorpseTime = root.Fix("corpse_time", Fix64.One, Fix64.FromInt(600));
            root.Done();
        }

        // =================================================================================
        // rules.json
        // =================================================================================

        static void ParseRules(Obj root, GameData data, Ctx ctx)
        {
            var r = new RulesDef();
            data.Rules = r;
            if (root == null) return;
            // Every rule is required, since none has a fallback. A missing one is reported and
            // then reads as 0.
            r.MaxPopulation = root.Int("max_population", 1, 1000);
            r.QueueSize = root.Int("queue_size", 1, 10);
            r.MaxReliefPerTile = root.Fix("max_relief_per_tile", Fix64.Zero, Fix64.FromInt(10));
            r.MaxWallLength = root.Int("max_wall_length", 1, 256);
            r.Reach = root.Fix("reach", Fix64.Parse("0.1"), Fix64.FromInt(10));
            r.ResourceSearchRadius = root.Int("resource_search_radius", 1, 64);
            r.IdleHelpRadius = root.Int("idle_help_radius", 0, 64);
            root.Done();
        }

        /// <summary>
        /// The checks that are about the game as a whole rather than about one file:
        /// everything here is something the units.json / buildings.json / start.json trio has
        /// to get right together for a session to be playable at all, so it is better reported
        /// once, here, than as a crash half way through a game. (Per-object constraints live in
        /// the parse passes, which know exactly which object each message is about.)
        /// </summary>
        static void CheckWholeSet(GameData data, Ctx ctx)
        {
            // Only reported when there are units at all. An empty list has already produced errors
            // in units.json.
            bool anyWorker = false;
            foreach (UnitDef u in data.Units) anyWorker |= u.IsWorker;
            if (data.Units.Count > 0 && !anyWorker)
                ctx.Error("units.json", "no unit has a \"worker\" block: nobody could gather or build");

            // Everything below needs a valid start building, so it is skipped when start.json or
            // buildings.json failed.
            if (data.Start == null || data.Start.Building < 0 || data.Buildings.Count == 0) return;
            BuildingDef cap = data.Buildings[data.Start.Building];
            // The capital must take all six resources as drop-offs.
            for (int r = 0; r < ResourceIds.Length; r++)
                if (!cap.DropOff[r]) ctx.Error("start.json", $"start building '{cap.Id}' must accept every resource as a drop-off ({ResourceIds[r]} missing)");
            if (cap.Territory <= 0) ctx.Error("start.json", $"start building '{cap.Id}' must claim territory, or nothing could ever be built");
            if (cap.Trains.Count == 0) ctx.Error("start.json", $"start building '{cap.Id}' must train something");
            bool trainsWorker = false;
            // The index is bounds-checked because data.Units can be empty after a kind gap while
            // training lists still hold kinds.
            foreach (int t in cap.Trains) if (t < data.Units.Count && data.Units[t].IsWorker) trainsWorker = true;
            if (!trainsWorker) ctx.Error("start.json", $"start building '{cap.Id}' must train a worker");

            // Starting population is pop times count, summed. For example, 3 units of pop 1 and 1
            // of pop 2 need 5, and this must not exceed the capital's pop.
            int pop = 0;
            foreach (KeyValuePair<int, int> s in data.Start.Units)
                if (s.Key < data.Units.Count) pop += data.Units[s.Key].Pop * s.Value;
            if (pop > cap.Pop) ctx.Error("start.json", $"start units need {pop} population but '{cap.Id}' houses {cap.Pop}");

            foreach (BuildingDef b in data.Buildings)
                for (int r = 0; r < ResourceIds.Length; r++)
                    if (b.Cost[r] > MaxCost) ctx.Error($"buildings.json {b.Id}", $"cost above {MaxCost}");

            // which units some building trains (the General is revived, never trained)
            var trained = new bool[data.Units.Count];
            // Marks each unit kind that at least one building lists in trains.
            foreach (BuildingDef b in data.Buildings) foreach (int k in b.Trains) if (k < trained.Length) trained[k] = true;
            int general = data.Combat?.General != null ? data.Combat.General.Unit : -1;
            if (general >= 0 && general < data.Units.Count)
            {
                var g = data.Units[general];
                // A side effect on the loaded data, made here while validating: the flag is set
                // even if the other checks then fail.
                g.IsGeneral = true;
                if (trained[general]) ctx.Error($"units.json {g.Id}", "the General is revived, never trained: no building may train it");
                if (g.Attack == null || g.Attack.BuildingsOnly) ctx.Error($"units.json {g.Id}", "the General must be able to fight units");
                foreach (KeyValuePair<int, int> s in data.Start.Units)
                    if (s.Key == general) ctx.Error("start.json", "the General is spawned by the combat rules; don't list him in start units");
                // The General is added on top of the start units, so the capital must house both
                // together.
                pop += g.Pop;
                if (pop > cap.Pop) ctx.Error("start.json", $"start units plus the General need {pop} population but '{cap.Id}' houses {cap.Pop}");
            }
            for (int k = 0; k < trained.Length; k++)
            {
                int root = data.Units[k].LineRoot;
                // Every unit except the General must have its line's first unit trained somewhere.
                // Units reached by upgrade pass through their LineRoot.
                if (k != general && (root >= trained.Length || !trained[root]))
                    ctx.Error($"units.json {data.Units[k].Id}", root == k ? "no building trains this unit" : $"no building trains its line ('{data.Units[root].Id}')");
            }
            // Buildings list the first unit of a line; upgrades take it from there.
            foreach (BuildingDef b in data.Buildings)
                foreach (int k in b.Trains)
                    if (k < data.Units.Count && data.Units[k].LineRoot != k)
                        ctx.Error($"buildings.json {b.Id}", $"trains '{data.Units[k].Id}', which a tech upgrades into: list the first unit of its line ('{data.Units[data.Units[k].LineRoot].Id}')");
            // The index is checked against the list length before the era test.
            if (data.Start.Building < data.Buildings.Count && data.Buildings[data.Start.Building].Era != 0)
                ctx.Error("start.json", "the start building must belong to the first era");
            foreach (KeyValuePair<int, int> s in data.Start.Units)
                if (s.Key < data.Units.Count && data.Units[s.Key].Era != 0)
                    ctx.Error("start.json", $"start units must belong to the first era ('{data.Units[s.Key].Id}')");
            if (general >= 0 && general < data.Units.Count && data.Units[general].Era != 0)
                ctx.Error("combat.json", "the General must belong to the first era");
            if (!cap.Capturable) ctx.Error("start.json", $"start building '{cap.Id}' is the capital and must be capturable");

            // Ships come out on the shore.
            foreach (BuildingDef b in data.Buildings)
            {
                // One pass per building, collecting which kinds of unit it trains.
                bool makesShips = false, makesLand = false;
                foreach (int t in b.Trains)
                    if (t < data.Units.Count) { if (data.Units[t].Naval) makesShips = true; else makesLand = true; }
                if (makesShips && !b.Shore) ctx.Error($"buildings.json {b.Id}", "trains ships: it must stand on the shore (\"shore\": true)");
                if (makesShips && makesLand) ctx.Error($"buildings.json {b.Id}", "trains both ships and land units (they come out on water or on land)");
                if (b.Shore && (!b.Blocks || b.IsWall || b.IsGate || b.IsFarm))
                    ctx.Error($"buildings.json {b.Id}", "a shore building must block and not be a wall, gate or farm");
            }
            // Fishing boats need the fish node and a shore building that takes food.
            foreach (UnitDef ub in data.Units)
            {
                if (!ub.IsFisher) continue;
                bool hasSource = false;
                // Rescans all nodes and buildings once per fishing boat, so the errors repeat for
                // each fisher.
                foreach (NodeDef nd in data.Nodes)
                    hasSource |= nd.Id == "fish";
                if (!hasSource) ctx.Error($"units.json {ub.Id}", "fishing boats need a \"fish\" node in resources.json");
                bool hasLanding = false;
                foreach (BuildingDef bd in data.Buildings)
                    hasLanding |= bd.Shore && bd.AcceptsDropOff(ResourceType.Food);
                if (!hasLanding) ctx.Error($"units.json {ub.Id}", "fishing boats need a shore building that takes food");
            }
            if (cap.Shore) ctx.Error("start.json", "the start building can't be a shore building");
            foreach (KeyValuePair<int, int> s in data.Start.Units)
                if (s.Key < data.Units.Count && data.Units[s.Key].Naval)
                    ctx.Error("start.json", $"start units can't be ships ('{data.Units[s.Key].Id}')");

            // capitals must be capturable by somebody
            bool canCapture = false;
            // At least one unit must have capture set.
            foreach (UnitDef u in data.Units) canCapture |= u.CanCapture;
            if (!canCapture) ctx.Error("units.json", "no unit can capture (\"capture\": true): capitals could never fall");
        }
    }
}
