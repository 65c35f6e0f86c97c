using System;
using WarOfTimes.Data;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Commands;

namespace WarOfTimes.AI
{
    /// <summary>
    /// Researches technology at the captain's own research buildings.
    ///
    /// Era advances come first: once the profile's time and worker count are reached and
    /// there is no threat, the captain saves for the era tech and orders it at the capital.
    /// Other technologies are scored by what they do for the economy or the army.
    /// </summary>
    public sealed class ResearchManager
    {
        readonly AIContext _ctx;
        readonly EconomyManager _economy;
        readonly ProductionManager _production;
        int _nextTechAt;
        public int AdvancedAt { get; private set; } = -1;
        /// <summary>The second advance of a captain set to reach the Gunpowder Age.</summary>
        public int GunpowderAt { get; private set; } = -1;
        /// <summary>The third advance.</summary>
        public int IndustrialAt { get; private set; } = -1;
        /// <summary>True while the next era's tech is being saved for: stop spending.</summary>
        public bool SavingForEra { get; private set; }
        public int Ordered { get; private set; }
        public int SavingSince { get; private set; } = -1;
        public int GunpowderSavingSince { get; private set; } = -1;
        public int IndustrialSavingSince { get; private set; } = -1;

        public ResearchManager(AIContext ctx, EconomyManager economy, ProductionManager production)
        {
            _ctx = ctx; _economy = economy; _production = production;
        }

        public void Step()
        {
            // Reset on every step, before the caretaker exit, so a saving flag or waiting cost
            // never outlives the step that set it.
            SavingForEra = false;
            _ctx.ResearchWaiting = new Cost();
            if (_ctx.Caretaker) return; // a caretaker does no research
            var v = _ctx.View;
            // True means an era is being saved for or was just ordered; no other tech is looked at
            // this step.
            if (AdvanceEra(v)) return;
            if (_ctx.UnderThreat || !_ctx.CanAct || _ctx.Seconds < _nextTechAt) return;

            int chosen = -1, score = 0;
            BuildingInfo at = default;
            foreach (var t in _ctx.Data.Techs)
            {
                if (t.Advance || v.HasResearched(t.Index) || !Reachable(t)) continue;
                int s = Want(t);
                // score starts at 0, so only a positive want is ever chosen. On equal wants, the
                // earlier tech in the data wins. The building is looked up only once the score
                // would win.
                if (s <= score) continue;
                if (!FindBuilding(t, out var b)) continue;
                chosen = t.Index; score = s; at = b;
            }
            if (chosen < 0) return;
            var cost = _ctx.Data.Techs[chosen].Cost;
            if (!_ctx.CanSpend(cost)) { Hold(cost); return; }
            if (v.CheckResearch(at.Id, chosen) != ResearchResult.Allowed) return;
            if (!_ctx.Issue(Command.Research(_ctx.Player, at.Id, chosen, -1))) return;
            _ctx.Spend(cost); Ordered++;
            // The interval starts from a successful order. Holding the cost or a refused check
            // leaves _nextTechAt as it is, so the tech is tried again next step.
            _nextTechAt = _ctx.Seconds + _ctx.Profile.TechInterval;
            _ctx.Note("research " + _ctx.Data.Techs[chosen].Id);
        }

