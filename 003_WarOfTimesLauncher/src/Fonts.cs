using System.Drawing.Text;
using System.Runtime.InteropServices;

namespace WarOfTimes.Launcher;

/// <summary>
/// The typefaces the launcher was built around: Cinzel for titles and Segoe UI for everything else.
/// Cinzel ships inside the assembly and is loaded into a private collection, so the title type is
/// the same on every Windows machine whether or not a copy of the font is installed there.
/// </summary>
internal static class Fonts
{
    private static PrivateFontCollection? _collection;
    private static FontFamily? _cinzel;
    private static nint _memory;

    public static Font Title(float points)
    {
        try
        {
            _cinzel ??= Load();
            if (_cinzel is not null)
            {
                return new Font(_cinzel, points, FontStyle.Bold);
            }
        }
        catch (Exception e)
        {
            LauncherLog.Write("Title font", e);
        }

        // Falls back to Georgia when the embedded font cannot be read.
        return new Font("Georgia", points, FontStyle.Bold);
    }

    public static bool IsEmbedded(Font font) => _cinzel is not null && font.FontFamily.Equals(_cinzel);

    public static Font Body(float points, FontStyle style = FontStyle.Regular) => new("Segoe UI", points, style);

    private static FontFamily? Load()
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("Cinzel-Bold.ttf");
        if (stream is null)
        {
            return null;
        }

        var data = new byte[stream.Length];
        stream.ReadExactly(data);

        _memory = Marshal.AllocCoTaskMem(data.Length);
        Marshal.Copy(data, 0, _memory, data.Length);

        _collection = new PrivateFontCollection();
        _collection.AddMemoryFont(_memory, data.Length);
        return _collection.Families.Length > 0 ? _collection.Families[0] : null;
    }
}
