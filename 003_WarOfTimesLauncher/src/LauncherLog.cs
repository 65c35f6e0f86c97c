using WoT.Settings;

namespace WarOfTimes.Launcher;

/// <summary>
/// A plain-text trail next to the settings. When an update or a crash goes wrong this is the
/// evidence left behind.
/// </summary>
internal static class LauncherLog
{
    private static readonly object Gate = new();
    private static readonly string LogPath =
        System.IO.Path.Combine(System.IO.Path.GetDirectoryName(LauncherSettings.DefaultPath)!, "launcher.log");

    private const long MaxBytes = 256 * 1024;

    public static string FilePath => LogPath;

    public static void Write(string message)
    {
        try
        {
            // This serialises writers inside this process only.
            lock (Gate)
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LogPath)!);

                var info = new System.IO.FileInfo(LogPath);
                // Past 256 KiB the log becomes launcher.log.old, replacing any earlier .old. So at
                // most the current file plus one old file exist.
                if (info.Exists && info.Length > MaxBytes)
                {
                    System.IO.File.Move(LogPath, LogPath + ".old", overwrite: true);
                }

                System.IO.File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // A broken log must never break the update/launch path.
        }
    }

    /// <summary>
    /// Only the exception type and message are kept, with no stack trace.
    /// </summary>
    public static void Write(string message, Exception e) => Write($"{message}: {e.GetType().Name}: {e.Message}");
}
