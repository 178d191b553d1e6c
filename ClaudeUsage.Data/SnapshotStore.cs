/*
 * Stores each fetched usage reply. Identical bodies share one raw row keyed by their hash, and
 * every call adds a new snapshot row holding the five-hour and seven-day figures parsed from the
 * JSON. Missing or wrongly typed fields become null rather than errors. Each call opens and
 * disposes its own context from the factory.
 */
using System.Globalization;
using System.Text.Json;
using ClaudeUsage.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace ClaudeUsage.Data;

public sealed class SnapshotStore
{
    private readonly IDbContextFactory<UsageDbContext> _contextFactory;

    public SnapshotStore(IDbContextFactory<UsageDbContext> contextFactory) => _contextFactory = contextFactory;

    public void Record(DateTimeOffset fetchedAt, string rawBody)
    {
        var sha256 = UsageBodyHash.Compute(rawBody);

        using var context = _contextFactory.CreateDbContext();

        // Looks up an existing row with the same hash so a repeated body is stored only once and
        // FirstSeenAt keeps the earliest fetch time; SingleOrDefault assumes at most one row per
        // hash.
        var raw = context.RawUsageResponses.SingleOrDefault(r => r.Sha256 == sha256)
            ?? context.RawUsageResponses.Add(new RawUsageResponse { Sha256 = sha256, Body = rawBody, FirstSeenAt = fetchedAt }).Entity;

        var snapshot = new UsageSnapshot { FetchedAt = fetchedAt, RawUsageResponse = raw };

        // Invalid JSON makes Parse throw before SaveChanges, so neither a new raw row nor the
        // snapshot is saved.
        using (var document = JsonDocument.Parse(rawBody))
        {
            var root = document.RootElement;
            var fiveHour = Window(root, "five_hour");
            snapshot.FiveHourUtilization = Number(fiveHour, "utilization");
            snapshot.FiveHourResetsAt = Time(fiveHour, "resets_at");
            snapshot.FiveHourLimitDollars = Number(fiveHour, "limit_dollars");
            snapshot.FiveHourUsedDollars = Number(fiveHour, "used_dollars");
            snapshot.FiveHourRemainingDollars = Number(fiveHour, "remaining_dollars");

            var sevenDay = Window(root, "seven_day");
            snapshot.SevenDayUtilization = Number(sevenDay, "utilization");
            snapshot.SevenDayResetsAt = Time(sevenDay, "resets_at");
            snapshot.SevenDayLimitDollars = Number(sevenDay, "limit_dollars");
            snapshot.SevenDayUsedDollars = Number(sevenDay, "used_dollars");
            snapshot.SevenDayRemainingDollars = Number(sevenDay, "remaining_dollars");
        }

        context.UsageSnapshots.Add(snapshot);
        // One SaveChanges writes the new raw row, if any, and the snapshot together.
        context.SaveChanges();
    }

    /// <summary>
    /// Gives null unless both the root and the named property are JSON objects, so every field read
    /// from that window is null too.
    /// </summary>
    private static JsonElement? Window(JsonElement root, string name)
    {
        return root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var window) && window.ValueKind == JsonValueKind.Object
            ? window
            : null;
    }

    /// <summary>
    /// Only JSON numbers count; "utilization": "42" as a string yields null.
    /// </summary>
    private static double? Number(JsonElement? window, string name)
    {
        return window is { } value && value.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.Number
            ? prop.GetDouble()
            : null;
    }

    /// <summary>
    /// A timestamp without an offset is read as UTC; a non-string value or an unparsable string
    /// gives null.
    /// </summary>
    private static DateTimeOffset? Time(JsonElement? window, string name)
    {
        return window is { } value
            && value.TryGetProperty(name, out var prop)
            && prop.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(prop.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time)
                ? time
                : null;
    }
}
