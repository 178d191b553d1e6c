/*
 * Turns the share of the weekly allowance already used, the reset time and the current time into
 * today's cap, what is left of it, when today ends, and an even hourly and daily pace for the
 * rest. Every figure passes through Rounding.
 */
namespace ClaudeUsage.Mcp.Answers;

/// <summary>
/// Today's slice of the weekly allowance: 100% over 7 days, so a day is worth its number of days
/// over seven and the last is worth the whole 100. Also names what remains today and the rate per
/// hour and per day that spends the rest of the allowance evenly until the reset.
/// </summary>
internal sealed record CapFigures(
    int Day,
    double CapPercent,
    double LeftTodayPercent,
    DateTimeOffset DayEndsAt,
    double? AllowancePerHourPercent,
    double? AllowancePerDayPercent)
{
    /// <summary>The reset is exactly seven days after the window opened, so each day's start and end
    /// follow from the reset time by arithmetic.</summary>
    public static readonly TimeSpan WeeklyWindow = TimeSpan.FromDays(7);

    public static CapFigures From(double weeklyPercent, DateTimeOffset resetsAt, DateTimeOffset now)
    {
        var windowOpenedAt = resetsAt - WeeklyWindow;
        // Day numbers start at 1. If now is 2.5 days after the window opened, the floor is 2, so
        // this is day 3 and the cap is 300/7, which rounds to 42.9. The clamp keeps times before
        // the opening or after the reset within days 1 to 7.
        var day = Math.Clamp((int)Math.Floor((now - windowOpenedAt).TotalDays) + 1, 1, 7);
        var perEvenDay = day * 100.0 / 7;
        var hoursLeft = (resetsAt - now).TotalHours;

        // Null once the reset is reached or passed, so the code never divides by zero or by a
        // negative span. With 40% used and 48 hours left, the rate is 60/48 = 1.25 per hour, or 30
        // per day. Use above 100% gives 0.
        var percentPerHour = hoursLeft > 0 ? Math.Max(0, 100 - weeklyPercent) / hoursLeft : (double?)null;

        return new CapFigures(
            day,
            Rounding.Percent(perEvenDay),
            Rounding.Percent(Math.Max(0, perEvenDay - weeklyPercent)),
            windowOpenedAt + TimeSpan.FromDays(day),
            percentPerHour is { } perHour ? Rounding.HourlyPercent(perHour) : null,
            percentPerHour is { } perDay ? Rounding.Percent(perDay * 24) : null);
    }
}
