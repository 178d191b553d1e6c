namespace ClaudeUsage.Mcp.Answers;

/// <summary>
/// The four token sums of one model, for the main session or for its subagents.
/// </summary>
internal sealed record TokenRow(
    string Model,
    bool IsSidechain,
    long Input,
    long Output,
    long CacheWrite,
    long CacheRead);
