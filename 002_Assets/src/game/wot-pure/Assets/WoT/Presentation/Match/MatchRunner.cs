/*
 * Builds the HUD command grid for the local player. Each call to UpdateCommandGrid picks a tab
 * from the current selection and fills the shared _cells list with Cell records for building
 * placement, training, research or unit orders. It rebuilds the UI buttons only when a signature
 * string built from those cells changes. ResearchCell and TechText turn a tech and its
 * ResearchResult into a tooltip, an enabled or locked state and a click handler that sends
 * commands through _selection. Buttons look up their tooltip from _cells by index when hovered, so
 * _cells must still line up with the drawn grid.
 */
using System.Collections.Generic;
using UnityEngine;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Buildings;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Economy;
using WarOfTimes.Presentation.UI;
using UIE = UnityEngine.UIElements;

namespace WarOfTimes.Presentation.Match
{
    public sealed partial class MatchRunner : MonoBehaviour
    {
        // ----- the building you can research this with, for one tech -----------------------

        Cell ResearchCell(Building b, TechDef t, ResearchResult r, PlayerState ps, string where = null)
        {
            // The id is copied so the click closure looks the building up by id rather than
            // holding the Building reference.
            int id = b.Id;
            // When this building is already researching this tech, the cell is lit and clicking it
            // cancels instead of starting.
            bool here = b.Research == t.Index;

            string blocked;
            // The percentage is progress over total time, for example 15 s of a 60 s tech gives
            // 25%. Mathf.Max keeps a zero research time from dividing by zero.
            if (here) blocked = $"Researching {Mathf.FloorToInt(100f * b.ResearchProgress.ToFloat() / Mathf.Max(0.01f, t.Time.ToFloat()))}%: click to cancel (cost refunded)";
            else switch (r)
            {
                case ResearchResult.Busy:         blocked = "This building is researching something else"; break;
                case ResearchResult.NeedsTech:    blocked = "Needs " + string.Join(", ", RequiredNames(t)); break;
                case ResearchResult.NeedsEra:     blocked = "Needs the " + EraName(t.Era); break;
                case ResearchResult.CannotAfford: blocked = "Not enough resources yet"; break;
                case ResearchResult.InProgress:   blocked = "Once the building is finished"; break;
                // Ok and any unlisted result land here, so an available tech's tooltip says that
                // training stops during research.
                default:                           blocked = "The building trains nothing while it researches"; break;
            }

            // ResearchCiv is range-checked before indexing Civs, because a negative value or one
            // past the list would throw.
            if (t.PicksCiv && here && b.ResearchCiv >= 0 && b.ResearchCiv < _sim.Data.Civs.Count)
                blocked += "\nYou become " + _sim.Data.Civs[b.ResearchCiv].Name;
            else if (t.PicksCiv && (r == ResearchResult.Ok || r == ResearchResult.CannotAfford))
                blocked = "Click to choose your civilisation";

            // The optional location prefix lets the caller say which building the cell belongs to
            // when cells from several buildings are listed together.
            if (where != null) blocked = where + "  ·  " + blocked;
            // Tech index and PicksCiv are copied to locals for the click closure below.
            int tech = t.Index;
            bool picks = t.PicksCiv;
            return new Cell
            {
                Icon = t.Id,
                Lit = here,
                Tip = CostCard(t.Name, "", t.Cost, ps, TechText(t) + $"\nResearch: {t.Time.ToFloat():0.#} s", blocked),
                Enabled = here || r == ResearchResult.Ok || r == ResearchResult.CannotAfford,
                Lock = r == ResearchResult.NeedsTech || r == ResearchResult.InProgress,
                Click = () =>
                {
                    // A lit cell always cancels. A civ-picking tech opens the picker instead of
                    // sending Research directly. Because Enabled is also true for CannotAfford, an
                    // unaffordable cell stays clickable, and UpdateCommandGrid swaps its click for
                    // a resource notice.
                    if (here) _selection.Send(Command.CancelResearch(0, id));
                    else if (picks) OpenCivPicker(id, tech);
                    else _selection.Send(Command.Research(0, id, tech));
                }
            };
        }

        /// <summary>
        /// Lists only the requirements the local player has not researched yet, so the tooltip
        /// names what is still missing.
        /// </summary>
        private IEnumerable<string> RequiredNames(TechDef t)
        {
            foreach (int need in t.Requires) if (!_sim.Research.HasResearched(LocalPlayer, need)) yield return _sim.Data.Techs[need].Name;
        }

