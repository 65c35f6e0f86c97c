using WoT.Settings;

namespace WoT.Launcher.Logic;

internal static class Feeds
{
    public const string Default = "https://updates.example/";

    /// <summary>
    /// The update feeds to try, in order, each ending in '/'. An override (WOT_FEED_URL) is the
    /// only one tried, so a test feed never falls through to the live one.
    /// </summary>
    public static IReadOnlyList<string> Candidates(LauncherSettings settings, string? envOverride)
    {
        string?[] feeds = string.IsNullOrWhiteSpace(envOverride) ? [settings.Feed, Default] : [envOverride];
        return feeds.Where(f => !string.IsNullOrWhiteSpace(f)).Select(f => f!.Trim().TrimEnd('/') + "/").Distinct().ToList();
    }
}
