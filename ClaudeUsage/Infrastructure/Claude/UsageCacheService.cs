/*
 * Saves the latest UsageSummary as compact JSON at the path given by DataPaths and reads it back,
 * so a summary is available before any live fetch finishes. Private Cache classes mirror the
 * domain types with settable properties: From converts a domain object to file shape on save, and
 * ToModel and ToSummary convert back on load. TrySave and TryLoad never throw; a failed load
 * yields null and a failed save is only logged at debug level. When DataPaths marks the cache
 * read-only, saving does nothing while loading still works.
 */
using System.IO;
using System.Text.Json;
using ClaudeUsage.Data;
using ClaudeUsage.Usage;
using Microsoft.Extensions.Logging;

namespace ClaudeUsage.Infrastructure.Claude;

/// <summary>
/// Persists the last successful usage snapshot to disk so Compact can render on cold app
/// start before the worker has produced its first live result. Holds durations as seconds
/// because <see cref="UsageBucket.WindowDuration"/> is a <see cref="TimeSpan"/> which doesn't
/// round-trip cleanly through the default System.Text.Json options.
/// </summary>
public sealed class UsageCacheService(DataPaths paths, ILogger<UsageCacheService> logger)
{
    /// <summary>
    /// No converters are registered, which is why CacheBucket flattens durations to seconds.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    private readonly string _cachePath = paths.CachePath;
    /// <summary>
    /// Captured once at construction, so this instance keeps the read-only setting it started with.
    /// </summary>
    private readonly bool _readOnly = paths.CacheIsReadOnly;

    /// <summary>
    /// Returns null for a missing file, unreadable or malformed JSON, or a JSON null body; a
    /// summary that does load always has IsAuthenticated set to true.
    /// </summary>
    public UsageSummary? TryLoad()
    {
        if (!File.Exists(_cachePath))
            return null;

        try
        {
            var json = File.ReadAllText(_cachePath);
            var file = JsonSerializer.Deserialize<CacheFile>(json, JsonOptions);
            if (file is null)
                return null;
            logger.LogDebug("Cache loaded (fetched {FetchedAt})", file.FetchedAt);
            return file.ToSummary();
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Cache load failed");
            return null;
        }
    }

    /// <summary>
    /// The parent folder is created first, then the whole file is overwritten; any failure is
    /// swallowed after a debug log so saving never interrupts the caller.
    /// </summary>
    public void TrySave(UsageSummary summary)
    {
        if (_readOnly)
            return;

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
            var payload = CacheFile.From(summary);
            var json = JsonSerializer.Serialize(payload, JsonOptions);
            File.WriteAllText(_cachePath, json);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Cache save failed");
        }
    }

    private sealed class CacheFile
    {
        public DateTimeOffset FetchedAt { get; set; }
        public CacheBucket? FiveHour { get; set; }
        public CacheBucket? SevenDay { get; set; }
        public CacheBucket? SevenDayOpus { get; set; }
        public CacheExtraUsage? ExtraUsage { get; set; }
        public bool? HasFiveHourLimit { get; set; }
        public List<CacheScopedLimit>? ScopedLimits { get; set; }

        /// <summary>
        /// A summary with no FetchedAt is stamped with the save time, so every stored file carries
        /// a timestamp.
        /// </summary>
        public static CacheFile From(UsageSummary s) => new()
        {
            FetchedAt = s.FetchedAt ?? DateTimeOffset.UtcNow,
            FiveHour = CacheBucket.From(s.FiveHour),
            SevenDay = CacheBucket.From(s.SevenDay),
            SevenDayOpus = CacheBucket.From(s.SevenDayOpus),
            ExtraUsage = CacheExtraUsage.From(s.ExtraUsage),
            HasFiveHourLimit = s.HasFiveHourLimit,
            ScopedLimits = s.ScopedLimits.Select(CacheScopedLimit.From).ToList(),
        };

        /// <summary>
        /// Optional fields fall back to defaults: an absent HasFiveHourLimit becomes true, an
        /// absent ScopedLimits becomes an empty list, and scoped limits with a null or blank
        /// DisplayName are dropped. A file holding only FetchedAt therefore yields three null
        /// buckets, no extra usage, HasFiveHourLimit true and no scoped limits.
        /// </summary>
        public UsageSummary ToSummary() => new(FiveHour?.ToModel(), SevenDay?.ToModel(), SevenDayOpus?.ToModel(), ExtraUsage?.ToModel(), IsAuthenticated: true, FetchedAt)
        {
            HasFiveHourLimit = HasFiveHourLimit ?? true,
            ScopedLimits = ScopedLimits?.Where(l => !string.IsNullOrWhiteSpace(l.DisplayName)).Select(l => l.ToModel()).ToList() ?? [],
        };
    }

    /// <summary>
    /// Stores a scoped limit as its name, utilization, reset time and allowance; the bucket's
    /// window duration is not written.
    /// </summary>
    private sealed class CacheScopedLimit
    {
        public string? DisplayName { get; set; }
        public double Utilization { get; set; }
        public DateTimeOffset? ResetsAt { get; set; }
        public double? AllowancePercentOfWeekly { get; set; }

        public static CacheScopedLimit From(ScopedLimit l) => new()
        {
            DisplayName = l.DisplayName,
            Utilization = l.Bucket.Utilization,
            ResetsAt = l.Bucket.ResetsAt,
            AllowancePercentOfWeekly = l.AllowancePercentOfWeekly,
        };

        /// <summary>
        /// The window comes from ScopedLimit.Window instead of the file, so every restored scoped
        /// limit gets that same duration; ToSummary has already filtered out blank names before
        /// this runs.
        /// </summary>
        public ScopedLimit ToModel() => new(
            DisplayName,
            new UsageBucket(Utilization, ResetsAt, ScopedLimit.Window),
            AllowancePercentOfWeekly);
    }

    private sealed class CacheBucket
    {
        public double Utilization { get; set; }
        public DateTimeOffset? ResetsAt { get; set; }
        /// <summary>
        /// Kept as seconds in a double: a five-hour window saves as 18000 and loads back through
        /// TimeSpan.FromSeconds(18000) as 05:00:00.
        /// </summary>
        public double WindowDurationSeconds { get; set; }

        /// <summary>
        /// A null bucket stays null in both directions, so a limit absent when saving is still
        /// absent after loading.
        /// </summary>
        public static CacheBucket? From(UsageBucket? b) => b is null ? null : new()
        {
            Utilization = b.Utilization,
            ResetsAt = b.ResetsAt,
            WindowDurationSeconds = b.WindowDuration.TotalSeconds,
        };

        public UsageBucket ToModel() => new(Utilization, ResetsAt, TimeSpan.FromSeconds(WindowDurationSeconds));
    }

    private sealed class CacheExtraUsage
    {
        public bool IsEnabled { get; set; }
        public decimal? MonthlyLimit { get; set; }
        public decimal? UsedCredits { get; set; }
        public double? Utilization { get; set; }
        public string? Currency { get; set; }

        /// <summary>
        /// As with CacheBucket, a null value stays null in both directions.
        /// </summary>
        public static CacheExtraUsage? From(ExtraUsageInfo? e) => e is null ? null : new()
        {
            IsEnabled = e.IsEnabled,
            MonthlyLimit = e.MonthlyLimit,
            UsedCredits = e.UsedCredits,
            Utilization = e.Utilization,
            Currency = e.Currency,
        };

        public ExtraUsageInfo ToModel() => new(IsEnabled, MonthlyLimit, UsedCredits, Utilization, Currency);
    }
}