        string TechText(TechDef t)
        {
            // Advance and upgrade techs return a fixed description and ignore their Effects list.
            if (t.Advance) return "Advance to the " + EraName(t.Era + 1) + ": new units, buildings and research";
            if (t.IsUpgrade) return "Upgrades every " + _sim.Data.Units[t.UpgradeFrom].Name + " to a " + _sim.Data.Units[t.UpgradeTo].Name + ", and trains " + Alerts.Plural(_sim.Data.Units[t.UpgradeTo].Name) + " from then on";

            var parts = new List<string>();
            foreach (var e in t.Effects)
            {
                // Effect values are fractions, for example 0.15 becomes "+15%".
                string pct = $"+{Mathf.RoundToInt(e.Value.ToFloat() * 100f)}%";
                // The " for ..." suffix appears only when the effect names a non-empty unit list.
                // Gather, Carry, Build and Territory texts never use it.
                string who = e.Units != null && e.Units.Count > 0 ? " for " + string.Join(", ", UnitNames(e.Units)) : "";
                parts.Add(e.Type switch
                {

                    TechEffectType.Gather        => $"{pct} {e.Resource.ToString().ToLowerInvariant()} gathering",
                    TechEffectType.Carry         => $"workers carry {e.Amount} more",
                    TechEffectType.Build         => $"{pct} faster building and repair",
                    TechEffectType.Attack        => $"{pct} attack{who}",
                    TechEffectType.Armour        => $"{pct} armour{who}",
                    TechEffectType.Speed         => $"{pct} speed{who}",
                    TechEffectType.Territory       => $"territory +{e.Amount} tiles",
                    _ => e.Type.ToString(),
                });
            }
            // Capitalise the first part so 'armour for archers' reads as a sentence, otherwise.
            string line = string.Join(", ", parts);
            // With no effects the tech's name is the text. Otherwise the first character is
            // uppercased, so "workers carry 5 more" reads "Workers carry 5 more". Parts that start
            // with "+" are unchanged.
            return line.Length > 0 ? char.ToUpperInvariant(line[0]) + line.Substring(1) : t.Name;
        }

        /// <summary>
        /// Turns unit kind indexes into plural unit names for effect descriptions.
        /// </summary>
        private IEnumerable<string> UnitNames(IReadOnlyList<int> kinds)
        {
            foreach (int k in kinds) yield return Alerts.Plural(_sim.Data.Units[k].Name);
        }

