namespace ClaudeUsage.Mcp.Answers;

/// <summary>
/// The weekly usage percent at the start and at the end of a window; each is null when no
/// snapshot describes that edge.
/// </summary>
internal sealed record WeeklyPercentFigures(double? Start, double? End);
