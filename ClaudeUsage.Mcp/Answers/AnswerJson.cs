/*
 * Holds one shared serializer setup so both methods write alike: the web defaults give camelCase
 * names, and each line ends in a single line feed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ClaudeUsage.Mcp.Answers;

/// <summary>
/// How an answer is written: with the web defaults, indented, one line feed
/// per line.
/// </summary>
internal static class AnswerJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        NewLine = "\n",
    };

    public static string Serialize<T>(T answer) => JsonSerializer.Serialize(answer, Options);

    public static JsonElement SerializeToElement<T>(T answer) => JsonSerializer.SerializeToElement(answer, Options);
}
