using Newtonsoft.Json;

namespace WoT.Settings;

/// <summary>
/// What the launcher remembers between runs, as JSON in the player's local app data. The log and
/// the feed cache live in the same folder.
/// </summary>
internal sealed class LauncherSettings
{
    public static readonly string DefaultPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "War of Times", "launcher.json");

    /// <summary>"stable" or "beta": the Velopack channel updates come from.</summary>
    public string Channel { get; set; } = "stable";

    /// <summary>An update feed tried before the built-in one (a mirror, or a test feed).</summary>
    public string? Feed { get; set; }

    /// <summary>
    /// The lobby the server light asks, as host[:port]: by default the one the game dials when it is
    /// given no -wotLobby (its <c>_lobbyAddress</c>).
    /// </summary>
    public string Lobby { get; set; } = "203.0.113.10:37325";

    /// <summary>This run's -wotLobby, which the game will dial, so the light asks it instead; never saved.</summary>
    [JsonIgnore]
    public string? RunLobby { get; set; }

    /// <summary>The banner shown last time, so the next launch shows another.</summary>
    public int LastBanner { get; set; } = -1;

    /// <summary>The saved settings; the defaults when there are none or they can't be read.</summary>
    public static LauncherSettings Load(string path)
    {
        try
        {
            return JsonConvert.DeserializeObject<LauncherSettings>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }

    public bool Save(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
