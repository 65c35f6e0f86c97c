#if MONO
global using static WarOfTimes.Launcher.MonoDpi;
#endif
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace WarOfTimes.Launcher;

/// <summary>
/// The .NET APIs the launcher was written against that .NET Framework 4.8 lacks, added as
/// extension members so the callers stay as written. Where the framework has them, its own win.
/// </summary>
internal static class Net48Compat
{
    extension(Math)
    {
        public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
    }

    extension(File)
    {
        public static void Move(string from, string to, bool overwrite)
        {
            if (overwrite)
            {
                File.Delete(to);
            }

            File.Move(from, to);
        }
    }

    extension(Stream stream)
    {
        public void ReadExactly(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                {
                    throw new EndOfStreamException();
                }
            }
        }
    }

    extension<T>(Task<T> task)
    {
        public async Task<T> WaitAsync(TimeSpan timeout) =>
            await Task.WhenAny(task, Task.Delay(timeout)) == task ? await task : throw new TimeoutException();
    }

    extension(ProcessStartInfo info)
    {
        public ArgumentList ArgumentList => new(info);
    }

    // net48 keeps the status only in the message: "... 404 (Not Found)." (Mono: "404 (Not Found)").
    extension(System.Net.Http.HttpRequestException e)
    {
        public HttpStatusCode? StatusCode =>
            Regex.Match(e.Message, @"\b([1-5]\d\d) \(") is { Success: true } m ? (HttpStatusCode)int.Parse(m.Groups[1].Value) : null;
    }
}

/// <summary>
/// Appends each argument to <see cref="ProcessStartInfo.Arguments"/>, escaped as .NET's own ArgumentList does
/// but always in double quotes: Mono splits the line shell-style, where a bare ' or \ is taken apart.
/// </summary>
internal readonly struct ArgumentList(ProcessStartInfo info)
{
    public void Add(string argument)
    {
        var line = new StringBuilder(info.Arguments);
        if (line.Length > 0)
        {
            line.Append(' ');
        }

        line.Append('"');
        for (int i = 0; i < argument.Length; i++)
        {
            int slashes = 0;
            while (i < argument.Length && argument[i] == '\\')
            {
                i++;
                slashes++;
            }

            if (i == argument.Length)
            {
                line.Append('\\', slashes * 2);
            }
            else
            {
                line.Append('\\', argument[i] == '"' ? slashes * 2 + 1 : slashes).Append(argument[i]);
            }
        }

        info.Arguments = line.Append('"').ToString();
    }
}

#if MONO
/// <summary>Mono's WinForms has no <c>Control.DeviceDpi</c>; the screen's DPI stands in for it.</summary>
internal static class MonoDpi
{
    public static int DeviceDpi { get; } = (int)Graphics.FromHwnd(IntPtr.Zero).DpiX;
}
#endif
