/*
 * Walks the options two at a time as name and value, storing each pair and stopping at the first
 * error.
 */
namespace ClaudeUsage.Mcp.Arguments;

/// <summary>
/// Reads the <c>--name value</c> pairs of a tool command: each option named
/// here arrives as one argument after its name.
/// </summary>
internal static class OptionValues
{
    /// <summary>
    /// The value given to each of the <paramref name="known"/> options, keyed by their name, or null
    /// with the reason in <paramref name="error"/> when an option is unknown, named twice, or left
    /// without a value. Options may come in any order.
    /// </summary>
    public static Dictionary<string, string>? Parse(IReadOnlyList<string> options, IReadOnlyCollection<string> known, out string? error)
    {
        error = null;
        var values = new Dictionary<string, string>(StringComparer.Ordinal);

        // Example: [--path] alone has no value and gives "--path needs a value."; [--since, a,
        // --since, b] fails on the second name as given twice.
        for (var i = 0; i < options.Count; i += 2)
        {
            var option = options[i];

            // Names match exactly, through the known collection's own comparison; values are never
            // checked.
            if (!known.Contains(option))
            {
                error = "Unknown option: " + option;
            }
            else if (i + 1 >= options.Count)
            {
                error = option + " needs a value.";
            }
            else if (!values.TryAdd(option, options[i + 1]))
            {
                error = option + " is given twice.";
            }

            if (error is not null)
            {
                return null;
            }
        }

        return values;
    }
}
