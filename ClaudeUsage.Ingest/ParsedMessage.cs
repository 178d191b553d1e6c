/*
 * Immutable record of one transcript message: identifiers, timestamp, working directory, model and
 * token counts, where nullable members may be absent and equality compares every member by value.
 */
namespace ClaudeUsage.Ingest;

public sealed record ParsedMessage(
    string? MessageId,
    string? RequestId,
    string SessionId,
    System.DateTimeOffset Timestamp,
    string? Cwd,
    string? GitBranch,
    string? Model,
    bool IsSidechain,
    long InputTokens,
    long OutputTokens,
    long CacheCreationInputTokens,
    long? CacheCreation5mInputTokens,
    long? CacheCreation1hInputTokens,
    long CacheReadInputTokens,
    string? Speed,
    string? ServiceTier,
    bool IsFinal);
