using System.Text.RegularExpressions;

namespace WoT.Launcher.Logic;

internal sealed class PatchNote(string heading, string body)
{
    public string Heading { get; } = heading;
    public string Body { get; } = body;
}

/// <summary>
/// The feed's <c>patchnotes.md</c>: every Markdown heading starts a note, newest first, and its
/// body runs to the next heading. Anything above the first heading is not a note.
/// </summary>
internal static class PatchNotes
{
    public static IReadOnlyList<PatchNote> Parse(string? markdown)
    {
        var notes = new List<PatchNote>();
        string? heading = null;
        var body = new List<string>();

        foreach (string line in (markdown ?? "").Replace("\r", "").Split('\n').Append("#"))
        {
            if (!line.StartsWith("#", StringComparison.Ordinal))
            {
                body.Add(line);
                continue;
            }

            if (heading is not null)
            {
                notes.Add(new PatchNote(heading, string.Join("\n", body).Trim()));
            }

            heading = line.TrimStart('#').Trim();
            body.Clear();
        }

        return notes;
    }

    /// <summary>A note's body as the notes box shows it: bullets, and no Markdown marks.</summary>
    public static string ToPlainText(string body)
    {
        string text = Regex.Replace(body, @"^[ \t]*[-*+][ \t]+", "• ", RegexOptions.Multiline);
        text = Regex.Replace(text, @"\[([^\]]*)\]\([^)]*\)", "$1");
        text = Regex.Replace(text, @"(\*\*|__|\*|`)(.+?)\1", "$2");
        return text.Replace("\n", Environment.NewLine);
    }
}
