/*
 * Turns a query's value or AnswerException into an MCP tool result. From is the entry point, and
 * Answer and Error build the two shapes.
 */
using ClaudeUsage.Mcp.Answers;
using ModelContextProtocol.Protocol;

namespace ClaudeUsage.Mcp.Tools;

/// <summary>
/// What a tool returns, the value serialized.
/// </summary>
internal static class ToolResults
{
    /// <summary>
    /// The value is serialized twice, once as structured JSON and once as text content.
    /// </summary>
    public static CallToolResult Answer<T>(T answer) => new()
    {
        StructuredContent = AnswerJson.SerializeToElement(answer),
        Content = [new TextContentBlock { Text = AnswerJson.Serialize(answer) }],
    };

    public static CallToolResult Error(string message) => new()
    {
        IsError = true,
        Content = [new TextContentBlock { Text = message }],
    };

    /// <summary>
    /// Its answer, or the reason it could not be answered.
    /// </summary>
    public static CallToolResult From<T>(Func<T> answer)
    {
        try
        {
            // Exceptions other than AnswerException are not caught here.
            return Answer(answer());
        }
        catch (AnswerException error)
        {
            return Error(error.Message);
        }
    }
}
