namespace ClaudeUsage.Data.Entities;

/// <summary>
/// A named job in a project; open while FinishedAt is null.
/// </summary>
public sealed class WorkRecord
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public long ProjectId { get; set; }
    public Project Project { get; set; } = null!;
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
}
