/*
 * Each step, this picks either an era advance or one ordinary tech to research, and orders it.
 * Step clears the saving flags, then gives AdvanceEra first claim: whenever AdvanceEra returns
 * true, no ordinary tech is considered in that step. Otherwise every reachable non-advance tech is
 * scored by Want, or by WantUpgrade for upgrades. The highest positive score with a free building
 * is ordered if affordable; if not, its cost is held back. A successful order delays the next
 * ordinary pick by the profile's TechInterval, and the era properties record when saving for each
 * advance began and when each advance was ordered.
 */
using WarOfTimes.Data;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Commands;

namespace WarOfTimes.AI
{
    public sealed class ResearchManager
    {
        private readonly AIContext _ctx;
        private readonly EconomyManager _economy;
        private readonly ProductionManager _production;
        /// <summary>
        /// True only in a step where AdvanceEra passed its time, worker, military and threat
        /// checks; cleared at the start of every Step.
        /// </summary>
        public bool SavingForEra { get; private set; }
        /// <summary>
        /// Counts every research command issued, era advances included.
        /// </summary>
        public int Ordered { get; private set; }
        /// <summary>
        /// The second the advance out of era 0 was ordered, or -1 until then.
        /// </summary>
        public int AdvancedAt { get; private set; } = -1;
        // When saving for an advance first began.
        public int SavingSince { get; private set; } = -1;
        /// <summary>
        /// Counterparts for era 1 and era 2. IndustrialAt is set by an advance from any era past 1.
        /// </summary>
        public int GunpowderAt { get; private set; } = -1;
        public int GunpowderSavingSince { get; private set; } = -1;
        public int IndustrialAt { get; private set; } = -1;
        public int IndustrialSavingSince { get; private set; } = -1;
        /// <summary>
        /// Starts at 0, so the first ordinary tech is not delayed.
        /// </summary>
        private int _nextTechAt;

        public ResearchManager(AIContext ctx, EconomyManager economy, ProductionManager production)
        {
            _ctx = ctx;
            _economy = economy;
            _production = production;
        }

        public void Step()
        {
            SavingForEra = false;
            _ctx.ResearchWaiting = default;
            if (_ctx.Caretaker) { return; }
            PlayerView me = _ctx.View;
            // A true result ends the step even if nothing was ordered, so ordinary research never
            // spends money meant for an era.
            if (AdvanceEra(me)) { return; }
            if (_ctx.UnderThreat || !_ctx.CanAct || _ctx.Seconds < _nextTechAt) { return; }

            int bestTech = -1;
            int bestValue = 0;
            BuildingInfo bestBuilding = default;
            foreach (TechDef t in _ctx.Data.Techs)
            {
                if (t.Advance || me.HasResearched(t.Index) || !Reachable(t)) { continue; }
                int value = Want(t);
                // The comparison is strict, so a score of 0 never wins and a tie keeps the tech
                // that comes first in Data.Techs; buildings are searched only for a new best.
                if (value <= bestValue || !FindBuilding(t, out BuildingInfo at)) { continue; }
                bestTech = t.Index;
                bestValue = value;
                bestBuilding = at;
            }
            if (bestTech < 0) { return; }
            Cost cost = _ctx.Data.Techs[bestTech].Cost;
            // The cost is reserved so other spending leaves room for it next time.
            if (!_ctx.CanSpend(cost)) { Hold(cost); return; }
            if (me.CheckResearch(bestBuilding.Id, bestTech) != ResearchResult.Ok) { return; }
            // On rejection nothing is spent or counted and no cooldown starts, so the same pick
            // can be tried in the next step.
            if (!_ctx.Issue(Command.Research(_ctx.Player, bestBuilding.Id, bestTech, -1)))
            {
                return;
            }
            _ctx.Spend(cost);
            Ordered++;
            // For example, an order at 300 s with TechInterval 60 allows the next pick no earlier
            // than 360 s.
            _nextTechAt = _ctx.Seconds + _ctx.Profile.TechInterval;
            _ctx.Note("research " + _ctx.Data.Techs[bestTech].Id);
        }

        // --------------------------------------------------------------- ages

