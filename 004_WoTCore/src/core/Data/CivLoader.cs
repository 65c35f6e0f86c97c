/*
 * Reads the civs, eras and tech tree into GameData, checks each entry and reports problems through
 * Error calls tagged with a path such as "civs.json civs[2]", and computes one hash over all
 * loaded content. Each civ starts as a copy of the shared rules from SharedCiv. Its uniques then
 * switch units and buildings on or off, and its bonuses rescale costs, train times, farm and
 * gather rates, research speeds and start units. ParseEras fills the era id dictionary the tech
 * parse looks names up in. ParseCivs marks the civ-picking tech from each era's AdvanceTech, which
 * only ParseTechs sets. ParseTechs also links upgrade chains on the unit defs and expands unit
 * effects along them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WarOfTimes.Math;

namespace WarOfTimes.Data
{
    /// <summary>
    /// civs.json and techs.json — the civs, with their unique units and buildings and their
    /// bonuses, and the eras and tech tree. Also the content hash of everything loaded.
    /// </summary>
    public static partial class GameDataLoader
    {
        /// <summary>A civ with everything shared and nothing changed: the base every civ's
        /// uniques and bonuses apply to.</summary>
        static CivDef SharedCiv(GameData data, string id, string name, int index)
        {
            // Every per-kind array is sized from the current unit and building counts, so units
            // and buildings must already be loaded; slot k of each array matches data.Units[k] or
            // data.Buildings[k].
            int units = data.Units.Count, buildings = data.Buildings.Count;
            var civ = new CivDef
            {
                Id = id,
                Name = name,
                Index = index,
                UnitOk = new bool[units],
                BuildingOk = new bool[buildings],
                UnitCosts = new Cost[units],
                BuildingCosts = new Cost[buildings],
                FarmRates = new Fix64[buildings],
                UnitTrainTimes = new Fix64[units],
                ResearchSpeeds = new Fix64[TechCategoryIds.Length],
                NodeGatherRates = new Fix64[ResourceIds.Length],
                NodeUses = new Fix64[ResourceIds.Length],
                UniqueUnits = new List<int>(),
                UniqueBuildings = new List<int>(),
                ExtraStartUnits = new List<KeyValuePair<int, int>>(),
            };
            // Shared units start allowed and unique ones start off until a civ's uniques switch
            // them on; costs and train times start as the units.json values that bonuses later
            // scale.
            for (int u = 0; u < units; u++)
            {
                civ.UnitOk[u] = !data.Units[u].Unique;
                civ.UnitCosts[u] = data.Units[u].Cost;
                civ.UnitTrainTimes[u] = data.Units[u].TrainTime;
            }
            // Buildings follow the same rule as units, and each farm rate starts as the
            // buildings.json value that a farm_rate bonus multiplies.
            for (int b = 0; b < buildings; b++)
            {
                civ.BuildingOk[b] = !data.Buildings[b].Unique;
                civ.BuildingCosts[b] = data.Buildings[b].Cost;
                civ.FarmRates[b] = data.Buildings[b].FarmRate;
            }
            // Gather rate and node use start at one, the neutral factor that a resource bonus
            // replaces; ResearchSpeeds keep their default value because research bonuses add to it
            // rather than replace it.
            for (int n = 0; n < ResourceIds.Length; n++)
                civ.NodeGatherRates[n] = civ.NodeUses[n] = Fix64.One;
            return civ;
        }

        // =================================================================================
        // civs.json
        // =================================================================================

        static void ParseCivs(Obj root, GameData data, Dictionary<string, int> unitIds,
                              Dictionary<string, int> buildingIds, Ctx ctx)
        {
            // Civs and NoCiv are assigned before the null check, so with no civs.json the data
            // still holds an empty civ list and a civ-less NoCiv with index -1.
            var list = new List<CivDef>();
            data.Civs = list;
            data.NoCiv = SharedCiv(data, NoCivId, "No civ yet", -1);
            if (root == null) return;

            // The claimed flags are kept across all civs, so several civs may list the same
            // unique; the checks after the loop only require that each unique is listed by at
            // least one civ.
            int unitCount = data.Units.Count, buildingCount = data.Buildings.Count;
            var unitClaimed = new bool[unitCount];
            var buildingClaimed = new bool[buildingCount];
            // Catches two civs with the same id; the NoCiv id is rejected separately by the id
            // check below.
            var ids = new HashSet<string>();
            List<JToken> arr = root.Array("civs", required: true);
            if (arr.Count == 0) root.Error("at least one civ is needed");
            // The number of civs must lie between one and MaxCivs.
            if (arr.Count > MaxCivs) root.Error($"at most {MaxCivs} civs");
            for (int i = 0; i < arr.Count; i++)
            {
                if (!(arr[i] is JObject co)) { root.Error($"civs[{i}] must be an object"); continue; }
                var o = new Obj(co, ctx, $"civs.json civs[{i}]");
                // The index is list.Count rather than i, so it stays the civ's position in
                // data.Civs even when an earlier array entry was not an object and was skipped.
                CivDef civ = SharedCiv(data, o.Str("id"), o.Str("name"), list.Count);
                if (!ValidId(civ.Id) || civ.Id == NoCivId) o.Error($"bad id '{civ.Id}' (lower-case snake_case, not 'none')");
                if (!ids.Add(civ.Id)) o.Error($"duplicate civ id '{civ.Id}'");

                // These casts hold because SharedCiv creates both collections as List instances.
                var uniqueUnits = (List<int>)civ.UniqueUnits;
                var uniqueBuildings = (List<int>)civ.UniqueBuildings;
                // Uniques are applied before bonuses, so the class and start-unit bonuses below
                // see UnitOk with this civ's uniques already on and any replaced units already
                // off.
                List<JToken> uniques = o.Array("uniques", required: true);
                for (int k = 0; k < uniques.Count; k++)
                {
                    if (!(uniques[k] is JObject uo)) { o.Error($"uniques[{k}] must be an object"); continue; }
                    var u = new Obj(uo, ctx, $"civs.json {civ.Id} uniques[{k}]");
                    // An entry with "unit" is read as a unit and any other entry as a building; an
                    // entry naming both is reported after Done by looking at the raw object.
                    bool isUnit = u.Has("unit");
                    string id = isUnit ? u.Str("unit") : u.Str("building");
                    string replaces = u.Str("replaces", "");
                    u.Done();
                    if (isUnit && uo["building"] != null) u.Error("name a unit or a building, not both");

                    if (isUnit)
                    {
                        // Ids that map to an index at or beyond unitCount are passed over without
                        // indexing data.Units.
                        if (!unitIds.TryGetValue(id, out int kind)) u.Error($"unknown unit '{id}'");
                        else if (kind < unitCount)
                        {
                            // The unit must be flagged unique in its own definition, and a civ may
                            // list it only once.
                            if (!data.Units[kind].Unique) u.Error($"'{id}' is not marked \"unique\" in units.json");
                            else if (uniqueUnits.Contains(kind)) u.Error($"lists '{id}' twice");
                            else
                            {
                                // Enabling the unique for this civ and marking it claimed go
                                // together; the replaced shared unit, if one is named, is then
                                // switched off for this civ only, leaving other civs untouched.
                                uniqueUnits.Add(kind);
                                unitClaimed[kind] = true;
                                civ.UnitOk[kind] = true;
                                if (replaces.Length != 0)
                                {
                                    if (!unitIds.TryGetValue(replaces, out int old)) u.Error($"replaces unknown unit '{replaces}'");
                                    else if (old < unitCount)
                                    {
                                        // Only a shared unit can be replaced, and not a worker,
                                        // the General or any unit in the start list, so every civ
                                        // keeps those.
                                        if (data.Units[old].Unique)
                                            u.Error($"can only replace a shared unit ('{replaces}' is unique)");
                                        else if (data.Units[old].IsGeneral || data.Units[old].IsWorker || StartUnit(data, old))
                                            u.Error($"'{replaces}' cannot be replaced (workers, start units and the General are needed by every civ)");
                                        else civ.UnitOk[old] = false;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Buildings go through the same checks as units: a known id, the unique
                        // flag and no repeat within the civ.
                        if (!buildingIds.TryGetValue(id, out int index)) u.Error($"unknown building '{id}'");
                        else if (!data.Buildings[index].Unique) u.Error($"'{id}' is not marked \"unique\" in buildings.json");
                        else if (uniqueBuildings.Contains(index)) u.Error($"lists '{id}' twice");
                        else
                        {
                            // As with units, the unique is claimed and enabled, and a named shared
                            // building is switched off for this civ alone.
                            uniqueBuildings.Add(index);
                            buildingClaimed[index] = true;
                            civ.BuildingOk[index] = true;
                            if (replaces.Length != 0)
                            {
                                if (!buildingIds.TryGetValue(replaces, out int old)) u.Error($"replaces unknown building '{replaces}'");
                                else if (data.Buildings[old].Unique)
                                    u.Error($"can only replace a shared building ('{replaces}' is unique)");
                                else if (old == data.Start.Building || data.Buildings[old].IsGate)
                                    u.Error($"'{replaces}' cannot be replaced (the start building and gates are needed by every civ)");
                                else civ.BuildingOk[old] = false;
                            }
                        }
                    }
                }

                // Each set lets a civ give at most one bonus per target; unitBonused is shared by
                // unit_class and single-unit bonuses, so a class bonus and a unit bonus cannot
                // both touch the same unit.
                var starts = (List<KeyValuePair<int, int>>)civ.ExtraStartUnits;
                var unitBonused = new HashSet<int>();
                var buildingBonused = new HashSet<int>();
                var researchBonused = new HashSet<int>();
                var startBonused = new HashSet<int>();
                var resourceBonused = new HashSet<int>();
                List<JToken> bonuses = o.Array("bonuses", required: true);
                for (int k = 0; k < bonuses.Count; k++)
                {
                    if (!(bonuses[k] is JObject bo)) { o.Error($"bonuses[{k}] must be an object"); continue; }
                    var b = new Obj(bo, ctx, $"civs.json {civ.Id} bonuses[{k}]");
                    // Exactly one target key picks the branch below; an entry with none or several
                    // of them is reported and skipped.
                    int named = (b.Has("unit") ? 1 : 0) + (b.Has("building") ? 1 : 0) + (b.Has("research") ? 1 : 0)
                              + (b.Has("start_unit") ? 1 : 0) + (b.Has("unit_class") ? 1 : 0) + (b.Has("resource") ? 1 : 0);
                    if (named != 1)
                    {
                        b.Error("name exactly one of \"unit\", \"unit_class\", \"building\", \"research\", \"resource\" or \"start_unit\"");
                        continue;
                    }

                    if (b.Has("resource"))
                    {
                        string resource = b.Str("resource");
                        // Gather rate may range from 0.1 to 10 and node use from 0.1 to 1, each
                        // with a default of one passed to Fix; a bonus leaving both at one is
                        // reported as changing nothing.
                        Fix64 rate = b.Fix("gather_rate", Fix64.Parse("0.1"), Fix64.FromInt(10), Fix64.One);
                        Fix64 use = b.Fix("node_use", Fix64.Parse("0.1"), Fix64.One, Fix64.One);
                        b.Done();
                        int resIndex = ResourceIndex(resource);
                        if (resIndex < 0) b.Error($"unknown resource '{resource}'");
                        else if (rate == Fix64.One && use == Fix64.One) b.Error("changes nothing (give \"gather_rate\" or \"node_use\")");
                        else if (!resourceBonused.Add(resIndex)) b.Error($"a second bonus for '{resource}' (merge them)");
                        else
                        {
                            // The values replace the neutral ones from SharedCiv rather than
                            // multiplying them, and resourceBonused allows one such bonus per
                            // resource per civ.
                            civ.NodeGatherRates[resIndex] = rate;
                            civ.NodeUses[resIndex] = use;
                        }
                    }
                    else if (b.Has("unit_class"))
                    {
                        string cls = b.Str("unit_class");
                        Fix64 cost = b.Fix("cost", Fix64.Parse("0.1"), Fix64.FromInt(10), Fix64.One);
                        Fix64 time = b.Fix("train_time", Fix64.Parse("0.1"), Fix64.FromInt(10), Fix64.One);
                        b.Done();
                        // The class must be an armour class other than Building, because the bonus
                        // matches units by their Armour value.
                        int ai = Array.IndexOf(ArmourIds, cls);
                        if (ai < 0 || ai == (int)ArmourClass.Building) b.Error($"unknown unit class '{cls}' (an armour class of units)");
                        else if (cost == Fix64.One && time == Fix64.One) b.Error("changes nothing (give \"cost\" or \"train_time\")");
                        else
                        {
                            // Matches only units this civ can field at this point, leaving out
                            // workers and the General; a class that matches none of them is
                            // reported after the loop.
                            int matched = 0;
                            for (int kind = 0; kind < unitCount; kind++)
                            {
                                UnitDef ud = data.Units[kind];
                                if ((int)ud.Armour != ai || ud.IsGeneral || ud.IsWorker || !civ.UnitOk[kind]) continue;
                                if (!unitBonused.Add(kind)) { b.Error($"a second bonus for '{ud.Id}' (merge them)"); continue; }
                                // Example: a 60 food cost at factor 0.5 becomes 30, while a 4 food
                                // cost at 0.1 gives 0.4, which rounds to 0; a cost whose every
                                // amount rounds to 0 is reported as free.
                                civ.UnitCosts[kind] = Scale(civ.UnitCosts[kind], cost);
                                if (civ.UnitCosts[kind].IsFree) b.Error($"makes '{ud.Id}' free");
                                // Train time is scaled without rounding; a 5 second unit at factor
                                // 0.1 gives 0.5 seconds and is reported as training in under a
                                // second.
                                civ.UnitTrainTimes[kind] = civ.UnitTrainTimes[kind] * time;
                                if (civ.UnitTrainTimes[kind] < Fix64.One) b.Error($"makes '{ud.Id}' train in under a second");
                                matched++;
                            }
                            if (matched == 0) b.Error($"no unit of this civ is '{cls}'");
                        }
                    }
                    else if (b.Has("research"))
                    {
                        string category = b.Str("research");
                        Fix64 speed = b.Fix("speed", Fix64.Parse("0.01"), Fix64.FromInt(10));
                        b.Done();
                        // "all" is keyed as -1 in researchBonused, so one "all" bonus and one
                        // bonus per named category can coexist and add: "all" at 0.1 plus a
                        // category at 0.2 adds 0.3 to that category's speed.
                        int ci = category == "all" ? -1 : Array.IndexOf(TechCategoryIds, category);
                        if (category != "all" && ci < 0)
                            b.Error($"unknown research category '{category}' (\"all\" or " + string.Join(", ", TechCategoryIds) + ")");
                        else if (!researchBonused.Add(ci)) b.Error($"a second research bonus for '{category}' (merge them)");
                        else
                            for (int c = 0; c < civ.ResearchSpeeds.Length; c++)
                                if (ci < 0 || c == ci) civ.ResearchSpeeds[c] += speed;
                    }
                    else if (b.Has("start_unit"))
                    {
                        string unit = b.Str("start_unit");
                        // The count lies between 1 and 20, and the unit must be one this civ has
                        // after its uniques and replacements, and not the General.
                        int count = b.Int("count", 1, 20);
                        b.Done();
                        if (!unitIds.TryGetValue(unit, out int kind)) b.Error($"unknown unit '{unit}'");
                        else if (kind < unitCount)
                        {
                            if (!startBonused.Add(kind)) b.Error($"a second start bonus for '{unit}' (merge them)");
                            else if (data.Units[kind].IsGeneral) b.Error("the General can't be a start bonus");
                            else if (!civ.UnitOk[kind]) b.Error($"'{unit}' is not a unit of this civ");
                            else starts.Add(new KeyValuePair<int, int>(kind, count));
                        }
                    }
                    else
                    {
                        // A unit bonus reads cost and train_time, a building bonus cost and
                        // farm_rate; the factor that is not read stays one, so the all-ones test
                        // means nothing changes, and the lookups below still run after that
                        // report.
                        bool isUnit = b.Has("unit");
                        string id = isUnit ? b.Str("unit") : b.Str("building");
                        Fix64 cost = b.Fix("cost", Fix64.Parse("0.1"), Fix64.FromInt(10), Fix64.One);
                        Fix64 farm = isUnit ? Fix64.One : b.Fix("farm_rate", Fix64.Parse("0.1"), Fix64.FromInt(10), Fix64.One);
                        Fix64 time = isUnit ? b.Fix("train_time", Fix64.Parse("0.1"), Fix64.FromInt(10), Fix64.One) : Fix64.One;
                        b.Done();
                        if (cost == Fix64.One && farm == Fix64.One && time == Fix64.One)
                            b.Error("changes nothing (give \"cost\", \"train_time\" or \"farm_rate\")");
                        if (isUnit)
                        {
                            if (!unitIds.TryGetValue(id, out int kind)) b.Error($"unknown unit '{id}'");
                            else if (kind < unitCount)
                            {
                                if (!unitBonused.Add(kind)) b.Error($"a second bonus for '{id}' (merge them)");
                                else
                                {
                                    // Same scaling and checks as the class bonus, for one named
                                    // unit.
                                    civ.UnitCosts[kind] = Scale(civ.UnitCosts[kind], cost);
                                    if (civ.UnitCosts[kind].IsFree) b.Error($"makes '{id}' free");
                                    civ.UnitTrainTimes[kind] = civ.UnitTrainTimes[kind] * time;
                                    if (civ.UnitTrainTimes[kind] < Fix64.One) b.Error($"makes '{id}' train in under a second");
                                }
                            }
                        }
                        else
                        {
                            // The building's cost is scaled like a unit cost; farm_rate multiplies
                            // the base farm rate copied by SharedCiv, and only on buildings marked
                            // as farms.
                            if (!buildingIds.TryGetValue(id, out int index)) b.Error($"unknown building '{id}'");
                            else if (!buildingBonused.Add(index)) b.Error($"a second bonus for '{id}' (merge them)");
                            else
                            {
                                civ.BuildingCosts[index] = Scale(civ.BuildingCosts[index], cost);
                                if (civ.BuildingCosts[index].IsFree) b.Error($"makes '{id}' free");
                                if (farm != Fix64.One)
                                {
                                    if (!data.Buildings[index].IsFarm) b.Error("\"farm_rate\" only applies to farms");
                                    else civ.FarmRates[index] = civ.FarmRates[index] * farm;
                                }
                            }
                        }
                    }
                }
                // Done runs after all of the civ's keys have been read.
                o.Done();

                // every unit the civ has needs a building of the civ that trains its line
                for (int kind = 0; kind < unitCount; kind++)
                {
                    // The General is left out of this check; each other unit the civ has needs an
                    // allowed building whose TrainsLineOf accepts it, so replacing a building that
                    // was a unit's only trainer is reported here.
                    if (!civ.UnitOk[kind] || data.Units[kind].IsGeneral) continue;
                    bool trained = false;
                    foreach (BuildingDef bd in data.Buildings)
                        if (civ.BuildingOk[bd.Index] && bd.TrainsLineOf(data.Units[kind])) trained = true;
                    if (!trained) o.Error($"no building of this civ trains '{data.Units[kind].Id}'");
                }
                // The civ is added at position list.Count, the Index SharedCiv was given.
                list.Add(civ);
            }

            // A unique unit must be listed by some civ and belong to era 1 or later; the branches
            // are chained, so the era check runs only for uniques that some civ claimed.
            for (int k = 0; k < unitCount; k++)
            {
                if (data.Units[k].Unique && !unitClaimed[k])
                    ctx.Error($"units.json {data.Units[k].Id}", "unique, but no civ in civs.json has it");
                else if (data.Units[k].Unique && data.Units[k].Era < 1)
                    ctx.Error($"units.json {data.Units[k].Id}", "unique, but civs are picked when leaving the first era: give it a later \"era\"");
            }
            // The same two checks apply to unique buildings.
            for (int k = 0; k < buildingCount; k++)
            {
                if (data.Buildings[k].Unique && !buildingClaimed[k])
                    ctx.Error($"buildings.json {data.Buildings[k].Id}", "unique, but no civ in civs.json has it");
                else if (data.Buildings[k].Unique && data.Buildings[k].Era < 1)
                    ctx.Error($"buildings.json {data.Buildings[k].Id}", "unique, but civs are picked when leaving the first era: give it a later \"era\"");
            }
            // the civ is picked with the advance out of the first era
            if (list.Count > 0 && data.Eras.Count > 1 && data.Eras[0].AdvanceTech >= 0)
                data.Techs[data.Eras[0].AdvanceTech].PicksCiv = true;
            // The start building, start units and the General are given to every civ, so each must
            // be shared; the range tests keep out-of-range indexes away from the unit and building
            // lists.
            if (data.Start.Building >= 0 && data.Start.Building < buildingCount && data.Buildings[data.Start.Building].Unique)
                ctx.Error("start.json", "the start building must be shared, not unique");
            foreach (KeyValuePair<int, int> s in data.Start.Units)
                if (s.Key < unitCount && data.Units[s.Key].Unique)
                    ctx.Error("start.json", $"start units must be shared, not unique ('{data.Units[s.Key].Id}')");
            // Combat or its General may be absent here, which the null-conditional test allows
            // for.
            if (data.Combat?.General != null && data.Combat.General.Unit >= 0 && data.Combat.General.Unit < unitCount
                && data.Units[data.Combat.General.Unit].Unique)
                ctx.Error("combat.json", "the General must be shared, not unique");
            // The root object is finished only after all civs and the checks across them are done.
            root.Done();
        }

        // =================================================================================
        // techs.json — the eras first (other files name them), then the techs.
        // =================================================================================

        static void ParseEras(Obj root, GameData data, Dictionary<string, int> ids, Ctx ctx)
        {
            // Eras is assigned before the null check, so it is an empty list when root is null.
            var list = new List<EraDef>();
            data.Eras = list;
            if (root == null) return;
            List<JToken> arr = root.Array("eras", required: true);
            // The number of eras must lie between one and MaxEras.
            if (arr.Count == 0) root.Error("at least one era is needed");
            if (arr.Count > MaxEras) root.Error($"at most {MaxEras} eras");
            for (int i = 0; i < arr.Count; i++)
            {
                if (!(arr[i] is JObject eo)) { root.Error($"eras[{i}] must be an object"); continue; }
                var o = new Obj(eo, ctx, $"techs.json eras[{i}]");
                // Index is list.Count, the era's position in data.Eras; the same value goes into
                // ids under the era id, so other files can name eras by id.
                var e = new EraDef { Id = o.Str("id"), Name = o.Str("name"), Index = list.Count };
                o.Done();
                if (!ValidId(e.Id)) o.Error($"bad id '{e.Id}' (lower-case snake_case)");
                // A duplicate id is reported and not added, so the first era keeps the id and
                // later indexes stay dense.
                if (ids.ContainsKey(e.Id)) o.Error($"duplicate era id '{e.Id}'");
                else
                {
                    ids[e.Id] = e.Index;
                    list.Add(e);
                }
            }
        }

        static void ParseTechs(Obj root, GameData data, Dictionary<string, int> unitIds, Dictionary<string, int> buildingIds,
                               Dictionary<string, int> eraIds, Ctx ctx)
        {
            // Techs is likewise an empty list when root is null.
            var list = new List<TechDef>();
            data.Techs = list;
            if (root == null) return;

            int unitCount = data.Units.Count;
            var ids = new Dictionary<string, int>();
            // Unit effects are gathered here and resolved only after every tech is read, because
            // the upgrade links they follow are set tech by tech.
            var unitEffects = new List<(TechEffect effect, List<int> units)>();
            List<JToken> arr = root.Array("techs", required: true);
            // There is an upper limit of MaxTechs but no minimum; an empty tech list is accepted
            // here, though missing era advances are still reported below.
            if (arr.Count > MaxTechs) root.Error($"at most {MaxTechs} techs");
            for (int i = 0; i < arr.Count; i++)
            {
                if (!(arr[i] is JObject jo)) { root.Error($"techs[{i}] must be an object"); continue; }
                var o = new Obj(jo, ctx, $"techs.json techs[{i}]");
                var t = new TechDef
                {
                    Id = o.Str("id"),
                    Name = o.Str("name"),
                    Index = list.Count,
                    Cost = ReadCost(o, "cost", true),
                    Time = o.Fix("time", Fix64.One, Fix64.FromInt(3600)),
                    Advance = o.Bool("advance", false),
                };
                string where = "techs.json " + t.Id;
                if (!ValidId(t.Id)) o.Error($"bad id '{t.Id}' (lower-case snake_case)");
                // For a repeated id the ids map keeps the first tech's index.
                if (ids.ContainsKey(t.Id)) o.Error($"duplicate tech id '{t.Id}'");
                else ids[t.Id] = t.Index;
                // A free tech is reported, so every tech costs at least one resource.
                if (t.Cost.IsFree) o.Error("costs nothing (every tech must cost something)");

                string category = o.Str("category");
                int ci = Array.IndexOf(TechCategoryIds, category);
                if (ci < 0) o.Error($"unknown category '{category}' (" + string.Join(", ", TechCategoryIds) + ")");
                // An unknown category is reported and falls back to category 0 through Math.Max,
                // so the cast never receives -1.
                t.Category = (TechCategory)(byte)System.Math.Max(0, ci);

                string era = o.Str("era");
                // Era names resolve through eraIds.
                if (eraIds.TryGetValue(era, out int eraIndex)) t.Era = eraIndex;
                else o.Error($"unknown era '{era}'");

                string at = o.Str("at");
                // The research building must be known and not a wall, gate or farm, and it must
                // not belong to a later era than the tech.
                if (buildingIds.TryGetValue(at, out int atIndex) && atIndex < data.Buildings.Count)
                {
                    t.At = atIndex;
                    BuildingDef b = data.Buildings[atIndex];
                    if (b.IsWall || b.IsGate || b.IsFarm) o.Error($"walls, gates and farms can't research ('{at}')");
                    if (b.Era > t.Era) o.Error($"'{at}' belongs to a later era than the tech");
                }
                else o.Error($"unknown building '{at}'");

                var requires = new List<int>();
                foreach (JToken r in o.Array("requires", required: false))
                {
                    // Only a tech listed earlier can be required (ri < t.Index), which rules out
                    // cycles and a tech requiring itself, even though its own id is already in
                    // ids.
                    if (r.Type == JTokenType.String && ids.TryGetValue((string)r, out int ri) && ri < t.Index)
                    {
                        if (requires.Contains(ri)) o.Error($"requires '{r}' twice");
                        else requires.Add(ri);
                    }
                    else o.Error($"requires {r}: not a tech listed before this one");
                }
                t.Requires = requires;

                // The upgrade object is optional; when present it names the unit that is replaced
                // and the unit it becomes.
                Obj up = o.Child("upgrade", required: false);
                if (up != null)
                {
                    string fromId = up.Str("from"), toId = up.Str("to");
                    up.Done();
                    // Both ids must map to loaded units before either definition is indexed.
                    if (!unitIds.TryGetValue(fromId, out int fromKind) || fromKind >= unitCount) up.Error($"unknown unit '{fromId}'");
                    else if (!unitIds.TryGetValue(toId, out int toKind) || toKind >= unitCount) up.Error($"unknown unit '{toId}'");
                    else
                    {
                        UnitDef fromUnit = data.Units[fromKind], toUnit = data.Units[toKind];
                        // Each unit may be the source of one upgrade and the result of one, so
                        // upgrades form chains; a loop such as A into B and then B into A still
                        // passes these checks and is caught by the line walk after the loop.
                        if (fromKind == toKind) up.Error("a unit can't upgrade into itself");
                        else if (fromUnit.UpgradesTo >= 0) up.Error($"'{fromId}' is upgraded by two techs");
                        else if (toUnit.UpgradeTech >= 0) up.Error($"'{toId}' is the result of two upgrades");
                        else if (fromUnit.IsWorker || toUnit.IsWorker || fromUnit.IsGeneral || toUnit.IsGeneral)
                            up.Error("workers and the General don't upgrade");
                        else if (fromUnit.Naval != toUnit.Naval || fromUnit.IsFisher != toUnit.IsFisher)
                            up.Error("a line stays on land or on water (and fishing boats upgrade into fishing boats)");
                        else if (fromUnit.Pop != toUnit.Pop) up.Error("both units of an upgrade must use the same population");
                        else if (fromUnit.Unique != toUnit.Unique) up.Error("an upgrade joins two shared units or two unique ones");
                        else if (toUnit.Era > t.Era) up.Error($"'{toId}' belongs to a later era than the tech");
                        else
                        {
                            // The link is stored both ways: the tech keeps from and to, the source
                            // points forward through UpgradesTo and the result back through
                            // UpgradeTech.
                            t.UpgradeFrom = fromKind;
                            t.UpgradeTo = toKind;
                            fromUnit.UpgradesTo = toKind;
                            toUnit.UpgradeTech = t.Index;
                        }
                    }
                }

                var effects = new List<TechEffect>();
                List<JToken> effs = o.Array("effects", required: false);
                for (int k = 0; k < effs.Count; k++)
                {
                    if (!(effs[k] is JObject eo)) { o.Error($"effects[{k}] must be an object"); continue; }
                    var ef = new Obj(eo, ctx, where + $" effects[{k}]");
                    string type = ef.Str("type");
                    int ti = Array.IndexOf(TechEffectIds, type);
                    // Math.Max keeps an unknown type from casting -1; that entry is reported and
                    // skipped, so it never reaches effects.
                    var effect = new TechEffect { Type = (TechEffectType)(byte)System.Math.Max(0, ti), Units = Array.Empty<int>() };
                    if (ti < 0)
                    {
                        ef.Error($"unknown effect type '{type}' (" + string.Join(", ", TechEffectIds) + ")");
                        continue;
                    }
                    switch (effect.Type)
                    {
                        // Gather and Mine name a resource and a factor from 0.01 to 10; an unknown
                        // resource is reported and falls back to resource 0.
                        case TechEffectType.Gather:
                        case TechEffectType.Mine:
                        {
                            string resource = ef.Str("resource");
                            int resIndex = ResourceIndex(resource);
                            if (resIndex < 0) ef.Error($"unknown resource '{resource}'");
                            effect.Resource = (ResourceType)(byte)System.Math.Max(0, resIndex);
                            effect.Value = ef.Fix("value", Fix64.Parse("0.01"), Fix64.FromInt(10));
                            break;
                        }
                        // These three types carry only a factor from 0.01 to 10.
                        case TechEffectType.Build:
                        case TechEffectType.BuildingArmour:
                        case TechEffectType.Research:
                            effect.Value = ef.Fix("value", Fix64.Parse("0.01"), Fix64.FromInt(10));
                            break;
                        // Carry and Territory are whole amounts: carry from 1 to 100, territory
                        // from 1 to MaxCivs.
                        case TechEffectType.Carry:
                            effect.Amount = ef.Int("value", 1, 100);
                            break;
                        case TechEffectType.Territory:
                            effect.Amount = ef.Int("value", 1, MaxCivs);
                            break;
                        // Every other type is a unit effect; its factor caps at 1 for Speed and at
                        // 10 otherwise.
                        default:
                        {
                            // unit effects: attack, armour, speed
                            effect.Value = ef.Fix("value", Fix64.Parse("0.01"),
                                effect.Type == TechEffectType.Speed ? Fix64.One : Fix64.FromInt(10));
                            var named = new List<int>();
                            List<JToken> names = ef.Array("units", required: true);
                            // The units list is required and may not be empty.
                            if (names.Count == 0) ef.Error("\"units\" names at least one unit");
                            foreach (JToken ut in names)
                            {
                                // Each name must be a string naming a loaded unit and may appear
                                // once; these are only the starting points, expanded along
                                // upgrades after all techs are read.
                                if (ut.Type == JTokenType.String && unitIds.TryGetValue((string)ut, out int uk) && uk < unitCount)
                                {
                                    if (named.Contains(uk)) ef.Error($"names '{ut}' twice");
                                    else named.Add(uk);
                                }
                                else ef.Error($"unknown unit {ut}");
                            }
                            // The pair shares the effect object, so the later expansion fills
                            // Units on the same effect that goes into this tech's list.
                            unitEffects.Add((effect, named));
                            break;
                        }
                    }
                    ef.Done();
                    effects.Add(effect);
                }
                t.Effects = effects;
                o.Done();

                // An advance tech does nothing else; a tech with no advance, upgrade or effects is
                // reported as doing nothing, unless it had an upgrade object, since a failed
                // upgrade was already reported above.
                if (t.Advance && (t.IsUpgrade || effects.Count > 0))
                    o.Error("an era advance does nothing else (no \"upgrade\", no \"effects\")");
                if (!t.Advance && !t.IsUpgrade && effects.Count == 0 && up == null)
                    o.Error("does nothing (give \"advance\", \"upgrade\" or \"effects\")");
                // An upgrade tech carries no effects.
                if (t.IsUpgrade && effects.Count > 0) o.Error("an upgrade has no other effects");
                // Each era except the last gets at most one advance tech, stored as that era's
                // AdvanceTech.
                if (t.Advance)
                {
                    if (t.Era >= data.Eras.Count - 1) o.Error("the last era has nothing to advance to");
                    else if (data.Eras[t.Era].AdvanceTech >= 0) o.Error($"a second advance out of era '{data.Eras[t.Era].Id}'");
                    else data.Eras[t.Era].AdvanceTech = t.Index;
                }
                // A required tech may not come from a later era than the tech requiring it.
                foreach (int r in requires)
                    if (list[r].Era > t.Era) o.Error($"requires '{list[r].Id}' of a later era");
                list.Add(t);
            }
            // Every era but the last must have an advance; with a single era the loop does not
            // run.
            for (int k = 0; k + 1 < data.Eras.Count; k++)
                if (data.Eras[k].AdvanceTech < 0) root.Error($"no tech advances out of era '{data.Eras[k].Id}'");

            // Each unit's line: follow its upgrades back to the first unit.
            foreach (UnitDef u in data.Units)
            {
                // Walks back through UpgradeTech to the first unit of the line; in a line a, b, c,
                // unit c goes to b and then a in two hops and gets LineRoot a. A plain chain takes
                // fewer than unitCount hops, while a loop runs until steps passes unitCount and is
                // reported instead of setting LineRoot.
                int first = u.Kind, steps = 0;
                while (data.Units[first].UpgradeTech >= 0 && steps++ <= unitCount)
                    first = list[data.Units[first].UpgradeTech].UpgradeFrom;
                if (steps > unitCount) ctx.Error("techs.json", $"upgrades loop through '{u.Id}'");
                else
                {
                    u.LineRoot = first;
                    // A unit may not come in an earlier era than the first unit of its line.
                    if (first != u.Kind && data.Units[first].Era > u.Era)
                        ctx.Error($"units.json {u.Id}", $"comes before its line's first unit ('{data.Units[first].Id}') in the eras");
                }
            }

            // A unit effect covers the named units and everything they upgrade into.
            foreach ((TechEffect effect, List<int> named) in unitEffects)
            {
                // Each named unit contributes itself and every unit it upgrades into, without
                // repeats, and steps bounds the walk if upgrades loop; naming b in a line a, b, c
                // covers b and c but not a, and sorting makes the result independent of naming
                // order.
                var units = new List<int>();
                foreach (int start in named)
                    for (int k = start, steps = 0; k >= 0 && steps <= unitCount; k = data.Units[k].UpgradesTo, steps++)
                        if (!units.Contains(k)) units.Add(k);
                units.Sort();
                effect.Units = units;
            }
            // Done on the root comes after the line and effect passes.
            root.Done();
        }

        // =================================================================================

        static bool StartUnit(GameData data, int kind)
        {
            // Linear scan of the start list; a unit counts as a start unit if any entry names it.
            foreach (KeyValuePair<int, int> p in data.Start.Units)
                if (p.Key == kind) return true;
            return false;
        }

        /// <summary>
        /// A cost with every amount multiplied by a factor, rounded. A bonus that would make a
        /// finite amount free is an error at the bonus, not a free unit later.
        /// </summary>
        static Cost Scale(Cost c, Fix64 f)
        {
            // Each amount goes to fixed point, is multiplied and is rounded back to an int; for
            // example 75 wood at factor 1.2 gives 90.
            return new Cost(
                (Fix64.FromInt(c.Food) * f).RoundToInt(), (Fix64.FromInt(c.Wood) * f).RoundToInt(),
                (Fix64.FromInt(c.Stone) * f).RoundToInt(), (Fix64.FromInt(c.Gold) * f).RoundToInt(),
                (Fix64.FromInt(c.Iron) * f).RoundToInt(), (Fix64.FromInt(c.Coal) * f).RoundToInt());
        }

        // =================================================================================
        // Hashing: the content hash peers compare to be sure they loaded the same rules.
        // =================================================================================

        static void Add(ref StateHasher h, string s)
        {
            // Hashing the length first keeps neighbouring strings apart: "ab" then "c" hashes
            // differently from "a" then "bc".
            h.Add(s.Length);
            foreach (char c in s) h.Add(c);
        }

        static void Add(ref StateHasher h, Cost c)
        {
            // The five fixed amounts always go in, in this order.
            h.Add(c.Food); h.Add(c.Wood); h.Add(c.Stone); h.Add(c.Gold); h.Add(c.Iron);
            // coal only when present, so hashes of content without coal stay what they were
            if (c.Coal != 0) { h.Add(0xC0A1); h.Add(c.Coal); }
        }

        static void Add(ref StateHasher h, AttackDef a)
        {
            // The presence flag keeps a null attack from hashing the same as whatever fields
            // follow it.
            h.Add(a != null ? 1 : 0);
            if (a == null) return;
            h.Add(a.Damage); h.Add((int)a.Type); h.Add(a.Range); h.Add(a.Cooldown);
            h.Add(a.ProjectileSpeed); h.Add(a.BuildingsOnly ? 1 : 0);
            // Bonus values are hashed in array order.
            foreach (Fix64 b in a.Bonus) h.Add(b);
            // Splash and minimum range are hashed only when present, each behind a four-character
            // tag, so attacks without them add nothing for these parts.
            if (a.HasSplash) { h.Add('S' << 24 | 'P' << 16 | 'L' << 8 | 'A'); h.Add(a.SplashRadius); h.Add(a.SplashDamage); }
            if (a.HasMinRange) { h.Add('M' << 24 | 'I' << 16 | 'N' << 8 | 'R'); h.Add(a.MinRange); }
        }

        /// <summary>
        /// The content hash. Order is fixed and every container hashed is an array or an
        /// ordered list, so the result does not depend on HashSet<string> iteration order, which varies
        /// between runs on .NET Core (GetHashCode of a string is randomised by default).
        /// </summary>
        static ulong ComputeHash(GameData d)
        {
            // One hasher takes every value in a fixed order; changing the order or adding a field
            // changes the result for all content.
            var h = new StateHasher();
            // Resource names lead, then nodes, units and buildings in their list order.
            foreach (string s in d.ResourceNames) Add(ref h, s);
            foreach (NodeDef n in d.Nodes)
            {
                Add(ref h, n.Id); h.Add((int)n.Resource); h.Add(n.GatherRate); h.Add(n.Hp);
            }
            foreach (UnitDef u in d.Units)
            {
                // Unit fields are hashed in declaration order, with the worker block behind a
                // presence flag.
                Add(ref h, u.Id); Add(ref h, u.Name); h.Add(u.Kind); Add(ref h, u.Cost);
                h.Add(u.TrainTime); h.Add(u.Pop); h.Add(u.Hp); h.Add(u.Speed); h.Add(u.Radius); h.Add(u.Sight);
                h.Add(u.Worker != null ? 1 : 0);
                if (u.Worker != null) { h.Add(u.Worker.Carry); h.Add(u.Worker.BuildRate); h.Add(u.Worker.HuntDamage); }
                // Armour fills the low byte and the four flags take bits 8 to 11, so one int
                // covers all five values.
                h.Add((byte)u.Armour | (u.CanCapture ? 1 << 8 : 0) | (u.CanGarrison ? 1 << 9 : 0) | (u.IsGeneral ? 1 << 10 : 0) | (u.Unique ? 1 << 11 : 0));
                Add(ref h, u.Attack);
                h.Add(u.BattleCry != null ? 1 : 0);
                if (u.BattleCry != null)
                {
                    h.Add(u.BattleCry.Speed); h.Add(u.BattleCry.Duration); h.Add(u.BattleCry.Cooldown); h.Add(u.BattleCry.Range);
                }
                // Optional naval and income parts are hashed only when present, each behind its
                // own tag.
                if (u.Naval) { h.Add(0x05348495); h.Add(u.FishCarry); }
                if (u.Income != null)
                {
                    h.Add(0x494E434D); // 'INCM'
                    h.Add((int)u.Income.Resource); h.Add(u.Income.Amount); h.Add(u.Income.Every);
                }
            }
            foreach (BuildingDef b in d.Buildings)
            {
                Add(ref h, b.Id); Add(ref h, b.Name); h.Add(b.Size); Add(ref h, b.Cost); h.Add(b.BuildTime);
                h.Add(b.Hp); h.Add(b.Pop); h.Add(b.Territory); h.Add(b.Sight); h.Add(b.Eye); h.Add(b.FarmRate); h.Add(b.Gate);
                // The four boolean flags go in as bits of one int.
                h.Add((b.Blocks ? 1 : 0) | (b.Level ? 2 : 0) | (b.IsWall ? 4 : 0) | (b.IsGate ? 8 : 0));
                // One value per drop-off entry, in list order.
                for (int i = 0; i < b.DropOff.Count; i++) h.Add(b.DropOff[i] ? 1 : 0);
                // The count prefix keeps the trained-unit list apart from the attack that follows.
                h.Add(b.Trains.Count);
                foreach (int t in b.Trains) h.Add(t);
                Add(ref h, b.Attack);
                // Garrison takes the low bits, with shelter, capture and unique flags at bits 16
                // to 18.
                h.Add(b.Garrison | (b.Shelter ? 1 << 16 : 0) | (b.Capturable ? 1 << 17 : 0) | (b.Unique ? 1 << 18 : 0));
                // Hill uses a presence flag; the later optional parts use tags and add nothing
                // when absent.
                h.Add(b.Hill != null ? 1 : 0);
                if (b.Hill != null) { h.Add(b.Hill.Height); h.Add(b.Hill.Radius); h.Add(b.Hill.Territory); }
                if (b.Road != null) { h.Add(0x524F4144); h.Add(b.Road.Radius); h.Add(b.Road.Speed); } // 'ROAD'
                if (b.Income != null)
                {
                    h.Add(0x494E434D); // 'INCM'
                    h.Add((int)b.Income.Resource); h.Add(b.Income.Amount); h.Add(b.Income.Every);
                }
                if (b.Shore) h.Add(0x53484F52); // 'SHOR'
                if (b.Ring != null) { h.Add(0x52494E47); h.Add(b.Ring.Wall); h.Add(b.Ring.Gap); } // 'RING'
                if (b.Mine != null) { h.Add(0x4D494E45); h.Add(b.Mine.Deposit ? 1 : 0); h.Add(b.Mine.Rate); h.Add(b.Mine.Workers); h.Add(b.Mine.Resources.Count); foreach (ResourceType mr in b.Mine.Resources) h.Add((byte)mr); } // 'MINE'
            }
            // Start resources, building and units come next, the units as kind and count pairs in
            // list order.
            Add(ref h, d.Start.Resources);
            h.Add(d.Start.Building);
            foreach (KeyValuePair<int, int> p in d.Start.Units) { h.Add(p.Key); h.Add(p.Value); }
            RulesDef ru = d.Rules;
            // Rules values are hashed field by field.
            h.Add(ru.MaxPopulation); h.Add(ru.QueueSize); h.Add(ru.MaxReliefPerTile); h.Add(ru.MaxWallLength);
            h.Add(ru.Reach); h.Add(ru.ResourceSearchRadius); h.Add(ru.IdleHelpRadius);
            CombatDef cm = d.Combat;
            // The full damage-type by armour-class multiplier table, row by row.
            for (int t = 0; t < AttackDef.DamageTypeCount; t++) for (int a = 0; a < AttackDef.ArmourClassCount; a++) h.Add(cm.Multiplier((DamageType)t, (ArmourClass)a));
            h.Add(cm.ProjectileHitRadius); h.Add(cm.HighGroundHeight); h.Add(cm.HighGroundBonus); h.Add(cm.HighGroundPenalty);
            // Veterancy ranks are count-prefixed and hashed in order.
            h.Add(cm.Veterancy.Count);
            foreach (VeterancyRank r in cm.Veterancy) { h.Add(r.Damage); h.Add(r.Attack); h.Add(r.Armour); }
            // The General's unit and aura values follow, then the capture, garrison, repair and
            // defensive settings.
            h.Add(cm.General.Unit); h.Add(cm.General.AuraRadius); h.Add(cm.General.AuraAttack); h.Add(cm.General.AuraArmour); h.Add(cm.General.ReviveCooldown);
            h.Add(cm.CaptureHpFraction); h.Add(cm.CaptureTime); h.Add(cm.CaptureRadius); h.Add(cm.DefenderRadius);
            Add(ref h, cm.RelocateCost);
            h.Add(cm.GarrisonHeal); h.Add(cm.GarrisonWorkerArrowCap);
            h.Add(cm.RepairCostFraction); h.Add(cm.RepairSpeed);
            h.Add(cm.DefensiveRadius); h.Add(cm.DefensiveLeash); h.Add(cm.CorpseTime);
            // Civs, in civs.json order.
            h.Add(d.Civs.Count);
            // Each civ hashes its id, name and every per-unit and per-building slot, so a uniques
            // entry or bonus that changes any value changes the hash.
            foreach (CivDef civ in d.Civs)
            {
                Add(ref h, civ.Id); Add(ref h, civ.Name);
                // Allowed flag and cost for each unit, in unit order.
                for (int u = 0; u < d.Units.Count; u++) { h.Add(civ.UnitOk[u] ? 1 : 0); Add(ref h, civ.UnitCosts[u]); }
                for (int b = 0; b < d.Buildings.Count; b++)
                {
                    // Allowed flag, cost and farm rate for each building.
                    h.Add(civ.BuildingOk[b] ? 1 : 0); Add(ref h, civ.BuildingCosts[b]); h.Add(civ.FarmRates[b]);
                }
                // Unique lists are count-prefixed and hashed in the order they were listed in
                // civs.json.
                h.Add(civ.UniqueUnits.Count);
                foreach (int u in civ.UniqueUnits) h.Add(u);
                h.Add(civ.UniqueBuildings.Count);
                foreach (int b in civ.UniqueBuildings) h.Add(b);
                // Train times and research speeds are hashed for every slot.
                for (int u = 0; u < d.Units.Count; u++) h.Add(civ.UnitTrainTimes[u]);
                foreach (Fix64 r in civ.ResearchSpeeds) h.Add(r);
                // Extra start units are count-prefixed kind and count pairs.
                h.Add(civ.ExtraStartUnits.Count);
                foreach (KeyValuePair<int, int> p in civ.ExtraStartUnits) { h.Add(p.Key); h.Add(p.Value); }
                // Only resource slots with a non-neutral gather rate or node use are hashed,
                // together with their index, so a civ without resource bonuses adds nothing here.
                for (int n = 0; n < Cost.Count; n++)
                    if (civ.NodeGatherRates[n] != Fix64.One || civ.NodeUses[n] != Fix64.One)
                    { h.Add(n); h.Add(civ.NodeGatherRates[n]); h.Add(civ.NodeUses[n]); }
            }
            // what the techs change on other data (the ids those name are hashed above)
            foreach (UnitDef u in d.Units) { h.Add(u.Era); h.Add(u.LineRoot); h.Add(u.UpgradesTo); h.Add(u.UpgradeTech); }
            // Building eras follow the unit era and upgrade fields.
            foreach (BuildingDef b in d.Buildings) h.Add(b.Era);

            // Eras are count-prefixed, each with its id, name and advance tech.
            h.Add(d.Eras.Count);
            foreach (EraDef e in d.Eras) { Add(ref h, e.Id); Add(ref h, e.Name); h.Add(e.AdvanceTech); }
            h.Add(d.Techs.Count);
            // Techs follow in list order, each with its fields, requirements and effects, lists
            // count-prefixed.
            foreach (TechDef t in d.Techs)
            {
                Add(ref h, t.Id); Add(ref h, t.Name); h.Add((int)t.Category); h.Add(t.Era); h.Add(t.At);
                Add(ref h, t.Cost); h.Add(t.Time); h.Add(t.Advance ? 1 : 0);
                h.Add(t.UpgradeFrom); h.Add(t.UpgradeTo);
                h.Add(t.Requires.Count);
                foreach (int r in t.Requires) h.Add(r);
                h.Add(t.Effects.Count);
                // Each effect hashes all its fields whatever its type, including the expanded,
                // sorted unit list.
                foreach (TechEffect f in t.Effects)
                {
                    h.Add((int)f.Type); h.Add((int)f.Resource); h.Add(f.Value); h.Add(f.Amount);
                    h.Add(f.Units.Count);
                    foreach (int u in f.Units) h.Add(u);
                }
            }
            // The finished hash is returned.
            return h.Value;
        }
    }
}
