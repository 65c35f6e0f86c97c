using System;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;
using WarOfTimes.AI;
using WarOfTimes.Presentation.UI;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Map;
using FogMode = WarOfTimes.Sim.Vision.FogMode;

namespace WarOfTimes.Presentation.Match
{
	public sealed partial class MatchRunner : MonoBehaviour
	{
		private static readonly int[] SeatCounts = { 2, 3, 4, 5, 6, 7, 8 };

		/// <summary>
		/// The match options of the single player and multiplayer pages, the menu's way to the
		/// settings the -wot* arguments give: map size, seats, humans (multiplayer only), fog,
		/// start, seed, and each AI seat's level and personality. Rebuilt only when one of them
		/// changed, so a click's new choice shows lit the frame after.
		/// </summary>
		private void UpdateMatchOptions()
		{
			bool multiplayer = _page != MenuPage.Skirmish;
			int humans = multiplayer ? _humans : 1;   // single player: one human, the rest AI
			var sig = new StringBuilder().Append(_page).Append(_size).Append(_players).Append(humans)
				.Append(_fog).Append(_start).Append(_seed).Append('|');
			for (int i = humans; i < _players; i++) sig.Append(_aiLevels[i]).Append(_aiPersonalities[i]).Append(',');
			if (sig.ToString() == _optionsSig) return;
			_optionsSig = sig.ToString();

			_menuOptions.Clear();
			VisualElement Row(string label)
			{
				VisualElement row = Ui.El("row", _menuOptions);
				Ui.Text(label, "label-col", row);
				return row;
			}

			T[] Values<T>() where T : struct, Enum => Enum.GetValues(typeof(T)).Cast<T>().ToArray();

			Choices(Row("Map size"), Values<MapSize>(), _size, SetSize);
			Choices(Row("Players"), SeatCounts, _players, SetSeats);
			if (multiplayer)
				Choices(Row("Humans"), Array.FindAll(SeatCounts, n => n <= _players), _humans, SetHumans);
			Choices(Row("Fog"), Values<FogMode>(), _fog, SetFog);
			Choices(Row("Start"), Values<StartMode>(), _start, SetStart);

			VisualElement seed = Row("Map seed");
			Ui.Text(_seed.ToString(), "grow", seed);
			Ui.Btn("New map", RollSeed, parent: seed).style.width = 100f;

			// null is the -wotAi "off" (an empty seat) and the -wotAiPersonality "random"
			AIDifficulty?[] levels = Values<AIDifficulty>().Select(v => (AIDifficulty?)v).Prepend(null).ToArray();
			AIPersonality?[] personalities =
				Values<AIPersonality>().Select(v => (AIPersonality?)v).Prepend(null).ToArray();
			for (int i = humans; i < _players; i++)
			{
				int s = i;
				VisualElement row = Row($"Player {s + 1}");
				Choices(row, levels, _aiLevels[s], v => _aiLevels[s] = v, v => v?.ToString() ?? "Off");
				if (_aiLevels[s] != null)
					Choices(row, personalities, _aiPersonalities[s], v => _aiPersonalities[s] = v,
						v => v?.ToString() ?? "Random");
			}
		}
	}
}