        // Advances to the next era once the profile's time and worker count are
        // reached, there is a military building and no threat, saving up meanwhile.
        private bool AdvanceEra(PlayerView v)
        {
            int from = v.Era;
            // The last era has nowhere to go, and the advance is researched at the capital, so
            // both must hold.
            if (from + 1 >= _ctx.Data.Eras.Count || !_ctx.HasCapital) { return false; }
            // An era with no units for us is not advanced to.
            if (!_ctx.EraHasUnits[from + 1]) { return false; }
            int techId = _ctx.Data.Eras[from].AdvanceTech;
            // A negative AdvanceTech means the era has no advance; one already under way at the
            // capital is not ordered twice.
            if (techId < 0 || _ctx.Capital.Research == techId) { return false; }
            AIProfile p = _ctx.Profile;
            // Era 0 uses the Era settings, era 1 the Gunpowder settings, and later eras the
            // Industrial settings; a negative time turns advancing off for that era.
            int time = from <= 0 ? p.EraSeconds : from == 1 ? p.GunpowderSeconds : p.IndustrialSeconds;
            int workers = from <= 0 ? p.EraWorkers : from == 1 ? p.GunpowderWorkers : p.IndustrialWorkers;
            if (time < 0) { return false; }
            if (_ctx.Seconds < time || _ctx.WorkerCount < workers
                || _ctx.MilitaryBuildings == 0) { return false; }
            if (_ctx.UnderThreat) { return false; }
            Cost cost = _ctx.Data.Techs[techId].Cost;
            // Set before affordability is checked, so it reads true while money is still being
            // saved.
            SavingForEra = true;
            string name = _ctx.Data.Eras[from + 1].Name;
            // Each start time is recorded only in the first step that got this far for that era.
            if (from == 0 && SavingSince < 0) { SavingSince = _ctx.Seconds; _ctx.Note("saving for " + name); }
            if (from == 1 && GunpowderSavingSince < 0) { GunpowderSavingSince = _ctx.Seconds; _ctx.Note("saving for " + name); }
            if (from == 2 && IndustrialSavingSince < 0) { IndustrialSavingSince = _ctx.Seconds; _ctx.Note("saving for " + name); }
            _ctx.ResearchWaiting = cost;
            // When the advance cannot be afforded, the capital is busy, acting is not allowed, or
            // the view's check fails, the cost is held and true is returned, which keeps ordinary
            // research from spending the savings.
            if (!_ctx.CanSpend(cost) || _ctx.Capital.Research >= 0 || !_ctx.CanAct || v.CheckResearch(_ctx.Capital.Id, techId) != ResearchResult.Ok)
            {
                Hold(cost);
                return true;
            }
            // Only an advance whose tech PicksCiv sends the chosen civ; others send -1.
            int civ = _ctx.Data.Techs[techId].PicksCiv ? _ctx.CivPick : -1;
            if (!_ctx.Issue(Command.Research(_ctx.Player, _ctx.Capital.Id, techId, civ)))
            {
                return true;
            }
            _ctx.Spend(cost);
            if (from == 0) { AdvancedAt = _ctx.Seconds; } else if (from == 1) { GunpowderAt = _ctx.Seconds; } else { IndustrialAt = _ctx.Seconds; }
            Ordered++;
            _ctx.Note("advance to " + name + (civ >= 0 ? " as " + _ctx.Data.Civs[civ].Name : ""));
            return true;
        }

        // -------------------------------------------------------------- wants

        private bool Reachable(TechDef t)
        {
            PlayerView v = _ctx.View;
            if (v.Era < t.Era) { return false; }
            foreach (int r in t.Requires) { if (!v.HasResearched(r)) { return false; } }
            return true;
        }

        // Keeps the money for this research back from the rest.
        private void Hold(Cost cost)
        {
            _ctx.Reserve(cost);
            _ctx.ResearchHeld = cost;
        }

        // A building that can research it, and that is free to do so.
        private bool FindBuilding(TechDef t, out BuildingInfo at)
        {
            foreach (BuildingInfo b in _ctx.View.OwnBuildings)
            {
                // The first building in OwnBuildings of the tech's type that is complete, idle and
                // not blocked by housing is chosen.
                if (b.Def.Index == t.At && b.Complete && b.Research < 0 && !b.TrainingBlockedByHousing) { at = b; return true; }
            }
            at = default;
            return false;
        }

