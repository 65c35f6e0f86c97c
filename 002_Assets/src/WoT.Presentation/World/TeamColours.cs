/*
 * Maps a player number to one of eight fixed team colours by taking the remainder of the number.
 */
using UnityEngine;

namespace WarOfTimes.Presentation.World
{
    /// <summary>Fixed team palette, indexed by player number; wraps after eight.</summary>
    public static class TeamColours
    {
        private static readonly Color[] Colours =
        {
            new(0.80f, 0.15f, 0.13f), new(0.18f, 0.36f, 0.85f), new(0.95f, 0.80f, 0.15f),
            new(0.20f, 0.65f, 0.25f), new(0.58f, 0.24f, 0.70f), new(0.95f, 0.52f, 0.12f),
            new(0.12f, 0.72f, 0.78f), new(0.92f, 0.92f, 0.92f),
        };

        /// <summary>
        /// Player 9 gives index 1, the second colour.
        /// </summary>
        public static Color For(int player) => Colours[player % Colours.Length];
    }
}
