namespace ClaudeUsage.Mcp.Answers;

/// <summary>
/// The token counts of one model, main session and subagents together.
/// </summary>
internal sealed record ModelTokenCounts(
    string Model,
    long Input,
    long Output,
    long CacheWrite,
    long CacheRead,
    long Total)
{
    public static ModelTokenCounts Of(string model, TokenCounts counts) =>
        new(model, counts.Input, counts.Output, counts.CacheWrite, counts.CacheRead, counts.Total);
}