        bool AdvanceEra(PlayerView v)
        {
            int era = v.Era;
            if (era + 1 >= _ctx.Data.Eras.Count || !_ctx.HasCapital) return false;
            if (!_ctx.EraHasUnits[era + 1]) return false; // nothing to train there
            int tech = _ctx.Data.Eras[era].AdvanceTech;
            // While the capital is already researching this advance, this returns false, so
            // ordinary research goes on.
            if (tech < 0 || _ctx.Capital.Research == tech) return false;
            var profile = _ctx.Profile;
            // Era 0 uses the first advance settings, era 1 the Gunpowder ones, and any later era
            // the Industrial ones.
            int advanceAt = era == 0 ? profile.EraSeconds
                : era == 1 ? profile.GunpowderSeconds
                : profile.IndustrialSeconds;
            int advanceWorkers = era == 0 ? profile.EraWorkers
                : era == 1 ? profile.GunpowderWorkers
                : profile.IndustrialWorkers;
            // A negative time in the profile means the captain never takes this advance.
            if (advanceAt < 0) return false;
            if (_ctx.Seconds < advanceAt || _ctx.WorkerCount < advanceWorkers
                || _ctx.MilitaryBuildings == 0) return false;
            if (_ctx.UnderThreat) return false;
            // While saving for the era nothing else is researched.
            int civ = _ctx.Data.Techs[tech].PicksCiv ? _ctx.CivPick : -1;
            var cost = _ctx.Data.Techs[tech].Cost;
            SavingForEra = true;
            string eraName = _ctx.Data.Eras[era + 1].Name;
            // Each saving start is noted once; later steps keep the first time.
            if (era == 0 && SavingSince < 0) { SavingSince = _ctx.Seconds; _ctx.Note("saving for " + eraName); }
            if (era == 1 && GunpowderSavingSince < 0) { GunpowderSavingSince = _ctx.Seconds; _ctx.Note("saving for " + eraName); }
            if (era == 2 && IndustrialSavingSince < 0) { IndustrialSavingSince = _ctx.Seconds; _ctx.Note("saving for " + eraName); }
            // Set even when the cost can be paid, so other spending this step sees the era cost.
            _ctx.ResearchWaiting = cost;
            // A busy capital or a refused check also means holding the cost and waiting.
            if (!_ctx.CanSpend(cost) || _ctx.Capital.Research >= 0 || !_ctx.CanAct
                || v.CheckResearch(_ctx.Capital.Id, tech) != ResearchResult.Allowed) { Hold(cost); return true; }
            // An era tech that picks a civilization is ordered with the chosen one.
            if (!_ctx.Issue(Command.Research(_ctx.Player, _ctx.Capital.Id, tech, civ))) return true;
            _ctx.Spend(cost);
            if (era == 0) AdvancedAt = _ctx.Seconds;
            else if (era == 1) GunpowderAt = _ctx.Seconds;
            else IndustrialAt = _ctx.Seconds;
            Ordered++;
            _ctx.Note("advance to " + eraName + (civ >= 0 ? " as " + _ctx.Data.Civs[civ].Name : ""));
            return true;
        }

        bool Reachable(TechDef t)
        {
            var v = _ctx.View;
            if (v.Era < t.Era) return false;
            foreach (int r in t.Requires) if (!v.HasResearched(r)) return false;
            return true;
        }

        /// <summary>Sets the cost aside until it can be paid for - the way the upgrades wait.</summary>
        void Hold(Cost cost) { _ctx.Reserve(cost); _ctx.ResearchHeld = cost; }

        bool FindBuilding(TechDef t, out BuildingInfo at)
        {
            // The first fitting building wins; one already researching or blocked by housing is
            // passed over.
            foreach (var b in _ctx.View.OwnBuildings)
                if (b.Def.Index == t.At && b.Complete && b.Research < 0 && !b.TrainingBlockedByHousing) { at = b; return true; }
            at = default;
            return false;
        }

        /// <summary>Positive while the captain wants this kind of technology at all.</summary>
        int Want(TechDef t)
        {
            var p = _ctx.Profile;
            int workers = _ctx.WorkerCount;
            bool military = t.Category == TechCategory.Military;

            if (p.ResearchLevel <= 0) return 0;
            if (military && p.ResearchLevel < 2) return 0;
            // Town-centre techs wait until the workforce is nearly at its target.
            if (t.At == _ctx.TownCentre && workers < _economy.WorkerTarget * 9 / 10) return 0;
            // Only while the base's mines can pay for it.
            if (!_ctx.HasMinesFor(t.Cost)) return 0;

            if (t.IsUpgrade) return WantUpgrade(t);

            // Effects add up, so a tech with several qualifying effects collects every score.
            int score = 0;
            foreach (var e in t.Effects)
            {
                switch (e.Type)
                {
                case TechEffectType.GatherRate:
                    // Count the gatherers actually on the resource.
                    if (_economy.Gatherers(e.Resource) >= p.TechGatherers)
                        score += 30 + _economy.Gatherers(e.Resource);
                    break;
                case TechEffectType.GatherRateEndless:
                    // A mine without anyone working it pays nothing.
                    if (_economy.EndlessMiners(e.Resource) >= 3)
                        score += 30 + _economy.EndlessMiners(e.Resource);
                    break;
                case TechEffectType.BarterPrice:
                    if (workers >= 20) score += 25;
                    break;
                case TechEffectType.Libraries:
                    if (workers >= 26) score += 15;
                    break;
                case TechEffectType.BirthRate:
                    if (workers >= p.TerritoryTechWorkers) score += 20;
                    break;
                case TechEffectType.Hitpoints:
                    if (workers >= 30) score += 10;
                    break;
                case TechEffectType.GatherAdultAura:
                    if (workers >= 20) score += 50;
                    break;
                case TechEffectType.TerritoryTech:
                    if (workers >= p.TerritoryTechWorkers) score += 15;
                    break;
                case TechEffectType.ImprovedWeapons:
                case TechEffectType.ImprovedArmour:
                    int own = ArmyShare(e.Units);
                    // own is a percentage; at 40 percent the tech scores 20 + 10 = 30.
                    if (_ctx.ArmyValue >= p.MilitaryTechArmy && own >= 20) score += 20 + own / 4;
                    break;
                }
            }
            return score;
        }

