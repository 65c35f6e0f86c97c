namespace WoT.Launcher.Logic;

internal static class Banners
{
    private static readonly Random Random = new();

    /// <summary>A banner index in [0, count), never <paramref name="last"/> when there is another.</summary>
    public static int Next(int last, int count)
    {
        if (last < 0 || last >= count || count <= 1)
        {
            // Draws one of count-1 values and steps over last, so with count 4 and last 2 the
            // picks 0, 1, 2 become 0, 1, 3.
            return Random.Next(count);
        }

        int pick = Random.Next(count - 1);
        return pick >= last ? pick + 1 : pick;
    }
}
