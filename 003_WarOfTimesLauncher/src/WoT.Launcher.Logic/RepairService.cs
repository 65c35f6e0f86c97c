/*
 * Restores the game files by finding the installed version's full package in the channel's release
 * feed, downloading it to the temp folder and extracting only its entries under the game prefix
 * into the game folder, overwriting what is there. Progress runs 0 to 90 while downloading, then
 * 90 and 100. The package is deleted whether extraction succeeds or throws.
 */
using System.IO.Compression;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace WoT.Launcher.Logic;

/// <summary>
/// Puts the game files back as the installed version shipped them: downloads that version's full
/// package from the feed and extracts its <c>lib/app/Game/</c> over the game folder.
/// </summary>
internal static class RepairService
{
    private const string GamePrefix = "lib/app/Game/";

    public static async Task RunAsync(string feed, string channel, string installedVersion, string gameDir, Action<int, string> progress)
    {
        progress(0, "Looking up version " + installedVersion);
        var source = new SimpleWebSource(feed);
        VelopackAssetFeed releases = await source.GetReleaseFeed(NullVelopackLogger.Instance, null, channel, null, null);
        // Only a full package will do, matched on the exact version string.
        VelopackAsset asset = releases.Assets.FirstOrDefault(a => a.Type == VelopackAssetType.Full && a.Version.ToString() == installedVersion)
            ?? throw new InvalidOperationException($"Version {installedVersion} is not on the {channel} channel any more.");

        string package = Path.Combine(Path.GetTempPath(), asset.FileName);
        // Download percent maps onto 0..90 by integer division: 50 gives 45, 100 gives 90.
        await source.DownloadReleaseEntry(NullVelopackLogger.Instance, asset, package,
            pct => progress(pct * 9 / 10, $"Downloading {asset.FileName}"), CancellationToken.None);

        try
        {
            progress(90, "Restoring the game files");
            using ZipArchive zip = ZipFile.OpenRead(package);
            // An empty Name marks a directory entry; the directories come from CreateDirectory
            // below.
            foreach (ZipArchiveEntry entry in zip.Entries.Where(e => e.FullName.StartsWith(GamePrefix, StringComparison.Ordinal) && e.Name.Length > 0))
            {
                string target = Path.GetFullPath(Path.Combine(gameDir, entry.FullName.Substring(GamePrefix.Length)));
                // The trailing separator keeps a sibling folder from passing: with a game folder
                // of C:\Game, a target in C:\GameX fails.
                string root = Path.GetFullPath(gameDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!target.StartsWith(root, StringComparison.Ordinal))
                    throw new InvalidDataException($"Package entry {entry.FullName} lies outside the game folder.");
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwrite: true);
            }
        }
        finally
        {
            File.Delete(package);
        }

        progress(100, "Done");
    }
}