        private void UpdateCommandGrid()
        {
            // _cells is refilled from scratch on every call. The signature check further down
            // decides whether the UI actually changes.
            _cells.Clear();

            string head;
            var selected = _selection.Selected;
            int me = LocalPlayer;
            // Max(0, me) keeps the player lookup valid when LocalPlayer is negative. Build and
            // research cells are still skipped below in that case.
            var ps = _sim.Player(System.Math.Max(0, me));
            int building = _selection.SelectedBuilding;
            // Only liveness is checked here. Whether the building belongs to the local player is
            // tested later through yours.
            bool buildingIsMine = building >= 0 && _sim.Buildings[building].Alive;
            bool armed = _selection.BuildKeysArmed;
            bool canBuild = selected.Count > 0 && _selection.WorkersSelected(_sim);
            bool ownUnits = selected.Count > 0;
            // ownUnits stays true only if every selected unit is one of my workers. An empty
            // selection starts it false.
            foreach (int i in selected) ownUnits &= _sim.Units.Owner[i] == me && _sim.Workers.IsWorker(i);

            // The signature is building, count and first unit, for example "12|0|-1". Any change
            // unpins the tab so it follows the new selection.
            string selSig = (buildingIsMine ? building : -1) + "|" + selected.Count + "|" + (selected.Count > 0 ? selected[0] : -1);
            if (selSig != _tabSelSig)
            {
                _tabSelSig = selSig;
                _tabPinned = false;
            }
            if (!_tabPinned)
            {
                // Unpinned default: a selected building shows Orders, no selection or
                // all-own-workers shows Build, and anything else shows Orders.
                _tab = buildingIsMine ? HudTab.Orders : (selected.Count == 0 || ownUnits ? HudTab.Build : HudTab.Orders);
            }

            // While build keys are armed, the Build tab wins over a pinned tab.
            if (armed) _tab = HudTab.Build;
            for (int i = 0; i < _tabButtons.Length; i++)
            {
                // Tab buttons are indexed by the HudTab enum value, so their order must match the
                // enum.
                _tabButtons[i].EnableInClassList("tab--on", (int)_tab == i);
                Ui.Lit(_tabButtons[i], (int)_tab == i);
            }

            if (_tab == HudTab.Build)
            {
                if (armed) head = "Build: press a letter  (Esc cancels)";
                else if (canBuild) head = "Build  ·  " + K(Settings.GameAction.BuildMenu) + " then a letter";
                else head = "Build  ·  " + K(Settings.GameAction.BuildMenu) + "  ·  the nearest idle workers go";

                // Build cells are added only for a real player index. The header is set either
                // way.
                if (me >= 0) AddBuildCells(me, ps, armed);
            }
            else if (_tab == HudTab.Research)
            {
                if (me >= 0) AddAllResearchCells(ps);
                // The header is picked after the cells are added, so an empty research list gets
                // the "nothing to research" text.
                head = _cells.Count > 0 ? "Research  ·  at any of your buildings" : "Research: nothing to research right now";
            }
            else if (buildingIsMine)
            {
                var b = _sim.Buildings[building];
                bool yours = b.Owner == LocalPlayer;
                // A building that is not the local player's only shows its name in the header,
                // with no cells.
                var kinds = SelectionController.Trainable(_sim, b);
                bool busy = b.Research >= 0;
                head = !yours ? b.Def.Name : kinds.Count > 0 ? (busy ? "Train  ·  waits for the research" : "Train") : b.Def.Name;

                if (yours)
                {
                    for (int i = 0; i < kinds.Count; i++)
                    {
                        int root = kinds[i];
                        // root is the trainable base kind and kind is what the player trains now,
                        // after any upgrades. The tooltip shows kind, while the click sends root.
                        int kind = _sim.TrainKind(LocalPlayer, root);
                        var u = _sim.Data.Units[kind];
                        if (!_sim.CanTrainKind(LocalPlayer, kind)) continue;
                        var cost = _sim.UnitCost(LocalPlayer, kind);
                        int id = b.Id;
                        // Only the first TrainKeys.Length entries get a hotkey label. Later ones
                        // have an empty key.
                        string hot = i < CommandGrid.TrainKeys.Length ? CommandGrid.Name(CommandGrid.TrainKeys[i]) : "";
                        string blocked = b.Complete ? null : "Once the building is finished";
                        // A queue holding QueueSize or more entries disables the cell. An
                        // unfinished building locks it instead.
                        bool full = b.Queue.Count >= _sim.Data.Rules.QueueSize;
                        if (blocked == null && full) blocked = "The queue is full";
                        else if (blocked == null) blocked = $"Shift-click: queue up to {_sim.Data.Rules.QueueSize}";
                        _cells.Add(new Cell
                        {
                            Icon = u.Id,
                            Key = hot,
                            Tip = CostCard(u.Name, hot, cost, ps, $"{u.Hp} HP  ·  trains in {u.TrainTime.ToFloat():0.#} s{(u.Pop > 0 ? $"  ·  {u.Pop} pop" : "")}{(u.Unique ? "\nUnique to your civilisation" : "")}", blocked),
                            Enabled = b.Complete && !full,
                            Lock = !b.Complete,
                            Click = () => { if (_sim.Buildings[id].Alive) _selection.Train(_sim, _sim.Buildings[id], root, Shift); }
                        });
                    }

                    AddResearchCells(b, ps);
                    // A building that trains nothing but offers research gets a "Research" header.
                    if (kinds.Count == 0 && _cells.Count > 0) head = "Research";
                }
            }
            else if (selected.Count == 0)
            {
                head = "Orders: select units or a building";
            }
            else
            {
                head = "Orders" + (canBuild ? "  ·  " + K(Settings.GameAction.BuildMenu) + " to build" : "");
                // Formation and stance are read from the first selected unit only, so a mixed
                // selection shows that unit's values.
                var formation = (Formation)_sim.Units.FormationOf[selected[0]];
                var stance = (Stance)_sim.Units.StanceOf[selected[0]];
                _cells.Add(new Cell { Icon = "attack_move", Key = K(Settings.GameAction.AttackMove), Enabled = true, Lit = _selection.AttackArmed, Click = () => _selection.ArmAttack(),
                    Tip = OrderCard("Attack-move", K(Settings.GameAction.AttackMove), "Walk there and fight anything met on the way", "Or Ctrl + right-click") });
                // Stop and Hold read _selection.Selected at click time, not the list captured when
                // the cell was built.
                _cells.Add(new Cell { Icon = "stop", Key = K(Settings.GameAction.Stop), Enabled = true, Click = () => _selection.Send(Command.Simple(0, CommandType.Stop, _selection.Selected.ToArray())),
                    Tip = OrderCard("Stop", K(Settings.GameAction.Stop), "Drop the current order") });
                _cells.Add(new Cell { Icon = "hold", Key = K(Settings.GameAction.HoldPosition), Enabled = true, Click = () => _selection.Send(Command.Simple(0, CommandType.HoldPosition, _selection.Selected.ToArray())),
                    Tip = OrderCard("Hold position", K(Settings.GameAction.HoldPosition), "Stay put; fight only what comes in range") });
                _cells.Add(new Cell { Icon = "formation", Key = K(Settings.GameAction.Formation), Enabled = true, Click = () => _selection.CycleFormation(),
                    Tip = OrderCard("Formation", K(Settings.GameAction.Formation), "Now: " + formation, "Cycles Loose, Line, Column and Box (spears in front)") });
                _cells.Add(new Cell { Icon = "stance", Key = K(Settings.GameAction.Stance), Enabled = true, Click = () => _selection.CycleStance(),
                    Tip = OrderCard("Stance", K(Settings.GameAction.Stance), "Now: " + stance, "How far your units chase an enemy") });

                // One button for the whole selection, like a formation or a stance; the tooltip says how many are ready.
                var heroes = _selection.CryUnits(_sim);
                if (heroes.Count > 0)
                {
                    // longest starts at int.MaxValue and takes the smallest remaining cooldown in
                    // ticks. It is shown only when no hero is ready, for example 90 ticks at 30
                    // ticks per second gives "Ready in 3 s".
                    int ready = 0, longest = int.MaxValue;
                    foreach (int i in heroes)
                    {
                        if (_sim.Combat.BattleCryReady(i)) ready++;
                        else longest = System.Math.Min(longest, _sim.Combat.BattleCryReadyTick(i) - _sim.Tick);
                    }
                    // Range, speed, duration and cooldown in the tooltip come from the first
                    // hero's definition.
                    var cry = _sim.UnitDefOf(heroes[0]).BattleCry;
                    string during = ready > 0 ? $"{ready} of {heroes.Count} ready"
                        : $"Ready in {Mathf.CeilToInt(longest / (float)_sim.Settings.TicksPerSecond)} s";
                    _cells.Add(new Cell { Icon = "battle_cry", Key = K(Settings.GameAction.BattleCry), Enabled = ready > 0, Click = () => _selection.BattleCry(),
                        Tip = OrderCard("Battle cry", K(Settings.GameAction.BattleCry),
                            $"Charge the nearest enemy within {cry.Range.ToFloat():0.#} m at +{Mathf.RoundToInt(cry.Speed.ToFloat() * 100f)}% speed for {cry.Duration.ToFloat():0.#} s (cooldown {cry.Cooldown.ToFloat():0} s)",
                            during) });
                }
            }


            // Cells with a null Icon are spacer slots. They are dropped once the list exceeds 36
            // so that real cells fit the grid.
            if (_cells.Count > 36) _cells.RemoveAll(c => c.Icon == null); // keep the grid 4x9

            Ui.Set(_gridHead, head);
            _gridHead.EnableInClassList("accent", _selection.BuildKeysArmed);
            // The signature covers icon, key, flags and each cost's amount and lacking flag. A
            // change in affordability rebuilds the buttons, while tooltip text alone does not.
            var sig = new System.Text.StringBuilder().Append(building).Append('|').Append(selected.Count > 0 ? selected[0] : -1).Append('|');
            foreach (var c in _cells) { sig.Append(c.Icon).Append(c.Key).Append(c.Enabled).Append(c.Lit).Append(c.Lock); if (c.Tip != null) foreach (var (label, amount, lacking) in c.Tip.Cost) sig.Append(label).Append(amount).Append(lacking); sig.Append('\x01'); }
            string newSig = sig.ToString();
            if (newSig == _gridSig) return;
            _gridSig = newSig;
            _gridCells.Clear();
            for (int i = 0; i < _cells.Count; i++)
            {
                // A null icon becomes an empty slot element, which keeps later cells in their grid
                // positions.
                if (_cells[i].Icon == null) { Ui.Ignore(Ui.El("cell-slot", _gridCells)); continue; }
                var c = _cells[i];
                string missing = c.Lit || c.Tip == null ? null : MissingText(c.Tip);
                // When a non-lit cell lacks resources, its click only posts the "Not enough ..."
                // notice and the real action is not run.
                var b = new UIE.Button(missing != null ? new System.Action(() => _selection.Notify(missing)) : c.Click) { focusable = false };
                b.RemoveFromClassList(UIE.Button.ussClassName);
                b.AddToClassList("cell");
                b.EnableInClassList("cell--lit", c.Lit);
                b.EnableInClassList("cell--costed", c.Tip != null && c.Tip.Cost.Count > 0);
                b.SetEnabled(c.Enabled);
                Ui.Ignore(Ui.Icon(c.Icon, "cell__icon", b));
                if (c.Tip != null && c.Tip.Cost.Count > 0)
                {
                    var cost = Ui.El("cell__cost", b);
                    Ui.Ignore(cost);
                    // More than two cost entries switch the cell and its cost row to the wrapping
                    // layout.
                    bool two = c.Tip.Cost.Count > 2;
                    b.EnableInClassList("cell--costed2", two);
                    cost.EnableInClassList("cell__cost--wrap", two);
                    foreach (var (label, amount, lacking) in c.Tip.Cost)
                    {
                        var it = Ui.El("cell__cost-item", cost);
                        Ui.Ignore(it);
                        Ui.Ignore(Ui.Icon(label, "cell__cost-icon", it));
                        Ui.Ignore(Ui.Text(amount.ToString(), lacking ? "cell__cost-amount bad" : "cell__cost-amount", it));
                    }
                }
                if (!string.IsNullOrEmpty(c.Key)) Ui.Ignore(Ui.Text(c.Key, "cell__key", b));
                if (c.Lock) Ui.Ignore(Ui.Icon("lock", "cell__lock", b));
                int index = i;
                // index is copied per iteration. The tooltip is read from _cells when hovered and
                // returns null if the list has since shrunk.
                _uiHost.Tip(b, () => index < _cells.Count ? _cells[index].Tip : null);
                _gridCells.Add(b);
            }


        }

