using Newtonsoft.Json;

namespace WoT.Launcher.Logic;

/// <summary>
/// The day's links from the feed's <c>links.json</c>, e.g. <c>{"discord": "https://…", "bugs": "https://…"}</c>.
/// A link that is missing, or not a web address, is null and its button says "Coming soon".
/// </summary>
internal sealed class Links
{
    public string? Discord { get; set; }
    public string? Bugs { get; set; }

    public static Links Parse(string? json)
    {
        Links links;
        try
        {
            links = JsonConvert.DeserializeObject<Links>(json ?? "") ?? new();
        }
        catch (JsonException)
        {
            return new();
        }

        // Only web pages are opened: the addresses are handed to the shell.
        links.Discord = Web(links.Discord);
        links.Bugs = Web(links.Bugs);
        return links;
    }

    private static string? Web(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) ? url : null;
}
