/*
 * UsageBucket holds a bucket's percent used and reset time and derives its display values from
 * them. ComputeProjected scales the current usage to the full window by the time elapsed so far.
 * ExhaustionFraction and ProjectionText both build on it. Every derived value reads
 * DateTimeOffset.Now, so results shift between calls.
 */
namespace ClaudeUsage.Usage;

/// <summary>
/// Immutable snapshot of a single usage bucket returned by the usage API.
/// </summary>
/// <param name="Utilization">Percentage of quota used so far (0–100).</param>
/// <param name="ResetsAt">Timestamp at which this bucket resets (null when unknown).</param>
/// <param name="WindowDuration">Total duration of the quota window for this bucket.</param>
public sealed record UsageBucket(
    double Utilization,
    DateTimeOffset? ResetsAt,
    TimeSpan WindowDuration)
{
    /// <summary>Percentage remaining (0–100), clamped to zero.</summary>
    public double Remaining => Math.Max(0, 100 - Utilization);

    /// <summary>
    /// Human-readable reset time, e.g. "Reset in 2h 10m (00:10, Fri)".
    /// </summary>
    public string ResetsAtText => ResetsAt.HasValue
        ? $"Reset {FormatHoursToTimeAndDay(ResetsAt.Value)}"
        : string.Empty;

    /// <summary>
    /// Reset countdown label without prefix, e.g. "in 20m (00:10, Fri)".
    /// </summary>
    public string ResetInText => ResetsAt.HasValue
        ? FormatHoursToTimeAndDay(ResetsAt.Value)
        : string.Empty;

    /// <summary>
    /// Fraction of the window after which the quota will be exhausted at the current linear rate,
    /// derived from utilization % over elapsed time. Null if there is not enough data yet.
    /// </summary>
    public double? ExhaustionFraction => ComputeProjected() is { } p ? 100.0 / p : null;

    /// <summary>
    /// Human-readable projection text. Shows fill percentage at reset when the bucket is still
    /// on track, or when exhaustion will occur (if before reset). Null if no projection available.
    /// </summary>
    public string? ProjectionText
    {
        get
        {
            if (ComputeProjected() is not { } projected)
                return null;

            var now = DateTimeOffset.Now;

            // A projection of 100 or more means the current rate fills the quota within the
            // window, so the label shows the fill time instead.
            if (projected >= 100)
            {
                // Bucket runs out before the reset — show when it will be exhausted.
                var elapsed = WindowDuration - (ResetsAt!.Value - now);
                // The percent still left divided by the percent used per elapsed second. For example,
                // 40% used after 7200 s gives 60 * 7200 / 40 = 10800 s.
                var secondsToFull = (100.0 - Utilization) * elapsed.TotalSeconds / Utilization;
                var exhaustAt = now.AddSeconds(secondsToFull);
                return exhaustAt < ResetsAt!.Value
                    ? $"Prognose: ~{projected:F0}%, voll {FormatHoursToTimeAndDay(exhaustAt)}"
                    : "Prognose: voll vor Reset";
            }

            // Bucket will still have quota left at reset.
            return $"Prognose: ~{projected:F0}% zum Reset";
        }
    }

    private double? ComputeProjected()
    {
        // With an unknown reset or no usage there is no rate to extend; this also keeps the
        // divisor at the fill-time step above zero.
        if (!ResetsAt.HasValue || Utilization <= 0) return null;
        // Elapsed time is the window length minus the time left until reset. For example, a 5h
        // window that resets in 3h has 2h elapsed.
        var elapsed = WindowDuration - (ResetsAt.Value - DateTimeOffset.Now);
        // Under one minute of data the division below would swing wildly, so no projection is
        // given.
        if (elapsed.TotalSeconds < 60) return null;
        // For example, 40% after 2h of a 5h window projects 40 * 5 / 2 = 100%.
        return Utilization * WindowDuration.TotalSeconds / elapsed.TotalSeconds;
    }

    private static string FormatHoursToTimeAndDay(DateTimeOffset value)
    {
        var remaining = value - DateTimeOffset.Now;
        // A reset already passed shows "jetzt". Otherwise it uses days and hours, hours and
        // minutes, or minutes alone; for example, 26.5h gives "in 1d 2h".
        var relative = remaining.TotalSeconds <= 0
            ? "jetzt"
            : remaining.TotalHours >= 24
                ? $"in {(int)remaining.TotalDays}d {remaining.Hours}h"
                : remaining.TotalHours >= 1
                    ? $"in {(int)remaining.TotalHours}h {remaining.Minutes}m"
                    : $"in {(int)remaining.TotalMinutes}m";
        return $"{relative} ({value.ToLocalTime():HH:mm, ddd})";
    }
}
