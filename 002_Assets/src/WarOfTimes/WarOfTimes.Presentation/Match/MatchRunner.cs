using System;
using System.Collections.Generic;
using System.Text;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.UIElements;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Presentation.Settings;
using WarOfTimes.Presentation.UI;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Buildings;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Economy;

namespace WarOfTimes.Presentation.Match
{
	/// <summary>
	/// One match as an object: the menu, the simulation and the match UI.
	/// </summary>
	public sealed partial class MatchRunner : MonoBehaviour
	{
		// ---- The menu ------------------------------------------------------------------------------
		//
		// One full-screen layer over the menu diorama: a heading, a sidebar of channels and a panel
		// for the open page.

		void BuildMenu()
		{
			VisualElement back = _menuBack = Ui.El("menu-back", _menuLayer);
			Ui.Ignore(Ui.El("menu-back__vignette", back));
			Ui.Ignore(_menuFade = Ui.El("menu-side__fade", back));
			Ui.Ignore(_menuFadeWide = Ui.El("menu-side__fade menu-side__fade--wide", back));

			// The sidebar: the heading, and the channels.
			VisualElement side = Ui.El("menu-side", back);
			Ui.Text("War of", "menu-side__pre", side);
			Ui.Text("Times", "menu-side__title", side);
			Ui.El("menu-side__rule", side);
			_menuNav = Ui.El("menu-nav", side);
			Ui.El("grow", side);
			_menuLog = Ui.El("menu-side__log", side);
			Ui.Text("version " + Application.version, "menu-side__version", side);
			Ui.Text(Credits, "menu-side__credits", side);

			// The content panel, right of the diorama.
			VisualElement right = Ui.El("menu-right", back);
			Ui.Ignore(right);
			_menuBox = Ui.El("menu-panel", right);
			_menuPage = Ui.El(null, _menuBox);
		}

		void UpdateMenu()
		{
			_menuBack.EnableInClassList("menu-back--live", DioramaOn);
			// Escape goes back to the menu's root, but never while the settings have taken the key
			// for themselves (say while taking a key binding)
			if (!_settings.KeyTaken && _page != MenuPage.Main && KeyBindings.Pressed(GameAction.Menu))
			{
				_page = MenuPage.Main;
			}

			// Leaving the settings page puts the settings away (unless they are showing a modal)
			if (_page != MenuPage.Settings && _settings.IsOpen && !_settings.IsModal)
			{
				_settings.Close();
			}

			UpdateNav();
			if (_builtPage != _page)
			{
				BuildMenuPage();
			}

			// The panel is shown on every page but the main one
			Ui.Show(_menuBox, _page != MenuPage.Main);

			// The narrow fade on the main page, the wide one behind a page
			_menuFade.EnableInClassList("menu-side__fade--off", _page != MenuPage.Main);
			_menuFadeWide.EnableInClassList("menu-side__fade--off", _page == MenuPage.Main);

			// The open page's live sections
			if (_menuOptions != null)
			{
				UpdateMatchOptions();
			}

			if (_menuLobby != null)
			{
				UpdateLobbySection();
			}

			// The footer log: the last three lines, rebuilt only when the text changes
			int shown = System.Math.Max(0, _log.Count - 3);
			StringBuilder lines = new StringBuilder();
			for (int i = shown; i < _log.Count; i++)
			{
				lines.Append(_log[i]).Append('\n');
			}

			string sig = lines.ToString().TrimEnd('\n');
			if (sig != _menuLogSig)
			{
				_menuLogSig = sig;
				_menuLog.Clear();
				if (sig.Length > 0)
				{
					Ui.Text(sig, "footer-log", _menuLog);
				}
			}
		}

		void UpdateNav()
		{
			RejoinInfo last = _rejoinMenu ??= RejoinInfo.Load(RejoinFile) ?? RejoinInfo.None;
			string sig = _page + "|" + (last != RejoinInfo.None);
			if (sig == _navSig)
			{
				return;
			}

			_navSig = sig;
			_menuNav.Clear();

			// Single player and multiplayer are the channels
			Nav("general", "Single player", MenuPage.Skirmish);
			Nav("capital", "Multiplayer", MenuPage.Online, alsoLit: _page == MenuPage.Direct);
			if (last != RejoinInfo.None)
			{
				Button continued = Ui.IconBtn("revive", "Rejoin last match", () => { _rejoin = last; StartRejoin(); }, "nav", _menuNav);
				string target = last.LobbyCode != null ? "match " + last.LobbyCode + " · " : "";
				continued.tooltip = target + $"player {last.Seat + 1}, {last.Age}";
				Ui.Text(target + $"player {last.Seat + 1} · {last.Age}", "nav__note", _menuNav);
			}

			Nav("clock", "Replays", MenuPage.Replays);
			Ui.El("menu-nav__gap", _menuNav);
			Nav("settings", "Settings", MenuPage.Settings);

			Ui.IconBtn("stop", "Quit", Quit, "nav", _menuNav);
		}

