using System.Globalization;
using ClaudeUsage.Usage;

namespace ClaudeUsage.Infrastructure.Claude;

/// <summary>
/// The user-facing sentences built from a usage bucket.
/// </summary>
public static class UsageTexts
{
    /// <summary>
    /// Builds short German phrases, with each percentage formatted to no decimals in the current
    /// culture, so 42.6 becomes 43.
    /// </summary>
    public static string Used(UsageBucket bucket) => Percent(bucket.Utilization) + "% genutzt";

    public static string Free(UsageBucket bucket) => Percent(bucket.Remaining) + "% frei";

    public static string Share(double allowancePercentOfWeekly) =>
        "zählt zum Wochenlimit, bis " + Percent(allowancePercentOfWeekly) + " % davon";

    private static string Percent(double value) => value.ToString("F0", CultureInfo.CurrentCulture);
}
