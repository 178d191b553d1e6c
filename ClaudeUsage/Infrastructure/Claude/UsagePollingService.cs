/*
 * Runs as a hosted loop that fetches usage once a minute, starting 30 seconds after launch. It
 * also refreshes 500 ms after the credentials file is created or written. Every fetch result goes
 * through Apply. On success Apply updates Latest, the cache and the snapshots, and on transient
 * failures it keeps the old data. After three sign-in failures in a row, once the last success is
 * at least ten minutes old, it drops the five-hour bucket, marks the summary signed out and may
 * start a silent token refresh. Latest starts from the cache, each Apply raises LatestChanged, and
 * the tray is re-rendered only when Latest actually changes.
 */
using ClaudeUsage.Data;
using ClaudeUsage.Infrastructure.Claude.Models;
using ClaudeUsage.Infrastructure.Settings;
using ClaudeUsage.Infrastructure.Tray;
using ClaudeUsage.Usage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ClaudeUsage.Infrastructure.Claude;

/// <summary>
/// Polls the usage endpoint on a fixed interval, refreshes early when the credentials file changes,
/// and keeps the last known data when a poll fails.
/// </summary>
public sealed class UsagePollingService : BackgroundService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan ReauthStaleAfter = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Entering the re-auth state needs both this streak and ReauthStaleAfter to hold at the same
    /// time.
    /// </summary>
    private const int AuthBlockedThreshold = 3;

    private readonly ClaudeUsageReader _reader;
    private readonly UsageCacheService _cache;
    private readonly SnapshotStore _snapshots;
    private readonly TrayService _tray;
    private readonly UserSettingsService _settings;
    private readonly ILogger<UsagePollingService> _logger;
    /// <summary>
    /// Each distinct note is logged only once per process run; the lock keeps the set safe
    /// whichever thread runs Apply.
    /// </summary>
    private readonly HashSet<string> _seenNotes = new(StringComparer.Ordinal);

    /// <summary>
    /// Counts consecutive auth-blocked results; only an Ok result resets it, and transient results
    /// leave it as it is.
    /// </summary>
    private int _authBlockedStreak;
    /// <summary>
    /// Makes the silent refresh start at most once per blocked stretch, until the next Ok result
    /// clears it.
    /// </summary>
    private bool _reauthTriggered;
    private DateTimeOffset? _lastSuccessfulFetchUtc;
    private readonly SemaphoreSlim _applyGate = new(1, 1);

    public UsagePollingService(
        ClaudeUsageReader reader,
        UsageCacheService cache,
        SnapshotStore snapshots,
        TrayService tray,
        UserSettingsService settings,
        ILogger<UsagePollingService> logger)
    {
        _reader = reader;
        _cache = cache;
        _snapshots = snapshots;
        _tray = tray;
        _settings = settings;
        _logger = logger;
        // Seeding from the cache lets the tray show the last data before the first poll, and
        // staleness is counted from the cached fetch time, or is null if there is none.
        Latest = cache.TryLoad();
        _lastSuccessfulFetchUtc = Latest?.FetchedAt;
    }

    public UsageSummary? Latest { get; private set; }

    public event EventHandler? LatestChanged;

    public Task RefreshNowAsync(CancellationToken cancellationToken = default) =>
        FetchAndApplyAsync(cancellationToken);

    private async Task FetchAndApplyAsync(CancellationToken cancellationToken)
    {
        var result = await _reader.GetUsageSummaryAsync(cancellationToken);
        // The poll loop, the watcher tasks and the dashboard can all reach Apply; one runs at a
        // time, so the streak, the re-auth flag and Latest are not changed concurrently.
        await _applyGate.WaitAsync(cancellationToken);
        try
        {
            Apply(result);
        }
        finally
        {
            _applyGate.Release();
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        StartCredentialsWatcher(stoppingToken);
        _tray.Render(Latest);

        // The first poll waits 30 seconds; a credentials change can trigger a refresh sooner.
        await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                _logger.LogDebug("Polling usage");
                await RefreshNowAsync(stoppingToken);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                // The filter logs failures only while running, and the loop goes on; during
                // shutdown the exception escapes and ends the loop.
                _logger.LogWarning(ex, "Usage poll failed");
            }

            await Task.Delay(PollInterval, stoppingToken);
        }
    }

    private void StartCredentialsWatcher(CancellationToken stoppingToken)
    {
        // If the folder is missing at startup, no watcher is ever made and changes are seen only
        // by the polls.
        var directory = Path.GetDirectoryName(ClaudeUsageReader.CredentialsPath);
        if (directory is null || !Directory.Exists(directory))
        {
            return;
        }

        var watcher = new FileSystemWatcher(directory, Path.GetFileName(ClaudeUsageReader.CredentialsPath))
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
            EnableRaisingEvents = true,
        };

        // A burst of events cancels each pending delay, so only the last one refreshes, 500 ms
        // later. The refresh itself runs on stoppingToken, so once it has started, a later event
        // cannot cancel it.
        CancellationTokenSource? debounce = null;

        void OnChanged(object sender, FileSystemEventArgs e)
        {
            debounce?.Cancel();
            // Disposing the cancelled source removes its registration on stoppingToken.
            debounce?.Dispose();
            debounce = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            var token = debounce.Token;

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(500, token);
                    _logger.LogInformation("Credentials file changed — refreshing");
                    await RefreshNowAsync(stoppingToken);
                }
                catch (OperationCanceledException)
                {
                }
            }, token);
        }

        watcher.Changed += OnChanged;
        watcher.Created += OnChanged;

        // The watcher lives until the service stops; it is disposed here and never before.
        stoppingToken.Register(() =>
        {
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
        });
    }

    internal void Apply(UsageFetchResult result)
    {
        var previous = Latest;

        switch (result.Status)
        {
            case UsageFetchStatus.Ok:
                _authBlockedStreak = 0;
                _reauthTriggered = false;
                // An Ok result carries a summary, and a missing FetchedAt falls back to the
                // current time.
                _lastSuccessfulFetchUtc = result.Summary!.FetchedAt ?? DateTimeOffset.UtcNow;
                Latest = result.Summary;
                _cache.TrySave(result.Summary);
                // A snapshot failure is caught inside RecordSnapshot, so the new data still
                // reaches the cache, the log and the tray.
                RecordSnapshot(_lastSuccessfulFetchUtc.Value, result.RawBody);
                LogNewNotes(result.Notes);
                _logger.LogInformation(
                    "Apply: usage updated (5h={FiveHour:F0}% 7d={SevenDay:F0}%)",
                    result.Summary.FiveHour?.Utilization ?? 0d,
                    result.Summary.SevenDay?.Utilization ?? 0d);
                break;

            // These statuses neither raise nor reset the auth streak.
            case UsageFetchStatus.CredentialsUnreadable:
            case UsageFetchStatus.TransientApiError:
            case UsageFetchStatus.RateLimited:
                _logger.LogInformation("Apply: transient result ({Status}) — keeping last known data", result.Status);
                break;

            case UsageFetchStatus.Unauthorized:
            case UsageFetchStatus.NoCredentials:
            case UsageFetchStatus.TokenExpired:
                _authBlockedStreak++;
                // It counts as stale when there has never been a success, or when the last one was
                // ten or more minutes ago. With one-minute polls after a good fetch, the third
                // failure reaches a streak of 3 but is only about three minutes old, so the switch
                // waits until ten minutes have passed.
                var stale = _lastSuccessfulFetchUtc is null
                    || DateTimeOffset.UtcNow - _lastSuccessfulFetchUtc.Value >= ReauthStaleAfter;

                if (_authBlockedStreak >= AuthBlockedThreshold && stale)
                {
                    _logger.LogWarning(
                        "Apply: token cannot refresh ({Status}) after {Streak} consecutive polls, last good {Since:u} — entering re-auth state, preserving 7-day window",
                        result.Status,
                        _authBlockedStreak,
                        _lastSuccessfulFetchUtc);

                    // The weekly bucket and scoped limits are kept, and FetchedAt is pinned to the
                    // last success, so repeated failures produce an equal record.
                    Latest = Latest is not null
                        ? Latest with { FiveHour = null, IsAuthenticated = false, FetchedAt = _lastSuccessfulFetchUtc }
                        : new UsageSummary(null, null, null, null, false, _lastSuccessfulFetchUtc, true);

                    if (!_reauthTriggered)
                    {
                        _reauthTriggered = true;
                        if (_settings.StaleSessionAction == StaleSessionAction.AutoLaunch)
                        {
                            _logger.LogInformation("StaleSessionAction=AutoLaunch — running a silent Claude refresh to renew the Windows token");
                            ClaudeSessionLauncher.RefreshTokenSilently();
                        }
                    }
                }
                else
                {
                    _logger.LogInformation(
                        "Apply: auth-blocked signal {Streak}/{Threshold} ({Status}), stale={Stale} — keeping last known data for now",
                        _authBlockedStreak,
                        AuthBlockedThreshold,
                        result.Status,
                        stale);
                }
                break;
        }

        // Because record equality holds across repeated identical results, the tray skips
        // re-rendering; LatestChanged still fires after every result, transient ones included.
        if (!Equals(Latest, previous))
        {
            _tray.Render(Latest);
        }

        LatestChanged?.Invoke(this, EventArgs.Empty);
    }

    private void LogNewNotes(IReadOnlyList<string> notes)
    {
        foreach (var note in notes)
        {
            bool isNew;
            lock (_seenNotes)
            {
                isNew = _seenNotes.Add(note);
            }

            if (isNew)
            {
                _logger.LogInformation("{Note}", note);
            }
        }
    }

    private void RecordSnapshot(DateTimeOffset fetchedAt, string? rawBody)
    {
        try
        {
            _snapshots.Record(fetchedAt, rawBody);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not store the usage snapshot; keeping usage display as is");
        }
    }
}
