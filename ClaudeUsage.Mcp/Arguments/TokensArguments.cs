/*
 * Builds the tokens options from name and value pairs and fails on the first problem. The checks
 * run in order: an option error, then a missing --since, then a --since or --until that is not a
 * time.
 */
namespace ClaudeUsage.Mcp.Arguments;

/// <summary>
/// The options of the <c>tokens</c> command: <c>--since</c>, the optional
/// <c>--until</c> the window stops at, and the optional <c>--path</c> that
/// decides the project.
/// </summary>
internal sealed record TokensArguments(DateTimeOffset Since, DateTimeOffset? Until, string? Path)
{
    private static readonly string[] Known = ["--since", "--until", "--path"];

    public static TokensArguments? Parse(IReadOnlyList<string> options, TimeZoneInfo zone, out string? error)
    {
        var values = OptionValues.Parse(options, Known, out error);

        if (values is null)
        {
            return null;
        }

        if (!values.TryGetValue("--since", out var since))
        {
            return Fail("--since is required.", out error);
        }

        // Both times use the same zone for text without an offset.
        if (!TimeArgument.TryParse(since, zone, out var sinceTime))
        {
            return Fail(TimeArgument.NotATimeMessage("--since", since), out error);
        }

        // Without --until the window is left open.
        DateTimeOffset? until = null;

        if (values.TryGetValue("--until", out var bound))
        {
            if (!TimeArgument.TryParse(bound, zone, out var untilTime))
            {
                return Fail(TimeArgument.NotATimeMessage("--until", bound), out error);
            }

            until = untilTime;
        }

        // The path is kept as given, or null when absent; no project is resolved here.
        return new TokensArguments(sinceTime, until, values.GetValueOrDefault("--path"));
    }

    /// <summary>
    /// Sets the error and returns null, so each failure takes one return statement.
    /// </summary>
    private static TokensArguments? Fail(string message, out string? error)
    {
        error = message;
        return null;
    }
}
