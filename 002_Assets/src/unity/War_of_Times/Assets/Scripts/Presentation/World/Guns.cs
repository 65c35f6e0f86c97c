using WarOfTimes.Data;

namespace WarOfTimes.Presentation.World
{
    /// <summary>
    /// Classifies which unit kinds carry a gun, from the data:
    ///
    /// <list type="bullet">
    ///   <item><b>Musket</b> — ranged pierce units from the gunpowder era on.</item>
    ///   <item><b>Cannon</b> — siege attackers from the gunpowder era on, and
    ///   ranged naval units of that time.</item>
    /// </list>
    ///
    /// Any unit whose attack has a minimum range fires lobbed shots.
    /// </summary>
    public static class Guns
    {
        public const int None = 0;
        public const int Musket = 1;
        public const int Cannon = 2;

        private static GameData s_data;
        private static int[] s_byKind;
        private static bool[] s_lobbed;

        /// <summary>
        /// <see cref="None"/>, <see cref="Musket"/> or <see cref="Cannon"/>.
        /// Lazily derived from the data and re-derived when the data changes.
        /// </summary>
        public static int Of(GameData data, int kind)
        {
            if (data == null || kind < 0 || kind >= data.Units.Count) return None;
            if (s_data != data) Build(data);
            return s_byKind[kind];
        }

        /// <summary>True when this kind's attack has a minimum range, so its shots are lobbed.</summary>
        public static bool Lobbed(GameData data, int kind)
        {
            if (data == null || kind < 0 || kind >= data.Units.Count) return false;
            if (s_data != data) Build(data);
            return s_lobbed[kind];
        }

        private static void Build(GameData data)
        {
            s_data = data;
            s_byKind = new int[data.Units.Count];
            s_lobbed = new bool[data.Units.Count];
            for (int i = 0; i < data.Units.Count; i++)
                s_lobbed[i] = data.Units[i].Attack != null && data.Units[i].Attack.HasMinRange;
            int gunpowder = -1;
            for (int e = 0; e < data.Eras.Count; e++)
                if (data.Eras[e].Id == "gunpowder") gunpowder = e;
            if (gunpowder < 0) return;
            for (int i = 0; i < data.Units.Count; i++)
            {
                var def = data.Units[i];
                var attack = def.Attack;
                if (attack == null || def.Era < gunpowder) continue;
                if (attack.Type == DamageType.Blast || (def.Naval && attack.IsRanged))
                    s_byKind[i] = Cannon;
                else if (attack.IsRanged && attack.Type == DamageType.Pierce)
                    s_byKind[i] = Musket;
            }
        }
    }
}
