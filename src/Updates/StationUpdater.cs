using Velopack;
using Velopack.Sources;

namespace ScanStation.Updates;

/// <summary>
/// Keeps the station current from the server's feed (<c>{server}/downloads/scan-station/</c>).
/// A live station updates nothing mid-run: the download parks and the update is applied once the
/// app has exited, so an operator never loses their place.
///
/// When local starts are allowed, updates are skipped entirely and the running build stays.
/// </summary>
public sealed class StationUpdater
{
    private readonly string? _feed;
    private UpdateManager? _manager;
    private UpdateInfo? _ready;

    public StationUpdater(Uri start, bool allowLocal) => _feed = FeedFor(start, allowLocal);

    /// <summary>Feed address for the start page's origin, or null when updates are skipped.</summary>
    public static string? FeedFor(Uri start, bool allowLocal) =>
        allowLocal
            ? null // never self-update in development — the installed copy is the app
            : new Uri(start, "/downloads/scan-station/").ToString();

    /// <summary>
    /// Checks for, and downloads, an update; parks it for close. Never throws — a station with no
    /// network or a mid-push feed just keeps its build.
    /// </summary>
    public async Task CheckAsync()
    {
        if (_feed is null) return;
        try
        {
            var manager = new UpdateManager(new SimpleWebSource(_feed));
            if (!manager.IsInstalled) return; // dev run from the build output, nothing to update
            var update = await manager.CheckForUpdatesAsync();
            if (update is null) return;
            await manager.DownloadUpdatesAsync(update);
            _manager = manager;
            _ready = update;
        }
        catch
        {
            // Network flakiness must never block scanning.
        }
    }

    /// <summary>
    /// Stage the downloaded update: swapped in silently when the process exits, without a restart.
    /// </summary>
    public void ApplyOnClose()
    {
        if (_manager is null || _ready is null) return;
        try
        {
            _manager.WaitExitThenApplyUpdates(_ready.TargetFullRelease, silent: true, restart: false);
        }
        catch
        {
            // A failed handoff just leaves the current version running.
        }
    }
}
