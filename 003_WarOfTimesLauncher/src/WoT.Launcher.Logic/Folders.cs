/*
 * Locates the launcher's folders and opens folders and links through the operating system. Open
 * creates a folder first so there is always something to show. OpenLink ignores null. Both go
 * through Shell, which logs a failed open instead of throwing.
 */
using System.Diagnostics;
using WarOfTimes.Launcher;

namespace WoT.Launcher.Logic;

internal static class Folders
{
    public static string Replays => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "War of Times", "Replays");

    /// <summary>A Velopack install runs from <c>root/current/</c>, with <c>Update.exe</c> in the root.</summary>
    public static string InstallRoot
    {
        get
        {
            // The trailing separator is trimmed because GetDirectoryName of a path ending in one
            // would return that same folder, not its parent.
            string dir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string? parent = Path.GetDirectoryName(dir);
            // When run from root/current/, Update.exe sits in root, so root is returned; without
            // it, as in a development build, the launcher's own folder is returned.
            return parent is not null && File.Exists(Path.Combine(parent, "Update.exe")) ? parent : dir;
        }
    }

    public static void Open(string dir)
    {
        Directory.CreateDirectory(dir);
        Shell(dir);
    }

    public static void OpenLink(string? url)
    {
        if (url is not null)
        {
            Shell(url);
        }
    }

    /// <summary>The shell opens it on Windows; elsewhere (Mono) that fails, and xdg-open does it.</summary>
    private static void Shell(string target)
    {
        try
        {
            var info = Environment.OSVersion.Platform == PlatformID.Win32NT
                ? new ProcessStartInfo(target) { UseShellExecute = true }
                : new ProcessStartInfo("xdg-open") { UseShellExecute = false };
            if (!info.UseShellExecute)
            {
                info.ArgumentList.Add(target);
            }

            Process.Start(info)?.Dispose();
        }
        catch (Exception e)
        {
            LauncherLog.Write("Could not open " + target, e);
        }
    }
}
