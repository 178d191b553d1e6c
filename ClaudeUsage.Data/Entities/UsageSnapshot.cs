namespace ClaudeUsage.Data.Entities;

/// <summary>
/// One fetch of the usage reply, with the five-hour and seven-day figures read from its body.
/// </summary>
public sealed class UsageSnapshot
{
    public long Id { get; set; }
    public DateTimeOffset FetchedAt { get; set; }
    public long RawUsageResponseId { get; set; }
    public RawUsageResponse RawUsageResponse { get; set; } = null!;
    public double? FiveHourUtilization { get; set; }
    public DateTimeOffset? FiveHourResetsAt { get; set; }
    public double? FiveHourLimitDollars { get; set; }
    public double? FiveHourUsedDollars { get; set; }
    public double? FiveHourRemainingDollars { get; set; }
    public double? SevenDayUtilization { get; set; }
    public DateTimeOffset? SevenDayResetsAt { get; set; }
    public double? SevenDayLimitDollars { get; set; }
    public double? SevenDayUsedDollars { get; set; }
    public double? SevenDayRemainingDollars { get; set; }
}
