using System.ComponentModel;
using ClaudeUsage.Mcp.Queries;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace ClaudeUsage.Mcp.Tools;

/// <summary>
/// Exposes the usage of the Claude plan as tools: the newest usage response and its windows.
/// </summary>
[McpServerToolType]
internal sealed class UsageTools(UsageQuery usage)
{
    /// <summary>
    /// The description of the get_usage tool. Tells the model what the figures are and when to call it, in its language.
    /// </summary>
    public const string GetUsageDescription =
        "Returns the Claude plan's usage limits as ClaudeUsage last polled them: the 5-hour window (null on a "
        + "plan without one) and the weekly window with percent used and reset time; the daily cap of the weekly "
        + "window (day n of 7 allows n x 100/7 %), what is left of today's cap and when the day ends; the "
        + "allowance per hour and per day until the weekly reset; model-scoped weekly limits such as Fable with their share of the weekly limit; and extra usage. Every time is local with "
        + "its offset; fetchedAt and ageMinutes say how old the figures are. Call it before a large piece of "
        + "work, when deciding whether to go on, and whenever the user asks how much usage is left or what "
        + "today's cap is. Takes no arguments. Reads the local ClaudeUsage database; it does not call the Claude API.";

    /// <summary>
    /// Usage of the Claude plan: the 5-hour and weekly windows as percentages with their reset times, plus
    /// extra usage and when the figures were fetched. Times are local with their offset; fetchedAt and
    /// ageMinutes say how old the data is.
    /// </summary>
    [McpServerTool(
        Name = "get_usage",
        Title = "Claude usage limits",
        ReadOnly = true,
        Idempotent = true,
        OpenWorld = false,
        UseStructuredContent = true,
        OutputSchemaType = typeof(Answers.UsageAnswer))]
    [Description(GetUsageDescription)]
    public CallToolResult GetUsage() =>
        ToolResults.From(usage.Run);
}
