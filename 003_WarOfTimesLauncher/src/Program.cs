using Velopack;
using WoT.Settings;

namespace WarOfTimes.Launcher;

internal static class Program
{
    /// <summary>
    /// <c>--just-updated</c> and <c>--play</c> are the launcher's own; every other argument is the
    /// game's and is handed on untouched.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // Velopack's install and update hooks run (and may exit) here, before any window.
        VelopackApp.Build().Run();

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.ThreadException += (_, e) => LauncherLog.Write("Crash", e.Exception);

        bool justUpdated = args.Contains("--just-updated");
        bool autoPlay = args.Contains("--play");
        string[] gameArgs = args.Where(a => a is not ("--just-updated" or "--play")).ToArray();

        LauncherSettings settings = LauncherSettings.Load(LauncherSettings.DefaultPath);
        settings.RunLobby = LobbyOf(gameArgs);

        Application.Run(new MainForm(settings, gameArgs, justUpdated, autoPlay));
    }

    /// <summary>The lobby the game will dial: the last <c>-wotLobby</c> value, as the game reads them; null when none.</summary>
    internal static string? LobbyOf(string[] gameArgs)
    {
        int at = Array.LastIndexOf(gameArgs, "-wotLobby");
        return at >= 0 && at + 1 < gameArgs.Length ? gameArgs[at + 1] : null;
    }
}