		/// <summary>A channel button: it opens its page, or goes back to the root when its page is
		/// already open.</summary>
		void Nav(string icon, string text, MenuPage page, bool alsoLit = false)
		{
			Ui.Lit(Ui.IconBtn(icon, text, () =>
				{
					_page = _page == page || alsoLit && page == MenuPage.Online ? MenuPage.Main : page;
				}, "nav", _menuNav),
				_page == page || alsoLit, "nav--on");
		}

		// ---- Input ---------------------------------------------------------------------------------

		void UpdateSelectionPanel()
		{
			int building = _selection.SelectedBuilding;
			if (building >= 0 && _sim.Buildings[building].Alive)
			{
				UpdateBuildingPanel(_sim.Buildings[building]);
				return;
			}

			List<int> sel = _selection.Selected;
			UnitWorld world = _sim.Units;
			IReadOnlyList<UnitDef> kinds = _sim.Data.Units;
			int[] counts = new int[kinds.Count];
			foreach (int u in sel)
			{
				counts[world.Kind[u]]++;
			}

			// The selection offers the build menu when it holds one of the local player's workers
			bool hasWorker = false;
			foreach (int u in sel)
			{
				if (world.Owner[u] == LocalPlayer && _sim.Workers.IsWorker(u))
				{
					hasWorker = true;
					break;
				}
			}

			float hpSum = 0;
			foreach (int u in sel)
			{
				hpSum += _sim.Combat.HpFraction(u).ToFloat();
			}

			if (sel.Count > 0)
			{
				hpSum /= sel.Count;
			}

			// The panel is rebuilt only when this signature of the selection changes
			StringBuilder sig = new StringBuilder("U").Append(sel.Count).Append('|').Append(_placer.Active)
				.Append(hasWorker).Append('|');
			for (int i = 0; i < counts.Length; i++)
			{
				sig.Append(counts[i]).Append(',');
			}

			if (sel.Count > 0)
			{
				// The leader's formation, stance and owner
				sig.Append(world.FormationOf[sel[0]]).Append(world.StanceOf[sel[0]]).Append(world.Owner[sel[0]]);
			}

			if (sel.Count == 1)
			{
				sig.Append('|').Append(Mathf.CeilToInt(_sim.Combat.Hp(sel[0]).ToFloat())).Append(_sim.Combat.Rank(sel[0])).Append(_sim.Combat.InAura(sel[0]));
			}
			else
			{
				sig.Append('|').Append(Mathf.RoundToInt(hpSum * 100));
			}

			string rebuild = sig.ToString();
			if (rebuild == _bottomSig)
			{
				return;
			}

			// The selection reads as the game's own panel: the unit's big icon starting its block, its name, a
			// HP bar and numbers; many units group by kind (icon over count); then the leader's
			// formation and stance.
			_bottomSig = rebuild;
			_bottom.Clear();
			VisualElement row = Ui.El("row", _bottom);
			if (sel.Count == 0)
			{
				Ui.Text("Nothing selected", "small-heading", row);
			}
			else if (sel.Count == 1)
			{
				int u = sel[0];
				UnitDef def = kinds[world.Kind[u]];
				Ui.Icon(def.Id, "icon--big", row);
				VisualElement bits = Ui.El("grow", row);
				bits.style.marginLeft = 6;
				string theirs = world.Owner[u] != LocalPlayer ? $"  (player {world.Owner[u] + 1}'s)" : "";
				Ui.Text(def.Name + theirs, "heading", bits);
				VisualElement hp = Ui.El("row", bits);
				VisualElement bar = Ui.Bar(null, hp);
				bar.style.width = 180;
				Ui.SetBar(bar, _sim.Combat.HpFraction(u).ToFloat(), HealthColour(_sim.Combat.HpFraction(u).ToFloat()));
				string xp = _sim.Combat.Rank(u) > 0 ? $"   rank {_sim.Combat.Rank(u)}" : "";
				string aura = _sim.Combat.InAura(u) ? "   (General's aura)" : "";
				Ui.Text($"{Mathf.CeilToInt(_sim.Combat.Hp(u).ToFloat())}/{_sim.Combat.MaxHp(u)} HP{xp}{aura}", "muted", hp);
			}
			else
			{
				VisualElement icons = Ui.El("row", row);
				icons.style.flexWrap = Wrap.Wrap;
				icons.style.flexShrink = 1;
				for (int k = 0; k < kinds.Count; k++)
				{
					if (counts[k] == 0)
					{
						continue;
					}

					VisualElement group = Ui.El("group inset", icons);
					Ui.Icon(kinds[k].Id, null, group);
					Ui.Text(counts[k].ToString(), "group__count", group);
					string name = kinds[k].Name;
					_uiHost.Tip(group, () => name);
				}

				// The average health of the selection
				VisualElement health = Ui.El("row", row);
				health.style.marginLeft = 10;
				VisualElement bar = Ui.Bar(null, health);
				bar.style.width = 110;
				Ui.SetBar(bar, hpSum, HealthColour(hpSum));
				Ui.Text($"{Mathf.RoundToInt(100 * hpSum)}%", "muted", health);
			}

			if (sel.Count > 0)
			{
				Ui.El("grow", row);
				Ui.Text($"{(Formation)world.FormationOf[sel[0]]}  ·  {(Stance)world.StanceOf[sel[0]]}", "muted", row);
			}

			Ui.Text(_placer.Active
				? "Placing: left-click to build (Shift: keep placing; walls: click each corner, right-click to finish)  ·  right-click or Esc to cancel"
				: hasWorker
					? "Right-click a resource to gather; a farm, foundation or damaged building to work there  ·  " + K(GameAction.BuildMenu) + ": build"
					: sel.Count == 0 ? "Drag a box to select  ·  " + K(GameAction.BuildMenu) + ": build with the nearest idle workers  ·  " + K(GameAction.IdleWorker) + ": next idle worker"
						: "Right-click: move  ·  " + K(GameAction.AttackMove) + ": attack-move  ·  Ctrl+1-9: save a group, 1-9: select it",
				"hint", _bottom).style.marginTop = 6;
		}

