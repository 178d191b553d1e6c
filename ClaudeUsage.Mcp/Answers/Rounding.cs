/*
 * Rounds the percentages the answers report.
 */
namespace ClaudeUsage.Mcp.Answers;

/// <summary>Every percentage the server hands a model, held to one decimal.</summary>
internal static class Rounding
{
    /// <summary>
    /// The midpoint rule moves an exact half away from zero instead of to the even digit.
    /// </summary>
    public static double Percent(double value) => Math.Round(value, 1, MidpointRounding.AwayFromZero);

    /// <summary>The hourly allowance, held to two decimals: a percentage per hour is small enough that
    /// one decimal would lose most of it.</summary>
    public static double HourlyPercent(double value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
