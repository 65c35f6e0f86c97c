using System.Net.Http;
using WarOfTimes.Launcher;
using WoT.Settings;

namespace WoT.Launcher.Logic;

/// <summary>
/// A text file from the update feed, with the last good copy kept next to the settings so the
/// window has something to show before the feed answers, or when it doesn't.
/// </summary>
internal static class FeedFile
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly string Folder = Path.Combine(Path.GetDirectoryName(LauncherSettings.DefaultPath)!, "feed");

    public static string? Cached(string name)
    {
        string path = Path.Combine(Folder, name);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    /// <summary>The file from <paramref name="feedBase"/>; the cached copy (or null) when that fails.</summary>
    public static async Task<string?> FetchAsync(string feedBase, string name)
    {
        try
        {
            string text = await Http.GetStringAsync(feedBase + name);
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, name), text);
            return text;
        }
        catch (Exception e)
        {
            LauncherLog.Write($"Feed file {feedBase}{name}", e);
            return Cached(name);
        }
    }
}
