namespace ClaudeUsage.Mcp.Answers;

/// <summary>
/// Stops a tool with the sentence it has for the situation: Claude reads
/// exactly that sentence as the answer of the tool.
/// </summary>
internal sealed class AnswerException(string message) : Exception(message);