		static Color HealthColour(float f)
			=> f > 0.6f ? new Color(0.57f, 0.77f, 0.42f) : f > 0.3f ? new Color(0.90f, 0.72f, 0.30f) : new Color(0.87f, 0.38f, 0.31f);

		void UpdateBuildingPanel(Building b)
		{
			bool mine = b.Owner == LocalPlayer;
			bool trains = mine && b.Def.Trains.Count > 0;
			bool deleteArmed = _deleteArmedFor == b.Id && Time.unscaledTime - _deleteArmedAt < 3f;
			int queueCap = _sim.Data.Rules.QueueSize;

			PlayerState me = _sim.Player(b.Owner);
			int pct = 0;
			if (b.Queue.Count > 0)
			{
				UnitDef unit = _sim.Data.Units[b.Queue[0]];
				// Sim state, not wall time: the panel reads the same on a live game and a replay
				pct = Mathf.FloorToInt(100 * b.TrainProgress.ToFloat() / Mathf.Max(0.01f, unit.TrainTime.ToFloat()));
			}

			// The capital button is offered on completed capturable buildings of mine that are not the
			// capital yet; the sig tracks whether its price can be paid
			Cost relocateCost = _sim.Data.Combat.RelocateCost;
			bool capitalable = mine && b.Complete && b.Def.Capturable && me.Capital != b.Id;

			StringBuilder sig = new StringBuilder("B").Append(b.Id).Append('|').Append(b.Hp).Append(b.Complete)
				.Append(Mathf.FloorToInt(b.Progress.ToFloat() * 100)).Append(b.Farmer >= 0).Append((int)b.Rally)
				.Append(b.Garrison.Count).Append(me.Capital == b.Id).Append(b.CapturingPlayer)
				.Append(Mathf.FloorToInt(b.CaptureProgress.ToFloat() * 100)).Append(deleteArmed).Append(b.Housed)
				.Append(pct).Append(capitalable && _sim.Player(LocalPlayer).CanAfford(relocateCost)).Append('R').Append(b.Research)
				.Append(':').Append(ResearchPercent(b)).Append('G').Append(_selection.RallyGroupOf(b.Id)).Append('|');
			if (b.Def.IsMine)
			{
				// The miners, the deposit and the yield all change the sig
				sig.Append('M').Append(_sim.Workers.MinersOf(b)).Append(':')
					.Append(b.Deposit >= 0 ? _sim.Resources.Amount(b.Deposit) : -1).Append(':')
					.Append(_sim.Workers.MineRate(b).Raw).Append('|');
			}

			foreach (int queued in b.Queue)
			{
				sig.Append(queued).Append(',');
			}

			string rebuild = sig.ToString();
			if (rebuild == _bottomSig)
			{
				return;
			}

			// The same shape as the unit panel (icon; name, HP bar and numbers; the facts, then)
			_bottomSig = rebuild;
			_bottom.Clear();
			VisualElement row = Ui.El("row", _bottom);
			Ui.Icon(b.Def.Id, "icon--big", row);
			VisualElement bits = Ui.El("grow", row);
			bits.style.marginLeft = 6;
			string theirs = mine ? "" : $"  (player {b.Owner + 1}'s)";
			string capital = me.Capital == b.Id ? "  ·  Capital" : "";
			Ui.Text(b.Def.Name + theirs + capital, "heading", bits);
			VisualElement hp = Ui.El("row", bits);
			VisualElement bar = Ui.Bar(null, hp);
			bar.style.width = 180;
			Ui.SetBar(bar, b.HpFraction.ToFloat(), HealthColour(b.HpFraction.ToFloat()));
			Ui.Text(
				b.Complete
					? $"{b.Hp}/{b.Def.Hp} HP"
					: $"{b.Hp}/{b.Def.Hp} HP   ·   under construction {Mathf.FloorToInt(b.Progress.ToFloat() * 100)}%",
				"muted", hp);

			if (b.Research >= 0 && (mine || LocalPlayer < 0))
			{
				// What is under way shows to its owner and to a spectator only (telling a player what
				// the other one researches would be a leak)
				VisualElement working = Ui.El("row", bits);
				Ui.Ignore(Ui.Icon(_sim.Data.Techs[b.Research].Id, null, working));
				VisualElement progress = Ui.Bar(null, working);
				progress.style.width = 120;
				Ui.SetBar(progress, ResearchPercent(b) / 100f, new Color(0.55f, 0.72f, 0.95f));
				Ui.Text($"Researching {_sim.Data.Techs[b.Research].Name}  {ResearchPercent(b)}%", "muted", working);
				if (mine)
				{
					int id = b.Id;
					Ui.Btn("Cancel",
						() => _selection.Send(Command.CancelResearch(0, id)), null, working).style.marginLeft = 6;
				}
			}

			if (mine)
			{
				VisualElement buttons = Ui.El("row", row);
				if (capitalable)
				{
					Ui.IconBtn("capital", "Make capital " + CostText(relocateCost),
							() => _selection.Send(Command.RelocateCapital(0, b.Id)), null, buttons)
						.SetEnabled(_sim.Player(LocalPlayer).CanAfford(relocateCost));
				}

				if (b.Garrison.Count > 0)
				{
					Ui.IconBtn("ungarrison", $"Ungarrison ({b.Garrison.Count})", () => _selection.Send(Command.Ungarrison(0, b.Id)), null, buttons);
				}

				int idCopy = b.Id;
				if (trains)
				{
					int at = _selection.RallyGroupOf(idCopy);
					Button groupButton = Ui.IconBtn("formation", at == 0 ? "Rally group: none" : $"Rally group {at}",
						() => _selection.CycleRallyGroup(idCopy, Shift), at > 0 ? "btn--lit" : null, buttons);
					_uiHost.Tip(groupButton, () => "Control group new units join (click: next, Shift-click: back)");
				}

				Ui.IconBtn("delete", deleteArmed ? "Click again to delete" : "Delete",
					() => DeleteClicked(idCopy), deleteArmed ? "btn--danger btn--lit" : null, buttons);
			}

			// The facts, after the icon and the name: a farm's worker, a mine's income, a house's pop,
			// the rally, the garrison, and a capture in progress
			List<string> facts = new List<string>();
			if (b.Def.IsFarm && b.Complete)
			{
				facts.Add(b.Farmer >= 0 ? "farmer at work" : "no farmer: right-click it with a worker");
			}
			else if (b.Def.IsMine && b.Complete)
			{
				facts.Add(MineInfo(b));
			}
			else if (b.Def.Pop > 0)
			{
				facts.Add($"houses {b.Def.Pop}");
			}

			if (trains)
			{
				facts.Add(b.Rally == RallyKind.Node ? "rally: gather a resource" : b.Rally == RallyKind.Point ? "rally: a point" : "no rally point");
			}

			if (b.Def.Garrison > 0)
			{
				facts.Add($"garrison {b.Garrison.Count}/{b.Def.Garrison}");
			}

			if (b.CapturingPlayer >= 0)
			{
				facts.Add($"being captured by player {b.CapturingPlayer + 1}: {Mathf.FloorToInt(b.CaptureProgress.ToFloat() * 100)}%");
			}

			if (trains)
			{
				const int QueueColumn = 56;

				// The queue is its own row under the block, a "Queue" label in the small heading style
				VisualElement queueRow = Ui.El("row", _bottom);
				queueRow.style.marginTop = 4;
				Ui.Text("Queue", "small-heading", queueRow).style.width = QueueColumn;

				if (b.Queue.Count == 0)
				{
					Ui.Text(b.Complete ? "empty" : "trains once built", "muted", queueRow);
				}

				for (int slot = 0; slot < b.Queue.Count && slot < queueCap; slot++)
				{
					UnitDef unit = _sim.Data.Units[b.Queue[slot]];
					int slotCopy = slot;
					int id = b.Id;
					// Clicking a queued unit cancels it and gives its cost back
					Button bt = Ui.Btn("", () => _selection.Send(Command.CancelTrain(0, id, slotCopy)), "queue-item", queueRow);
					Ui.Ignore(Ui.Icon(unit.Id, null, bt));
					if (slot == 0)
					{
						// The unit in training carries its progress (empty while waiting for houses)
						VisualElement mini = Ui.Bar(null, bt);
						mini.style.width = 36;
						mini.style.height = 5;
						Ui.SetBar(mini, b.Housed ? 0 : pct / 100f, new Color(0.87f, 0.66f, 0.27f));
						Ui.Ignore(mini);
					}

					string name = unit.Name;
					bool housed = b.Housed && slot == 0;
					_uiHost.Tip(bt, () => $"{name}{(housed ? " (waiting for houses)" : slotCopy == 0 ? $" {pct}%" : "")}\nClick to cancel and get its cost back");
				}

				// The population note follows the queue in its row
				if (b.Housed)
				{
					Ui.Text("Need more houses", "bad bold", queueRow).style.marginLeft = 8;
				}

				// The ordinary facts sit at the row's right, after a grow spacer, in muted text
				Ui.El("grow", queueRow);
				Ui.Text(string.Join("  ·  ", facts), "muted", queueRow);

				// The queue limit and the rally, read small under the queue
				Ui.Text($"Shift: train up to {queueCap}  ·  right-click: rally (resource: gather it; building: clear)", "hint", _bottom).style.marginTop = 2;
			}
			else
			{
				if (facts.Count > 0)
				{
					Ui.Text(string.Join("  ·  ", facts), null, _bottom).style.marginTop = 4;
				}

				Ui.Text(mine
					? (b.Complete && b.HpFraction < Fix64.One ? "Damaged: right-click it with workers to repair  ·  " : "")
						+ (b.Def.Garrison > 0 ? "right-click it with soldiers to garrison (Alt: workers shelter)  ·  " : "")
						+ "Esc: deselect"
					: "Another player's building: right-click it with soldiers to attack  ·  Esc: deselect", "muted", _bottom).style.marginTop = 4;
			}
		}