        /// <summary>
        /// An upgrade is worth ordering only if there is something on this captain's side
        /// left to upgrade - otherwise it would sit in the queue for the whole game, holding
        /// back the research that could still add up to something.
        /// </summary>
        int WantUpgrade(TechDef t)
        {
            int line = _ctx.LineOf(t.UpgradeFrom);
            if (!_ctx.HasMinesFor(_ctx.View.UnitCost(t.UpgradeTo))) return 0; // the target is bought from this base's mines too
            // Rams: only where the AI actually has siege or wants some.
            if (line == _ctx.Ram)
                return _ctx.SiegeCount <= 0 && _production.WantRams <= 0 ? 0 : 45;
            // Cannon upgrades: only while cannons are in the mix and in the army.
            if (line == _ctx.Cannon && _ctx.Cannon >= 0)
                return _production.Mix[line] > 0 && _ctx.ArmyValue >= _ctx.Profile.MilitaryTechArmy && LineShare(line) > 0
                    ? 40 + _production.Mix[line] : 0;
            // The scout line: once an enemy base is known and the chariots are a real share.
            if (line == _ctx.ScoutKind)
                return _production.AnyEnemyBaseKnown() && _ctx.ArmyValue >= _ctx.Profile.MilitaryTechArmy && LineShare(_ctx.Chariot) >= 10 ? 35 : 0;
            // Only lines the captain actually builds.
            if (_production.Mix[line] <= 0) return 0;
            if (_ctx.ArmyValue < _ctx.Profile.MilitaryTechArmy) return 0;
            // Only while there is an army of this line to upgrade.
            if (LineShare(line) < 15) return 0;
            return 40 + _production.Mix[line];
        }

        /// <summary>Share of the captain's army value in one line, in percent.</summary>
        int LineShare(int line)
        {
            int v = 0;
            foreach (var u in _ctx.View.Own)
                if (_ctx.RoleOf(u.Kind) == UnitRole.Army && _ctx.LineOf(u.Kind) == line)
                    v += _ctx.ValueOf(u.Kind);
            _ctx.Work += _ctx.View.Own.Count / 4; // rough cost of the scan
            // This is an integer percent, and 0 when there is no army. 150 of 1000 value gives 15,
            // the share at which ordinary upgrades start.
            return _ctx.ArmyValue > 0 ? v * 100 / _ctx.ArmyValue : 0;
        }

        /// <summary>Share of the captain's army value among these exact kinds (the specialists
        /// behind Improved Weapons/Armour).</summary>
        int ArmyShare(System.Collections.Generic.IReadOnlyList<int> kinds)
        {
            int v = 0;
            // The break counts each unit once, even if its kind is listed twice.
            foreach (var u in _ctx.View.Own)
                if (_ctx.RoleOf(u.Kind) == UnitRole.Army)
                    foreach (int k in kinds)
                        if (k == u.Kind) { v += _ctx.ValueOf(u.Kind); break; }
            _ctx.Work += _ctx.View.Own.Count / 4;
            return _ctx.ArmyValue > 0 ? v * 100 / _ctx.ArmyValue : 0;
        }
    }
}
