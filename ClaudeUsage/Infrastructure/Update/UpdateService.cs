/*
 * Checks a fixed web feed for a newer version through Velopack, downloads it, and keeps it as the
 * pending update. The pending update is set only after its download finishes. Both ways of
 * applying it, restarting now or applying after exit, do nothing until one exists. Any failure
 * while checking or downloading is logged and reported as null.
 */
using Microsoft.Extensions.Logging;
using Velopack;
using Velopack.Sources;

namespace ClaudeUsage.Infrastructure.Update;

/// <summary>
/// Wraps the Velopack <see cref="UpdateManager"/> and pulls updates from the static feed.
/// </summary>
public sealed class UpdateService : IUpdateService
{
    // Static feed. Velopack's SimpleWebSource appends RELEASES itself,
    // so this base URL needs the trailing slash; leaving it off drops the final path segment.
    private const string UpdateFeedUrl = "https://updates.example/claude-usage/feed/";

    private readonly UpdateManager _manager;
    private readonly ILogger<UpdateService> _logger;
    private UpdateInfo _pendingUpdate;

    public event EventHandler PendingUpdateChanged;

    /// <summary>
    /// When false, CheckAndDownloadAsync returns null without contacting the feed.
    /// </summary>
    public bool IsInstalled => _manager.IsInstalled;

    /// <summary>
    /// Null until a download has completed.
    /// </summary>
    public string PendingUpdateVersion => _pendingUpdate?.TargetFullRelease.Version.ToString();

    public UpdateService(ILogger<UpdateService> logger)
    {
        _logger = logger;

        var source = new SimpleWebSource(UpdateFeedUrl);
        _manager = new UpdateManager(source);
    }

    /// <summary>
    /// Checks the feed and downloads the update if one is available. The download itself never
    /// restarts: <see cref="RestartToApplyUpdate"/> applies the staged update immediately and
    /// <see cref="ApplyPendingUpdateOnExit"/> applies it on the next exit.
    /// </summary>
    /// <returns>
    /// The version that now needs a restart to take effect, or null when nothing new is available.
    /// A return only when the download succeeded: a version that cannot be downloaded is never
    /// reported, so a banner can only ever appear on top of a real staged update.
    /// </returns>
    public async Task<string> CheckAndDownloadAsync()
    {
        if (!IsInstalled)
        {
            _logger.LogDebug("Skipping update check — not running from a Velopack install");
            return null;
        }

        try
        {
            var update = await _manager.CheckForUpdatesAsync();
            if (update is null)
            {
                _logger.LogDebug("No newer version available");
                return null;
            }

            _logger.LogDebug("Found update {Version}, downloading", update.TargetFullRelease.Version);
            await _manager.DownloadUpdatesAsync(update);
            // Set only after DownloadUpdatesAsync completes; if the download throws, the catch
            // below leaves any earlier pending update in place.
            _pendingUpdate = update;
            // Subscribers are notified only once _pendingUpdate holds the new update, so
            // PendingUpdateVersion already returns its version.
            PendingUpdateChanged?.Invoke(this, EventArgs.Empty);
            return update.TargetFullRelease.Version.ToString();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Update check failed");
            return null;
        }
    }

    public void RestartToApplyUpdate()
    {
        if (_pendingUpdate is not null)
        {
            // Applies the staged update and restarts the app; with no staged update nothing
            // happens.
            _manager.ApplyUpdatesAndRestart(_pendingUpdate);
        }
    }

    public void ApplyPendingUpdateOnExit()
    {
        if (_pendingUpdate is not null)
        {
            // Velopack waits for this process to exit and then applies the staged update.
            _manager.WaitExitThenApplyUpdates(_pendingUpdate);
        }
    }
}