		/// <summary>How a mine's yield reads: its miners (and how many it takes), the rate for each,
		/// and what is left in the deposit.</summary>
		string MineInfo(Building b)
		{
			int miners = _sim.Workers.MinersOf(b);
			int cap = b.Def.Mine.Workers;
			string resource = b.MineResource.ToString().ToLowerInvariant();
			string rate = _sim.Workers.MineRate(b).ToFloat().ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
			int left = b.Deposit >= 0 ? _sim.Resources.Amount(b.Deposit) : 0;
			string reserve = left > 0 ? $"{left} {resource} left in the deposit, then less for ever" : "digs for ever";
			string who = miners == 0 ? "no miners: right-click it with workers" : $"miners {miners}/{cap}";
			return $"{who} · {rate} {resource}/s each · {reserve}";
		}

		/// <summary>The research bar's number: how far under way (0 when nothing is).</summary>
		int ResearchPercent(Building b)
			=> b.Research >= 0 ? Mathf.FloorToInt(100 * b.ResearchProgress.ToFloat() / Mathf.Max(0.01f, _sim.Data.Techs[b.Research].Time.ToFloat())) : 0;

		/// <summary>The first click arms the delete; a second click on the same building within three
		/// seconds sends it and clears the building selection.</summary>
		void DeleteClicked(int id)
		{
			if (_deleteArmedFor == id && Time.unscaledTime - _deleteArmedAt < 3f)
			{
				_selection.Send(Command.Delete(0, id));
				_selection.ClearBuildingSelection();
				_deleteArmedFor = -1;
				return;
			}

			_deleteArmedFor = id;
			_deleteArmedAt = Time.unscaledTime;
		}
	}
}