        // Higher is better. The profile's research level decides how much is
        // researched at all, and whether military techs are.
        private int Want(TechDef t)
        {
            AIProfile p = _ctx.Profile;
            int workers = _ctx.WorkerCount;
            bool military = t.Category == TechCategory.Military;
            // Research level 0 researches nothing, level 1 researches only non-military techs, and
            // level 2 or higher researches both.
            if (p.ResearchLevel <= 0) { return 0; }
            if (military && p.ResearchLevel < 2) { return 0; }
            // Town centre researches wait until the workers are nearly all trained.
            if (t.At == _ctx.TownCentre && workers < _economy.WorkerTarget * 9 / 10) { return 0; }
            // Nothing whose cost needs a resource there is no mine for.
            if (!_ctx.HasMinesFor(t.Cost)) { return 0; }
            if (t.IsUpgrade) { return WantUpgrade(t); }
            int want = 0;
            // Scores add up over all effects; for example, a Carry-and-Speed tech at 30 workers
            // scores 25 + 10 = 35.
            foreach (TechEffect e in t.Effects)
            {
                switch (e.Type)
                {
                    case TechEffectType.Gather:
                        // For example, 12 gatherers on the resource with TechGatherers at 10
                        // scores 42.
                        if (_economy.Gatherers(e.Resource) >= p.TechGatherers) { want += 30 + _economy.Gatherers(e.Resource); }
                        break;
                    case TechEffectType.Mine:
                        if (_economy.EndlessMiners(e.Resource) >= 3) { want += 30 + _economy.EndlessMiners(e.Resource); }
                        break;
                    case TechEffectType.Carry:
                        if (workers >= 20) { want += 25; }
                        break;
                    case TechEffectType.Build:
                        if (workers >= 26) { want += 15; }
                        break;
                    case TechEffectType.Territory:
                        if (workers >= p.TerritoryTechWorkers) { want += 20; }
                        break;
                    case TechEffectType.Speed:
                        if (workers >= 30) { want += 10; }
                        break;
                    case TechEffectType.Research:
                        if (workers >= 20) { want += 50; }
                        break;
                    case TechEffectType.BuildingArmour:
                        if (workers >= p.TerritoryTechWorkers) { want += 15; }
                        break;
                    case TechEffectType.Attack:
                    case TechEffectType.Armour:
                        // share is the percentage of army value held by the affected kinds; a 40%
                        // share scores 20 + 10 = 30 once the army is big enough.
                        int share = ArmyShare(e.Units);
                        if (_ctx.ArmyValue >= p.MilitaryTechArmy && share >= 20) { want += 20 + share / 4; }
                        break;
                }
            }
            return want;
        }

        // Wanted for the unit it upgrades, and only once the army is the size the
        // profile asks for military techs and that unit is a part of it.
        private int WantUpgrade(TechDef t)
        {
            int line = _ctx.LineOf(t.UpgradeFrom);
            // Not before each resource the upgraded unit costs has a mine.
            if (!_ctx.HasMinesFor(_ctx.View.UnitCost(t.UpgradeTo))) { return 0; }
            // Ram upgrades score a flat 45 when siege units exist or production wants rams.
            if (line == _ctx.Ram)
            {
                if (_ctx.SiegeCount <= 0 && _production.WantRams <= 0) { return 0; }
                return 45;
            }
            // The Cannon >= 0 test stops a line of -1 from being taken as the cannon line.
            if (line == _ctx.Cannon && _ctx.Cannon >= 0)
            {
                // A cannon upgrade needs only some share of the army, not the 15% asked of the
                // other lines.
                if (_production.Mix[line] <= 0 || _ctx.ArmyValue < _ctx.Profile.MilitaryTechArmy || LineShare(line) <= 0) { return 0; }
                return 40 + _production.Mix[line];
            }
            if (line == _ctx.ScoutKind) // once an enemy base is known and there is cavalry
            {
                // Scout upgrades are gated on the Chariot line holding at least 10% of army value.
                if (!_production.AnyEnemyBaseKnown() || _ctx.ArmyValue < _ctx.Profile.MilitaryTechArmy || LineShare(_ctx.Chariot) < 10) { return 0; }
                return 35;
            }
            if (_production.Mix[line] <= 0 || _ctx.ArmyValue < _ctx.Profile.MilitaryTechArmy) { return 0; }
            if (LineShare(line) < 15) { return 0; }
            return 40 + _production.Mix[line];
        }

        /// <summary>
        /// Percentage of total army value in own Army-role units of one line, or 0 when ArmyValue
        /// is zero or less; for example, 300 of 1200 gives 25.
        /// </summary>
        private int LineShare(int line)
        {
            int theirs = 0;
            foreach (UnitInfo u in _ctx.View.Own)
            {
                if (_ctx.RoleOf(u.Kind) == UnitRole.Army && _ctx.LineOf(u.Kind) == line) { theirs += _ctx.ValueOf(u.Kind); }
            }
            _ctx.Work += _ctx.View.Own.Count / 4;
            return _ctx.ArmyValue <= 0 ? 0 : theirs * 100 / _ctx.ArmyValue;
        }

        private int ArmyShare(System.Collections.Generic.IReadOnlyList<int> kinds)
        {
            int theirs = 0;
            foreach (UnitInfo u in _ctx.View.Own)
            {
                if (_ctx.RoleOf(u.Kind) != UnitRole.Army) { continue; }
                // The break counts each unit once, even if its kind is listed twice.
                foreach (int k in kinds) { if (k == u.Kind) { theirs += _ctx.ValueOf(u.Kind); break; } }
            }
            _ctx.Work += _ctx.View.Own.Count / 4;
            return _ctx.ArmyValue <= 0 ? 0 : theirs * 100 / _ctx.ArmyValue;
        }
    }
}
