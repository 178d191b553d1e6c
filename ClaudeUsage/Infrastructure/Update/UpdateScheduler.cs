/*
 * Checks for updates in the background, once 30 seconds after start and then every six hours. Each
 * pass re-reads the settings, so turning automatic checks off skips passes without stopping the
 * loop. A pass records the check time, and when automatic install is on it restarts into a
 * downloaded update at once.
 */
using ClaudeUsage.Infrastructure.Settings;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ClaudeUsage.Infrastructure.Update;

/// <summary>
/// Background service that periodically checks for and downloads new versions.
/// The first check fires after a startup delay so the app finishes launching first.
/// </summary>
public sealed class UpdateScheduler(
    IUpdateService updateService,
    UserSettingsService settingsService,
    ILogger<UpdateScheduler> logger) : BackgroundService
{
    private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Delay(InitialDelay, stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            if (settingsService.AutoCheckUpdates)
            {
                logger.LogDebug("Running scheduled update check");

                try
                {
                    // LastCheckedAt is written once this call returns without throwing, whether or
                    // not it found a version.
                    var restartVersion = await updateService.CheckAndDownloadAsync();
                    settingsService.LastCheckedAt = DateTimeOffset.Now;

                    if (restartVersion is not null)
                    {
                        logger.LogInformation("Update {Version} available", restartVersion);

                        if (settingsService.AutoInstallUpdates)
                        {
                            logger.LogInformation("Auto-installing update {Version}", restartVersion);
                            updateService.RestartToApplyUpdate();
                        }
                    }
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    // The filter lets exceptions raised during shutdown end the loop instead of
                    // being logged as failed checks.
                    logger.LogWarning(ex, "Scheduled update check failed");
                }
            }

            // Cancellation during either delay throws and ends ExecuteAsync, which is how the
            // service stops.
            await Task.Delay(CheckInterval, stoppingToken);
        }
    }
}