        /// <summary>
        /// Joins the labels of costs marked missing, for example wood, gold and stone give "Not
        /// enough wood, gold and stone". It returns null when nothing is missing.
        /// </summary>
        static string MissingText(TipCard card)
        {
            var lacks = new List<string>();
            foreach (var (label, _, missing) in card.Cost) if (missing) lacks.Add(label);
            if (lacks.Count == 0) return null;
            return "Not enough " + (lacks.Count == 1 ? lacks[0] : string.Join(", ", lacks.GetRange(0, lacks.Count - 1)) + " and " + lacks[lacks.Count - 1]);
        }

        // ----- building ------------------------------------------------------------------

        private void AddBuildCells(int me, PlayerState ps, bool armed)
        {
            // Slots are skipped when the player's civ lacks the building or its era is above the
            // player's current era.
            foreach (var slot in CommandGrid.BuildSlots(_sim.Data))
            {
                // The slot is copied to a local so the placement closure captures this slot.
                var s = slot;
                if (!_sim.CivOf(me).HasBuilding(s.Building)) continue;
                var def = _sim.Data.Buildings[s.Building];
                if (def.Era > _sim.EraOf(me)) continue;
Cost cost;
if (!s.Gate)
    cost = _sim.BuildingCost(me, s.Building);
else
{
    // A gate slot costs three times the building that def.Gate names, matching the three wall
    // pieces the player clicks.
    cost = _sim.BuildingCost(me, def.Gate).Times(3);
}

// Gate slots show the gate building's stats and icon. Other slots show their own building.
var shown = s.Gate ? _sim.Data.Buildings[def.Gate] : def;
                string hp = s.Gate ? $"Click 3 of your wall pieces in a row: they become a gate your units walk through  ·  {shown.Hp} HP a piece" : def.IsWall ? $"Click the corners (straight or 45°), right-click to finish  ·  {CostText(cost)} a piece  ·  {def.Hp} HP" : $"{def.Hp} HP  ·  builds in {def.BuildTime.ToFloat():0.#} s";
                var card = CostCard(s.Label, K(Settings.GameAction.BuildMenu) + " " + CommandGrid.Name(s.Key), cost, ps, hp, null);
                // When no image exists for the shown id, gates and walls fall back to the palisade
                // icons and other buildings use their own id.
                string icon = Ui.IconImage(shown.Id) != null ? shown.Id : (s.Gate ? "palisade_gate" : def.IsWall ? "palisade_wall" : def.Id);
                // Build cells are always enabled and are lit while build keys are armed. Clicking
                // starts placement for this slot's building, with the gate flag passed through.
                _cells.Add(new Cell { Icon = icon, Key = CommandGrid.Name(s.Key), Enabled = true, Lit = armed, Tip = card, Click = () => _selection.BeginPlacing(_sim, s.Building, s.Gate) });
            }

        }


    }
}
