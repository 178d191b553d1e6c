/*
 * Parses ISO 8601 text in two steps. A regex checks the shape and splits off any offset, then the
 * framework parsers check the values themselves. Text with an offset keeps it, and text without
 * one takes the zone's offset at that moment.
 */
using System.Text.RegularExpressions;
using ClaudeUsage.Mcp.Answers;

namespace ClaudeUsage.Mcp.Arguments;

/// <summary>
/// Reads the <c>--since</c> and <c>--until</c> options: ISO 8601, to the
/// day or closer, with the offset or the <c>Z</c> when given.
/// </summary>
internal static partial class TimeArgument
{
    /// <summary>
    /// Reads an instant; false when the text is not one. A time without an offset is
    /// taken in the <paramref name="zone"/>.
    /// </summary>
    public static bool TryParse(string? text, TimeZoneInfo zone, out DateTimeOffset time)
    {
        time = default;

        // Surrounding whitespace is trimmed; null text fails like any mismatch.
        var match = text is null ? null : IsoTime().Match(text.Trim());

        if (match is not { Success: true })
        {
            return false;
        }

        // T or a space between day and hour.
        var local = match.Groups["local"].Value.Replace(' ', 'T');
        var offset = match.Groups["offset"].Value;

        if (offset.Length > 0)
        {
            // The regex accepts impossible dates such as month 13; TryParse rejects them, here and
            // below.
            return DateTimeOffset.TryParse(local + offset, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out time);
        }

        if (!DateTime.TryParse(local, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var inZone))
        {
            return false;
        }

        // Example: 2026-11-20T09:00 in a zone at +01:00 becomes 09:00+01:00. A date alone means
        // midnight.
        time = new DateTimeOffset(inZone, zone.GetUtcOffset(inZone));
        return true;
    }

    /// <summary>
    /// The instant of the text, or an <see cref="AnswerException"/> explaining the
    /// problem; a null text is not one.
    /// </summary>
    public static DateTimeOffset Parse(string name, string? text, TimeZoneInfo zone)
    {
        // A null text reaches the message as empty quotes.
        if (!TryParse(text, zone, out var time))
        {
            throw new AnswerException(NotATimeMessage(name, text));
        }

        return time;
    }

    /// <summary>The message for a text that is not a time.</summary>
    public static string NotATimeMessage(string name, string? text) =>
        $"{name} is not an ISO 8601 time: '{text}'. Give for example 2026-11-20T09:00 (local time) or 2026-11-20T09:00:00+01:00.";

    /// <summary>
    /// A date, then an optional hour and minute after T or a space, optional seconds and up to
    /// seven fraction digits, then an optional Z or a signed hh:mm offset.
    /// </summary>
    [GeneratedRegex(@"^(?<local>\d{4}-\d{2}-\d{2}(?:[T ]\d{2}:\d{2}(?::\d{2}(?:\.\d{1,7})?)?)?)(?<offset>Z|[+-]\d{2}:\d{2})?$", RegexOptions.CultureInvariant)]
    private static partial Regex IsoTime();
}
