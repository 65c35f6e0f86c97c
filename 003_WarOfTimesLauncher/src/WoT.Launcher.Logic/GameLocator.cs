namespace WoT.Launcher.Logic;

internal static class GameLocator
{
    /// <summary>
    /// The game to start: <paramref name="overridePath"/> (WOT_GAME_EXE) when that file exists,
    /// else the player in <c>Game/</c> beside the launcher, which Unity builds as
    /// <c>Name.exe</c> next to <c>Name_Data/</c>. Null when there is none.
    /// </summary>
    public static string? Find(string baseDir, string? overridePath)
    {
        if (!string.IsNullOrEmpty(overridePath) && File.Exists(overridePath))
        {
            return Path.GetFullPath(overridePath);
        }

        string game = Path.Combine(baseDir, "Game");
        return Directory.Exists(game)
            ? Directory.GetFiles(game, "*.exe").FirstOrDefault(exe => Directory.Exists(Path.ChangeExtension(exe, null) + "_Data"))
            : null;
    }
}
