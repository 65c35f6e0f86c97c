using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace WarOfTimes.Launcher;

/// <summary>Thin, exception-driven wrapper over the Velopack SDK update manager for a
/// single feed and channel.</summary>
internal sealed class UpdateService
{
    readonly UpdateManager _manager;
    public string Feed { get; }

    public UpdateService(string feedUrl, string channel)
    {
        Feed = feedUrl;
        _manager = new UpdateManager(feedUrl,
            new UpdateOptions { ExplicitChannel = channel, AllowVersionDowngrade = true }, locator: null);
    }

    public bool IsInstalled => _manager.IsInstalled;
    public string? InstalledVersion => _manager.CurrentVersion?.ToString();

    public async Task<UpdateInfo?> CheckAsync(TimeSpan timeout) =>
        await _manager.CheckForUpdatesAsync().WaitAsync(timeout);

    public Task DownloadAsync(UpdateInfo info, Action<int> percent) =>
        _manager.DownloadUpdatesAsync(info, percent);

    /// <summary>Exits this process and applies the update; Velopack's updater waits for our
    /// PID to exit, swaps files, and relaunches via <paramref name="restartArgs"/>.</summary>
    public void ApplyAndRestart(UpdateInfo info, string[] restartArgs)
    {
        _manager.WaitExitThenApplyUpdates(info.TargetFullRelease, silent: true,
            restart: true, restartArgs: restartArgs);
        Environment.Exit(0);
    }

    public static string TargetVersion(UpdateInfo info) => info.TargetFullRelease.Version.ToString();

    public static long DownloadSize(UpdateInfo info)
    {
        if (info.DeltasToTarget.Length == 0) return info.TargetFullRelease.Size;
        long size = 0;
        foreach (var d in info.DeltasToTarget) size += d.Size;
        return size;
    }
}
