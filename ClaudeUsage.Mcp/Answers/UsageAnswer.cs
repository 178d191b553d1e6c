/*
 * Builds the get_usage answer from a usage summary: the 5-hour window, the weekly window with its
 * daily cap, the model-scoped weekly limits and extra usage, every time in the given zone and the
 * age of the figures against now.
 */
using ClaudeUsage.Usage;

namespace ClaudeUsage.Mcp.Answers;

/// <summary>
/// The 5-hour window as an answer carries it.
/// </summary>
internal sealed record FiveHourFigures(double Percent, DateTimeOffset? ResetsAt);

internal sealed record UsageAnswer(
    DateTimeOffset FetchedAt,
    int AgeMinutes,
    FiveHourFigures? FiveHour,
    WeeklyFigures? Weekly,
    CapFigures? DailyCap,
    IReadOnlyList<ScopedFigures> ScopedLimits,
    ExtraUsageFigures? ExtraUsage)
{
    public static UsageAnswer From(UsageSummary summary, DateTimeOffset now, TimeZoneInfo zone)
    {
        DateTimeOffset Local(DateTimeOffset value) => TimeZoneInfo.ConvertTime(value, zone);
        DateTimeOffset? LocalOrNull(DateTimeOffset? value) => value is { } v ? Local(v) : null;

        var fetchedAt = summary.FetchedAt ?? now;
        var fiveHour = summary.HasFiveHourLimit && summary.FiveHour is { } five
            ? new FiveHourFigures(Rounding.Percent(five.Utilization), LocalOrNull(five.ResetsAt))
            : null;

        var week = summary.SevenDay;
        var weekly = week is null
            ? null
            : new WeeklyFigures(
                Rounding.Percent(week.Utilization),
                LocalOrNull(week.ResetsAt),
                LocalOrNull(week.ResetsAt - week.WindowDuration));
        var cap = week?.ResetsAt is { } resetsAt ? CapFigures.From(week.Utilization, resetsAt, now) : null;

        var scoped = summary.ScopedLimits
            .Select(s => new ScopedFigures(
                s.DisplayName,
                Rounding.Percent(s.Bucket.Utilization),
                LocalOrNull(s.Bucket.ResetsAt),
                s.AllowancePercentOfWeekly is { } share ? Rounding.Percent(share) : null))
            .ToList();

        var extra = summary.ExtraUsage is not { } pool
            ? null
            : pool.IsEnabled
                ? new ExtraUsageFigures(true, pool.MonthlyLimit, pool.UsedCredits,
                    pool.Utilization is { } used ? Rounding.Percent(used) : null, pool.Currency)
                : new ExtraUsageFigures(false);

        return new UsageAnswer(
            Local(fetchedAt),
            (int)Math.Max(0, (now - fetchedAt).TotalMinutes),
            fiveHour,
            weekly,
            cap is null ? null : cap with { DayEndsAt = Local(cap.DayEndsAt) },
            scoped,
            extra);
    }
}
