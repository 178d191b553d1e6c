/*
 * Holds one assistant message read from a transcript as a row of the TranscriptMessages table,
 * tied to its project and carrying its token counts.
 */
namespace ClaudeUsage.Data.Entities;

/// <summary>
/// One billable assistant message of a transcript, with its token counts.
/// </summary>
public sealed class TranscriptMessage
{
    public long Id { get; set; }
    /// <summary>
    /// Unique across the table by IX_TranscriptMessages_MessageId, so a second row with the same
    /// MessageId is rejected by the database.
    /// </summary>
    public string MessageId { get; set; } = "";
    public string? RequestId { get; set; }
    public string SessionId { get; set; } = "";
    public DateTimeOffset Timestamp { get; set; }
    /// <summary>
    /// Foreign key to Projects.Id; Project is the navigation to that same row.
    /// </summary>
    public long ProjectId { get; set; }
    public Project Project { get; set; } = null!;
    public string Cwd { get; set; } = "";
    public string? GitBranch { get; set; }
    public string Model { get; set; } = "";
    public bool IsSidechain { get; set; }
    public long InputTokens { get; set; }
    public long OutputTokens { get; set; }
    public long CacheCreationInputTokens { get; set; }
    /// <summary>
    /// These two split counts are nullable while CacheCreationInputTokens is not, so a row can
    /// carry the total without either split.
    /// </summary>
    public long? CacheCreation5mInputTokens { get; set; }
    public long? CacheCreation1hInputTokens { get; set; }
    public long CacheReadInputTokens { get; set; }
    public string? Speed { get; set; }
    public string? ServiceTier { get; set; }
    public bool IsFinal { get; set; }
    public string Machine { get; set; } = "";
    public string Source { get; set; } = "";
}
