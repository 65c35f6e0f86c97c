using WoT.Settings;

namespace WarOfTimes.Launcher;

/// <summary>
/// A plain-text trail next to the settings. When an update or a crash goes wrong this is the
/// evidence left behind.
/// </summary>
internal static class LauncherLog
{
    private static readonly object Gate = new();
    private static readonly string Path_ =
        System.IO.Path.Combine(System.IO.Path.GetDirectoryName(LauncherSettings.DefaultPath)!, "launcher.log");

    private const long MaxBytes = 256 * 1024;

    public static string FilePath => Path_;

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path_)!);

                var info = new System.IO.FileInfo(Path_);
                if (info.Exists && info.Length > MaxBytes)
                {
                    System.IO.File.Move(Path_, Path_ + ".old", overwrite: true);
                }

                System.IO.File.AppendAllText(Path_, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // A broken log must never break the update/launch path.
        }
    }

    public static void Write(string message, Exception e) => Write($"{message}: {e.GetType().Name}: {e.Message}");
}
