/*
 * Builds the work options from name and value pairs; with no options, both fields are null.
 */
namespace ClaudeUsage.Mcp.Arguments;

/// <summary>
/// The options of the <c>work</c> command: the optional <c>--path</c> that
/// decides the project, and the optional <c>--since</c> that bounds the list.
/// </summary>
internal sealed record WorkListArguments(string? Path, DateTimeOffset? Since)
{
    private static readonly string[] Known = ["--path", "--since"];

    public static WorkListArguments? Parse(IReadOnlyList<string> options, TimeZoneInfo zone, out string? error)
    {
        var values = OptionValues.Parse(options, Known, out error);

        if (values is null)
        {
            return null;
        }

        // Null leaves the list unbounded; a bad --since stops parsing with the time message and a
        // null result.
        DateTimeOffset? since = null;

        if (values.TryGetValue("--since", out var bound))
        {
            if (!TimeArgument.TryParse(bound, zone, out var sinceTime))
            {
                error = TimeArgument.NotATimeMessage("--since", bound);
                return null;
            }

            since = sinceTime;
        }

        // The path stays as given; no project is resolved here.
        return new WorkListArguments(values.GetValueOrDefault("--path"), since);
    }
}
